/*
 * Drives the avatar's head and eye bones on Android from face-tracker rotations, easing each
 * update in with DOTween tweens on top of the base renderer's state. The gyroscope polls every 0.5
 * seconds from Init and while a face is seen, and is turned off when the face is lost.
 */
using UnityEngine;
using DG.Tweening;

public class AndroidRoleRender : RoleRenderBase
{
    public override void Init(Role role , RoleController controller)
    {
        EnableGyro(true, 0.5f);
        base.Init(role, controller);
    }

    protected override void OnIdentifyFace(int faceCount)
    {
        base.OnIdentifyFace(faceCount);

        if (!enableFaceTrack)
        {
            return;
        }

        if (hasFace)
        {
            EnableGyro(true, 0.5f);
        }
        else
        {
            EnableGyro(false, 60);
        }
    }

    /// <summary>
    /// 更新头部骨骼(目前不支持偏移值更新)
    /// </summary>
    /// <param name="rotation"></param>
    protected override void OnUpdateHeadRotation(Quaternion rotation)
    {
        if (!rc.avatar.loadFinished)
        {
            return;
        }

        if (!enableFaceTrack)
        {
            return;
        }

        rotation = FixRotation(rotation);
        Vector3 rotEuler = rotation.eulerAngles;
        rotEuler.x = -rotEuler.x;
        rotEuler.y = role.mirror ? rotEuler.y : -rotEuler.y;
        rotEuler.z = role.mirror ? -rotEuler.z : rotEuler.z;
        // After the flips the axes are rotated: new x takes old y, new y takes old z, and new z
        // takes old x. Unmirrored (10, 20, 30) becomes (-10, -20, 30) and then (-20, 30, -10).
        rotEuler.Set(rotEuler.y, rotEuler.z, rotEuler.x);
        rotation.eulerAngles = rotEuler;

        headRotateTweener.Kill();

        // Eases lastHeadRotation toward the target. Each step resets the head tracker, rotates it
        // around the head rotate bone, and saves its local euler in lastHeadLocalEuler, which the
        // base Update passes to UpdateFakeHeadIKRotation each frame.
        headRotateTweener = DOTween.To(() => lastHeadRotation,
            x =>
            {
                lastHeadRotation = x;
                head_boneTracker.ResetIt();
                RotateAroundLocal(head_boneTracker.selfTransform, rc.head_rotate_bone.position, x);
                lastHeadLocalEuler = head_boneTracker.selfTransform.localEulerAngles;
            }, rotation.eulerAngles, headRotateTweenerTime);
    }

    protected override void OnUpdateEyesRotation(Quaternion rot)
    {
        if (!rc.avatar.loadFinished)
        {
            return;
        }

        if (!enableFaceTrack)
        {
            return;
        }

        Vector3 rotEuler = rot.eulerAngles;
        rotEuler.y = role.mirror ? -rotEuler.y : rotEuler.y;
        rot.eulerAngles = rotEuler;

        eyeLTweener.Kill();
        eyeRTweener.Kill();

        // Both eyes ease toward the same target. Each step rebuilds the eye's local rotation as
        // its original rotation times the tweened value, so repeated steps never add up.
        eyeLTweener = DOTween.To(() => lastEyeLRotation,
            x =>
            {
                lastEyeLRotation = x;
                eyeL_boneTracker.ResetIt();
                ResetAndRotateAround(eyeL_boneTracker.selfTransform, eyeL_boneTracker.origin_localRotation, x);
            }, rot.eulerAngles, eyesTweenerTime);

        eyeRTweener = DOTween.To(() => lastEyeRRotation,
            x =>
            {
                lastEyeRRotation = x;
                eyeR_boneTracker.ResetIt();
                ResetAndRotateAround(eyeR_boneTracker.selfTransform, eyeR_boneTracker.origin_localRotation, x);
            }, rot.eulerAngles, eyesTweenerTime);
    }
}
