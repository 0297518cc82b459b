/*
 * Carries one role-creation request from its construction to the end of loading. It can be filled
 * from plain arguments, from NativeConnect.GenerateRoleData or from LocalGenerateRoleData. The
 * last two read the head bundle file whenever a rebuild is asked for. StartLoad starts the timer,
 * CanInit checks that a rebuild has its bytes, and LoadFinish reports the result at most once.
 * AttachToAnother chains this request onto another request for the same role.
 * InitRolePresenterData copies the view-related part of a request.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using BraneRex;
using BraneRex.IO;
using System;

/// <summary>
/// 初始化角色的数据
/// </summary>
[System.Serializable]
public class InitRoleData
{
    /// <summary>
    /// 角色ID的GUID标识，如果为空则使用默认大眼形象
    /// </summary>
    public string roleID;

    /// <summary>
    /// 角色使用的控制器类型
    /// </summary>
    public BSGeneratorMode mode;

    /// <summary>
    /// 表情来源类型
    /// </summary>
    public FaceTrackerType trackerType;

    /// <summary>
    /// 是否镜像
    /// </summary>
    public bool mirror;

    /// <summary>
    /// 是否需要渲染头像
    /// </summary>
    public bool needHeadPortait { get { return portraitCallback != null; } }

    /// <summary>
    /// 重新生成混合AssetBundle的饰品
    /// </summary>
    public bool rebuildRoleBundle;

    /// <summary>
    /// 重新生成云脸的AssetBundle
    /// </summary>
    public bool rebuildFaceupBundle;

    /// <summary>
    /// 重新生成全部
    /// </summary>
    public bool resetAll;
    /// <summary>
    /// 等待扩展部件完成才创建角色
    /// </summary>
    public bool waitForFullInit;

    /// <summary>
    /// Filled only by the two data constructors, and only when a rebuild flag is set and the file
    /// can be read; otherwise it stays null, which makes CanInit refuse any rebuild.
    /// </summary>
    public byte[] headBundleBytes;

    /// <summary>
    /// 角色是否创建成功
    /// </summary>
    public bool initSuccess { get; private set; }

    /// <summary>
    /// 初始化回调
    /// </summary>
    public Action<bool> initCallback;

    /// <summary>
    /// 渲染截图的回调
    /// </summary>
    public Action<string> portraitCallback;

    /// <summary>
    /// 角色数据
    /// </summary>
    public UnityEngine.GameObject roleGameObj;

    public RoleController roleController;

    public RolePresenter rolePresenter;

    #region 一些默认参数

    /// <summary>
    /// 直播采用的表情方式(如果每次生成角色传递新的TrackerType，可能导致大量重新生成混合基)
    /// </summary>
    public FaceTrackerType trackerTypeOfLive = FaceTrackerType.ElnoriaOfUnity;

    /// <summary>
    /// 性别
    /// </summary>
    public bool isMale = true;

    /// <summary>
    /// 是否预加载
    /// </summary>
    public bool isPreload = true;

    /// <summary>
    /// 是否需要做基础动作
    /// </summary>
    public bool needAnimation = true;

    /// <summary>
    /// 角色是否旋转
    /// </summary>
    public bool needRotate = true;

    /// <summary>
    /// 渲染截图的宽度
    /// </summary>
    public int portraitWidth = 1024;

    /// <summary>
    /// 渲染截图的高度
    /// </summary>
    public int portraitHeight = 1024;

    /// <summary>
    /// 小屏幕渲染的宽度
    /// </summary>
    public int miniViewWidth = 360;

    /// <summary>
    /// 小屏幕渲染的高度
    /// </summary>
    public int miniViewHeight = 640;

    /// <summary>
    /// 角色使用的宠物的类型(-1表示不加载，0表示加载数据默认的类型)
    /// </summary>
    public int proxyID = -1;
    #endregion

    /// <summary>
    /// 加载的时间
    /// </summary>
    System.Diagnostics.Stopwatch role_load_watch = new System.Diagnostics.Stopwatch();

    /// <summary>
    /// 初始化角色
    /// </summary>
    /// <param name="roleID"></param>
    /// <param name="mode"></param>
    /// <param name="trackerType"></param>
    /// <param name="isPreload">功能统未使用</param>
    public InitRoleData(string roleID, BSGeneratorMode mode, FaceTrackerType trackerType, bool isPreload = false)
    {
        // Cleared so that the first LoadFinish call is the one that reports.
        initDone = false;
        this.roleID = roleID;
        this.mode = mode;
        this.trackerType = trackerType;
        // Only ARKit gives true here; every other tracker type gives false.
        this.mirror = GetMirrorByTrackerType(trackerType);
        this.isPreload = isPreload;
        RigiestMonoListen();
    }

    /// <summary>
    /// 根据客户端发送的数据创建
    /// </summary>
    /// <param name="data"></param>
    public InitRoleData(NativeConnect.GenerateRoleData data)
    {
        initDone = false;
        this.roleID = data.roleID;
        this.mode = data.mode;
        // Only this constructor copies isMale and waitForFullInit; the local one keeps their field
        // defaults (true and false).
        this.isMale = data.isMale;
        this.isPreload = data.isPreload;
        // resetAll is folded into both rebuild flags, e.g. resetAll true with both rebuild flags
        // false leaves both flags true.
        this.rebuildFaceupBundle = data.rebuildFaceupBundle || data.resetAll;
        this.rebuildRoleBundle = data.rebuildRoleBundle || data.resetAll;
        this.resetAll = data.resetAll;
        this.waitForFullInit = data.waitForFullInit;
        this.trackerType = data.trackerType;
        this.mirror = GetMirrorByTrackerType(data.trackerType);
        this.portraitWidth = data.portraitWidth;
        this.portraitHeight = data.portraitHeight;
        if (data.resetAll || data.rebuildRoleBundle || data.rebuildFaceupBundle)
        {
            if (!string.IsNullOrEmpty(data.bundlePath))
            {
                // ReadBytes logs the exception and returns null when the read fails, so the field
                // stays null and CanInit later returns false.
                var bytes = FileExpansion.ReadBytes(data.bundlePath);
                if (bytes != null)
                {
                    this.headBundleBytes = bytes;
                }
            }
        }
        RigiestMonoListen();
    }

    /// <summary>
    /// 根据Unity客户端发送的本地的数据
    /// </summary>
    /// <param name="data"></param>
    public InitRoleData(NativeConnect.LocalGenerateRoleData data)
    {
        initDone = false;
        this.roleID = data.roleID;
        this.mode = data.mode;
        this.isPreload = data.isPreload;
        this.rebuildFaceupBundle = data.rebuildFaceupBundle || data.resetAll;
        this.rebuildRoleBundle = data.rebuildRoleBundle || data.resetAll;
        // Computed from data.trackerType, not from this.trackerType, so it does not matter that
        // trackerType is assigned after it.
        this.mirror = GetMirrorByTrackerType(data.trackerType);
        this.resetAll = data.resetAll;
        this.trackerType = data.trackerType;
        this.portraitWidth = data.portraitWidth;
        this.portraitHeight = data.portraitHeight;
        if (data.resetAll || data.rebuildRoleBundle || data.rebuildFaceupBundle)
        {
            if (!string.IsNullOrEmpty(data.bundlePath))
            {
                var bytes = FileExpansion.ReadBytes(data.bundlePath);
                if (bytes != null)
                {
                    this.headBundleBytes = bytes;
                }
            }
        }
        RigiestMonoListen();
    }

    public void StartLoad()
    {
        // Restart sets the elapsed time to zero and starts again, so a repeated StartLoad measures
        // from its latest call.
        role_load_watch.Restart();
    }

    public bool CanInit()
    {
        // With no rebuild flag this returns true even without bytes; with resetAll true and
        // headBundleBytes null it returns false.
        if (resetAll || rebuildFaceupBundle || rebuildRoleBundle)
        {
            if (this.headBundleBytes == null)
            {
                return false;
            }
        }
        return true;
    }

    bool initDone = false;

    /// <summary>
    /// 角色结束加载
    /// </summary>
    public void LoadFinish(bool success, string error = "")
    {
        // Every call after the first returns here, so success is fixed and initCallback runs at
        // most once, whether the first call came from loading, a pause or a quit.
        if (initDone)
        {
            return;
        }
        initDone = true;
        this.initSuccess = success;
        UnRigiestMonoListen();
        if (!string.IsNullOrEmpty(error))
        {
            // An empty error leaves errorMsg unchanged, which is "" unless set before.
            errorMsg = error;
            DebugE.LogError(errorMsg);
        }
        role_load_watch.Stop();
        // If StartLoad was never called the stopwatch never ran, and the logged time is zero.
        DebugE.LogStopwatch($"角色{roleID}生成总时长", role_load_watch);
        if (initCallback != null)
        {
            initCallback(success);
        }
        // Dropped after the call so the callback and whatever it captures are no longer held.
        initCallback = null;

        // On failure the portrait callback gets an empty string, so a caller waiting for a
        // portrait still gets an answer; on success it is not called here.
        if (needHeadPortait && !success)
        {
            if (portraitCallback != null)
            {
                portraitCallback("");
            }
        }
    }

    /// <summary>
    /// 将另一个InitData加入到当前的数据中一起生成，使用同一个角色
    /// 回调中会保留两个数据的所有值
    /// 如果需要渲染头像，会将本次生成的头像统一使用，并不重新生成
    /// 角色ID不同的数据不能混合
    /// </summary>
    /// <param name="target"></param>
    public bool AttachToAnother(InitRoleData target)
    {
        // Compared with string ==, so the values must match exactly, and two null ids count as the
        // same role.
        if (roleID != target.roleID)
        {
            // 角色ID不同则不同进行
            return false;
        }
        // When target finishes, this request finishes with the same result; its own initDone guard
        // stops a second report.
        target.initCallback += (bool suc) => { LoadFinish(suc); };
        if (needHeadPortait)
        {
            // The target's portrait size is overwritten with this one, e.g. 512 by 512 replaces
            // the default 1024 by 1024.
            target.portraitWidth = portraitWidth;
            target.portraitHeight = portraitHeight;
            // Appending makes the target's portraitCallback non-null even if it was null before,
            // so needHeadPortait on the target becomes true.
            target.portraitCallback += (string path) =>
            {
                if (portraitCallback != null)
                {
                    portraitCallback(path);
                }
            };
        }
        return true;
    }

    public string errorMsg = "";

    private void RigiestMonoListen()
    {
    }

    private void UnRigiestMonoListen()
    {
    }

    void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            // A pause ends the load as a failure with this message; a later LoadFinish call then
            // does nothing.
            LoadFinish(false, $"Application Pause and Destory:{roleID} {mode}");
        }
    }

    void OnApplicationQuit()
    {
        LoadFinish(false, $"Application Quit and Destory:{roleID} {mode}");
    }

    /// <summary>
    /// Unknown, None and any other value fall through to the default and give false.
    /// </summary>
    private static bool GetMirrorByTrackerType(FaceTrackerType type)
    {
        switch (type)
        {
            case FaceTrackerType.ARKit:
                return true;
            case FaceTrackerType.ElnoriaOfAndroid:
            case FaceTrackerType.ElnoriaOfiOS:
            case FaceTrackerType.ElnoriaOfUnity:
            default:
                return false;
        }
    }
}

/// <summary>
/// 初始化角色View的数据
/// </summary>

public class InitRolePresenterData
{
    /// <summary>
    /// 角色
    /// </summary>
    public Role role;

    /// <summary>
    /// 角色使用的控制器类型
    /// </summary>
    public BSGeneratorMode mode;

    /// <summary>
    /// 是否镜像
    /// </summary>
    public bool mirror;

    /// <summary>
    /// 是否需要渲染(重建)头像的网格体
    /// </summary>
    public bool rebuildHeadMesh;

    /// <summary>
    /// 是否需要渲染头像
    /// </summary>
    public bool needHeadPortait;

    /// <summary>
    /// 等待扩展部件初始化完成在初始化View
    /// </summary>
    public bool waitForFullInit;

    /// <summary>
    /// 渲染截图的回调
    /// </summary>
    public Action<string> portraitCallback;

    /// <summary>
    /// 渲染截图的宽度
    /// </summary>
    public int portraitWidth = 1024;

    /// <summary>
    /// 渲染截图的高度
    /// </summary>
    public int portraitHeight = 1024;

    /// <summary>
    /// Leaves role null and the portrait size at 1024 by 1024.
    /// </summary>
    public InitRolePresenterData()
    {

    }

    public InitRolePresenterData(Role role, InitRoleData initRoleData)
    {
        this.role = role;
        this.mode = initRoleData.mode;
        this.mirror = initRoleData.mirror;
        // True when any one of the three rebuild flags is set on the request.
        this.rebuildHeadMesh = initRoleData.resetAll || initRoleData.rebuildFaceupBundle || initRoleData.rebuildRoleBundle;
        this.needHeadPortait = initRoleData.needHeadPortait;
        // Copies the delegate as it is now; delegates are immutable, so a later += on the
        // request's field does not reach this copy.
        this.portraitCallback = initRoleData.portraitCallback;
        this.waitForFullInit = initRoleData.waitForFullInit;
        this.portraitWidth = initRoleData.portraitWidth;
        this.portraitHeight = initRoleData.portraitHeight;

    }
}
