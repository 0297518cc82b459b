/*
 * Drives a role's face from face-tracking data: blendshape weights are remapped, clamped to 0..1
 * and written to the head, eye and tooth skinned meshes, while head rotation, head translation and
 * eye rotation are kept as last values. Init must run first; it captures the rest pose of the head
 * bones, creates bone trackers, sizes the weight arrays, adds a RoleBSFixer and hooks the
 * MonoListener update callbacks and the presenter's visibility event. RigiestTrackeEvent
 * subscribes to the tracker and primes the state; UnrigiestTrackeEvent and OnSelfDestory
 * unsubscribe and reset the pose. While tracking is on, the role is visible and not in faceup
 * mode, Update poses the head bone trackers and the FBBIK head effector, and LateUpdate syncs the
 * trackers onto the bones. Further helpers smooth head jumps and adjust pitch from the gyroscope's
 * gravity.
 */
using System;
using UnityEngine;
using DG.Tweening;
using BraneRex;

/// <summary>
/// Subclasses extend Init and the virtual On* handlers; every handler reads state through
/// rolePresenter, so nothing works until Init has stored it.
/// </summary>
public class RoleRendererBase : MonoBehaviour
{
    protected RolePresenter rolePresenter;
    protected Quaternion originRootBoneRotation = Quaternion.identity;
    /// <summary>
    /// Holds Vector3.one only until InitBaseState stores the real forward of bones_root.
    /// </summary>
    protected Vector3 root_origin_forward = Vector3.one;

    /// <summary>
    /// Exp maps hold a 1-based index into the incoming weight array per local blendshape ID, with 0
    /// or less meaning unmapped; e.g. ExpBSMap[5] = 3 reads bsWeight[2].
    /// </summary>
    protected int[] ExpBSMap;
    protected int[] MirrorExpBSMap;
    /// <summary>
    /// Unlike the expression maps, this holds a 0-based source index, and a negative value means
    /// unmapped.
    /// </summary>
    protected int[] FaceupBSMap;
    protected int Expression_Blendshape_Count;
    protected int Faceup_Blendshape_Count;
    /// <summary>
    /// Set only by InitBlendShapeWeight to the count of the current mode; it sizes
    /// _blendShapeWeight and emptyFaceBS, and local ID n drives mesh blendshape n-1, so ID 0 is
    /// never written.
    /// </summary>
    protected int current_Blendshape_Count
    {
        get;
        private set;
    }
    /// <summary>
    /// Clamped 0..1 weight per local ID; the public property hands out this same array, not a copy.
    /// </summary>
    protected float[] _blendShapeWeight;
    public float[] blendShapeWeight
    {
        get
        {
            return this._blendShapeWeight;
        }
    }
    /// <summary>
    /// Set by OnIdentifyFace and forced to 0 in faceup mode, so hasFace then blocks all head and
    /// eye updates.
    /// </summary>
    protected int faceCount;
    protected int frameCount;
    protected bool enableFaceTrack;
    protected bool enableGyro;

    protected bool hasFace
    {
        get { return faceCount > 0; }
    }
    protected bool isFaceupMode
    {
        get { return rolePresenter != null && rolePresenter.isFaceupMode; }
    }
    protected SkinnedMeshRenderer headSMR
    {
        get { return rolePresenter != null ? rolePresenter.head_smr : null;}
    }
    protected SkinnedMeshRenderer eyeLSMR
    {
        get { return rolePresenter != null ? rolePresenter.eyeL_smr : null;}
    }
    protected SkinnedMeshRenderer eyeRSMR
    {
        get { return rolePresenter != null ? rolePresenter.eyeR_smr : null;}
    }
    protected SkinnedMeshRenderer toochSMR
    {
        get { return rolePresenter != null ? rolePresenter.tooth_smr : null;}
    }
    protected FaceTrackerBase faceTracker
    {
        get { return rolePresenter != null ? rolePresenter.faceTracker : null;}
    }
    protected BaseRoleData roleData
    {
        get { return rolePresenter != null ? rolePresenter.runtimeRoleData : null;}
    }

    protected float[] lastExpressionBS;

    /// <summary>
    /// Zero weights of the current count, fed through OnUpdateFaceBS to reset the expression
    /// outside faceup mode.
    /// </summary>
    protected float[] emptyFaceBS;

    protected RoleBSFixer bsFixer;

    protected BoneTracker eyeL_boneTracker;
    protected Tween eyeLTweener;
    protected Quaternion lastEyeLRotation = Quaternion.identity;
    protected float eyesTweenerTime = 0.2f;
    protected BoneTracker eyeR_boneTracker;
    protected Tween eyeRTweener;
    protected Quaternion lastEyeRRotation = Quaternion.identity;

    protected Quaternion originHeadRotation = Quaternion.identity;
    /// <summary>
    /// Read by Update each frame and passed to UpdateFakeHeadIKRotation as the head's Euler angles.
    /// </summary>
    protected Vector3 lastHeadLocalEuler;
    protected Quaternion lastHeadRotation = Quaternion.identity;

    /// <summary>
    /// Last head rotation accepted by UpdateAvailabHeadRotation; ResetExpressionAndRotation reuses
    /// it as the reset pose.
    /// </summary>
    protected Quaternion lastAvailableHeadRotation = Quaternion.identity;
    /// <summary>
    /// Smoothed value that may lag the input by stepping toward it, unlike
    /// lastAvailableHeadRotation.
    /// </summary>
    protected Quaternion last_HeadRotation = Quaternion.identity;
    protected float headRotateTweenerTime = 0.2f;

    protected BoneTracker head_boneTracker;
    protected Vector3[] originHeadBonesEuler;
    protected Tween headRotateTweener;

    protected Vector3 lastAvailableHeadTranlation = Vector3.zero;
    protected Vector3 lastHeadTranslation = Vector3.zero;
    /// <summary>
    /// Vector3.one acts as a "not yet computed" sentinel: OnUpdateHeadTranslation rebases when it
    /// sees it, and ResetExpressionAndRotation restores it.
    /// </summary>
    protected Vector3 headTranslationBase = Vector3.one;
    /// <summary>
    /// Horizontal offset from the role root to the last head bone; y is zeroed in InitBaseState.
    /// </summary>
    protected Vector3 headTranslationBaseDelta;
    Vector3 last_HeadTranslation = Vector3.zero;
    protected Tween headTranslateTweener;
    protected float headTranslateTweenerTime = 0.2f;

    protected Transform fakeHeadBone
    {
        // Anchor position and rotation for the IK head effector in UpdateHeadEffector.
        get { return rolePresenter != null ? rolePresenter.fakeBonesMap["Head"] : null;}
    }
    /// <summary>
    /// Makes RigiestTrackeEvent subscribe and prime only once until UnrigiestTrackeEvent clears it.
    /// </summary>
    bool hasRigiestTrackeEvent;
    /// <summary>
    /// Order matters: InitBaseState reads the bones, and InitBlendShapeWeight must set
    /// current_Blendshape_Count before emptyFaceBS and the fixer are sized from it. The HasDelegate
    /// checks keep handlers from being added twice.
    /// </summary>
    public virtual void Init(RolePresenter rolePresenter)
    {
        // Once a presenter is stored, later calls are ignored, even with a different presenter.
        if(this.rolePresenter != null)
        {
            return;
        }
        this.rolePresenter = rolePresenter;
        this.InitBaseState();
        this.InitBoneTracker();
        this.InitBlendShapeWeight();
        this.emptyFaceBS = new float[this.current_Blendshape_Count];
        // Each successful Init adds a new RoleBSFixer component to meshs_root.
        bsFixer = rolePresenter.meshs_root.gameObject.AddComponent<RoleBSFixer>();
        bsFixer.Init(this.current_Blendshape_Count);
        if (!MonoListener.onMonoUpdate.HasDelegate(Update))
            MonoListener.onMonoUpdate += Update;
        if (!MonoListener.onMonoLateUpdate.HasDelegate(LateUpdate))
            MonoListener.onMonoLateUpdate += LateUpdate;
        if (!rolePresenter.onVisibleChange.HasDelegate(OnVisibleChange))
            rolePresenter.onVisibleChange += OnVisibleChange;
    }

    /// <summary>
    /// Returns early when the count already matches the mode, keeping existing weights; otherwise
    /// it reallocates. If the mode's count is still 0 on the first call, it returns before
    /// allocating, _blendShapeWeight stays null and UpdateOneFaceBS ignores every write.
    /// </summary>
    public void InitBlendShapeWeight()
    {
        //脸谱
        if(isFaceupMode)
        {
            if (current_Blendshape_Count == Faceup_Blendshape_Count)
            {
                return;
            }
        }
        //非脸谱
        else
        {
            if (current_Blendshape_Count == Expression_Blendshape_Count)
            {
                return;
            }
        }
        if (isFaceupMode)
        {
            current_Blendshape_Count = Faceup_Blendshape_Count; 
            
            if (roleData.base_face_bs == null || roleData.base_face_bs.Length != current_Blendshape_Count)
            {
                _blendShapeWeight = new float[current_Blendshape_Count];
            }
            else
            {
                // Clone gives a separate array; UpdateOneFaceBS later writes both arrays
                // explicitly.
                _blendShapeWeight = (float[])roleData.base_face_bs.Clone();
            }    
        }
        else
        {
            current_Blendshape_Count = Expression_Blendshape_Count; 
            _blendShapeWeight = new float[current_Blendshape_Count];
        }
    }

    void InitBaseState()
    {
        // The last element of rotate_head_bones is treated as the head, so the array needs at
        // least one bone.
        Transform[] head_bones = rolePresenter.rotate_head_bones;
        originHeadBonesEuler = new Vector3[head_bones.Length];
        for (int i = 0; i < head_bones.Length; i++)
        {
            originHeadBonesEuler[i] = head_bones[i].localEulerAngles;
        }
        originHeadRotation = head_bones[head_bones.Length-1].rotation;
        originRootBoneRotation = rolePresenter.bones_root.rotation;
        root_origin_forward = rolePresenter.bones_root.forward;

        // Only the horizontal offset is kept, so UpdateHeadTranslationBase can rebase depth
        // without height.
        headTranslationBaseDelta = head_bones[head_bones.Length - 1].position - rolePresenter.transform.position;
        headTranslationBaseDelta.y = 0;
    }

    void InitBoneTracker()
    {
        eyeL_boneTracker = BoneTracker.CreateBoneTracker(rolePresenter.eyeL_bone);
        eyeR_boneTracker = BoneTracker.CreateBoneTracker(rolePresenter.eyeR_bone);
        // The head tracker wraps the transform of the last entry in BONE_TRACKERS.
        head_boneTracker = BoneTracker.CreateBoneTracker(rolePresenter.BONE_TRACKERS[rolePresenter.BONE_TRACKERS.Length - 1].transform);
    }

    //补充一個新的方式 由上層來傳遞數值 因為直接設置Blendshape 會出現出現抖動
    public void UpdateExpression(float[] bsWeight)
    {
        OnUpdateFaceBS(bsWeight);
    }

    /// <summary>
    /// bsID is a local 1-based ID; 0 is ignored.
    /// </summary>
    public void UpdateExpression(int bsID, float weight)
    {
        UpdateOneFaceBS(bsID, weight);
    }

    public void RigiestTrackeEvent()
    {
        if (faceTracker != null && !hasRigiestTrackeEvent)
        {
            hasRigiestTrackeEvent = true;
            if (!faceTracker.onStartTrack.HasDelegate(OnStartFaceTrack))
                faceTracker.onStartTrack += OnStartFaceTrack;
            if (!faceTracker.onStopTrack.HasDelegate(OnStopFaceTrack))
                faceTracker.onStopTrack += OnStopFaceTrack;
            if (!faceTracker.onIdentifyFace.HasDelegate(OnIdentifyFace))
                faceTracker.onIdentifyFace += OnIdentifyFace;
            if (!faceTracker.onExpressionUpdate.HasDelegate(OnUpdateFaceBS))
                faceTracker.onExpressionUpdate += OnUpdateFaceBS;
            if (!faceTracker.onEyesRotationUpdate.HasDelegate(OnUpdateEyesRotation))
                faceTracker.onEyesRotationUpdate += OnUpdateEyesRotation;
            if (!faceTracker.onHeadRotationUpdate.HasDelegate(OnUpdateHeadRotation))
                faceTracker.onHeadRotationUpdate += OnUpdateHeadRotation;
            if (!faceTracker.onHeadTranslationUpdate.HasDelegate(OnUpdateHeadTranslation))
                faceTracker.onHeadTranslationUpdate += OnUpdateHeadTranslation;
            // Reads the tracker's current face count so that priming with OnStartFaceTrack and
            // OnIdentifyFace matches a tracker that is already running.
            int faceCount = faceTracker.faceCount;
            OnStartFaceTrack();
            OnIdentifyFace(faceCount);
        }
    }
    /// <summary>
    /// Resets the flag first, and calls OnStopFaceTrack even when no tracker exists, so the pose is
    /// reset and the head effector is disabled either way.
    /// </summary>
    public void UnrigiestTrackeEvent()
    {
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
        OnStopFaceTrack();
    }

    /// <summary>
    /// Faceup mode replays the stored base face; otherwise zero weights are applied. Head and eye
    /// handlers only store values while hasFace holds. Whatever they store, the method leaves
    /// lastHeadRotation at identity, lastHeadTranslation at zero and headTranslationBase at its
    /// Vector3.one sentinel, so the next translation sample rebases.
    /// </summary>
    public void ResetExpressionAndRotation()
    {
        if (isFaceupMode)
        {
            if (roleData != null)
            {
                OnUpdateFaceBS(roleData.base_face_bs);
            }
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

    /// <summary>
    /// Invoked from OnDestroy; it removes tracker and update handlers but leaves the
    /// onVisibleChange subscription.
    /// </summary>
    public void OnSelfDestory()
    {
        UnrigiestTrackeEvent();
        MonoListener.onMonoLateUpdate -= LateUpdate;
        MonoListener.onMonoUpdate -= Update;
    }

    protected virtual void OnIdentifyFace(int faceCount)
    {
        // Forcing 0 makes hasFace false in faceup mode, so head and eye samples are dropped.
        if (isFaceupMode)
        {
            faceCount = 0;
        }
        this.faceCount = faceCount;
        if (enableFaceTrack && !hasFace)
        {
            // In the Half camera view the last accepted pose is kept as the reset target; in other
            // views it is cleared, so losing the face returns the role to neutral.
            if (rolePresenter.roleCamera.currentRoleCamPos != RoleCameraLookPosition.Half)
            {
                lastAvailableHeadTranlation = Vector3.zero;
                lastAvailableHeadRotation = Quaternion.identity;
            }
            ResetExpressionAndRotation();
        }
    }

    protected virtual void OnStartFaceTrack()
    {
        enableFaceTrack = true;
        SetActiveOfFBBHeadEffector(true);
    }

    protected virtual void OnStopFaceTrack()
    {
        // Tweens are stopped before the pose is reset so they cannot overwrite it.
        headRotateTweener.Kill();
        headTranslateTweener.Kill();
        eyeLTweener.Kill();
        eyeLTweener.Kill();
        enableFaceTrack = false;
        // Cleared before ResetExpressionAndRotation so the reset uses identity and zero.
        lastAvailableHeadTranlation = Vector3.zero;
        lastAvailableHeadRotation = Quaternion.identity;
        ResetExpressionAndRotation();
        SetActiveOfFBBHeadEffector(false);
    }


    protected virtual void OnVisibleChange(bool visible)
    {
        // Any visibility change, shown or hidden, resets expression and pose.
        ResetExpressionAndRotation();
    }

    protected virtual void OnUpdateFaceBS(float[] bsWeight)
    {
        if(rolePresenter == null)
        {
            return;
        }
        // Samples are dropped until the head mesh has finished loading.
        if(!rolePresenter.headMesher.loadFinished)
        {
            return;
        }
        if (bsWeight == null)
            return;

        // Starts at 1 because local ID 0 is reserved. Example with mirror off: ExpBSMap[4] = 7
        // gives index 6, then UpdateOneFaceBS(4, bsWeight[6]); bsWeight must be long enough for
        // every mapped index.
        int index = -1;
        for (int i = 1; i < current_Blendshape_Count; i++)
        {
            // Reads the presenter's flag directly, unlike isFaceupMode, which also null-checks.
            if (rolePresenter.isFaceupMode)
            {
                index = FaceupBSMap[i];
                if (index < 0)
                {
                    continue;
                }
            }
            else
            {
                index = rolePresenter.mirror ? MirrorExpBSMap[i] : ExpBSMap[i];
                if (index <= 0)
                {
                    continue;  
                }
                // Converts the 1-based table value to a 0-based array index.
                index--;
            }
            
            UpdateOneFaceBS(i, bsWeight[index]);
        }
    }

    /// <summary>
    /// Stores the clamped weight, persists it into base_face_bs in faceup mode, and for the Elnoria
    /// tracker types passes it through bsFixer. The fixed value only goes to the meshes;
    /// _blendShapeWeight keeps the clamped one. Example: 1.3 is stored as 1 and sent as 100 to mesh
    /// blendshape bsID-1.
    /// </summary>
    protected virtual void UpdateOneFaceBS(int bsID, float weight)
    {
        if(rolePresenter == null)
        {
            return;
        }
        if(!rolePresenter.headMesher.loadFinished)
        {
            return;
        }
        if(_blendShapeWeight == null)
        {
            return;
        }

        // ID 0 is reserved; UpdateSMRBS would otherwise target index -1.
        if(bsID == 0)
        {
            return;
        }

        _blendShapeWeight[bsID] = Mathf.Clamp01(weight);
        // Reloads the clamped value so the rest of the method sees 0..1.
        weight = _blendShapeWeight[bsID];

        if (rolePresenter.isFaceupMode)
        {
            if (rolePresenter.runtimeRoleData.base_face_bs != null)
            {
                rolePresenter.runtimeRoleData.base_face_bs[bsID] = _blendShapeWeight[bsID];
            }
        }
        else if(bsFixer != null)
        {
            //只有综艺需要BS的对称检查
            if (rolePresenter.trackerType == FaceTrackerType.ElnoriaOfAndroid ||
                rolePresenter.trackerType == FaceTrackerType.ElnoriaOfiOS ||
                rolePresenter.trackerType == FaceTrackerType.ElnoriaOfUnity)
            {
                weight = bsFixer.FixBS(bsID, weight);
            }
        }

        UpdateSMRBS(bsID, weight);
    }

    protected virtual void OnUpdateHeadRotation(Quaternion rotation)
    {
        if(rolePresenter == null)
        {
            return;
        }
        if(!rolePresenter.headMesher.loadFinished)
        {
            return;
        }
        // Rotation is only stored here; it is applied elsewhere.
        if (!hasFace)
        {
            return;
        }
        
        lastHeadRotation = rotation;
    }

    protected virtual void OnUpdateHeadTranslation(Vector3 translation)
    {

        if(rolePresenter == null)
        {
            return;
        }
        if(!rolePresenter.headMesher.loadFinished)
        {
            return;
        }
        if (!hasFace)
        {
            return;
        }
        
        // The first sample after a reset rebases depth through UpdateHeadTranslationBase.
        if(headTranslationBase == Vector3.one)
        {
            UpdateHeadTranslationBase(translation);
        }

        lastHeadTranslation = translation;
    }

    protected virtual void OnUpdateEyesRotation(Quaternion rotation)
    {
        if(rolePresenter == null)
        {
            return;
        }
        if(!rolePresenter.headMesher.loadFinished)
        {
            return;
        }
        if (!hasFace)
        {
            return;
        }
        // Both eyes take the same rotation.
        lastEyeLRotation = rotation;
        lastEyeRRotation = rotation;
    }

    /// <summary>
    /// Converts a 1-based local ID to a 0-based mesh index and a 0..1 weight to Unity's 0..100
    /// blendshape scale; e.g. ID 3 at 0.25 becomes index 2 at 25. Every listed renderer gets the
    /// same value, including the optional testSMR.
    /// </summary>
    void UpdateSMRBS( int bsID, float weight)
    {
        bsID -= 1;
        weight *= 100;
        AutoSetBlendShapeWeightSE.UpdateWeight(headSMR, bsID, weight);
        AutoSetBlendShapeWeightSE.UpdateWeight(eyeLSMR, bsID, weight);
        AutoSetBlendShapeWeightSE.UpdateWeight(eyeRSMR, bsID, weight);
        AutoSetBlendShapeWeightSE.UpdateWeight(toochSMR, bsID, weight);
        if(rolePresenter.testSMR != null)
        {
            AutoSetBlendShapeWeightSE.UpdateWeight(rolePresenter.testSMR, bsID, weight);
        }
    }

    void Update()
    {
        if (!enableFaceTrack)
        {
            return;
        }

        if (!rolePresenter.isVisible)
        {
            return;
        }

        if (isFaceupMode)
        {
            return;
        }
        // Bone trackers are posed before the effector, which reads fakeHeadBone.
        UpdateFakeHeadIKRotation(lastHeadLocalEuler);
        UpdateHeadEffector();
    }

    void LateUpdate()
    {
        if (!enableFaceTrack)
        {
            return;
        }
        if (!rolePresenter.isVisible)
        {
            return;
        }

        if (isFaceupMode)
        {
            return;
        }
        // Runs in the late-update callback, syncing the tracker poses onto the bones again after
        // this frame's Update work.
        SyncBoneTracker();
    }

    /// <summary>
    /// For each tracker i: scale the Euler angles by ROTATE_WEIGHT[i], clamp them to
    /// ±ROTATE_LIMIT[i] (z only down to a ninth of its limit), add them to the stored original
    /// rotation and sync. Example: x = 30, weight 0.5, limit 10 gives 15, clamped to 10; a z limit
    /// of 18 allows -2..18. All the arrays need at least trackers.Length entries.
    /// </summary>
    protected void UpdateFakeHeadIKRotation(Vector3 euler)
    {
        euler = euler.AngleFix();
        Vector3 newEuler;
        BoneTracker[] trackers = rolePresenter.BONE_TRACKERS;
        Vector3[] rotateLimit = RoleEntity.ROTATE_LIMIT;
        Vector3[] rotateWeight = RoleEntity.ROTATE_WEIGHT;
        Vector3[] orgHeadRootRotates = rolePresenter.orgHeadRootRotates;
        for (int i = 0; i < trackers.Length; i++)
        {
            GameObject go = trackers[i].gameObject;
            newEuler = euler;
            newEuler.x *= rotateWeight[i].x;
            newEuler.y *= rotateWeight[i].y;
            newEuler.z *= rotateWeight[i].z;
            newEuler.x = Mathf.Clamp(newEuler.x, -rotateLimit[i].x, rotateLimit[i].x);
            newEuler.y = Mathf.Clamp(newEuler.y, -rotateLimit[i].y, rotateLimit[i].y);
            newEuler.z = Mathf.Clamp(newEuler.z, -rotateLimit[i].z/9f, rotateLimit[i].z);
            go.transform.localEulerAngles = orgHeadRootRotates[i] + newEuler;
            trackers[i].SyncToBone();
        }
    }

    protected virtual void UpdateHeadEffector()
    {
        // Does nothing while disabled; SetActiveOfFBBHeadEffector controls that state.
        if(!rolePresenter.fbbikHeadEffector.enabled)
            return;

        // Only the Half view adds head translation, weighted per axis and clamped per axis; e.g. x
        // 0.2 times weight 2 gives 0.4 before the limits. Other views pin the effector to the fake
        // head.
        if(rolePresenter.roleCamera.currentRoleCamPos == RoleCameraLookPosition.Half)
        {
            var translation = lastHeadTranslation;
            Vector3 max_limit = RoleEntity.HEAD_TRANSLATE_LIMIT_MAX;
            Vector3 min_limit = RoleEntity.HEAD_TRANSLATE_LIMIT_MIN;
            Vector3 weight = RoleEntity.HEAD_TRANSLATE_WEIGHT;
            translation.x = Mathf.Clamp(translation.x*weight.x, min_limit.x, max_limit.x);
            translation.y = Mathf.Clamp(translation.y*weight.y, min_limit.y, max_limit.y);
            translation.z = Mathf.Clamp(translation.z*weight.z, min_limit.z, max_limit.z);
            rolePresenter.fbbikHeadEffector.transform.position = fakeHeadBone.position + translation;
        }
        else
        {
            rolePresenter.fbbikHeadEffector.transform.position = fakeHeadBone.position;
        }
        rolePresenter.fbbikHeadEffector.transform.rotation = fakeHeadBone.rotation;
    }

    /// <summary>
    /// Pushes every head tracker and both eye trackers onto their bones.
    /// </summary>
    protected void SyncBoneTracker()
    {
        for (int i = 0; i < rolePresenter.BONE_TRACKERS.Length; i++)
        {
            rolePresenter.BONE_TRACKERS[i].SyncToBone();
        }
        eyeL_boneTracker.SyncToBone();
        eyeR_boneTracker.SyncToBone();
    }

    /// <summary>
    /// Maps each component above 180 into the negative range, e.g. 350 becomes -10, and returns
    /// those angles.
    /// </summary>
    protected virtual Vector3 CalcHeadRotate(Vector3 eulerAngles)
    {
        Vector3 euler = eulerAngles;

        if (euler.x > 180)
        {
            euler.x -= 360f;
        }

        if (euler.y > 180)
        {
            euler.y -= 360f;
        }

        if (euler.z > 180)
        {
            euler.z -= 360f;
        }

        Vector3 pre_euler = Vector3.zero;
        float weight = 0.5f;
        float x = euler.x;
        float y = euler.y;
        float z = euler.z;
        pre_euler.x = x * weight + pre_euler.x * (1f - weight);
        pre_euler.y = y * weight + pre_euler.y * (1f - weight);
        pre_euler.z = z * weight + pre_euler.z * (1f - weight);

        return euler;
    }

    /// <summary>
    /// Starting from origin each time keeps repeated calls from accumulating rotation.
    /// </summary>
    protected void ResetAndRotateAround(Transform t, Quaternion origin, Quaternion rot)
    {
        t.localRotation = origin;
        t.localRotation *= rot;
    }
    /// <summary>
    /// Orbits the position around center by rot. The orientation update works out to rot * q, so
    /// rot is applied in world space.
    /// </summary>
    protected void RotateAround(Transform t, Vector3 center, Quaternion rot)
    {
        var pos = t.position - center;
        pos = rot * pos;
        t.position = center + pos;

        var q = t.rotation;
        t.rotation *= Quaternion.Inverse(q) * rot * q;
    }
    /// <summary>
    /// The same as RotateAround, but in the parent's space, using local position and rotation.
    /// </summary>
    protected void RotateAroundLocal(Transform t, Vector3 center, Quaternion rot)
    {
        var pos = t.localPosition - center;
        pos = rot * pos;
        t.localPosition = center + pos;

        var q = t.localRotation;
        t.localRotation *= Quaternion.Inverse(q) * rot * q;
    }

    /// <summary>
    /// Maps modes 0 to 3 to an angle; mirroring swaps the results of modes 1 and 3 (unmirrored 1
    /// gives 180, mirrored gives 0). Unknown modes give 0.
    /// </summary>
    protected int GetRotateEuler(int mode, bool mirrored)
    {
        if (mirrored)
        {
            switch (mode)
            {
                case 2: return -90;
                case 1: return 0;
                case 0: return 90;
                case 3: return 180;
            }
        }
        else
        {
            switch (mode)
            {
                case 2: return -90;
                case 3: return 0;
                case 0: return 90;
                case 1: return 180;
            }
        }
        return 0;
    }



    /// <summary>
    /// Sets Unity's shared Input.gyro, so it affects every reader of the gyroscope.
    /// </summary>
    protected void EnableGyro(bool enable, float updateInterval)
    {
        enableGyro = enable;
        Input.gyro.enabled = enable;
        Input.gyro.updateInterval = updateInterval;
    }

    protected Quaternion GetGyroRotation()
    {
        if (!enableGyro)
            return Quaternion.identity;
        Quaternion gyroRotation = Input.gyro.attitude;

        // Negates the x and y of the device attitude and pre-rotates by 90 degrees about X to
        // express it in Unity's frame.
        gyroRotation = Quaternion.Euler(90, 0, 0) * new Quaternion(-gyroRotation.x, -gyroRotation.y, gyroRotation.z, gyroRotation.w);

        return gyroRotation;
    }

    protected Vector3 GetGyroGravityDirection()
    {
        if (!enableGyro)
        {
            // Returning straight down when disabled makes the fix angle 0.
            return Vector3.down;
        }
        return Input.gyro.gravity;
    }

    protected float GetGyroGravityDirectionFixAngle()
    {
        // Returns 0..180 degrees of tilt from straight down.
        return Vector3.Angle(Vector3.down, GetGyroGravityDirection());
    }

    /// <summary>
    /// Keeps only the depth offset between the expected head position and the sample; x and y are
    /// zeroed.
    /// </summary>
    protected virtual void UpdateHeadTranslationBase(Vector3 position)
    {
        headTranslationBase = rolePresenter.transform.position + headTranslationBaseDelta - position;
        headTranslationBase.x = 0f;
        headTranslationBase.y = 0f;
    }

    /// <summary>
    /// Accepts the input directly when either value is identity or the step is at most 10 degrees.
    /// Larger jumps move 3 degrees toward it without updating lastAvailableHeadRotation. Example:
    /// last 20 degrees of yaw, new 40 degrees gives a 20-degree delta, so the result is 23 degrees.
    /// </summary>
    protected Quaternion UpdateAvailabHeadRotation(Quaternion rotation)
    {
        if(last_HeadRotation == Quaternion.identity || rotation == Quaternion.identity)
        {
            last_HeadRotation = rotation;
            lastAvailableHeadRotation = last_HeadRotation;
            return last_HeadRotation;
        }

        float weight = 10f;
        float weight_add = 3;
        float delta = Quaternion.Angle(rotation, last_HeadRotation);
        if(weight < delta)
        {
            last_HeadRotation = Quaternion.RotateTowards(last_HeadRotation, rotation, weight_add);
        }
        else
        {
            last_HeadRotation = rotation;
            lastAvailableHeadRotation = rotation;
        }

        return last_HeadRotation;
    }

    /// <summary>
    /// Same scheme with a 10-unit threshold and 5-unit steps. Example: last (1,0,0), new (21,0,0)
    /// gives a delta of 20, so the result is (6,0,0).
    /// </summary>
    protected Vector3 UpdateAvailabHeadTranslation(Vector3 translation)
    {
        if(last_HeadTranslation == Vector3.zero || translation == Vector3.zero)
        {
            last_HeadTranslation = translation;
            lastAvailableHeadTranlation = last_HeadTranslation;
            return last_HeadTranslation;
        }        

        float weight = 10f;
        float weight_add = 5;
        float delta = (translation - last_HeadTranslation).magnitude;
        if(weight < delta)
        {
            last_HeadTranslation += (translation - last_HeadTranslation).normalized * weight_add;
        }
        else
        {
            last_HeadTranslation = translation;
            lastAvailableHeadTranlation = last_HeadTranslation;
        }

        return last_HeadTranslation;
    }

    /// <summary>
    /// Adds a local X-axis pitch offset from the gravity tilt: none at 80 degrees or more. At 20
    /// degrees or less, -tilt*pitch/60 for non-negative pitch; in between, -(tilt/2)*pitch/30. Both
    /// lower bands subtract a further 5. Examples: tilt 10 and pitch 12 give -7; tilt 40 and pitch
    /// 15 give -15. With the gyro off the tilt is 0, so -5 is applied.
    /// </summary>
    protected Quaternion FixRotation(Quaternion rotation)
    {
        float gravityAngle = GetGyroGravityDirectionFixAngle();
        float euler_x = rotation.eulerAngles.AngleFix().x;
        float addEulerX = 0;
        gravityAngle = Mathf.Abs(gravityAngle);
        if(gravityAngle >= 80f)
        {
            addEulerX = 0;
        }
        else if(gravityAngle <= 20f)
        {
            if(euler_x < 0f)
            {
                addEulerX = 0;
            }
            else
            {
                addEulerX = - gravityAngle*euler_x/60f;
            }
            addEulerX -= 5;
        }
        else
        {
            if(euler_x < 0f)
            {
                addEulerX = 0;
            }
            else
            {
                addEulerX = - (gravityAngle/2f)*euler_x/30f;
            }
            addEulerX -= 5;
        }

        if(addEulerX != 0)
        {
            rotation *= Quaternion.Euler(addEulerX, 0, 0);
        }
        return rotation;
    }

    protected void SetActiveOfFBBHeadEffector(bool active)
    {
        if(rolePresenter == null)
            return;

        // Writes only on a change of state.
        if(rolePresenter.fbbikHeadEffector.enabled != active)
        {
            rolePresenter.fbbikHeadEffector.enabled = active;
        }
    }

    /// <summary>
    /// Unity destruction callback that runs the same teardown as OnSelfDestory.
    /// </summary>
    void OnDestroy()
    {
        OnSelfDestory();
    }
}
