/*
 * Turns the face data read each frame from NativeAPI into the tracker values and callbacks that
 * FaceTrackerBase defines. Init sets up 56-slot expression buffers and subscribes OnMonoUpdate to
 * MonoListener.onMonoUpdate, and Dispose removes it before the base class destroys the GameObject.
 * Each update first refreshes the face count, and only when a face is present does it pull
 * expression, head and eye data for the channels that are on. The Update* overrides copy that data
 * into the shared protected arrays, and the base methods then fire callbacks with values read back
 * through the Get* methods.
 */
using UnityEngine;
public class ARKitFaceTracker : FaceTrackerBase {
    public override void Init(FaceTrackerType trackerType, string trackerID) {
        base.Init(trackerType, trackerID);
        this.expressionCount = 56;
        this.emptyEpression = new float[expressionCount];
        this.expression_with_tongue = new float[expressionCount];


        // The HasDelegate check stops a second Init from subscribing again, which would run
        // OnMonoUpdate twice per frame.
        if (!DelegateE.HasDelegate(MonoListener.onMonoUpdate, OnMonoUpdate))
            MonoListener.onMonoUpdate += OnMonoUpdate;
    }
    public override Quaternion GetEyesRotation() {
        if (!faceunityWorkerInited || !enableTrack || !enableEyesTrack || eyes_rotation == null)
            return Quaternion.identity;
        // The eye values are scaled (x by 0.8, y by 0.4) into a gaze vector along -z, and mirror
        // negates x. Example: eyes_rotation [0.5, 0.5] gives (0.4, 0.2, -1), or (-0.4, 0.2, -1)
        // when mirrored. The result is the rotation that takes Vector3.back onto that normalized
        // vector.
        Vector3 forwardrotation = mirror ? new Vector3(-eyes_rotation[0] * 0.8f, eyes_rotation[1] * 0.4f, -1f) : new Vector3(eyes_rotation[0] * 0.8f, eyes_rotation[1] * 0.4f, -1f);
        return Quaternion.FromToRotation(Vector3.back, forwardrotation.normalized);
    }
    public override Quaternion GetHeadRotation() {
        if (!faceunityWorkerInited || !enableTrack || !enableHeadTrack || head_rotation == null || head_rotation.Length != 4)
            return Quaternion.identity;

        // The four stored values are used as x, y, z, w in that order. Any other length gives
        // identity above.
        return new Quaternion(head_rotation[0], head_rotation[1], head_rotation[2], head_rotation[3]);
    }
    public override float[] GetExpressionWithTongue() {
        if (!faceunityWorkerInited || !enableTrack || !enableFaceTrack)
            return emptyEpression;

        return expression_with_tongue;
    }
    public override Vector3 GetHeadTranslation() {
        if (!faceunityWorkerInited || !enableTrack || !enableHeadTrack || head_translation == null || head_translation.Length != 3)
            return Vector3.zero;

        return new Vector3(this.head_translation[0], this.head_translation[1], this.head_translation[2]);
    }
    public override void Dispose() {
        if (DelegateE.HasDelegate(MonoListener.onMonoUpdate, OnMonoUpdate))
            MonoListener.onMonoUpdate -= OnMonoUpdate;
        base.Dispose();
    }

    protected override void UpdateIdentifyFace(int faceCount) {
        // While tracking is off the count is forced to 0, so hasFace turns false and no data is
        // read.
        base.UpdateIdentifyFace(enableTrack ? faceCount : 0);
    }
    protected override void UpdateEyesRotation(float[] datas) {
        if (!enableTrack) return;
        if (!enableEyesTrack) return;
        if (datas == null || datas.Length == 0) return;
        int len = datas.Length;
        // The buffer is reallocated only when the incoming length changes, so frames of the same
        // length reuse it.
        if (this.eyes_rotation == null || this.eyes_rotation.Length != len)
            this.eyes_rotation = new float[len];
        for (int i = 0; i < len; i++) {
            this.eyes_rotation[i] = datas[i];
        }
        base.UpdateEyesRotation(datas);
    }
    protected override void UpdateExpression(float[] datas) {
        if (!enableTrack) return;
        if (!enableFaceTrack) return;
        if (datas == null || datas.Length == 0) return;
        // Copies exactly expressionCount (56) values, so datas must hold at least that many.
        for (int i = 0; i < expressionCount; i++)
            this.expression_with_tongue[i] = datas[i];
        base.UpdateExpression(datas);
    }
    protected override void UpdateHeadRotation(float[] datas) {
        if (!enableTrack) return;
        if (!enableHeadTrack) return;
        if (datas == null || datas.Length == 0) return;
        int len = datas.Length;
        if (this.head_rotation == null || this.head_rotation.Length != len)
            this.head_rotation = new float[len];
        for (int i = 0; i < len; i++) {
            this.head_rotation[i] = datas[i];
        }
        base.UpdateHeadRotation(datas);
    }
    protected override void UpdateHeadTranslation(float[] datas) {
        if (!enableTrack) return;
        if (!enableHeadTrack) return;
        if (datas == null || datas.Length == 0) return;
        int len = datas.Length;
        if (this.head_translation == null || this.head_translation.Length != len)
            this.head_translation = new float[len];
        for (int i = 0; i < len; i++) {
            this.head_translation[i] = datas[i];
        }

        // The base ignores its argument and reports GetHeadTranslation(), which is zero unless
        // exactly three values were stored.
        base.UpdateHeadTranslation(this.head_translation);
    }

    public virtual void OnMonoUpdate() {
        if (!faceunityWorkerInited) return;
        if (!enableTrack) {
            // Sends one 0 on the first update after tracking is switched off, so onIdentifyFace
            // listeners see the face disappear. After that faceCount is 0 and nothing more is
            // sent.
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
