/*
 * Polls NativeAPI on every MonoListener update for this tracker's type and role and feeds the
 * results into NamaFaceTracker's update methods. Init subscribes OnMonoUpdate, and Dispose removes
 * it before the base destroys the object. Each update sets the face count before it reads the
 * channels that are on.
 */
using UnityEngine;

public class IOSFaceTracker : NamaFaceTracker {
    public override void Init(FaceTrackerType trackerType, string trackerID) {
        base.Init(trackerType, trackerID);
        if (!DelegateE.HasDelegate(MonoListener.onMonoUpdate, OnMonoUpdate))
            MonoListener.onMonoUpdate += OnMonoUpdate;
    }
    public override void Dispose() {
        if (DelegateE.HasDelegate(MonoListener.onMonoUpdate, OnMonoUpdate))
            MonoListener.onMonoUpdate -= OnMonoUpdate;
        base.Dispose();
    }
    public virtual void OnMonoUpdate() {
        if (!faceunityWorkerInited) return;
        if (!enableTrack) {
            if (faceCount != 0)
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
