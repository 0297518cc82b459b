using UnityEngine;

/// <summary>
/// Renderer for the host's Android tracker: as the Unity one, plus the gyroscope, whose tilt
/// corrects the head pitch while a face is tracked.
/// </summary>
public class AndroidRoleRenderer : UnityRoleRenderer
{
    public override void Init(RolePresenter rolePresenter)
    {
        // Started before base.Init so FixRotation reads gravity from the first tracking event.
        EnableGyro(true, 0.5f);
        base.Init(rolePresenter);
    }

    protected override void OnIdentifyFace(int faceCount)
    {
        base.OnIdentifyFace(faceCount);
        if (!enableFaceTrack)
        {
            return;
        }
        // Without a face the gyro samples only once a minute.
        if (hasFace)
        {
            EnableGyro(true, 0.5f);
        }
        else
        {
            EnableGyro(false, 60);
        }
    }

    protected override void OnUpdateHeadRotation(Quaternion rotation)
    {
        base.OnUpdateHeadRotation(FixRotation(rotation));
    }
}
