/*
 * Drives an avatar's face from a face tracker: blendshape weight arrays are remapped through index
 * tables into the head, eye and tooth meshes, while head and eye rotations and head translation
 * are stored for per-frame bone updates. Init must run first: it hooks Update and LateUpdate into
 * MonoListener, records the rest pose, builds bone trackers, sizes the weight arrays for faceup or
 * expression mode and adds a RoleBSFixer. RigiestTrackeEvent then subscribes the tracker
 * callbacks. Starting tracking enables the head IK effector, and stopping, losing the face or a
 * visibility change resets the pose through ResetExpressionAndRotation.
 */
using System;
using System.Text;
using UnityEngine;
using DG.Tweening;

/// <summary>
/// 角色表现基类
/// </summary>
public abstract class RoleRenderBase
{
    #region 常量
    protected const string ROOT_BONE = "Root_M";
    protected const string EYEL_BONE = "Eye_L";
    protected const string EYER_BONE = "Eye_R";
    protected const string NECK_BONE = "Neck_M";
    protected const string BODY_NAME = "body";
    protected const string HEAD_NAME = "head";
    protected const string EYEL_NAME = "eyeL";
    protected const string EYER_NAME = "eyeR";
    protected const string TOOTH_NAME = "tooth";

    protected const string BSFixRules_NAME = "BSFixRules";
    #endregion

    /// <summary>
    /// Index tables read by OnUpdateFaceBS, indexed by blendshape id. Expression maps hold a
    /// 1-based source index, with 0 or less meaning skip. FaceupBSMap holds a 0-based index, with a
    /// negative value meaning skip.
    /// </summary>
    protected int[] ExpBSMap;
    protected int[] MirrorExpBSMap;
    protected int[] FaceupBSMap;
    protected int Expression_Blendshape_Count;
    protected int Faceup_Blendshape_Count;
    /// <summary>
    /// 当前使用的BS数量
    /// </summary>
    protected int current_Blendshape_Count { get; private set; }
    /// <summary>
    /// 当前BS的权重 
    /// </summary>
    protected float[] _blendShapeWeight;
    /// <summary>
    /// 当前映射好的BS数据，仅供读取用
    /// </summary>
    public float[] blendShapeWeight
    {
        // Returns the live array, not a copy, so readers see every later write by UpdateOneFaceBS.
        get
        {
            return _blendShapeWeight;
        }
    }

    /// <summary>
    /// Forced to 0 in faceup mode by OnIdentifyFace, which makes hasFace false there.
    /// </summary>
    protected int faceCount;
    protected int frameCount;
    protected bool hasFace
    {
        get { return faceCount > 0; }
    }
    //是否启用追脸骨骼变形效果
    protected bool enableFaceTrack;
    //陀螺仪
    protected bool enableGyro;

    //默认无表情时的BS数据
    protected float[] lastExpressionBS;
    /// <summary>
    /// All-zero array sized in Init. Pushed through OnUpdateFaceBS on reset in expression mode.
    /// </summary>
    protected float[] emptyFaceBS;

    protected Quaternion originRootBoneRotation = Quaternion.identity;
    //原始根骨骼的正向量（用于判断右手滚动的方向是前后还是左右转动）    
    protected Vector3 root_origin_forward = Vector3.one;

    /// <summary>
    /// Read from the controller on every access rather than cached.
    /// </summary>
    protected bool isFaceupMode { get { return rc.isFaceupMode; } }

    protected Role role;
    protected RoleController rc;

    //虚拟人脸修正插件
    protected RoleBSFixer bsFixer;
    protected SkinnedMeshRenderer headSMR { get { return rc.head_smr; } }
    protected SkinnedMeshRenderer eyeLSMR { get { return rc.eyeL_smr; } }
    protected SkinnedMeshRenderer eyeRSMR { get { return rc.eyeR_smr; } }
    protected SkinnedMeshRenderer toochSMR { get { return rc.tooth_smr; } }

    protected FaceTrackerBase faceTracker { get { return role.tracker; } }
    protected BaseRoleData roleData { get { return role.roleData; } }
    protected Transform fakeHeadBone { get { return rc.fakeBonesMap["Head"]; } }

    protected Quaternion lastEyeLRotation = Quaternion.identity;
    protected float eyesTweenerTime = 0.2f;
    protected Quaternion lastEyeRRotation = Quaternion.identity;

    protected BoneTracker eyeL_boneTracker;
    protected Tween eyeLTweener;
    protected BoneTracker eyeR_boneTracker;
    protected Tween eyeRTweener;

    //初始时的头部骨骼旋转值
    protected Vector3 lastHeadLocalEuler;
    protected Quaternion originHeadRotation = Quaternion.identity;
    /// <summary>
    /// lastHeadRotation is the value the head tween writes. lastAvailableHeadRotation is the last
    /// rotation accepted by UpdateAvailabHeadRotation and is replayed on reset. last_HeadRotation
    /// is that method's rate-limited state.
    /// </summary>
    protected Quaternion lastHeadRotation = Quaternion.identity;
    protected Quaternion lastAvailableHeadRotation = Quaternion.identity;
    protected Quaternion last_HeadRotation = Quaternion.identity;
    protected float headRotateTweenerTime = 0.2f;

    protected Vector3 lastAvailableHeadTranlation = Vector3.zero;
    protected Vector3 lastHeadTranslation = Vector3.zero;
    /// <summary>
    /// Vector3.one marks the base as not yet set, so the first head translation after a reset
    /// recomputes it.
    /// </summary>
    protected Vector3 headTranslationBase = Vector3.one;
    private Vector3 last_HeadTranslation = Vector3.zero;
    protected float headTranslateTweenerTime = 0.2f;

    protected BoneTracker head_boneTracker;
    protected Vector3[] originHeadBonesEuler;
    protected Tween headRotateTweener;
    /// <summary>
    /// Horizontal offset of the last head bone from the controller, with y zeroed in InitBaseState.
    /// </summary>
    protected Vector3 headTranslationBaseDelta;
    protected Tween headTranslateTweener;
    
    protected Quaternion right_shoulder_origin_rotation;
    protected Quaternion right_shoulder_origin_local_rotation;
    protected Quaternion left_shoulder_origin_rotation;
    protected Quaternion left_shoulder_origin_local_rotation;

    /// <summary>
    /// Keeps RigiestTrackeEvent from subscribing twice until UnrigiestTrackeEvent clears it.
    /// </summary>
    private bool hasRigiestTrackeEvent = false;

    //表情录制功能，按下录制键会收集所以BS权重值并生成txt日志
    protected bool recordBSEnable = false;
    protected StringBuilder bsSB = new StringBuilder();

    /// <summary>
    /// Order matters: the rest pose is read before any tracking moves the bones. In faceup mode a
    /// saved base face is cloned only when its length matches the count; for example, 49 saved
    /// values against a count of 50 gives a fresh zero array.
    /// </summary>
    public virtual void Init(Role role , RoleController controller)
    {
        this.role = role;
        this.rc = controller;

        // The HasDelegate checks keep a repeated Init from adding the same handler twice.
        if (!MonoListener.onMonoUpdate.HasDelegate(Update))
        {
            MonoListener.onMonoUpdate += Update;
        }

        if (!MonoListener.onMonoLateUpdate.HasDelegate(LateUpdate))
        {
            MonoListener.onMonoLateUpdate += LateUpdate;
        }

        if (!rc.onVisibleChange.HasDelegate(OnVisibleChange))
        {
            rc.onVisibleChange += OnVisibleChange;
        }

        InitBaseState();
        InitBoneTracker();

        if (isFaceupMode)
        {
            this.current_Blendshape_Count = Faceup_Blendshape_Count;

            //载入基础表情
            if (roleData.base_face_bs == null || roleData.base_face_bs.Length != current_Blendshape_Count)
            {
                _blendShapeWeight = new float[current_Blendshape_Count];
            }
            else
            {
                _blendShapeWeight = (float[])roleData.base_face_bs.Clone();
            }
        }
        else
        {
            this.current_Blendshape_Count = Expression_Blendshape_Count;

            _blendShapeWeight = new float[current_Blendshape_Count];
        }

        emptyFaceBS = new float[current_Blendshape_Count];

        bsFixer = rc.gameObject.AddComponent<RoleBSFixer>();
        bsFixer.Init(current_Blendshape_Count);
    }

    //获取原始状态下的骨骼旋转值
    private void InitBaseState()
    {
        //获取头部骨骼的初始状态
        Transform[] head_bones = this.rc.rotate_head_bones;
        // The last entry of rotate_head_bones is taken as the head, so the array must not be
        // empty.
        originHeadBonesEuler = new Vector3[head_bones.Length];
        for (int i = 0; i < head_bones.Length; i++)
        {
            originHeadBonesEuler[i] = head_bones[i].localEulerAngles;
        }
        originHeadRotation = head_bones[head_bones.Length - 1].rotation;

        originRootBoneRotation = rc.bones_root.rotation;

        root_origin_forward = rc.bones_root.forward;

        right_shoulder_origin_rotation = rc.right_shoulder_bone.rotation;
        left_shoulder_origin_rotation = rc.left_shoulder_bone.rotation;
        right_shoulder_origin_local_rotation = rc.right_shoulder_bone.localRotation;
        left_shoulder_origin_local_rotation = rc.left_shoulder_bone.localRotation;

        headTranslationBaseDelta = head_bones[head_bones.Length - 1].position - rc.transform.position;
        headTranslationBaseDelta.y = 0;
    }

    private void InitBoneTracker()
    {
        eyeL_boneTracker = BoneTracker.CreateBoneTracker(rc.eyeL_bone);
        eyeR_boneTracker = BoneTracker.CreateBoneTracker(rc.eyeR_bone);

        // The head tracker wraps the last entry of BONE_TRACKERS, the same bone
        // UpdateFakeHeadIKRotation moves last.
        head_boneTracker = BoneTracker.CreateBoneTracker(rc.BONE_TRACKERS[rc.BONE_TRACKERS.Length - 1].transform);
    }


    /// <summary>
    /// 更新表情
    /// </summary>
    /// <param name="bsWeight"></param>
    public void UpdateExpression(float[] bsWeight)
    {
        // Public entry points that feed weights straight into the mapping and per-id paths, with
        // no check that tracking is enabled.
        OnUpdateFaceBS(bsWeight);
    }

    /// <summary>
    /// 更新表情
    /// </summary>
    /// <param name="bsID"></param>
    /// <param name="weight"></param>
    public void UpdateExpression(int bsID, float weight)
    {
        UpdateOneFaceBS(bsID, weight);
    }

    /// <summary>
    /// Does nothing without a tracker or when already registered. After subscribing it replays a
    /// track start and the tracker's current face count, so a tracker that is already running is
    /// picked up.
    /// </summary>
    public void RigiestTrackeEvent()
    {
        if (faceTracker != null && !hasRigiestTrackeEvent)
        {
            hasRigiestTrackeEvent = true;

            if (!faceTracker.onStartTrack.HasDelegate(OnStartFaceTrack))
            {
                faceTracker.onStartTrack += OnStartFaceTrack;
            }

            if (!faceTracker.onStopTrack.HasDelegate(OnStopFaceTrack))
            {
                faceTracker.onStopTrack += OnStopFaceTrack;
            }

            if (!faceTracker.onIdentifyFace.HasDelegate(OnIdentifyFace))
            {
                faceTracker.onIdentifyFace += OnIdentifyFace;
            }

            if (!faceTracker.onExpressionUpdate.HasDelegate(OnUpdateFaceBS))
            {
                faceTracker.onExpressionUpdate += OnUpdateFaceBS;
            }

            if (!faceTracker.onEyesRotationUpdate.HasDelegate(OnUpdateEyesRotation))
            {
                faceTracker.onEyesRotationUpdate += OnUpdateEyesRotation;
            }

            if (!faceTracker.onHeadRotationUpdate.HasDelegate(OnUpdateHeadRotation))
            {
                faceTracker.onHeadRotationUpdate += OnUpdateHeadRotation;
            }

            if (!faceTracker.onHeadTranslationUpdate.HasDelegate(OnUpdateHeadTranslation))
            {
                faceTracker.onHeadTranslationUpdate += OnUpdateHeadTranslation;
            }

            int faceCount = faceTracker.faceCount;
            OnStartFaceTrack();
            OnIdentifyFace(faceCount);
        }
    }

    public void UnrigiestTrackeEvent()
    {
        // Removing a handler that was never added is a no-op for C# delegates, so this can run at
        // any time.
        hasRigiestTrackeEvent = false;

        if (faceTracker != null)
        {
            faceTracker.onStartTrack -= OnStartFaceTrack;
            faceTracker.onStopTrack -= OnStopFaceTrack;
            faceTracker.onIdentifyFace -= OnIdentifyFace;

            faceTracker.onExpressionUpdate -= OnUpdateFaceBS;
            faceTracker.onEyesRotationUpdate -= OnUpdateEyesRotation;
            faceTracker.onHeadRotationUpdate -= OnUpdateHeadRotation;
            faceTracker.onHeadTranslationUpdate -= OnUpdateHeadTranslation;
        }
    }

    /// <summary>
    /// Pushes the rest weights, replays the last accepted head pose and identity eyes through the
    /// virtual callbacks (which ignore them without a loaded avatar or a face), then clears the
    /// head state. The translation base goes back to its Vector3.one marker.
    /// </summary>
    public void ResetExpressionAndRotation()
    {
        if (isFaceupMode)
        {
            OnUpdateFaceBS(roleData.base_face_bs);
        }
        else
        {
            OnUpdateFaceBS(emptyFaceBS);
        }

        OnUpdateHeadRotation(lastAvailableHeadRotation);
        OnUpdateHeadTranslation(lastAvailableHeadTranlation);
        OnUpdateEyesRotation(Quaternion.identity);

        lastHeadRotation = Quaternion.identity;
        lastHeadTranslation = Vector3.zero;
        headTranslationBase = Vector3.one;
    }

    public void OnSelfDestory()
    {
        UnrigiestTrackeEvent();

        MonoListener.onMonoLateUpdate -= LateUpdate;
        MonoListener.onMonoUpdate -= Update;
    }
    #region 人脸跟踪系列回调
    protected virtual void OnIdentifyFace(int faceCount)
    {
        if (isFaceupMode)
        {
            faceCount = 0;
        }

        this.faceCount = faceCount;

        // When the face is lost during tracking, the last accepted pose is cleared unless the
        // camera is at the Half position, so the reset returns the head to neutral in every other
        // camera position.
        if (enableFaceTrack && !hasFace)
        {
            if (role.roleCamera.currentRoleCamPos != RoleCameraLookPosition.Half)
            {
                lastAvailableHeadTranlation = Vector3.zero;
                lastAvailableHeadRotation = Quaternion.identity;
            }

            ResetExpressionAndRotation();
        }
    }

    protected virtual void OnStartFaceTrack()
    {
        // The head IK effector is enabled here and disabled in OnStopFaceTrack, and
        // UpdateHeadEffector only moves it while enabled.
        enableFaceTrack = true;

        //开启FullBody人脸IK
        if (!rc.fbbikHeadEffector.enabled)
        {
            rc.fbbikHeadEffector.enabled = true;
        }
    }

    protected virtual void OnStopFaceTrack()
    {
        //停止tween
        headRotateTweener.Kill();
        headTranslateTweener.Kill();
        eyeLTweener.Kill();
        eyeLTweener.Kill();

        // Clearing the last accepted pose before resetting makes ResetExpressionAndRotation replay
        // a neutral head.
        enableFaceTrack = false;
        lastAvailableHeadTranlation = Vector3.zero;
        lastAvailableHeadRotation = Quaternion.identity;

        //复位表现
        ResetExpressionAndRotation();

        //关闭FullBody人脸IK
        if (rc.fbbikHeadEffector.enabled)
        {
            rc.fbbikHeadEffector.enabled = false;
        }
    }

    protected virtual void OnVisibleChange(bool visible)
    {
        ResetExpressionAndRotation();
    }
    #endregion

    #region 追脸系列 BS映射暂时放在这里
    /// <summary>
    /// 更新所有表情BS
    /// </summary>
    /// <param name="bsWeight"></param>
    protected virtual void OnUpdateFaceBS(float[] bsWeight)
    {
        if (!rc.avatar.loadFinished)
        {
            return;
        }

        if (bsWeight == null)
        {
            return;
        }

        int bsIndex;
        // Id 0 is never written. For example, unmirrored in expression mode with ExpBSMap[5] = 3,
        // id 5 takes bsWeight[2]. In faceup mode with FaceupBSMap[5] = 3, it takes bsWeight[3].
        // The maps must cover current_Blendshape_Count entries, and bsWeight must cover every
        // mapped index.
        for (int i = 1; i < current_Blendshape_Count; i++)
        {
            if (rc.isFaceupMode)
            {
                bsIndex = FaceupBSMap[i];
                if (bsIndex < 0) continue;
            }
            else
            {
                bsIndex = role.mirror ? MirrorExpBSMap[i] : ExpBSMap[i];
                if (bsIndex <= 0) continue;
                bsIndex--; //基础表情BS索引要减一
            }
            UpdateOneFaceBS(i, bsWeight[bsIndex]);
        }

        //脸部BS数据保存
        if (recordBSEnable && bsWeight != null)
        {
            // Recording adds one tab-separated line per call, with every incoming weight clamped
            // to 0..1 and written to three decimals.
            int length = bsWeight.Length;
            for (int i = 0; i < length; i++)
            {
                bsSB.AppendFormat("{0:0.000}\t", Mathf.Clamp01(bsWeight[i]));
            }
            bsSB.AppendLine();
        }
    }

    protected virtual void UpdateOneFaceBS(int bsID, float weight)
    {
        if (!rc.avatar.loadFinished)
        {
            return;
        }
        if (_blendShapeWeight == null)
        {
            return;
        }
        // Id 0 is reserved, because UpdateSMRBS shifts ids down by one to get mesh indices.
        if (bsID == 0)
        {
            return;
        }
        // Weights are clamped before storing; for example, 1.3 is stored as 1 and reaches the mesh
        // as 100.
        _blendShapeWeight[bsID] = Mathf.Clamp01(weight);
        weight = _blendShapeWeight[bsID];

        if (rc.isFaceupMode)
        {
            if (rc.runtimeRoleData.base_face_bs != null)
            {
                // In faceup mode the clamped value is also written into the runtime role data, so
                // the edited base face persists there.
                rc.runtimeRoleData.base_face_bs[bsID] = _blendShapeWeight[bsID];
            }
        }
        else
        {
            //BS修正
            if (bsFixer != null)
            {
                // Correction only applies to the Elnoria tracker types; the corrected value
                // reaches the mesh but _blendShapeWeight keeps the raw clamped value.
                if (role.trackerType == FaceTrackerType.ElnoriaOfAndroid
                    || role.trackerType == FaceTrackerType.ElnoriaOfiOS
                    || role.trackerType == FaceTrackerType.ElnoriaOfUnity)
                {
                    weight = bsFixer.FixBS(bsID, weight);
                }
            }
        }

        UpdateSMRBS(bsID, weight);
    }

    /// <summary>
    /// 更新头骨骼(目前不支持偏移值更新)
    /// </summary>
    protected virtual void OnUpdateHeadRotation(Quaternion rotation)
    {
        if (!rc.avatar.loadFinished)
        {
            return;
        }

        if (!hasFace)
        {
            return;
        }

        // The base class only stores the rotation; subclasses turn it into bone motion.
        lastHeadRotation = rotation;
    }

    protected virtual void OnUpdateHeadTranslation(Vector3 translation)
    {
        if (!rc.avatar.loadFinished)
        {
            return;
        }

        if (!hasFace)
        {
            return;
        }

        // Only the first translation after a reset sets the base, because the base stays at its
        // marker value until then.
        if (headTranslationBase == Vector3.one)
        {
            UpdateHeadTranslationBase(translation);
        }
        lastHeadTranslation = translation;
    }

    /// <summary>
    /// 更新眼骨骼数据
    /// </summary>
    /// <param name="rotation"></param>
    protected virtual void OnUpdateEyesRotation(Quaternion rotation)
    {
        if (!rc.avatar.loadFinished)
        {
            return;
        }
        else if (!hasFace)
        {
            return;
        }

        lastEyeLRotation = rotation;
        lastEyeRRotation = rotation;
    }

    /// <summary>
    /// 更新表情
    /// </summary>
    /// <param name="bsID"></param>
    /// <param name="weight"></param>
    private void UpdateSMRBS(int bsID, float weight)
    {
        // Ids are 1-based and weights run 0..1, while mesh blendshape indices are 0-based and
        // weights 0..100. For example, id 1 with 0.25 becomes index 0 with 25.
        bsID--;
        weight *= 100;

        AutoSetBlendShapeWeightSE.UpdateWeight(headSMR, bsID, weight);
        AutoSetBlendShapeWeightSE.UpdateWeight(eyeLSMR, bsID, weight);
        AutoSetBlendShapeWeightSE.UpdateWeight(eyeRSMR, bsID, weight);
        AutoSetBlendShapeWeightSE.UpdateWeight(toochSMR, bsID, weight);
        if (rc.testSMR != null)
        {
            AutoSetBlendShapeWeightSE.UpdateWeight(rc.testSMR, bsID, weight);
        }
    }
    #endregion

    #region 追脸 骨骼旋转运动处理
    /// <summary>
    /// Skipped while tracking is off, while the avatar is hidden, or in faceup mode. Otherwise it
    /// poses the head chain from lastHeadLocalEuler and then places the IK effector.
    /// </summary>
    private void Update()
    {
        if (!enableFaceTrack)
        {
            return;
        }

        if (!rc.isVisible)
        {
            return;
        }

        if (isFaceupMode)
        {
            //美颜模式下，不更新骨骼
            return;
        }

        UpdateFakeHeadIKRotation(lastHeadLocalEuler);

        UpdateHeadEffector();
    }

    private void LateUpdate()
    {
        if (!enableFaceTrack)
        {
            return;
        }

        if (!rc.isVisible)
        {
            return;
        }

        if (isFaceupMode)
        {
            //美颜模式下，不更新骨骼
            return;
        }

        // Runs in LateUpdate, after Unity's animation step, calling SyncToBone on each head chain
        // tracker and both eye trackers.
        SyncBoneTracker();
    }

    /// <summary>
    /// 更新假头骨骼
    /// </summary>
    /// <param name="euler"></param>
    protected void UpdateFakeHeadIKRotation(Vector3 euler)
    {
        euler = UnitySE.AngleFix(euler);

        Vector3 fix;
        BoneTracker[] ts = rc.BONE_TRACKERS;
        Vector3[] rpws = rc.ROTATE_LIMIT;
        Vector3[] rpss = rc.ROTATE_WEIGHT;
        Vector3[] torgs = rc.orgHeadRootRotates;
        // For each bone, the angle is scaled by that bone's weight, x and y are clamped to plus or
        // minus its limit, and the result is added to its original euler. For example, z = -30
        // with weight 0.5 gives -15, and with a z limit of 45 it is clamped to -5. The limit,
        // weight and origin arrays must be at least as long as BONE_TRACKERS.
        for (int i = 0; i < ts.Length; i++)
        {
            GameObject b = ts[i].gameObject;

            fix = euler;
            fix.x *= rpss[i].x;
            fix.y *= rpss[i].y;
            fix.z *= rpss[i].z;
            fix.x = Mathf.Clamp(fix.x, -rpws[i].x, rpws[i].x);
            fix.y = Mathf.Clamp(fix.y, -rpws[i].y, rpws[i].y);


            //背后骨骼转动角度不应该超过脸部骨骼
            //比例暂时为9，可调
            fix.z = Mathf.Clamp(fix.z, -rpws[i].z / 9f, rpws[i].z);

            b.transform.localEulerAngles = torgs[i] + fix;

            ts[i].SyncToBone();
        }
    }
    /// <summary>
    /// 头部IK控制
    /// </summary>
    protected virtual void UpdateHeadEffector()
    {
        if (!rc.fbbikHeadEffector.enabled)
        {
            return;
        }

        // At the Half camera position the effector is offset by the weighted, clamped head
        // translation. For example, x = 0.2 with weight 0.5 gives 0.1, which is then kept inside
        // the min and max limits. At other positions it sits on the fake head bone. Its rotation
        // always follows that bone.
        if (role.roleCamera.currentRoleCamPos == RoleCameraLookPosition.Half)
        {
            //可见状态同步Fullbodybik人头位置
            Vector3 hp = lastHeadTranslation;
            Vector3 _max = rc.HEAD_TRANSLATE_LIMIT_MAX;
            Vector3 _min = rc.HEAD_TRANSLATE_LIMIT_MIN;
            Vector3 _wdt = rc.HEAD_TRANSLATE_WEIGHT;

            hp.x = Mathf.Clamp(hp.x * _wdt.x, _min.x, _max.x);
            hp.y = Mathf.Clamp(hp.y * _wdt.y, _min.y, _max.y);
            hp.z = Mathf.Clamp(hp.z * _wdt.z, _min.z, _max.z);
            rc.fbbikHeadEffector.transform.position = fakeHeadBone.position + hp;
        }
        else
        {
            rc.fbbikHeadEffector.transform.position = fakeHeadBone.position;
        }
        rc.fbbikHeadEffector.transform.rotation = fakeHeadBone.rotation;
    }

    protected void SyncBoneTracker()
    {
        //再转完所有骨骼之后运行下面的代码来保存骨骼的状态
        for (int i = 0; i < rc.BONE_TRACKERS.Length; i++)
        {
            rc.BONE_TRACKERS[i].SyncToBone();
        }

        eyeL_boneTracker.SyncToBone();
        eyeR_boneTracker.SyncToBone();
    }

    protected virtual Vector3 CalcHeadRotate(Vector3 eulerAngles)
    {
        Vector3 euler = eulerAngles;
        // Wraps each angle above 180 into the negative range, so 350 becomes -10 while 180 stays
        // as it is. The returned vector is just the wrapped angles.
        if (euler.x > 180)
        {
            euler.x -= 360;
        }
        if (euler.y > 180)
        {
            euler.y -= 360;
        }
        if (euler.z > 180)
        {
            euler.z -= 360;
        }

        Vector3 lastAvailablePosition = Vector3.zero;
        float positionSmooth = 0.5f;
        float x = euler.x;
        float y = euler.y;
        float z = euler.z;
        lastAvailablePosition.x = x * positionSmooth + lastAvailablePosition.x * (1 - positionSmooth);
        lastAvailablePosition.y = y * positionSmooth + lastAvailablePosition.y * (1 - positionSmooth);
        lastAvailablePosition.z = z * positionSmooth + lastAvailablePosition.z * (1 - positionSmooth);

        return euler;
    }
    #endregion

    /// <summary>
    /// Setting the origin first makes the result origin times rot, whatever the bone's previous
    /// rotation, so repeated calls do not add up.
    /// </summary>
    protected void ResetAndRotateAround(Transform t, Quaternion origin, Quaternion rot)
    {
        t.localRotation = origin;
        t.localRotation *= rot;
    }

    protected void RotateAround(Transform t, Vector3 center, Quaternion rot)
    {
        Vector3 dir = t.position - center;
        dir = rot * dir;
        t.position = center + dir;
        Quaternion _rot = t.rotation;  //缓存自身旋转

        // Since _rot times its inverse cancels, the new rotation is rot times the old one: the
        // bone turns by rot in world space while its position swings around center.
        t.rotation *= Quaternion.Inverse(_rot) * rot * _rot;

    }

    protected void RotateAroundLocal(Transform t, Vector3 center, Quaternion rot)
    {
        Vector3 dir = t.localPosition - center;
        dir = rot * dir;
        t.localPosition = center + dir;
        Quaternion _rot = t.localRotation;  //缓存自身旋转

        // Same algebra in local space: the local rotation becomes rot times the old local
        // rotation, and the local position is swung around center.
        t.localRotation *= Quaternion.Inverse(_rot) * rot * _rot;

    }

    /// <summary>
    /// Maps modes 0 to 3 to angles, with mirroring swapping the results of modes 1 and 3. Mode 1
    /// gives 180 unmirrored and 0 mirrored, and any other mode gives 0.
    /// </summary>
    protected int GetRotateEuler(int mode, bool mirrored)
    {
        if (!mirrored)
        {
            switch (mode)
            {
                case 2: return -90;
                case 3: return 0;
                case 0: return 90;
                case 1: return 180;
                default: return 0;
            }
        }
        else
        {
            switch (mode)
            {
                case 2: return -90;
                case 1: return 0;
                case 0: return 90;
                case 3: return 180;
                default: return 0;
            }
        }
    }

    #region 陀螺仪方法
    /// <summary>
    /// Unity's gyro updateInterval is in seconds. The Android subclass passes 0.5 when enabling and
    /// 60 when disabling.
    /// </summary>
    protected void EnableGyro(bool enable, float updateInterval)
    {
        this.enableGyro = enable;
        Input.gyro.enabled = enable;//陀螺仪开关
        Input.gyro.updateInterval = updateInterval; //陀螺仪更新时间
    }
    //获取陀螺仪欧拉角
    protected Quaternion GetGyroRotation()
    {
        if (!enableGyro)
        {
            return Quaternion.identity;
        }

        // Negates the attitude's x and y, then rotates 90 degrees about X before returning it.
        // Returns identity while the gyro is off.
        Quaternion out_rotation = Input.gyro.attitude;
        out_rotation = Quaternion.Euler(90f, 0f, 0f) *
               new Quaternion(-out_rotation.x, -out_rotation.y, out_rotation.z, out_rotation.w);
        return out_rotation;
    }
    //获得陀螺仪重力方向
    protected Vector3 GetGyroGravityDirection()
    {
        if (!enableGyro)
        {
            // A disabled gyro reports straight down, so the gravity fix angle is 0.
            return Vector3.down;
        }

        return Input.gyro.gravity;
    }
    //陀螺仪补偿角度
    protected float GetGyroGravityDirectionFixAngle()
    {
        // Angle from 0 to 180 between straight down and measured gravity.
        return Vector3.Angle(Vector3.down, GetGyroGravityDirection());
    }
    #endregion

    //根据当前遮罩的中心点计算追踪脸部相对于中心点的偏移值
    protected virtual void UpdateHeadTranslationBase(Vector3 position)
    {
        // Only the z offset is kept. With the controller at the origin, delta (0.1, 0, 0.2) and
        // position (0.3, 1, 0.5), the raw value (-0.2, -1, -0.3) becomes (0, 0, -0.3).
        headTranslationBase = rc.transform.position + headTranslationBaseDelta - position;
        headTranslationBase.x = 0;
        headTranslationBase.y = 0;
    }

    protected Quaternion UpdateAvailabHeadRotation(Quaternion rotation)
    {
        // An identity input or an unset history is accepted as-is. A jump of more than 10 degrees
        // moves only 3 degrees toward the target and does not update the last accepted rotation;
        // for example, from 20 to 35 degrees of yaw it gives 23.
        if (last_HeadRotation == Quaternion.identity || rotation == Quaternion.identity)
        {
            last_HeadRotation = rotation;
            lastAvailableHeadRotation = last_HeadRotation;
            return last_HeadRotation;
        }

        float limiteAngle = 10;
        float rotateSpeed = 3;
        float HeadOffsetAngle = Quaternion.Angle(rotation, last_HeadRotation);
        if (limiteAngle < HeadOffsetAngle)
        {
            last_HeadRotation = Quaternion.RotateTowards(last_HeadRotation, rotation, rotateSpeed);
        }
        else
        {
            last_HeadRotation = rotation;
            lastAvailableHeadRotation = rotation;
        }

        return last_HeadRotation;
    }

    protected Vector3 UpdateAvailabHeadTranslation(Vector3 translation)
    {
        // Same rule for position: zero is accepted as-is, and a jump longer than 10 units advances
        // 5 units along its direction; for example, a jump of 12 moves 5.
        if (last_HeadTranslation == Vector3.zero || translation == Vector3.zero)
        {
            last_HeadTranslation = translation;
            lastAvailableHeadTranlation = last_HeadTranslation;
            return last_HeadTranslation;
        }

        float limiteDis = 10;
        float rotateSpeed = 5;
        float HeadOffsetDis = (translation - last_HeadTranslation).magnitude;
        if (limiteDis < HeadOffsetDis)
        {
            last_HeadTranslation = last_HeadTranslation + (translation - last_HeadTranslation).normalized * rotateSpeed;
        }
        else
        {
            last_HeadTranslation = translation;
            lastAvailableHeadTranlation = last_HeadTranslation;
        }

        return last_HeadTranslation;
    }

    protected Quaternion FixRotation(Quaternion rotation)
    {
        float gra_angle = GetGyroGravityDirectionFixAngle();         //获得陀螺仪重力角度
        float rot_angle_X = UnitySE.AngleFix(rotation.eulerAngles).x;   //获得头部旋转X角度
        float additiveAngle = 0;

        gra_angle = Mathf.Abs(gra_angle);

        // Tilts the head about X by an amount that depends on the gravity angle g and the head
        // pitch p. At g of 80 or more there is no change. At g = 10 and p = 30, the tilt is
        // -(10*30)/60 - 5 = -10. At g = 40 and p = 30, it is -(20*30)/30 - 5 = -25. With negative
        // pitch below 80, or with the gyro off (g = 0), it is always -5.
        if (gra_angle >= 80)
        {
            additiveAngle = 0;
        }
        else if (gra_angle <= 20)
        {
            if (rot_angle_X < 0)
            {
                additiveAngle = 0;
            }
            else
            {
                additiveAngle = -(gra_angle * rot_angle_X) / 60;
            }

            additiveAngle -= 5;
        }
        else
        {
            if (rot_angle_X < 0)
            {
                additiveAngle = 0;
            }
            else
            {
                additiveAngle = -(gra_angle / 2 * rot_angle_X) / 30;
            }

            additiveAngle -= 5;
        }

        if (additiveAngle != 0)
        {
            rotation = rotation * Quaternion.Euler(additiveAngle, 0f, 0f);
        }

        return rotation;
    }

    public void RecordBS(bool enbalebs)
    {
        this.recordBSEnable = enbalebs;

        if (enbalebs)
        {
            // Enabling starts a fresh buffer. Disabling overwrites bs_debug.txt under
            // persistentDataPath with the buffer, writes nothing when it is empty, and reports
            // write failures by toast and log.
            bsSB = new StringBuilder();
            NativeAPI.ShowToast("开始记录BS");
        }
        else
        {
            NativeAPI.ShowToast("停止记录BS");
            string outPath = Application.persistentDataPath + "/bs_debug.txt";
            try
            {
                if (string.IsNullOrEmpty(bsSB.ToString()))
                {
                    return;
                }
                System.IO.File.WriteAllText(outPath, bsSB.ToString());
                NativeAPI.ShowToast("已保存BS");
            }
            catch (System.Exception ex)
            {
                NativeAPI.ShowToast("保存BS失败");
                DebugE.LogError("RecordBS ERROR:" + ex.Message + ex.StackTrace);
            }
        }
    }
}
