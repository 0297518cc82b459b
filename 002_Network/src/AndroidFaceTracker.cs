/*
 * Extends NamaFaceTracker so it polls NativeAPI on every MonoListener update, keyed by this
 * tracker's type and role ID. Init subscribes OnMonoUpdate, and Dispose removes it before the base
 * destroys the object. Each update refreshes the face count before it reads expression, head and
 * eye data for the channels that are on.
 */
using UnityEngine;

public class AndroidFaceTracker : NamaFaceTracker {
    bool last_enableTrack = false;
    public override void Init(FaceTrackerType trackerType, string trackerID) {
        base.Init(trackerType, trackerID);
        if (!DelegateE.HasDelegate(MonoListener.onMonoUpdate, OnMonoUpdate))
            MonoListener.onMonoUpdate += OnMonoUpdate;
    }

    public override Vector3 GetHeadTranslation() {
        if (!faceunityWorkerInited || !enableTrack || !enableHeadTrack || head_translation == null || head_translation.Length != 3)
            return Vector3.zero;

        return new Vector3(this.head_translation[0], this.head_translation[1], head_translation[2]);
    }

    public override void Dispose() {
        if (DelegateE.HasDelegate(MonoListener.onMonoUpdate, OnMonoUpdate))
            MonoListener.onMonoUpdate -= OnMonoUpdate;
        base.Dispose();
    }

    public virtual void OnMonoUpdate() {
        if (last_enableTrack != enableTrack) {
            last_enableTrack = enableTrack;
        }
        if (!faceunityWorkerInited) return;
        if (!enableTrack) {
            // Sends a single 0 when tracking has been switched off, so listeners learn that the
            // face is gone.
            if(faceCount != 0)
                UpdateIdentifyFace(0);
            return;
        }
        //1.update faceCount
        UpdateIdentifyFace(NativeAPI.GetFaceCount(trackerType, roleID));
        //2.update data
        if (hasFace) {
            if (enableFaceTrack == true)
                UpdateExpression(NativeAPI.GetExpressionData(trackerType, roleID));
            if (enableHeadTrack == true) {
                UpdateHeadRotation(NativeAPI.GetHeadRotation(trackerType, roleID));
                UpdateHeadTranslation(NativeAPI.GetHeadTranslation(trackerType, roleID));
            }
            if (enableEyesTrack == true)
                UpdateEyesRotation(NativeAPI.GetEyesRotation(trackerType, roleID));
        }
    }
}
