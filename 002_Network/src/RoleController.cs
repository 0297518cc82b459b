/*
 * Sets up and manages one character: a coroutine builds its runtime state in a fixed order (data
 * copy, bone maps, animator, base head rotations, a tracker-specific renderer, avatar blend
 * shapes, then outfit parts) and sets initDone only after all of it succeeds. Edits go into
 * runtimeRoleData, a deep copy of role.roleData, and that copy is compared against the saved data
 * to decide what needs saving or reloading. Saving writes face-shaping weights first and copies
 * the other fields back only if that write succeeds. Visibility is switched by reparenting under
 * one of two room anchors, and most public requests wait on initDone before they act.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

using Debug = UnityEngine.Debug;

using BraneRex;
using BraneRex.UnityRenderer;


using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Events;


using RootMotion.FinalIK;


using Pathfinding;

#pragma warning disable 618


public class RoleController : MonoBehaviour
{
    public Role role { get; private set; }
    public string roleID
    {
        // Reads through role, so this and the other role-backed getters throw a
        // NullReferenceException until InitRoleAsync assigns role.
        get => role.roleID;
    }
    public BSGeneratorMode mode { get; private set; }
    public bool isFaceupMode
    {
        // mode is copied from InitRoleData at the start of init and decides whether the avatar is
        // built from the facepup or the expression blend-shape set.
        get => mode == BSGeneratorMode.ElnoriaFacepup;
    }
    /// <summary>
    /// Only SetVisibleAsync changes this flag; SetVisiableNow only reparents. During a first init
    /// it is still false, so the role starts in the Invisible animation mode.
    /// </summary>
    public bool isVisible { get; private set; }
    /// <summary>
    /// Cleared at the start of InitRoleAsync and set only at its successful end. Either failure
    /// path leaves it false, so every coroutine waiting on it keeps waiting.
    /// </summary>
    public bool initDone { get; private set; }
    public Avatar avatar { get; private set; }
    public SuitupController suituper { get; private set; }

    public RoleRenderBase renderController { get; set; }
    public RoleAnimController animController { get; set; }
    public BlendShapeGeneratorBase bsGenerator { get => role.bsGenerator; }
    public RoomController roomer { get => role.roomer; }
    public FaceTrackerBase currentTracker { get => role.tracker; }

    /// <summary>
    /// Receives the stored isVisible. It is raised by SetVisiableNow when the parent actually
    /// changes, and again by SetVisibleAsync.
    /// </summary>
    public DelegateE.BoolDelegate onVisibleChange;
    public DelegateE.VoidDelegate onFakeBoneUpdate;

    [Header("网格根节点")] public Transform meshs_root;
    [Header("骨骼根节点")] public Transform bones_root;
    public Transform fake_bones_root;

    [Header("特殊骨骼")]
    public Transform eyeL_bone;
    public Transform eyeR_bone;
    public Transform head_bone;
    public Transform head_rotate_bone;

    public Transform right_shoulder_bone;
    public Transform left_shoulder_bone;

    [Header("胸")]
    public Transform chestL_bone;
    public Transform chestR_bone;

    public DynamicBone chestDynamicBone;

    [Header("Head旋转偏移")]
    public Vector3 headRotateCenterDelta;//旋转偏移

    [Header("头部旋转骨骼")]
    public Transform[] rotate_head_bones;
    [Header("头部旋转系数")]
    public Vector3[] ROTATE_WEIGHT;
    public Vector3[] ROTATE_LIMIT;
    public Vector3[] ROTATE_Origin;

    [Header("SkinnedMeshRenderer")]
    public SkinnedMeshRenderer head_smr;
    public SkinnedMeshRenderer eyeL_smr;
    public SkinnedMeshRenderer eyeR_smr;
    public SkinnedMeshRenderer tooth_smr;

    [Header("IK")]
    public FullBodyBipedIK fullBodyBipedIK;
    public FBBIKHeadEffector fbbikHeadEffector;

    public Vector3 HEAD_TRANSLATE_WEIGHT = new Vector3(0.5f, 1f, 1f);
    public Vector3 HEAD_TRANSLATE_LIMIT_MAX = new Vector3(36f, 0f, 36f);
    public Vector3 HEAD_TRANSLATE_LIMIT_MIN = new Vector3(-36f, 0f, -36f);

    public float FACE_DISTANCE_MAX = 400.0f;
    public float FACE_DISTANCE_MIN = 300.0f;

    // 骨骼跟踪者
    public BoneTracker[] BONE_TRACKERS;

    public BoneTracker rightHandTracker;
    public BoneTracker leftHandTracker;

    [Header("Clips")] public int[] broingClipIDs;
    public int[] randomActionClipIDs;

    public SkinnedMeshRenderer testSMR;

    private float chestSize = 1.0f;
    /// <summary>
    /// One local Euler angle per entry of rotate_head_bones, sampled once from the idle pose.
    /// </summary>
    public Vector3[] orgHeadRootRotates { get; private set; }
    /// <summary>
    /// Name-keyed lookups built by InitBones. When two bones share a name, only the first one is
    /// kept.
    /// </summary>
    public Dictionary<string, Transform> bonesMap { get; private set; }
    public Dictionary<string, Transform> fakeBonesMap { get; private set; }
    /// <summary>
    /// An editable deep copy of role.roleData. All edits land here until SaveConfig copies them
    /// back.
    /// </summary>
    public BaseRoleData runtimeRoleData { get; private set; }

    private Animator animator;
    private RolePortraitShotcut portraitShotcuter;

    /// <summary>
    /// Only ever set to true here; nothing in this class clears it.
    /// </summary>
    private bool roleBundleChanged = false;
    /// <summary>
    /// Held while init runs so OnDestroy can report an unfinished load. It stays set after a failed
    /// init, so a later destroy reports LoadFinish(false).
    /// </summary>
    private InitRoleData currentInitRoleData;

    /// <summary>
    /// Each step depends on the ones before it. The animator must exist before the head rotations
    /// are sampled, and the renderer must exist before the avatar, whose facepup branch calls
    /// renderController.UpdateExpression. On avatar or outfit failure, only initCallback(false) is
    /// raised. initRoleData.LoadFinish(true) runs only on full success.
    /// </summary>
    public IEnumerator InitRoleAsync(Role role, InitRoleData initRoleData, Action<bool> initCallback)
    {
        Stopwatch watch_initRole = new Stopwatch();
        Stopwatch watch0 = new Stopwatch();
        Stopwatch watch2 = new Stopwatch();
        watch_initRole.Start();
        watch0.Start();
        watch2.Start();

        //初始化相关数据
        LayerE.SetLayer(meshs_root, 9, false);
        currentInitRoleData = initRoleData;
        this.role = role;
        initDone = false;
        mode = initRoleData.mode;

        // Copied first because later steps and HasModify read runtimeRoleData rather than
        // role.roleData.
        InitRuntimeData(role.roleData);

        DebugE.LogStopwatch("watch2", watch2); watch2.Restart();

        //初始化骨骼相关数据
        InitBones();

        DebugE.LogStopwatch("watch2", watch2); watch2.Restart();
        //初始化Animator;
        yield return StartCoroutine(InitAnimator());

        DebugE.LogStopwatch("watch2", watch2); watch2.Restart();
        //初始化脑袋相关数据
        InitOrgHeadRootRotates();

        //初始化表情执行器
        InitRoleRender();

        DebugE.LogStopwatch("watch2", watch2); watch2.Restart();
        watch0.Stop();
        DebugE.LogStopwatch("watch0", watch0);
        bool done = false;
        bool avaterInitSuc = false;
        yield return StartCoroutine(InitAvatarAsync((suc) =>
        {
            if (runtimeRoleData.pupil_scale == 0)
            {
                runtimeRoleData.pupil_scale = runtimeRoleData.pupil_scale;
            }
            done = true;
            avaterInitSuc = suc;
        }));

        if (!avaterInitSuc)
        {
            DebugE.LogError("InitAvatarAsync失败");
            initCallback?.Invoke(false);
            yield break;
        }

        // A visible role resumes animController.lastAnimMode; any other role is put into the
        // Invisible mode.
        if (isVisible)
        {
            yield return StartCoroutine(animController.SetAnimatorAsync(animController.lastAnimMode, true));
        }
        else
        {
            yield return StartCoroutine(animController.SetAnimatorAsync(RoleAnimationMode.Invisible, true));
        }

        // The outfit coroutine is started without yield return, so the done flag is reset here and
        // polled with WaitUntil below.
        done = false;
        bool suitUpInitSuc = false;
        StartCoroutine(InitSuitupAsync((suc) =>
        {
            suitUpInitSuc = suc;
            done = true;
        }));

        yield return new WaitUntil(() => done);

        if (!suitUpInitSuc)
        {
            DebugE.LogError("InitSuitupAsync失败");
            initCallback?.Invoke(false);
            yield break;
        }


        // Only a visible role is moved under the visible anchor and has its rotation disabled and
        // reset.
        if (isVisible)
        {
            SetVisiableNow(true);
            role.ActiveRotate(false);
            role.ResetRotate();
        }
        //生成职业头像
        if (initRoleData.needHeadPortait)
        {
            GenerateRolePortrait(initRoleData.portraitWidth, initRoleData.portraitHeight, initRoleData.portraitCallback);
        }


        // After a frame has passed with the new outfit parts, rotation and expression are reset
        // again.
        yield return UnityE.endOfFrame;
        if (isVisible)
        {
            role.ResetRotate();

            renderController.ResetExpressionAndRotation();
        }

        // Cleared before initDone is set, so OnDestroy will not report this load a second time.
        currentInitRoleData = null;
        watch_initRole.Stop();
        DebugE.LogStopwatch("Role角色初始化时长", watch_initRole);
        initDone = true;
        initRoleData.LoadFinish(true, "");
        initCallback?.Invoke(true);
    }

    /// <summary>
    /// The binary-formatter deep copy keeps edits to runtimeRoleData away from role.roleData.
    /// Calling it again, as ReinitSuitup does, throws away any unsaved edits.
    /// </summary>
    private void InitRuntimeData(BaseRoleData origin)
    {
        runtimeRoleData = origin.DeepCopyByBinaryFormatter();
    }


    /// <summary>
    /// GetComponentsInChildren also returns the root itself, so the root is mapped too.
    /// Dictionary.Add throws on a duplicate name; that exception is logged and the loop goes on,
    /// keeping the first bone. Both maps are rebuilt from scratch on every call.
    /// </summary>
    private void InitBones()
    {
        bonesMap = new Dictionary<string, Transform>();
        Transform[] bones = bones_root.GetComponentsInChildren<Transform>();

        for (int i = 0; i < bones.Length; i++)
        {
            try
            {
                bonesMap.Add(bones[i].name, bones[i]);
            }
            catch (Exception e)
            {
                DebugE.LogException(e);
            }
        }

        fakeBonesMap = new Dictionary<string, Transform>();
        bones = fake_bones_root.GetComponentsInChildren<Transform>();

        for (int i = 0; i < bones.Length; i++)
        {
            try
            {
                fakeBonesMap.Add(bones[i].name, bones[i]);
            }
            catch (Exception e)
            {
                DebugE.LogException(e);
            }
        }
    }

    /// <summary>
    /// The Animator on this GameObject is cached once, but a new RoleAnimController component is
    /// added on every call. That controller then starts in the Normal mode.
    /// </summary>
    private IEnumerator InitAnimator()
    {
        Stopwatch watch3 = new Stopwatch();
        watch3.Start();

        if (animator == null)
        {
            animator = GetComponent<Animator>();
        }

        animController = gameObject.AddComponent<RoleAnimController>();
        animController.Init(role, this);

        DebugE.LogStopwatch("watch3", watch3);
        watch3.Restart();

        yield return StartCoroutine(animController.SetAnimatorAsync(RoleAnimationMode.Normal, true));

        DebugE.LogStopwatch("watch3", watch3);
        watch3.Stop();
    }

    /// <summary>
    /// Runs once only. Play at normalized time 0.1 followed by Update(0) applies the idle pose
    /// without advancing time. The animator is then left disabled, and the pose angles are
    /// recorded. An empty rotate_head_bones yields a zero-length array, so a later call samples
    /// again.
    /// </summary>
    private void InitOrgHeadRootRotates()
    {
        if (orgHeadRootRotates != null && orgHeadRootRotates.Length > 0)
        {
            return;
        }
        animator.enabled = true;
        animator.Play("idle", 0, .1f);
        animator.Update(0);
        animator.enabled = false;
        orgHeadRootRotates = new Vector3[rotate_head_bones.Length];
        for (int i = 0; i < rotate_head_bones.Length; i++)
        {
            orgHeadRootRotates[i] = rotate_head_bones[i].localEulerAngles;
        }
    }

    /// <summary>
    /// An existing renderer is kept and is not re-initialised. An unknown trackerType is logged and
    /// falls back to UnityRoleRender.
    /// </summary>
    private void InitRoleRender()
    {
        if (renderController != null) return;

        switch (role.trackerType)
        {
            case FaceTrackerType.ElnoriaOfUnity:
                renderController = new UnityRoleRender();
                break;
            case FaceTrackerType.ElnoriaOfAndroid:
                renderController = new AndroidRoleRender();
                break;
            case FaceTrackerType.ElnoriaOfiOS:
                renderController = new IOSRoleRender();
                break;
            case FaceTrackerType.ARKit:
                renderController = new ARKitRoleRender();
                break;
            default:
                DebugE.LogError("请检查trackerType是否正确！RoleController.InitRoleRender:" + role.trackerType);
                renderController = new UnityRoleRender();
                break;
        }

        renderController.Init(role, this);
    }

    /// <summary>
    /// The Avatar is created once and reused. It is given face, tooth, left-eye and right-eye
    /// weight arrays with the matching count from the facepup or expression set. In facepup mode,
    /// the saved base_face_bs is then applied through the renderer.
    /// </summary>
    private IEnumerator InitAvatarAsync(Action<bool> callback)
    {
        Stopwatch watch_initAvata = new Stopwatch();
        watch_initAvata.Start();

        if (avatar == null)
        {
            avatar = new Avatar();
            avatar.InitRoleController(this);
        }
        {
            bool sex = this.role.sex;
            if (mode == BSGeneratorMode.ElnoriaFacepup)
            {
                float[] faceBS = bsGenerator.GetFacepupBlendShapeData(BlendShapeType.Face);
                float[] toothBS = bsGenerator.GetFacepupBlendShapeData(BlendShapeType.Tooth);
                float[] eyeLBS = bsGenerator.GetFacepupBlendShapeData(BlendShapeType.EyeL);
                float[] eyeRBS = bsGenerator.GetFacepupBlendShapeData(BlendShapeType.EyeR);

                yield return StartCoroutine(avatar.InitThisAvatarAsync(sex, bsGenerator.Faceup_Blendshape_Count,
                                                                       faceBS, toothBS, eyeLBS, eyeRBS));
            }
            else
            {
                float[] faceBS = bsGenerator.GetExpressionBlendShapeData(BlendShapeType.Face);
                float[] toothBS = bsGenerator.GetExpressionBlendShapeData(BlendShapeType.Tooth);
                float[] eyeLBS = bsGenerator.GetExpressionBlendShapeData(BlendShapeType.EyeL);
                float[] eyeRBS = bsGenerator.GetExpressionBlendShapeData(BlendShapeType.EyeR);


                yield return StartCoroutine(avatar.InitThisAvatarAsync(sex, bsGenerator.Expression_Blendshape_Count,
                                                                       faceBS, toothBS, eyeLBS, eyeRBS));
            }
        }

        if (mode == BSGeneratorMode.ElnoriaFacepup)
        {
            if (runtimeRoleData.base_face_bs != null)
                renderController.UpdateExpression(runtimeRoleData.base_face_bs);
        }
        watch_initAvata.Stop();
        DebugE.LogStopwatch("Role Avatar初始化时长", watch_initAvata);


        callback?.Invoke(true);
    }

    /// <summary>
    /// The SuitupController is created once. Its success flag is passed straight to callback after
    /// the timing log.
    /// </summary>
    private IEnumerator InitSuitupAsync(Action<bool> callback)
    {
        Stopwatch watch_initAvata = new Stopwatch();
        watch_initAvata.Start();
        if (suituper == null)
        {
            suituper = new SuitupController(role, this);
        }
        yield return StartCoroutine(suituper.AutoSuitupAll((suitUpSuccess) =>
        {
            watch_initAvata.Stop();
            DebugE.LogStopwatch("Role 配饰初始化时长", watch_initAvata);
            callback?.Invoke(suitUpSuccess);
        }));
    }

    /// <summary>
    /// When nothing differs from role.roleData, this reports success at once without reloading
    /// anything. Otherwise the runtime copy is rebuilt from the saved data and the outfit is
    /// reloaded to match.
    /// </summary>
    public void ReinitSuitup(Action<bool> callback = null)
    {
        if (!HasModify())
        {
            callback?.Invoke(true);
            return;
        }

        InitRuntimeData(role.roleData);

        // The role is hidden while outfit parts reload and returned to its visibility state even if loading failed.
        SetVisiableNow(false);
        StartCoroutine(InitSuitupAsync((suc) =>
        {
            SetVisiableNow(isVisible);
            callback?.Invoke(suc);
        }));
    }

    public void SetRoleBundleChanged()
    {
        roleBundleChanged = true;
    }

    public bool HasRoleBundleChanged()
    {
        return roleBundleChanged;
    }

    /// <summary>
    /// Compares the runtime copy against the saved data through RoleConfiger.
    /// </summary>
    public bool HasModify()
    {
        return RoleConfiger.HasRoleDataModify(runtimeRoleData, role.roleData);
    }

    /// <summary>
    /// A null runtime array counts as unchanged. A null saved array or a length mismatch counts as
    /// changed. Otherwise the first exact float mismatch decides; for example, runtime {0, 0.5}
    /// against saved {0, 0.4} differs at index 1 and returns true.
    /// </summary>
    public bool HasFaceupModify()
    {
        float[] selfBS = runtimeRoleData.base_face_bs;
        float[] targetBS = role.roleData.base_face_bs;

        if (selfBS == null) return false;
        if (targetBS == null)
        {
            DebugE.Log("Faceup is Modified: targetBS == null");
            return true;
        }
        if (selfBS.Length != targetBS.Length)
        {
            DebugE.Log("Faceup is Modified: selfBS.Length != targetBS.Length");
            return true;
        }

        for (int i = 0; i < targetBS.Length; i++)
        {
            if (targetBS[i] != selfBS[i])
            {
                DebugE.LogFormat("Faceup is Modified: \nIndex:{0} \nNew:{1} \nOld:{2}",
                                i, selfBS.ConvertToString(), targetBS.ConvertToString());
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The snapshot is taken before the asynchronous face save, so edits made while it runs are not
    /// written back. Fields are copied only when suc is true.
    /// </summary>
    public void SaveConfig(Action<bool, bool> callback)
    {
        BaseRoleData needSaveData = runtimeRoleData.DeepCopyByBinaryFormatter();
        SaveFaceupData((suc, refresh) =>
        {
            if (suc)
            {
                SaveRoleDataModify(needSaveData);
            }

            callback?.Invoke(suc, refresh);
        });
    }

    /// <summary>
    /// With no face change this reports (true, false). With a change, both flags equal the
    /// generator's result, so a caller refreshes only after a successful save.
    /// </summary>
    public void SaveFaceupData(Action<bool, bool> callback)
    {
        if (HasFaceupModify())
        {
            DebugE.LogFormat("SaveFaceupData:{0}", runtimeRoleData.base_face_bs.ConvertToString());
            bsGenerator.SaveFaceupWeight(runtimeRoleData.base_face_bs, (suc) =>
            {
                callback?.Invoke(suc, suc);
            });
            return;
        }
        callback?.Invoke(true, false);
    }

    /// <summary>
    /// With no face change, the origin bytes are returned unchanged. Otherwise element 0 of
    /// base_face_bs is dropped; a count of 50 sends indices 1 to 49 as a 49-element array.
    /// Array.Copy throws if base_face_bs is shorter than Faceup_Blendshape_Count. A non-empty error
    /// string from either path yields null.
    /// </summary>
    public void GetCurrentFaceupBundle(Action<byte[]> callback)
    {
        if (callback == null) return;

        bool hasFaceupModify = HasFaceupModify();
        byte[] originBytes = bsGenerator.GetOriginBytes();

        if (hasFaceupModify)
        {
            int countExcludeFirst = bsGenerator.Faceup_Blendshape_Count - 1;
            float[] bsExcludeFirst = new float[countExcludeFirst];
            Array.Copy(runtimeRoleData.base_face_bs, 1, bsExcludeFirst, 0, countExcludeFirst);

            // faceupDataSaveMode chooses between processing on this device through P2AWorker and
            // the networked call below.
            if (GameConfig.Ins.baseConfig.faceupDataSaveMode == FaceupDataSaveMode.WithProcess)//本地
            {
                P2AWorker.P2AProcessHeadFacePup(originBytes, bsExcludeFirst, (outputbytes, outputstr) =>
                {
                    if (!string.IsNullOrEmpty(outputstr))
                    {
                        DebugE.LogError("SaveFaceupWeight: " + outputstr);
                        callback?.Invoke(null);
                    }
                    else
                    {
                        callback(outputbytes);
                    }
                });
            }
            else//自动化时
            {
                // sex true maps to Male. The enum's integer value is sent as a string.
                Gender gender = (role.sex == true) ? Gender.Male : Gender.Female;
                // Started on Global's MonoBehaviour rather than on this one, so destroying this
                // role does not stop the request.
                Global.Ins.mono.StartCoroutine(NetWorkerManager.Ins.zendalor.GetFacepupBundle(originBytes, "head.bundle", ((int)gender).ToString(), bsExcludeFirst, (outputbytes, outputstr) =>
                {
                    if (!string.IsNullOrEmpty(outputstr))
                    {
                        DebugE.LogError("SaveFaceupWeight: " + outputstr);
                        callback?.Invoke(null);
                    }
                    else
                    {
                        callback(outputbytes);
                    }
                }, "", ""));

            }
        }
        else
        {
            callback(originBytes);
        }
    }

    /// <summary>
    /// Does nothing before init completes, because renderController may not exist yet.
    /// </summary>
    public void ResetRoleState()
    {
        if (!initDone) return;

        role.ResetRotate();

        renderController.ResetExpressionAndRotation();
    }

    public void OnClick()
    {
        if (animController != null)
        {
            animController.OnClickRole();
        }
    }

    /// <summary>
    /// The animator is cross-faded to idle and frozen after one frame, so the shot shows a still
    /// pose. A child copy of the role camera is set to the portrait stand pose and renders once
    /// into a temporary 24-bit-depth, 4x MSAA, sRGB texture of the requested size. The animator's
    /// earlier enabled state is then restored.
    /// </summary>
    IEnumerator PortraitShotcut(int width, int height, Action<Texture2D> callback)
    {
        bool lastAnistate = animator.enabled;
        if (animator != null)
        {
            animator.CrossFade("idle", 0);
            yield return new WaitForEndOfFrame();
            animator.enabled = false;
        }
        GameObject cameraDump = new GameObject("_RolePortraitShotcutCamera")
        {
            transform =
                {
                    parent = role.roleCamera.transform
                }
        };

        Camera cameraCpy = cameraDump.AddComponent<Camera>();
        cameraCpy.CopyFrom(role.roleCamera.cam);
        cameraDump.transform.localPosition = CameraStandConfig.Ins.GetCameraPosition(RoleCameraLookPosition.HalfForPortrait);
        cameraDump.transform.localEulerAngles = CameraStandConfig.Ins.GetCameraRotation(RoleCameraLookPosition.HalfForPortrait);

        role.ResetRotate();
        Texture2D headTex = null;

        RenderTexture lastTex = cameraCpy.targetTexture;
        var desc = new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, 24);
        desc.sRGB = true;
        desc.msaaSamples = 4;
        cameraCpy.targetTexture = RenderTexture.GetTemporary(desc);

        // The wall is sized to the requested width by 1.7777778 times the height; a 512 by 512
        // portrait gives a wall of about 512 by 910.2.
        role.roomer.ResizeWall(new Vector2(width, height * 1.7777778f), cameraCpy);

        cameraCpy.Render();
        headTex = cameraCpy.targetTexture.RenderTexToTex2D();

        // The previous target is restored before the camera is destroyed; the temporary render
        // texture taken from GetTemporary is released here.
        RenderTexture.ReleaseTemporary(cameraCpy.targetTexture);
        cameraCpy.targetTexture = lastTex;
        GameObject.DestroyImmediate(cameraCpy.gameObject);
        // Returns the wall to automatic sizing once the temporary camera is gone.
        role.roomer.AutoResizeWall(false);
        if (animator != null)
        {
            animator.enabled = lastAnistate;
        }
        callback?.Invoke(headTex);

    }

    /// <summary>
    /// 更新角色头像
    /// </summary>
    public void GenerateRolePortrait(int width, int height, Action<string> callback)
    {
        Stopwatch watch1 = new Stopwatch();
        watch1.Start();
        // The coroutine runs on this component. The JPG is written under "portrait" with roleID,
        // and the resulting path is passed to callback.
        StartCoroutine(PortraitShotcut(width, height, (headTex) =>
        {
            string filePath = RoleConfigLoader.WriteJPG(headTex.EncodeToJPG(), "portrait", roleID);
            watch1.Stop();
            DebugE.LogStopwatch("Role 生成头像时长", watch1);
            callback?.Invoke(filePath);
        }));
    }



    /// <summary>
    /// The change is deferred until initDone, so it can be requested during loading.
    /// </summary>
    public void SetAnimator(RoleAnimationMode mode)
    {
        StartCoroutine(SetAnimatorAfterLoadAsync(mode));
    }



    /// <summary>
    /// Picks role_pinker or role_pinker_invisible and returns early when already parented there, so
    /// the event fires only on an actual move. It does not change isVisible.
    /// </summary>
    public void SetVisiableNow(bool visible)
    {
        Transform targetParent = visible ? roomer.role_pinker : roomer.role_pinker_invisible;
        if (transform.parent == targetParent) return;

        UnitySE.SetParentForce(gameObject, targetParent);

        onVisibleChange?.Invoke(isVisible);

    }

    /// <summary>
    /// Deferred until initDone, through SetVisibleAsync.
    /// </summary>
    public void SetVisiable(bool visible, Action downCallback = null)
    {
        StartCoroutine(SetVisibleAsync(visible, downCallback));
    }

    public int GetACCPartType(ACCPart part)
    {
        return ACCPartE.GetACCPartType(runtimeRoleData, part);
    }

    /// <summary>
    /// Only Wall and Floor are handled; any other part is ignored. The value goes into the runtime
    /// copy, so it counts as an unsaved change.
    /// </summary>
    public void SetRoomPartType(RoomPart part, int ID)
    {
        switch (part)
        {
            case RoomPart.Wall:
                runtimeRoleData.wall_type = ID;
                break;
            case RoomPart.Floor:
                runtimeRoleData.floor_type = ID;
                break;
        }

    }

    /// <summary>
    /// Waits for init plus one end-of-frame. Disabling tracking also resets the expression and
    /// rotation.
    /// </summary>
    public IEnumerator RigiestTrackeEventAfterInit(bool rigiestEnable)
    {
        yield return new WaitUntil(() => initDone);
        yield return new WaitForEndOfFrame();

        if (rigiestEnable)
        {
            renderController.RigiestTrackeEvent();
        }
        else
        {
            renderController.UnrigiestTrackeEvent();
            renderController.ResetExpressionAndRotation();
        }
    }

    /// <summary>
    /// A null callback is ignored. A non-null one fires only once init succeeds.
    /// </summary>
    public void OnLoadDone(Action callback)
    {
        if (callback == null) return;
        StartCoroutine(OnLoadDoneAsync(callback));
    }

    IEnumerator OnLoadDoneAsync(Action callback)
    {
        if (callback == null) yield break;
        yield return new WaitUntil(() => initDone);
        callback.Invoke();
    }

    IEnumerator SetAnimatorAfterLoadAsync(RoleAnimationMode mode)
    {
        yield return new WaitUntil(() => initDone);
        yield return StartCoroutine(animController.SetAnimatorAsync(mode));
    }

    /// <summary>
    /// The animation switch is started without waiting, so downCallback can run before it finishes.
    /// onVisibleChange can fire twice here: once from SetVisiableNow when the parent changed, and
    /// once below.
    /// </summary>
    private IEnumerator SetVisibleAsync(bool visible, Action downCallback = null)
    {
        yield return new WaitUntil(() => initDone);

        this.isVisible = visible;
        SetVisiableNow(isVisible);

        if (isVisible)
        {
            role.ResetRotate();
            StartCoroutine(animController.SetAnimatorAsync(animController.lastAnimMode));
        }
        else
        {
            StartCoroutine(animController.SetAnimatorAsync(RoleAnimationMode.Invisible));
        }

        onVisibleChange?.Invoke(isVisible);
        downCallback?.Invoke();
    }

    /// <summary>
    /// 射线检测，当前鼠标点下去的ui还是unity的模型
    /// </summary>
    private bool CheckIfClickUI()
    {
        // Falls back to the camera of any NGUI UICamera in the scene. It returns false when
        // neither camera exists.
        Camera uiCamera = UIManager.Ins.mainCanvas.uguiCamera;
        if (uiCamera == null)
        {
            UICamera ngui = FindObjectOfType<UICamera>();
            if (ngui == null) return false;
            uiCamera = ngui.GetComponent<Camera>();
        }
        RaycastHit raycastHit;
        Ray ray = uiCamera.ScreenPointToRay(Input.mousePosition);
        // Physics.Raycast reports the nearest hit, so true means the first collider under the
        // mouse is on the "NGUI" layer.
        if (Physics.Raycast(ray, out raycastHit))
        {
            if (raycastHit.collider != null && raycastHit.collider.gameObject.layer == LayerMask.NameToLayer("NGUI"))
            {
                return true;
            }
        }
        return false;
    }


    /// <summary>
    /// Uses reflection to copy every instance and static field, public and non-public, from the
    /// snapshot into role.roleData, except the listed names. Properties are not copied. A null
    /// value is skipped, so it never clears a saved field. A failing field is logged and the loop
    /// moves on.
    /// </summary>
    private void SaveRoleDataModify(BaseRoleData origin)
    {
        string[] skipFields = new string[] {
            "ID", "pupil_scale",
            "headMesh", "toothMesh", "eyeLMesh", "eyeRMesh",
            "eyes_scale", "eyes_offset"  };
        var fields = origin.GetType().GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        for (int i = 0; i < fields.Length; i++)
        {
            bool skip = false;
            for (int j = 0; j < skipFields.Length; j++)
            {
                if (fields[i].Name == skipFields[j])
                {
                    skip = true;
                    break;
                }
            }

            if (skip) continue;

            try
            {
                object newValue = fields[i].GetValue(origin);
                if (newValue == null) continue;
                fields[i].SetValue(role.roleData, newValue);
            }
            catch (Exception e)
            {
                DebugE.LogException(e);
            }
        }
    }

    /// <summary>
    /// When destroyed during or after a failed init, this reports LoadFinish with initDone, which
    /// is then false. The renderer is always told that the role is being destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (currentInitRoleData != null)
            currentInitRoleData.LoadFinish(initDone, "");

        if (renderController != null)
            renderController.OnSelfDestory();
    }
}
