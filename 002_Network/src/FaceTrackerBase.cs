/*
 * Abstract MonoBehaviour base for face trackers. It holds the tracker's identity, on/off flags for
 * the whole tracker and for the face, head and eye channels, the latest raw data arrays, and the
 * callbacks that report updates. Subclasses fill the protected arrays in their Update* overrides
 * and then call the base versions. Those fire each callback with the value read back through the
 * matching Get* method, so listeners get data that is gated and converted. Init must run first
 * because it sets the ID and role ID, and Dispose ends tracking, clears all callbacks and destroys
 * the GameObject.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class FaceTrackerBase : MonoBehaviour {
    public string trackerID { get; private set; }
    public FaceTrackerType trackerType { get; private set; }
    /// <summary>
    /// Set to 1 in Init and not changed in this class.
    /// </summary>
    public int maxFaces { get; private set; }
    public int faceCount { get; private set; }
    public int expressionCount { get; protected set; }
    //是否镜像
    public bool mirror { get; private set; }
    /// <summary>
    /// True while the last reported face count is above zero.
    /// </summary>
    public bool hasFace {
        get {
            return faceCount > 0;
        }
    }
    public bool enableTrack { get; private set; }
    public bool enableFaceTrack { get; private set; }
    public bool enableHeadTrack { get; private set; }
    public bool enableEyesTrack { get; private set; }
    /// <summary>
    /// Returned by GetExpressionWithTongue while tracking is off. Subclasses size it in Init.
    /// </summary>
    public float[] emptyEpression {
        get;
        protected set;
    }
    public string roleID { get; private set; }
    /// <summary>
    /// Only the ElnoriaOfUnity type waits on the Nama plugin; every other type counts as ready.
    /// </summary>
    protected bool faceunityWorkerInited {
        get {
            if (trackerType != FaceTrackerType.ElnoriaOfUnity) return true;
            return FaceunityWorker.m_plugin_inited;
        }
    }
    #region ActionEvent 相关
    public DelegateE.VoidDelegate onStartTrack;
    public DelegateE.VoidDelegate onStopTrack;
    public DelegateE.IntDelegate onIdentifyFace;
    public DelegateE.FloatArrayDelegate onExpressionUpdate;
    public DelegateE.QuaternionDelegate onHeadRotationUpdate;
    public DelegateE.Vector3Delegate onHeadTranslationUpdate;
    public DelegateE.QuaternionDelegate onEyesRotationUpdate;
    #endregion

    //========================================================================================================
    #region  数据
    protected float[] expression_with_tongue;
    /// <summary>
    /// Latest raw values copied in by subclasses. They are allocated when the first data arrives
    /// and reallocated when its length changes.
    /// </summary>
    protected float[] head_rotation;
    protected float[] head_translation;
    protected float[] eyes_rotation;
    #endregion

    #region 接口
    public abstract float[] GetExpressionWithTongue();
    public abstract Quaternion GetEyesRotation();
    public abstract Quaternion GetHeadRotation();
    public abstract Vector3 GetHeadTranslation();
    #endregion

    #region 基础函数
    public virtual void Init(FaceTrackerType trackerType, string trackerID) {
        this.trackerID = trackerID;
        this.trackerType = trackerType;
        // Derived after trackerID is set, because GetRoleIDOfTracker reads it.
        this.roleID = GetRoleIDOfTracker();
        mirror = false;
        maxFaces = 1;
        faceCount = 0;
        // enableTrack and the other channel flags keep their default false, so a new tracker
        // reports nothing until ToogleTrack(true) is called.
        enableFaceTrack = false;
    }
    public void SetMirror(bool mirror) {
        this.mirror = mirror;
    }
    /// <summary>
    /// Each role is kept once. Adding a role that is already present, or removing one that is
    /// absent, does nothing.
    /// </summary>
    List<Role> attachRoles = new List<Role>();
    public void AttachRole(Role role) {
        if (!attachRoles.Contains(role)){
            attachRoles.Add(role);
        }
    }
    public void UnattachRole(Role role) {
        if (attachRoles.Contains(role)) {
            attachRoles.Remove(role);
        }
    }
    #endregion

    #region track
    public virtual bool ToogleTrack(bool enable) {
        // Before the plugin is ready, the flag is forced off and false is returned, whatever was
        // asked.
        if (!faceunityWorkerInited) {
            DebugE.Log("Nama 还未初始化完成");
            this.enableTrack = false;
            return false;
        }
        // When the state already matches, the channel flags are left as they are and the requested
        // value is returned.
        if (this.enableTrack == enable) {
            if (onStartTrack != null)
                onStartTrack();
            return enable;
        }
        DebugE.Log("ToogleTrack:" + enable);
        this.enableTrack = enable;

        // Switching on resets all three channel flags to true and discards earlier per-channel
        // choices. Callers set the channels after this call.
        if (this.enableTrack) {
            this.enableFaceTrack = true;
            this.enableHeadTrack = true;
            this.enableEyesTrack = true;
            if (onStartTrack != null)
                onStartTrack();
        }
        else {
            if (onStopTrack != null)
                onStopTrack();
        }
        return enable;
    }
    public virtual bool ToogleFaceTrack(bool enable) {
        if (!faceunityWorkerInited) {
            DebugE.Log("Nama 还未初始化完成");
            this.enableFaceTrack = false;
            return false;
        }
        this.enableFaceTrack = enable;
        return enable;
    }
    public virtual bool ToogleHeadTrack(bool enable) {
        if (!faceunityWorkerInited) {
            DebugE.Log("Nama 还未初始化完成");
            this.enableHeadTrack = false;
            return false;
        }
        this.enableHeadTrack = enable;
        return enable;
    }
    public virtual bool ToogleEyesTrack(bool enable) {
        if (!faceunityWorkerInited) {
            DebugE.Log("Nama 还未初始化完成");
            this.enableEyesTrack = false;
            return false;
        }
        this.enableEyesTrack = enable;
        return enable;
    }
    public virtual void Dispose() {
        if (onStopTrack != null)
            onStopTrack();
        // Callbacks are cleared before the toggles below, so ToogleTrack(false) cannot fire
        // onStopTrack a second time.
        this.onStartTrack = null;
        this.onStopTrack = null;
        this.onIdentifyFace = null;
        this.onExpressionUpdate = null;
        this.onHeadRotationUpdate = null;
        this.onEyesRotationUpdate = null;
        this.onHeadTranslationUpdate = null;
        ToogleFaceTrack(false);
        ToogleHeadTrack(false);
        ToogleEyesTrack(false);
        ToogleTrack(false);
        this.enableTrack = false;
        this.enableFaceTrack = false;
        this.enableHeadTrack = false;
        this.enableEyesTrack = false;

        // Destroys the GameObject holding this tracker, which also ends its component.
        Destroy(gameObject);
    }
    #endregion

    #region 事件
    /// <summary>
    /// The last count sent to onIdentifyFace, so the callback fires only when the count changes.
    /// </summary>
    int lastFaceCount = 0;
    protected virtual void UpdateIdentifyFace(int faceCount) {
        if (this.lastFaceCount != faceCount) {
            this.lastFaceCount = faceCount;
            this.faceCount = faceCount;
            if (onIdentifyFace != null)
                onIdentifyFace(faceCount);
        }
    }
    protected virtual void UpdateEyesRotation(float[] datas) {
        // The callback gets the converted rotation from GetEyesRotation. datas is not read here.
        Quaternion rotation = GetEyesRotation();
        if (onEyesRotationUpdate != null)
            onEyesRotationUpdate(rotation);
    }
    protected virtual void UpdateExpression(float[] datas) {
        if (onExpressionUpdate != null)
            onExpressionUpdate(GetExpressionWithTongue());
    }
    protected virtual void UpdateHeadRotation(float[] datas) {
        if (onHeadRotationUpdate != null)
            onHeadRotationUpdate(GetHeadRotation());
    }
    protected virtual void UpdateHeadTranslation(float[] datas) {
        if (onHeadTranslationUpdate != null)
            onHeadTranslationUpdate(GetHeadTranslation());
    }
    #endregion

    protected string GetRoleIDOfTracker() {
        // Returns an empty string for a missing ID; otherwise the part before the first
        // underscore.
        if (string.IsNullOrEmpty(trackerID)) return "";
        string[] arr = trackerID.Split('_');
        if (arr == null || arr.Length < 1) return "";
        return arr[0];
    }
}
