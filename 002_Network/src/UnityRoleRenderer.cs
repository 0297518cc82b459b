using DG.Tweening;
using UnityEngine;

/// <summary>
/// Renderer for the Nama tracker in Unity, and base of the Android, iOS and ARKit renderers.
/// Head expression frame i (1..56) follows tracker coefficient i-1 (the mirror map swaps the
/// RoleBSFixer pairs), frames 57..62 have no source; faceup weights map one to one. Tracked head
/// and eye rotations tween onto the bones.
/// </summary>
public class UnityRoleRenderer : RoleRendererBase
{
    const int TRACKER_EXPRESSION_COUNT = 56;

    public override void Init(RolePresenter rolePresenter)
    {
        // Head layout: 63 expression frames (frame 0 the base), 70 faceup frames.
        Expression_Blendshape_Count = 63;
        Faceup_Blendshape_Count = 70;
        ExpBSMap = GetExpBSMap(false);
        MirrorExpBSMap = GetExpBSMap(true);
        FaceupBSMap = new int[Faceup_Blendshape_Count];
        for (int i = 0; i < Faceup_Blendshape_Count; i++)
        {
            FaceupBSMap[i] = i;
        }
        base.Init(rolePresenter);
    }

    int[] GetExpBSMap(bool mirror)
    {
        int[] map = new int[Expression_Blendshape_Count];
        for (int i = 1; i <= TRACKER_EXPRESSION_COUNT; i++)
        {
            map[i] = i;
        }
        int[] pairs = RoleBSFixer.LeftRightPairs;
        for (int i = 0; mirror && i < pairs.Length; i += 2)
        {
            map[pairs[i]] = pairs[i + 1];
            map[pairs[i + 1]] = pairs[i];
        }
        return map;
    }

    protected override void OnUpdateHeadRotation(Quaternion rotation)
    {
        if (rolePresenter == null || !rolePresenter.headMesher.loadFinished || !enableFaceTrack)
        {
            return;
        }
        // Tracker to bone axes: pitch negated, yaw and roll flip with mirroring, reordered (y, z, x).
        Vector3 e = rotation.eulerAngles;
        bool mirror = rolePresenter.mirror;
        Vector3 target = new Vector3(mirror ? e.y : -e.y, mirror ? -e.z : e.z, -e.x);
        headRotateTweener.Kill();
        headRotateTweener = DOTween.To(() => lastHeadRotation,
            x =>
            {
                lastHeadRotation = x;
                head_boneTracker.ResetIt();
                RotateAroundLocal(head_boneTracker.selfTransform, rolePresenter.head_rotate_bone.position, x);
                // Update feeds this into UpdateFakeHeadIKRotation every frame.
                lastHeadLocalEuler = head_boneTracker.selfTransform.localEulerAngles;
            }, target, headRotateTweenerTime);
    }

    protected override void OnUpdateEyesRotation(Quaternion rot)
    {
        if (rolePresenter == null || !rolePresenter.headMesher.loadFinished || !enableFaceTrack)
        {
            return;
        }
        Vector3 e = rot.eulerAngles;
        e.y = rolePresenter.mirror ? -e.y : e.y;
        eyeLTweener.Kill();
        eyeRTweener.Kill();
        eyeLTweener = DOTween.To(() => lastEyeLRotation,
            x =>
            {
                lastEyeLRotation = x;
                eyeL_boneTracker.ResetIt();
                ResetAndRotateAround(eyeL_boneTracker.selfTransform, eyeL_boneTracker.origin_localRotation, x);
            }, e, eyesTweenerTime);
        eyeRTweener = DOTween.To(() => lastEyeRRotation,
            x =>
            {
                lastEyeRRotation = x;
                eyeR_boneTracker.ResetIt();
                ResetAndRotateAround(eyeR_boneTracker.selfTransform, eyeR_boneTracker.origin_localRotation, x);
            }, e, eyesTweenerTime);
    }
}
