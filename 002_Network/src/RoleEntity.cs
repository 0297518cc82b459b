/*
 * Holds one character's scene references (bones, skinned meshes, IK, helper components) and its
 * runtime state. InitData resets the mode, binds the animator, head mesher, suit and input helpers
 * to this object, and hooks private handlers onto the activation delegates. InitRole then copies
 * identity and scene links from a Role and takes a deep copy of its role data. Until InitRole
 * runs, every property that reads role, roomer or runtimeRoleData fails. The bone maps are built
 * lazily on first read, and the visibility and init-state setters raise their callbacks only when
 * the value actually changes.
 */
using System.Collections.Generic;
using UnityEngine;
using BraneRex;
using RootMotion.FinalIK;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// 角色实体类
/// </summary>
public class RoleEntity : MonoBehaviour, BraneRex.ECS.IEntity
{
    /// <summary>
    /// Assigned only in InitRole, so it stays null until a Role is bound.
    /// </summary>
    public string roleID { get; private set; }

    /// <summary>
    /// Reads through runtimeRoleData, so reading it before InitRole throws a
    /// NullReferenceException.
    /// </summary>
    public int proxyID { get { return runtimeRoleData.proxyID; } }

    #region 成员变量
    #region Callback
    #region Done/Suit
    /// <summary>
    /// 蒙皮完成
    /// </summary>
    public DelegateE.VoidDelegate onFakeBoneUpdate = null;

    /// <summary>
    /// 激活之前
    /// </summary>
    public DelegateE.VoidDelegate onBeforeActive = null;

    /// <summary>
    /// 关闭之前
    /// </summary>
    public DelegateE.VoidDelegate onBeforeDisactive = null;

    /// <summary>
    /// 激活之后
    /// </summary>
    public DelegateE.VoidDelegate onAfterActive = null;

    /// <summary>
    /// 关闭之后
    /// </summary>
    public DelegateE.VoidDelegate onAfterDisactive = null;

    /// <summary>
    /// 激活/关闭之后延时
    /// </summary>
    public DelegateE.BoolDelegate onDelayAfterActiveOrDisactive = null;

    /// <summary>
    /// 角色初始化完成
    /// </summary>
    public DelegateE.BoolDelegate onRoleInitDone = null;
    #endregion

    #region MAO
    /// <summary>
    /// Raised by the isVisible setter with the new value, and only when the value changes.
    /// </summary>
    public DelegateE.BoolDelegate onVisibleChange = null;
    #endregion

    #region Audio
    /// <summary>
    /// Raised right after onVisibleChange, with this entity cast to RolePresenter.
    /// </summary>
    public RoleVisiableDelegate onRolePresenterVisiableChange;
    #endregion
    #endregion

    private List<OneRolePart> _roleParts = new List<OneRolePart>();
    /// <summary>
    /// Returns the same list instance each time, so callers who add or remove parts change this
    /// entity's own list.
    /// </summary>
    public List<OneRolePart> roleParts { get { return _roleParts; } }

    public const float MINDEVIATION = 0.001f;

    /// <summary>
    /// 原始头部跟骨骼的rotate
    /// </summary>
    public Vector3[] orgHeadRootRotates { get; set; }
    #region 特殊骨骼名称
    public const string HEAD_NAME = "head";
    public const string TOOTH_NAME = "tooth";
    public const string EYEL_NAME = "eyeL";
    public const string EYER_NAME = "eyeR";
    #endregion

    #region HARDCORE
    /// <summary>
    /// Eight per-axis weights whose indices line up with the eight entries of ROTATE_LIMIT.
    /// </summary>
    public static readonly Vector3[] ROTATE_WEIGHT = new Vector3[]
    {
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.1f, 0.1f, 0.5f),
        new Vector3(0.2f, 0.1f, 0.5f),
        new Vector3(-0.2f, 0.1f, -0.5f),
        new Vector3(-0.2f, -0.3f, 0.5f),
        new Vector3(0.2f, 0.2f, 0.5f),
        new Vector3(0.2f, 0.1f, 0.1f),
    };

    /// <summary>
    /// The first three entries use FACE_DISTANCE_MAX (400) and the rest use 85. A const declared
    /// further down is legal here because it is a compile-time constant, not a field that depends
    /// on initialization order.
    /// </summary>
    public static readonly Vector3[] ROTATE_LIMIT = new Vector3[]
    {
        new Vector3(FACE_DISTANCE_MAX, FACE_DISTANCE_MAX, FACE_DISTANCE_MAX),
        new Vector3(FACE_DISTANCE_MAX, FACE_DISTANCE_MAX, FACE_DISTANCE_MAX),
        new Vector3(FACE_DISTANCE_MAX, FACE_DISTANCE_MAX, FACE_DISTANCE_MAX),
        new Vector3(85f, 85f, 85f),
        new Vector3(85f, 85f, 85f),
        new Vector3(85f, 85f, 85f),
        new Vector3(85f, 85f, 85f),
        new Vector3(85f, 85f, 85f),
    };

    public static readonly Vector3 HEAD_TRANSLATE_WEIGHT = new Vector3(0.5f, 1f, 1f);
    /// <summary>
    /// 头部平移限制
    /// </summary>
    public static readonly Vector3 HEAD_TRANSLATE_LIMIT_MAX = new Vector3(13f, 0f, 36f);
    /// <summary>
    /// Together with the MAX vector this gives an x range of -13..13 and a z range of -13..36. The
    /// y axis has 0 as both bounds, so no y translation is allowed.
    /// </summary>
    public static readonly Vector3 HEAD_TRANSLATE_LIMIT_MIN = new Vector3(-13f, 0f, -13f);

    public const float FACE_DISTANCE_MAX = 400f;
    public const float FACE_DISTANCE_MIN = 230f;
    #endregion

    #region 动画随机
    public float boringTime = 9f;
    #endregion


    /// <summary>
    /// 头部旋转骨骼
    /// </summary>
    [Header("头部旋转骨骼")]
    public Transform[] rotate_head_bones;

    #region bones
    /// <summary>
    /// 骨骼对象的父节点
    /// </summary>
    public Transform bones_root;

    /// <summary>
    /// 假骨骼对象的父节点
    /// </summary>
    public Transform fake_bones_root;

    /// <summary>
    /// bone map
    /// </summary>
    private Dictionary<string, Transform> _bonesMap = null;
    /// <summary>
    /// Both maps stay null until their property is first read.
    /// </summary>
    private Dictionary<string, Transform> _fakeBonesMap = null;

    /// <summary>
    /// bone map
    /// </summary>
    public Dictionary<string, Transform> bonesMap
    {
        // Builds the map on first access and then returns the cached instance. The result can
        // still be null if GetAllChilds returned null.
        get
        {
            InitBonesMap();
            return _bonesMap;
        }
    }
    /// <summary>
    /// Built with GetComponentsInChildren, which also returns fake_bones_root's own transform and,
    /// in this overload, only active objects. That differs from how bonesMap is built.
    /// </summary>
    public Dictionary<string, Transform> fakeBonesMap
    {
        get
        {
            InitFakeBonesMap();
            return _fakeBonesMap;
        }
    }

    /// <summary>
    /// 左眼骨骼
    /// </summary>
    [Header("特殊骨骼")]
    public Transform eyeL_bone;

    /// <summary>
    /// 右眼骨骼
    /// </summary>
    public Transform eyeR_bone;

    /// <summary>
    /// 头部形变骨骼
    /// </summary>
    public Transform head_bone;

    /// <summary>
    /// 头部转骨骼,用来更改大小
    /// </summary>
    public Transform head_rotate_bone;

    /// <summary>
    /// 头部旋转偏移
    /// </summary>
    [Header("Head旋转偏移")]
    public Vector3 headRotateCenterDelta;

    public Transform right_shoulder_bone;
    public Transform left_shoulder_bone;

    public Transform earrings_L_bone;
    public Transform earrings_R_bone;

    public Transform glasses_R_bone;
    public Transform glasses_L_bone;
    public Transform glasses_z_bone;

    [Header("胸")]
    public Transform chestL_bone;
    public Transform chestR_bone;
    public DynamicBone chestDynamicBone;
    #endregion

    #region SkinnedMeshRenderer
    /// <summary>
    /// 头部
    /// </summary>
    [Header("SkinnedMeshRenderer")]
    public SkinnedMeshRenderer head_smr;
    /// <summary>
    /// 左眼
    /// </summary>
    public SkinnedMeshRenderer eyeL_smr;
    /// <summary>
    /// 右眼
    /// </summary>
    public SkinnedMeshRenderer eyeR_smr;

    public SkinnedMeshRenderer tooth_smr;
    #endregion

    #region IK
    [Header("IK")]
    public FullBodyBipedIK fullBodyBipedIK;
    public FBBIKHeadEffector fbbikHeadEffector;

    public BoneTracker[] BONE_TRACKERS;
    #endregion

    #region Conponents
    public RoleSuituper suituper;

    public RoleAnimator roleAnimator;

    #region Animation
    [Header("动画")]
    public Animator animator;

    public int[] broingClipIDs;
    public int[] randomActionClipIDs;
    #endregion
    public RoleHeadMesher headMesher;

    #region Input
    public RoleInputHandle inputHandle;
    #endregion
    #endregion

    [Header("根节点")]
    public Transform meshs_root;

    public RoleRendererBase roleRender { get; set; }

    public SkinnedMeshRenderer testSMR;

    private bool _isVisible;
    /// <summary>
    /// The setter does nothing when the value is unchanged, so assigning the same value repeatedly
    /// raises no callbacks.
    /// </summary>
    public bool isVisible
    {
        get { return _isVisible; }
        set
        {
            if (value != _isVisible)
            {
                _isVisible = value;
                if (onVisibleChange != null)
                    onVisibleChange.Invoke(_isVisible);
                if (onRolePresenterVisiableChange != null)
                    onRolePresenterVisiableChange.Invoke((RolePresenter)this, _isVisible);
            }
        }
    }
    public bool isFaceupMode
    {
        // Face-shaping mode only applies while mode is ElnoriaFacepup; InitData sets mode to END,
        // so it is false after init until something changes mode.
        get { return mode == BSGeneratorMode.ElnoriaFacepup; }
    }
    public bool isMale { get; private set; }
    /// <summary>
    /// mirror and faceTracker read through role, and pathFinder reads through roomer, so all of
    /// them need InitRole to have run first.
    /// </summary>
    public bool mirror { get { return role.mirror; } }
    public RoleCamera roleCamera { get; private set; }
    public RoomController roomer { get; private set; }
    public FaceTrackerType trackerType { get; private set; }
    public BaseRoleData runtimeRoleData { get; private set; }
    public BSGeneratorMode mode { get; protected set; }
    public BlendShapeGeneratorBase bsGenerator { get; private set; }
    public FaceTrackerBase faceTracker { get { return role.tracker; } }
    public RoomPathFinder pathFinder { get { return roomer.pathFinder; } }
    public RoleAnimationMode animMode { get; set; }

    public float[] preSavedFaceupWeight { get; protected set; }
    public ElnoriaBlendShapeGenerator preSavedBSGenerator { get; protected set; }

    protected Role role;
    protected RolePortraitShotcut portraitShotcuter;
    /// <summary>
    /// 是否初始化完成
    /// </summary>
    public bool initDone { get; private set; }
    public bool isInLiveMode { get; set; }

    protected bool roleBundleChanged;

    /// <summary>
    /// BSOption:
    /// </summary>
    public static readonly Dictionary<FaceupOption, int[]> bs_option_data = new Dictionary<FaceupOption, int[]> {
        {FaceupOption.faceup_0, new[]{-2, 1}},
        {FaceupOption.faceup_1, new[]{-4, 3}},
        {FaceupOption.faceup_2, new[]{-6, 5}},
        {FaceupOption.faceup_3, new[]{-7, 8}},
        {FaceupOption.faceup_4, new[]{-10, 9}},
        {FaceupOption.faceup_5, new[]{-12, 11}},
        {FaceupOption.faceup_6, new[]{-14, 13}},
        {FaceupOption.faceup_7, new[]{-16, 15}},
        {FaceupOption.faceup_8, new[]{-18, 17}},
        {FaceupOption.faceup_9, new[]{-20, 19}},
        {FaceupOption.faceup_10, new[]{-26, 21}},
        {FaceupOption.faceup_11, new[]{22}},
        {FaceupOption.faceup_12, new[]{-27, 23}},
        {FaceupOption.faceup_13, new[]{-24, 25}},
        {FaceupOption.faceup_14, new[]{-29, 28}},
        {FaceupOption.faceup_15, new[]{-31, 30}},
        {FaceupOption.faceup_16, new[]{-33, 32}},
        {FaceupOption.faceup_17, new[]{-34, 35}},
        {FaceupOption.faceup_18, new[]{-36, 37}},
        {FaceupOption.faceup_19, new[]{-39, 38}},
        {FaceupOption.faceup_20, new[]{-41, 40}},
        {FaceupOption.faceup_21, new[]{-45, 42}},
        {FaceupOption.faceup_22, new[]{-44, 43}},
        {FaceupOption.faceup_23, new[]{-47, 46}},
        {FaceupOption.faceup_24, new[]{-49, 48}},
        {FaceupOption.faceup_25, new[]{-51, 50}},
        {FaceupOption.faceup_26, new[]{-53, 52}},
        {FaceupOption.faceup_27, new[]{-55, 54}},
        {FaceupOption.faceup_28, new[]{-57, 56}},
        {FaceupOption.faceup_29, new[]{-59, 58}},
        {FaceupOption.faceup_30, new[]{-61, 60}},
        {FaceupOption.faceup_31, new[]{-63, 62}},
        {FaceupOption.faceup_32, new[]{-65, 64}},
        {FaceupOption.faceup_33, new[]{-67, 66}},
        {FaceupOption.faceup_34, new[]{-69, 68}},
    };

    /// <summary>
    /// Five parts are listed here; nothing else in this class reads the list.
    /// </summary>
    public static readonly ACCPart[] canotRemovePart = new ACCPart[] {
        ACCPart.Body,
        ACCPart.Head,
        ACCPart.EyeL,
        ACCPart.EyeR,
        ACCPart.Tooth
    };
    #endregion

    /// <summary>
    /// Raises onRoleInitDone only on a change to done = true. For example, SetInitState(true,
    /// false) followed by SetInitState(true, true) raises it once, with false. Calling it with done
    /// = false just clears the flag and passes no result.
    /// </summary>
    public void SetInitState(bool done, bool success = false)
    {
        if (initDone != done)
        {
            initDone = done;
            if (initDone && onRoleInitDone != null)
                onRoleInitDone(success);
        }
    }

    #region public函数
    /// <summary>
    /// Each helper receives this entity cast to RolePresenter, so the cast throws unless the object
    /// is a RolePresenter. Input starts with both rotate and click turned off.
    /// </summary>
    public virtual void InitData()
    {
        mode = BSGeneratorMode.END;

        roleAnimator.InitData((RolePresenter)this);
        headMesher.InitData((RolePresenter)this);
        suituper.InitData((RolePresenter)this);
        inputHandle.InitData((RolePresenter)this, false, false);

        // The HasDelegate checks keep repeated InitData calls from adding the same handler twice.
        if (!DelegateE.HasDelegate(onAfterActive, OnAfterActive))
            onAfterActive += OnAfterActive;
        if (!DelegateE.HasDelegate(onBeforeDisactive, OnBeforeDisactive))
            onBeforeDisactive += OnBeforeDisactive;
        if (!DelegateE.HasDelegate(onDelayAfterActiveOrDisactive, OnDelayAfterActiveOrDisactive))
            onDelayAfterActiveOrDisactive += OnDelayAfterActiveOrDisactive;
    }

    /// <summary>
    /// Stores the Role for later pass-through properties. roleData is deep-copied so that runtime
    /// edits never reach role.roleData.
    /// </summary>
    public virtual void InitRole(Role role)
    {
        this.role = role;
        this.isMale = role.sex;
        bsGenerator = role.bsGenerator;
        roleID = role.roleID;
        roomer = role.roomer;
        roleCamera = role.roleCamera;
        trackerType = role.trackerType;

        runtimeRoleData = role.roleData.DeepCopyByBinaryFormatter<BaseRoleData>();
    }

    /// <summary>
    /// Discards all runtime edits by copying role.roleData again.
    /// </summary>
    protected void ResetRuntimeRoleData()
    {
        runtimeRoleData = role.roleData.DeepCopyByBinaryFormatter<BaseRoleData>();
    }
    #endregion

    #region others
    private void OnAfterActive()
    {

    }

    /// <summary>
    /// Turns off chest physics before deactivation. Only the delayed visible callback turns it back
    /// on.
    /// </summary>
    private void OnBeforeDisactive()
    {
        chestDynamicBone.enabled = false;
    }

    /// <summary>
    /// On visible it enables the chest bone only for non-male roles. On hidden it does nothing, so
    /// the bone stays disabled from OnBeforeDisactive.
    /// </summary>
    private void OnDelayAfterActiveOrDisactive(bool visiable)
    {
        if (visiable)
        {
            chestDynamicBone.enabled = !isMale;
        }
    }
    #endregion

    /// <summary>
    /// Writes to the shared role.roleData, not to runtimeRoleData, so the runtime copy does not see
    /// the new value until ResetRuntimeRoleData or InitRole runs.
    /// </summary>
    public void SyncSetPupilScale(float pupil_scale)
    {
        role.roleData.SetPupilScale(pupil_scale);
    }

    /// <summary>
    /// Dictionary.Add throws on a repeated key, so child transform names under bones_root must be
    /// unique. The early return makes later calls free.
    /// </summary>
    private void InitBonesMap()
    {
        if (_bonesMap != null) return;
        var transforms = bones_root.GetAllChilds();
        if (transforms != null)
        {
            _bonesMap = new Dictionary<string, Transform>();
            for (int i = 0; i < transforms.Length; i++)
                _bonesMap.Add(transforms[i].name, transforms[i]);
        }
    }
    /// <summary>
    /// The same uniqueness rule applies to names under fake_bones_root, including the root itself.
    /// </summary>
    private void InitFakeBonesMap()
    {
        if (_fakeBonesMap != null) return;
        var transforms = fake_bones_root.GetComponentsInChildren<Transform>();
        if (transforms != null)
        {
            _fakeBonesMap = new Dictionary<string, Transform>();
            for (int i = 0; i < transforms.Length; i++)
                _fakeBonesMap.Add(transforms[i].name, transforms[i]);
        }
    }


    #region enum
    /// <summary>
    /// Signature used by onRolePresenterVisiableChange.
    /// </summary>
    public delegate void RoleVisiableDelegate(RolePresenter rolePresenter, bool visiable);
    #endregion
}
