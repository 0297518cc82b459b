/*
 * Runs face tracking in-process from the device camera. On each MonoListener update it takes the
 * current camera frame pointer, passes it to FaceunityWorker, then reads the first face's results
 * into NamaFaceTracker's update methods. Init caches the camera controller from CameraManager and
 * subscribes the update, and Dispose unsubscribes it before the object is destroyed.
 */
using System;
using UnityEngine;

public class UnityFaceTracker : NamaFaceTracker{
    protected IntPtr camTexDatasPtr = IntPtr.Zero;
    protected DeviceCameraController deviceCameraController;

    public override void Init(FaceTrackerType trackerType, string trackerID) {
        base.Init(trackerType, trackerID);
        deviceCameraController = CameraManager.Ins.deviceCamController;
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
        if (!faceunityWorkerInited) return;
        if (!enableTrack) {
            if (faceCount != 0)
                UpdateIdentifyFace(0);
            return;
        }
        {
            // A zero pointer means no frame is available, so the rest of the update, including the
            // face count, is skipped for this frame.
            camTexDatasPtr = deviceCameraController.GetCurrentCamTexPtr();
            if (camTexDatasPtr == IntPtr.Zero)
                return;
        }

        // The tracking call and the expression loop must run before the results below are read,
        // because they produce this frame's data.
        FaceunityWorker.fuTrackFaceWithTongue(4, camTexDatasPtr, deviceCameraController.camTexture.width, deviceCameraController.camTexture.height);
        FaceunityWorker.instance.CallPluginExpressionLoop();

        //1.update faceCount
        UpdateIdentifyFace(FaceunityWorker.fuIsTracking());
        //2.update data
        if (hasFace) {
            // Only slot 0 of each result array is read, which matches maxFaces being 1.
            if (enableFaceTrack == true)
                UpdateExpression(FaceunityWorker.instance.m_expression_with_tongue[0].m_data);
            if (enableHeadTrack == true) {
                UpdateHeadRotation(FaceunityWorker.instance.m_rotation[0].m_data);
                UpdateHeadTranslation(FaceunityWorker.instance.m_translation[0].m_data);
            }
            if (enableEyesTrack == true)
                UpdateEyesRotation(FaceunityWorker.instance.m_pupil_pos[0].m_data);
        }


    }
}
