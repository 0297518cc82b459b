/*
 * Shared tracker logic for the Nama-based trackers. It provides 56-slot expression buffers,
 * converts the stored head and eye arrays into Unity types, and its Update* overrides copy
 * incoming data only while tracking and the matching channel are on. Subclasses supply the data
 * source and call the Update* methods each frame, and the base class then reports the results
 * through its callbacks.
 */
using System;
using UnityEngine;

public class NamaFaceTracker : FaceTrackerBase {
    public override void Init(FaceTrackerType trackerType, string trackerID) {
        base.Init(trackerType, trackerID);
        this.expressionCount = 56;
        this.emptyEpression = new float[expressionCount];
        this.expression_with_tongue = new float[expressionCount];
    }

    public override Quaternion GetEyesRotation() {
        if (!faceunityWorkerInited || !enableTrack || !enableEyesTrack || eyes_rotation == null)
            return Quaternion.identity;

        // Eye values are used unscaled. Example: [0.2, -0.1] gives a gaze of (0.2, -0.1, -1), or
        // (-0.2, -0.1, -1) when mirrored, turned into a rotation from Vector3.back.
        Vector3 forwardrotation = mirror ? new Vector3(-eyes_rotation[0] * 1f, eyes_rotation[1] * 1f, -1f) : new Vector3(eyes_rotation[0] * 1f, eyes_rotation[1] * 1f, -1f);
        return Quaternion.FromToRotation(Vector3.back, forwardrotation.normalized);
    }
    public override Quaternion GetHeadRotation() {
        if (!faceunityWorkerInited || !enableTrack || !enableHeadTrack || head_rotation == null || head_rotation.Length != 4)
            return Quaternion.identity;

        // The Quaternion is built in x, y, z, w order. Any other length returns identity above.
        return new Quaternion(head_rotation[0], head_rotation[1], head_rotation[2], head_rotation[3]);
    }
    public override Vector3 GetHeadTranslation() {
        if (!faceunityWorkerInited || !enableTrack || !enableHeadTrack || head_translation == null || head_translation.Length != 3)
            return Vector3.zero;

        return new Vector3(this.head_translation[0], this.head_translation[1], this.head_translation[2]);
    }
    public override float[] GetExpressionWithTongue() {
        if (!faceunityWorkerInited || !enableTrack || !enableFaceTrack)
            return emptyEpression;

        return expression_with_tongue;
    }

    private float[] head_base_position = null;
    protected override void UpdateIdentifyFace(int faceCount) {
        if (faceCount <= 0) {
            head_base_position = null;
        }
        // With tracking off the count reported is 0, so hasFace goes false.
        base.UpdateIdentifyFace(enableTrack ? faceCount : 0);
    }
    protected override void UpdateEyesRotation(float[] datas) {
        if (!enableTrack) return;
        if (!enableEyesTrack) return;
        if (datas == null || datas.Length == 0) return;

        int len = datas.Length;
        // Reallocated only when the length changes, so each frame normally reuses the same array.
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
        // Copies exactly expressionCount values, so datas must have at least 56 entries.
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
        if (head_base_position == null || head_base_position.Length!=len) {
            head_base_position = new float[len];
            Array.Copy(datas, head_base_position, datas.Length);
        }
        if (this.head_translation == null || this.head_translation.Length != len)
            this.head_translation = new float[len];
        for (int i = 0; i < len; i++) {
            this.head_translation[i] = datas[i];
        }
        // Passes the stored copy. The base reports GetHeadTranslation(), which is zero unless
        // exactly three values arrived.
        base.UpdateHeadTranslation(this.head_translation);
    }
}
