/*
 * Owns every loaded Role, keyed by role ID, and runs role generation one request at a time while
 * tracking which role is current. GenerateRole is the entry point. While currentGenerater is busy,
 * new requests go to PushToCache, which merges requests with the same ID and lets a non-preload
 * request pre-empt a running one. When a request completes, its initCallback reaches
 * RemoveFromCache, which frees the running slot and starts the head of the queue. The build itself
 * runs through GenerateRoleCommon into Role.InitRole, and AddOneRole bounds the role dictionary
 * through roleCacheIDs. During a multi-role dance (TPT), lastTPTRoleIDs overrides the current role
 * ID until ExitTPT; queue state is locked with role_cache_locker and role storage with obj.
 */
using UnityEngine;
using System.Collections.Generic;
using BraneRex;
using BraneRex.CustomThread;
using System.Collections;
using System;
using System.Text;

public class RoleManager {

    /// <summary>
    /// volatile, so the double-checked lock in Ins never hands out a reference before construction
    /// is visible to other threads.
    /// </summary>
    private static volatile RoleManager _instance;

    private static readonly object obj = new object();
    private static readonly object role_locker = new object();
    private static readonly object role_cache_locker = new object();


    //id的缓存数量
    private static int ROLE_CACHE_MAX = 15;

    //正在生成的角色
    private string _currentRoleID = "";


    //需要生成的角色数据缓存队列
    private List<InitRoleData> generateRoleCache = new List<InitRoleData>();

    /// <summary>
    /// Set only by ActiveRoleForLive; kept separate from currentRoleID, which the live path never
    /// changes.
    /// </summary>
    private Role currentLiveRole;

    //缓存后的所有role实例
    private Dictionary<string, Role> roles = new Dictionary<string, Role>();

    /// <summary>
    /// Role IDs in insertion order; AddOneRole evicts from index 1 and never from index 0, so the
    /// first ID stays in this list.
    /// </summary>
    private List<string> roleCacheIDs = new List<string>();

    /// <summary>
    /// Non-null only while a TPT session is running; its first entry then becomes the value of
    /// currentRoleID.
    /// </summary>
    private string[] lastTPTRoleIDs;

    private RoleManager()
    {
    }

    public static RoleManager Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new RoleManager();
                    }
                }
            }
            return _instance;
        }
    }

    //是否首次载入
    public bool isFirstLoad { get; set; } = true;


    /// <summary>
    /// The request whose build is running now; null means the generator is idle and GenerateRole
    /// may start the next request directly.
    /// </summary>
    InitRoleData currentGenerater;

    /// <summary>
    /// The getter and setter are not symmetric: during TPT the getter returns the first dancer,
    /// while the setter always writes _currentRoleID.
    /// </summary>
    private string currentRoleID
    {
        get
        {
            if (lastTPTRoleIDs != null && lastTPTRoleIDs.Length > 0)
            {
                return lastTPTRoleIDs[0];
            }
            return _currentRoleID;
        }
        set
        {
            _currentRoleID = value;
        }
    }
    /// <summary>
    /// Null when there is no current ID or the ID has no loaded Role.
    /// </summary>
    public Role currentRole
    {
        get
        {
            return GetCurrentRole();
        }
    }

    /// <summary>
    /// Starts or queues one generation request, and ends by calling data.LoadFinish with the
    /// outcome, directly or through the callbacks set up below.
    /// </summary>
    public void GenerateRole(InitRoleData data)
    {
        if (data == null)
        {
            return;
        }

        DebugE.Log("开始生成角色GenerateRole：" + data.roleID + " " + data.mode.ToString() + " " + data.isPreload.ToString());

        // A request with no role ID fails at once, without touching the queue or the current role.
        if (string.IsNullOrEmpty(data.roleID))
        {
            data.LoadFinish(false);
            return;
        }


        // Only one build runs at a time; PushToCache decides whether this request merges,
        // pre-empts or waits.
        if (currentGenerater != null)
        {

            //当前队列已经在生成一个角色了
            PushToCache(data);
            return;
        }


        DebugE.Log("开始生成角色：" + data.roleID + " " + data.mode.ToString() + " " + data.isPreload.ToString());

        currentGenerater = data;

        // TPT is exited first, because while it is active currentRoleID would report the first
        // dancer rather than the shown role.
        ExitTPT();
        // Saved so that a failed build can switch back to the role that was shown before.
        string lastRoleID = currentRoleID;

        // A non-preload request hides the current role and takes the current ID before its build
        // starts; a preload leaves the displayed role alone.
        if (!data.isPreload && currentRoleID != data.roleID)
        {
            //记录roleID
            DisactiveRole(currentRoleID);
            currentRoleID = data.roleID;
        }


        // Added before the build, so that when initCallback fires the request leaves the queue
        // and, if it was the running one, the next queued request starts.
        data.initCallback += (bool suc) =>
        {
            RemoveFromCache(data);
        };

        Action<bool> initRoleCallback = (bool suc) =>
        {
            // On failure the caller is told first, then the previous role is reactivated through
            // SwitchRole.
            if (!suc)
            {
                DebugE.Log("生成角色失败：" + data.roleID + " " +data.mode.ToString());
                data.LoadFinish(false);
                //回滚
                SwitchRole(lastRoleID);
            }
            else
            {
                DebugE.Log("生成角色成功：" + data.roleID + " " + data.mode.ToString() + " " + data.isPreload.ToString());

                if (!data.isPreload)
                {
                    // waitForFullInit delays LoadFinish until the async activation reports back;
                    // otherwise the synchronous ActiveRole result is reported at once.
                    if (data.waitForFullInit)
                    {
                        //转场的时候，要在初始化结束后才回调
                        ActiveRole(data.roleID, data.mode, (bool switch_suc) => {

                            data.LoadFinish(switch_suc);
                        });
                    }
                    else
                    {
                        //转场的时候，不需要等初始化完成才回调
                        bool switch_suc = ActiveRole(data.roleID, data.mode);
                        data.LoadFinish(switch_suc);
                    }
                }
                else
                {
                    data.LoadFinish(true);
                }

            }
        };

        GenerateRoleCommon(data, initRoleCallback);

    }




    /// <summary>
    /// Builds or reuses the Role for data.roleID and then calls roleInitCallback. It is also
    /// callable directly, bypassing the queue in GenerateRole.
    /// </summary>
    public void GenerateRoleCommon(InitRoleData data, Action<bool> roleInitCallback)
    {
        if (data == null)
        {
            return;
        }

        //先退出多人跳舞模式
        ExitTPT();

        Role role = FindRole(data.roleID);

        if(role == null)
        {
            //创建新的
            role = new Role();
            // A new Role is registered before InitRole runs, which can evict an older role once
            // the cache limit is passed.
            AddOneRole(data.roleID, role);
        }
        else
        {
            var rolePresenter = role.roleGenerator.FindRolePresenter(data.roleID);

            // A preload of a role whose presenter already exists succeeds without rebuilding.
            if (data.isPreload)
            {
                //如果是预加载
                if (rolePresenter != null)
                {
                    //如果已经存在，无需重新创建
                    roleInitCallback?.Invoke(true);
                    return;
                }
            }
            else
            {
                //如果不是预加载
                //角色生成，如果
                //1、rolePresenter不存在
                //2、需要重建资源
                //3、需要头像
                //上述任何一个条件满足，都需要重新 生成角色资源
                //否则只切换状态 
                if (rolePresenter != null
                    && !data.needHeadPortait
                    && !data.rebuildRoleBundle
                    && !data.rebuildFaceupBundle
                    && !data.resetAll)
                {
                    // An existing presenter is reused only when no portrait or rebuild/reset flag
                    // is set; otherwise control falls through to a full InitRole.
                    roleInitCallback?.Invoke(true);
                    return;
                }
            }
        }


        role.InitRole(data, roleInitCallback);
    }

    /// <summary>
    /// Needs a current role: currentRole is dereferenced with no null check.
    /// </summary>
    public InitRoleData GetLastRoleInitData()
    {
        return new InitRoleData(currentRoleID, currentRole.currentMode, currentRole.trackerType, false);
    }

    /// <summary>
    /// Only the three listed Elnoria face modes start a build; any other mode returns without
    /// calling any callback on initRoleData.
    /// </summary>
    public void GenerateRolePC(InitRoleData initRoleData, byte[] picData, FaceMode faceMode)
    {
        switch (faceMode)
        {
            case FaceMode.Elnoria_FromServerMini:
            case FaceMode.Elnoria_FromServerFull:
                GenerateRolePC_Elnoria_MiniOrFull(initRoleData, picData, faceMode);
                break;
            case FaceMode.Elnoria_FromLocalServerBundle:

                GenerateRolePC_Elnoria_FromLocalServerBundle(initRoleData);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Produces head bundle bytes from the local debug bundle and feeds them into GenerateRole with
    /// rebuildRoleBundle set.
    /// </summary>
    void GenerateRolePC_Elnoria_FromLocalServerBundle(InitRoleData initRoleData)
    {
        BraneRex.CustomMono.Ins.mono.StartCoroutine(GenerateAvatarFromLocalServerBundle(

        (byte[] headbytes)=> {

            // When no bytes come back, nothing further happens and LoadFinish is not called for
            // this request.
            if (headbytes != null)
            {
                initRoleData.headBundleBytes = headbytes;
                initRoleData.rebuildRoleBundle = true;
                GenerateRole(initRoleData);
            }
        }));
    }

    /// <summary>
    /// Sends the photo to the zendalor bundle builder and, on success, queues the resulting head
    /// bundle through GenerateRole.
    /// </summary>
    void GenerateRolePC_Elnoria_MiniOrFull(InitRoleData initRoleData, byte[] picData, FaceMode faceMode)
    {
        if (GameConfig.Ins.baseConfig.need_origin_photo)
        {
            // Saving the original photo runs on a background task and is not awaited before the
            // bundle build starts.
            Asyncer.RunAsync(() => RoleConfigLoader.WriteJPG(picData, "origin", initRoleData.roleID));
        }

        BraneRex.CustomMono.Ins.mono.StartCoroutine(

        NetWorkerManager.Ins.zendalor.BuildBundle(

            initRoleData.isMale,        //11-29,修改 性别
            picData, faceMode,
        (bool suc, object outData) =>
        {
            if (!suc)
            {
                // On failure outData carries the error text, which is logged and copied to
                // errorMsg before LoadFinish(false).
                DebugE.LogError("错误:" + (string)outData);
                initRoleData.errorMsg = "错误:" + (string)outData;
                initRoleData.LoadFinish(false);
                return;
            }

            initRoleData.headBundleBytes = (byte[])outData;
            // Setting rebuildRoleBundle makes GenerateRoleCommon skip the reuse shortcut and
            // rebuild with the new head bundle.
            initRoleData.rebuildRoleBundle = true;
            GenerateRole(initRoleData);

        }));
    }

    /// <summary>
    /// 激活制定ID的角色
    /// </summary>
    /// <param name="roleID"></param>
    public bool SwitchRole(string roleID)
    {
        if (string.IsNullOrEmpty(roleID))
        {
            return false;
        }

        if (FindRole(roleID) == null)
        {
            DebugE.LogErrorFormat("ActiveRole:此角色还未加载: {0}", roleID);
            return false;
        }

        if (currentRoleID != roleID && !string.IsNullOrEmpty(currentRoleID))
        {
            DisactiveRole(currentRoleID);
        }
        return ActiveRole(roleID);

    }

    /// <summary>
    /// Same as above, but switches the role's mode too and passes callback on, which gets false
    /// when the role is not loaded.
    /// </summary>
    public bool SwitchRole(string roleID,BSGeneratorMode mode, Action<bool> callback = null)
    {
        if (roleID == "1040001")
        {
            DebugE.LogError("SwitchRole2: " + roleID);
        }

        if (FindRole(roleID) == null)
        {
            DebugE.LogErrorFormat("ActiveRole:此角色还未加载: {0}", roleID);
            callback?.Invoke(false);
            return false;
        }

        if (currentRoleID != roleID && !string.IsNullOrEmpty(currentRoleID))
        {
            DisactiveRole(currentRoleID);
        }
        return ActiveRole(roleID, mode, callback);
    }
    /// <summary>
    /// 激活制定ID的角色
    /// 重要：请确保自己手动加载过改角色
    /// </summary>
    /// <param name="roleID"></param>
    public bool ActiveRole(string roleID)
    {
        var role = FindRole(roleID);
        if (role == null)
        {
            DebugE.LogErrorFormat("ActiveRole:此角色还未加载: {0}", roleID);
            return false;
        }
        currentRoleID = roleID;

        return role.Active();
    }

    /// <summary>
    /// Unlike the overload above, the current ID changes only when SwitchModeAndActive succeeds.
    /// </summary>
    public bool ActiveRole(string roleID, BSGeneratorMode mode)
    {
        var role = FindRole(roleID);
        if (role == null)
        {
            DebugE.LogErrorFormat("ActiveRole:此角色还未加载: {0}", roleID);
            return false;
        }
        if (role.SwitchModeAndActive(mode))
        {
            currentRoleID = roleID;
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// The current ID is set before the async switch starts and restored to the previous ID if
    /// SwitchModeAndActive returns false.
    /// </summary>
    public bool ActiveRole(string roleID, BSGeneratorMode mode, Action<bool> callback)
    {
        var role = FindRole(roleID);
        if (role == null)
        {
            DebugE.LogErrorFormat("ActiveRole:此角色还未加载: {0}", roleID);
            callback?.Invoke(false);
            return false;
        }
        string lastRoleID = currentRoleID;
        currentRoleID = roleID;
        if (role.SwitchModeAndActive(mode, callback))
        {
            return true;
        }
        else
        {
            currentRoleID = lastRoleID;
            callback?.Invoke(false);
            return false;
        }
    }


    /// <summary>
    /// 直播专用，激活制定ID的角色
    /// 重要：请确保自己手动加载过改角色
    /// 直播里的角色不需要重新加载，默认会加载
    /// </summary>
    /// <param name="roleID"></param>
    public void ActiveRoleForLive(string roleID, Action<bool> doneCallback = null)
    {
        Role role = FindRole(roleID);
        if (role == null)
        {
            DebugE.LogErrorFormat("ActiveRoleForLive:此角色还未加载: {0}", roleID);
            doneCallback?.Invoke(false);
            return;
        }

        // Uses the role's live mode switch and reports success whenever the role exists;
        // currentRoleID is not changed.
        currentLiveRole = role;
        currentLiveRole.SwitchModeOfLive();
        doneCallback?.Invoke(true);
    }

    /// <summary>
    /// Hides one loaded role; if it is the current one, the current ID is cleared first, so
    /// currentRole becomes null.
    /// </summary>
    public bool DisactiveRole(string roleID)
    {
        if (string.IsNullOrEmpty(roleID))
        {
            return false;
        }
        var role = FindRole(roleID);
        if (role == null)
        {
            DebugE.LogErrorFormat("DisactiveRole:此角色还未加载: {0}", roleID);
            return false;
        }

        if (roleID == currentRoleID)
        {
            currentRoleID = "";
        }
        return role.DisActive();
    }

    /// <summary>
    /// Clears the current ID and calls DisActive on every loaded role, whatever its state.
    /// </summary>
    public void DisactiveAllRole()
    {
        currentRoleID = "";

        foreach (var kv in roles)
        {
            kv.Value.DisActive();
        }
    }

    #region 角色生成队列

    /// <summary>
    /// Queues a request while another build runs; all queue changes happen under role_cache_locker.
    /// </summary>
    private void PushToCache(InitRoleData data)
    {
        if (data == null)
        {
            return;
        }

        lock (role_cache_locker)
        {
            //合并队列中相同ID(只合并预加载的)
            for (int i = 0; i < generateRoleCache.Count; i++)
            {
                var tmp = generateRoleCache[i];
                if (tmp != null && tmp.roleID == data.roleID && tmp.isPreload)
                {
                    DebugE.Log("合并: " + data.roleID);
                    tmp.AttachToAnother(data);
                    generateRoleCache.RemoveAt(i);
                    i--;
                }
            }

            //先判断当前正在加载的角色
            if (currentGenerater != null)
            {
                // A request for the role already being built is merged into the running request
                // and is never queued.
                if (currentGenerater.roleID == data.roleID)
                {
                    DebugE.Log("合并已有的生成形象: " + data.roleID);
                    //如果相同ID的生成角色在执行，也合并(这时候 预加载的一定先于 转场)
                    data.AttachToAnother(currentGenerater);

                    // The running preload would not activate the role, so a transition request
                    // that merges into it adds an ActiveRole call to run on success.
                    if (currentGenerater.isPreload && !data.isPreload)
                    {
                        //如果现在是预加载正在生成中，但是新的data是转场数据，需要在塞一个等待回调，避免回调失效
                        currentGenerater.initCallback += (bool suc) =>
                        {
                            if (suc)
                            {
                                ActiveRole(data.roleID, data.mode);
                            }
                        };
                    }

                    return;

                }

                //如果是非预加载，但是当前正在执行预加载，优先处理当前这个
                if (!data.isPreload && currentGenerater != null)
                {
                    //重新生成，优先生成转换的角色
                    //设置为预加载，否则会切换会的角色，就不会角色转场回调
                    DebugE.Log("优先加载: " + data.roleID);
                    var lastRoleData = currentGenerater;
                    // Because initRoleCallback reads isPreload when it runs, this flag also stops
                    // the demoted build from switching roles once it finishes.
                    lastRoleData.isPreload = true;

                    //这里解决一个头像要优先生成的异常，去掉头像要求，并且评书
                    //但是这样会导致一个Bug：如果上一个是头像请求，转换好的坐标会置为空，那么头像的生成会出问题，需要修改InitRoleData.LoadFinish中的处理。
                    lastRoleData.initCallback += (bool suc) =>
                    {
                        //生成头像
                        if (lastRoleData.needHeadPortait && lastRoleData.portraitCallback != null)
                        {
                            lastRoleData.portraitCallback("");
                        }
                    };

                    // The slot is cleared so that the recursive GenerateRole below starts data at
                    // once instead of queueing it again.
                    currentGenerater = null;

                    //立马生成
                    GenerateRole(data);
                    return;
                }
            }

            if (generateRoleCache.Count == 0)
            {
                DebugE.Log("添加形象到生成队列: " + data.roleID);
                generateRoleCache.Add(data);
            }
            else
            {
                // New requests go to the front, and null entries are dropped on the way: queue [A,
                // B] plus C becomes [C, A, B], so the newest waiting request runs next.
                List<InitRoleData> newList = new List<InitRoleData>();
                DebugE.Log("添加形象到生成队列: " + data.roleID);
                newList.Add(data);
                int length = generateRoleCache.Count;
                for (int i = 0; i < length; i++)
                {
                    InitRoleData id = generateRoleCache[i];
                    if (id != null)
                    {
                        newList.Add(id);
                    }
                }
                generateRoleCache = newList;
            }
        }
        LogCacheRole();
    }

    /// <summary>
    /// Runs from initCallback. It finishes and removes any queued entry that is this same object,
    /// and frees the running slot when this request held it.
    /// </summary>
    void RemoveFromCache(InitRoleData data)
    {
        if (data == null)
        {
            return;
        }

        bool currentChange = false;

        lock (role_cache_locker)
        {
            for (int i = 0; i < generateRoleCache.Count; i++)
            {
                var tmp = generateRoleCache[i];

                if (tmp != null && data == tmp)
                {
                    DebugE.LogFormat("从生成队列移除形象: {0}，Preload: {1}", tmp.roleID, tmp.isPreload);
                    //保留，通知生成结束
                    tmp.LoadFinish(data.initSuccess);
                    generateRoleCache.RemoveAt(i);
                    i--;
                }
            }

            //判断当前准备的任务是否也取消了
            if (currentGenerater == data)
            {
                currentGenerater = null;
                currentChange = true;
            }
        }

        LogCacheRole();

        //执行此
        if (generateRoleCache.Count > 0 && currentChange)
        {
            // The queue head stays in the list while it runs and is removed by its own
            // RemoveFromCache call when it finishes.
            GenerateRole(generateRoleCache[0]);
        }
    }

    /// <summary>
    /// Cancels every queued request for roleID with LoadFinish(false), then passes the queue head
    /// to GenerateRole when the running request has this ID.
    /// </summary>
    void RemoveFromCache(string roleID)
    {
        if (string.IsNullOrEmpty(roleID))
        {
            return;
        }


        //检查缓存
        bool needStartGenerate = false;
        lock (role_cache_locker)
        {
            if (currentGenerater != null)
            {
                if (currentGenerater.roleID == roleID)
                {
                    needStartGenerate = true;
                }
            }

            for (int i = 0; i < generateRoleCache.Count; i++)
            {
                var tmp = generateRoleCache[i];
                if (tmp != null && roleID == tmp.roleID)
                {
                    tmp.LoadFinish(false);
                    DebugE.LogFormat("从生成队列移除形象ByRoleID: {0}，Preload: {1}", tmp.roleID, tmp.isPreload);
                    generateRoleCache.RemoveAt(i);
                    i--;
                }
            }
        }

        LogCacheRole();

        //执行此
        if (needStartGenerate && generateRoleCache.Count > 0)
        {
            GenerateRole(generateRoleCache[0]);
        }
    }

    /// <summary>
    /// Empties the queue without calling LoadFinish on the dropped requests and without touching
    /// currentGenerater.
    /// </summary>
    public void ClearCache()
    {
        if (generateRoleCache != null)
        {
            generateRoleCache.Clear();
        }
        DebugE.LogError("ClearCache");
        LogCacheRole();
    }

    /// <summary>
    /// Logs the queue length, the running request and each queued request with its rebuild flags.
    /// </summary>
    void LogCacheRole()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("当前剩余：" + generateRoleCache.Count);
        if (currentGenerater != null)
        {
            sb.AppendLine(string.Format("Current: roleID:{0}, mode:{1}, isPreload:{2}, rebuildRoleBundle:{3}, rebuildFaceupBundle:{4}, resetAll:{5}",
                    currentGenerater.roleID,
                    currentGenerater.mode,
                    currentGenerater.isPreload,
                    currentGenerater.rebuildRoleBundle,
                    currentGenerater.rebuildFaceupBundle,
                    currentGenerater.resetAll));
        }

        for (int i = 0; i < generateRoleCache.Count; i++)
        {

            sb.AppendLine(string.Format("{0}: roleID:{1}, mode:{2}, isPreload:{3}, rebuildRoleBundle:{4}, rebuildFaceupBundle:{5}, resetAll:{6}",
                i,
                generateRoleCache[i].roleID,
                generateRoleCache[i].mode,
                generateRoleCache[i].isPreload,
                generateRoleCache[i].rebuildRoleBundle,
                generateRoleCache[i].rebuildFaceupBundle,
                generateRoleCache[i].resetAll));
        }
        DebugE.Log(sb.ToString());
    }



    #endregion

    #region 角色跳舞

    /// <summary>
    /// Starts a multi-role dance: needs at least two IDs, hides every role, and lets StartTPTAsync
    /// place the dancers.
    /// </summary>
    public void StartTPT(string[] roleIDs, int TPT_AnimID, Action<bool> callback)
    {
        ExitTPT();

        if (roleIDs == null || roleIDs.Length <= 1)
        {
            DebugE.Log("roleIDs is NULL!!");
            callback?.Invoke(false);
            return;
        }

        // Stored before the async load, so from here on currentRoleID reports roleIDs[0].
        lastTPTRoleIDs = roleIDs;

        DisactiveAllRole();

        CustomMono.Ins.mono.StartCoroutine(StartTPTAsync(roleIDs, TPT_AnimID, (suc) =>
        {

            // On failure ExitTPT hides the dancers and brings back the first listed role.
            if (!suc)
            {
                //发生异常，隐藏所有角色
                DebugE.LogFormat("StartTPTAsync error: {0}", TPT_AnimID);
                ExitTPT();
            }
            callback?.Invoke(suc);

        }));
    }

    OneAnimPart lastCustomAnimPart;

    /// <summary>
    /// Ends any TPT session. It destroys the loaded animation object, hides every dancer, and
    /// reactivates the first dancer as the normal current role.
    /// </summary>
    public void ExitTPT()
    {
        if (lastCustomAnimPart != null)
        {
            lastCustomAnimPart.DestroySelf();
            lastCustomAnimPart = null;
        }

        if (lastTPTRoleIDs != null)
        {
            // Read before the list is cleared, because the clear below changes what currentRoleID
            // returns.
            string lastActiveRoleID = lastTPTRoleIDs[0];

            for (int i = 0; i < lastTPTRoleIDs.Length; i++)
            {
                Role tmpRole = FindRole(lastTPTRoleIDs[i]);
                if (tmpRole != null)
                {
                    tmpRole.DisActive();
                }
            }

            // Cleared before ActiveRole, so the ID ActiveRole writes becomes the value of
            // currentRoleID.
            lastTPTRoleIDs = null;

            if (!string.IsNullOrEmpty(lastActiveRoleID))
            {
                ActiveRole(lastActiveRoleID);
            }

        }
    }

    IEnumerator StartTPTAsync(string[] roleIDs, int TPT_AnimID, Action<bool> callback)
    {
        if (lastCustomAnimPart != null)
        {
            lastCustomAnimPart.DestroySelf();
            lastCustomAnimPart = null;
        }

        if (roleIDs == null || roleIDs.Length <= 1)
        {
            callback?.Invoke(false);
            yield break;
        }

        //检查角色是否已加载
        for (int i = 0; i < roleIDs.Length; i++)
        {
            // Every ID must already be loaded; the dance does not generate missing roles.
            if (FindRole(roleIDs[i]) == null)
            {
                DebugE.LogError("StartTPT 存在还未加载的角色");
                callback?.Invoke(false);
                yield break;
            }
        }

        //转换为map形式，多次用到的roleID，只生成一次
        Dictionary<string, List<int>> tptRoleIDMaps = new Dictionary<string, List<int>>();

        // Groups slot indices by role so that a role used more than once is set up in one call:
        // ["a","b","a"] gives a→[0,2] and b→[1].
        for (int i = 0; i < roleIDs.Length; i++)
        {
            string roleID = roleIDs[i];
            if (!tptRoleIDMaps.ContainsKey(roleID))
            {

                List<int> lastIndexs = new List<int>();
                lastIndexs.Add(i);

                //找到后面相同的roleID
                for (int j = i + 1; j < roleIDs.Length; j++)
                {
                    if (roleIDs[j] == roleID)
                    {
                        lastIndexs.Add(j);
                    }
                }
                tptRoleIDMaps.Add(roleID, lastIndexs);
            }
        }



        bool loadDone = false;
        GameObject newObj = null;
        //先加载跳舞动画
        RoleConfigLoader.LoadAnimClipFromLocalAB(AnimType.TPT, TPT_AnimID, (obj) =>
        {
            newObj = obj;
            loadDone = true;
        });


        yield return new WaitUntil(() =>
        {
            return loadDone;
        });

        if (newObj == null)
        {
            DebugE.LogError("StartTPT LoadAnimClipFromLocalAB 为空");
            callback?.Invoke(false);
            yield break;
        }

        OneAnimPart customPart = newObj.GetComponent<OneAnimPart>();
        lastCustomAnimPart = customPart;

        // The clip must hold exactly one data entry per slot in roleIDs, duplicates included.
        if (customPart == null || customPart.tptAnimData == null || customPart.tptAnimData.datas == null || customPart.tptAnimData.datas.Length != roleIDs.Length)
        {
            DebugE.LogError("StartTPT load OneAnimPart,素材有误");
            callback?.Invoke(false);
            yield break;
        }


        int tptMapLength = tptRoleIDMaps.Count;
        int tptMapIndex = 0;

        bool hasError = false;

        //跳舞角色加载
        //第一个角色放在中心
        Role mainRole = FindRole(roleIDs[0]);

        // Every dancer is positioned relative to the first role's role_pinker transform.
        var mainTransform = mainRole.roomer.role_pinker;

        foreach (var kv in tptRoleIDMaps)
        {
            var tmpRole = FindRole(kv.Key);

            //等待每个角色加载，可能存在多人使用同一个角色
            tmpRole.GeneratorTPTRoleAsync(customPart, kv.Value.ToArray(), mainTransform, (suc) =>
            {
                if (!suc)
                {
                    hasError = true;
                    //有些角色生成失败。回退
                    DebugE.LogError("GeneratorTPTRoleAsync error!!");
                }
                // Counts finished roles whether or not they succeeded; hasError records any
                // failure.
                tptMapIndex++;
            });

        }



        //接下来等待每个角色异步生成完毕
        yield return new WaitUntil(() =>
        {
            return tptMapIndex == tptMapLength;
        });

        //最后，多次生成的角色，需要更新阴影
        mainRole.roomer.shadowDrawer.UpdateDrawer();

        callback?.Invoke(!hasError);

    }

    #endregion


    /// <summary>
    /// Null or empty IDs and unknown IDs both return null.
    /// </summary>
    public Role FindRole(string roleID)
    {
        if (string.IsNullOrEmpty(roleID))
        {
            return null;
        }
        if (roles.ContainsKey(roleID))
        {
            return roles[roleID];
        }
        return null;
    }

    /// <summary>
    /// Returns the role's own presenter through FindSelfRolePresenter; the mode argument does not
    /// affect the lookup.
    /// </summary>
    public RolePresenter FindRolePresenter(string roleID, BSGeneratorMode mode)
    {
        if (string.IsNullOrEmpty(roleID))
        {
            return null;
        }
        if (roles.ContainsKey(roleID))
        {
            return roles[roleID].FindSelfRolePresenter();
        }
        return null;
    }

    /// <summary>
    /// Returns a new list, so callers can iterate it while roles are added or removed.
    /// </summary>
    public List<Role> GetAllRole()
    {
        List<Role> rList = new List<Role>();
        foreach (var kv in roles)
        {
            rList.Add(kv.Value);
        }
        return rList;
    }

    private Role GetCurrentRole()
    {
        if (string.IsNullOrEmpty(currentRoleID))
        {
            return null;
        }
        if (roles.ContainsKey(currentRoleID))
        {
            return roles[currentRoleID];
        }
        return null;
    }


    //添加角色，同时缓存一份
    private void AddOneRole(string roleID, Role role)
    {
        // Registers a role under obj and refreshes its position in roleCacheIDs. An existing Role
        // under the same ID is disposed and replaced.
        lock (obj)
        {
            if (role == null || string.IsNullOrEmpty(roleID))
            {
                return;
            }
            if (roleCacheIDs == null)
            {
                roleCacheIDs = new List<string>();
            }

            if (roles == null)
            {
                roles = new Dictionary<string, Role>();
            }

            // An ID already at index 0 keeps its place; any other ID is moved to, or appended at,
            // the end of the list.
            int index = roleCacheIDs.IndexOf(roleID);
            if (index != 0)
            {
                //该ID在队列中，把他插入到第二位
                //第一位留着即将被移除的老数据
                if (index >= 0)
                {
                    //找到，只插入一次
                    roleCacheIDs.RemoveAt(index);
                    roleCacheIDs.Add(roleID);
                }
                else
                {
                    //未找到，直接插入
                    roleCacheIDs.Add(roleID);
                }
            }

            //先删除已存在的值
            if (roles.ContainsKey(roleID))
            {
                // The previous Role is disposed before the new one takes the key, so the
                // dictionary never holds two Roles for one ID.
                var oldRole = roles[roleID];
                if (oldRole != null)
                {
                    oldRole.Dispose();
                }
                roles.Remove(roleID);
            }

            //插入最新的资源
            roles.Add(roleID, role);


            //剔除第二位的资源，但是保留第一位的资源缓存
            if (roleCacheIDs.Count > ROLE_CACHE_MAX)
            {
                // Worked example: with ROLE_CACHE_MAX 15, adding the 16th ID removes the entry at
                // index 1, the oldest after index 0, and disposes its Role; the current ID is
                // cleared if that role was current.
                int removeIndex = 1;
                string removeID = roleCacheIDs[removeIndex];
                roleCacheIDs.RemoveAt(removeIndex);

                if (roles.ContainsKey(removeID))
                {
                    if (currentRoleID == removeID)
                    {
                        currentRoleID = "";
                    }
                    var removeRole = roles[removeID];
                    if (removeRole != null)
                    {
                        removeRole.Dispose();
                    }
                    roles.Remove(removeID);
                }
            }
        }
    }


    /// <summary>
    /// Clears the current ID if it matches, optionally cancels queued requests for the ID, then
    /// disposes and removes the Role.
    /// </summary>
    public void RemoveOneRole(string roleID, bool removeCache = true)
    {
        if (currentRoleID == roleID)
        {
            currentRoleID = "";
        }

        if (removeCache)
        {
            RemoveFromCache(roleID);
        }

        lock (obj)
        {
            if (string.IsNullOrEmpty(roleID))
            {
                return;
            }

            if (roleCacheIDs == null)
            {
                roleCacheIDs = new List<string>();
                return;
            }

            if (roles == null)
            {
                roles = new Dictionary<string, Role>();
                return;
            }

            // An ID at index 0 stays in roleCacheIDs even though its Role is removed from the
            // dictionary below.
            int index = roleCacheIDs.IndexOf(roleID);
            //移除当前缓存，保留第一位的资源缓存
            if (index > 0)
            {
                roleCacheIDs.RemoveAt(index);
            }

            if (roles.ContainsKey(roleID))
            {
                var tmp = roles[roleID];
                if (tmp != null)
                {
                    tmp.Dispose();
                }
                roles.Remove(roleID);
            }
        }
    }


    /// <summary>
    /// Disposes every Role and resets both collections, then resets NativeReceiver's first-JSON
    /// state.
    /// </summary>
    public void RemoveAllRole(bool removeCache = true)
    {
        currentRoleID = ""; 

        lock (obj)
        {
            // When either collection is null it is recreated and the method returns early,
            // skipping disposal and ResetFirstJson.
            if (roleCacheIDs == null)
            {
                roleCacheIDs = new List<string>();
                return;
            }

            if (roles == null)
            {
                roles = new Dictionary<string, Role>();
                return;
            }

            //重置ID
            roleCacheIDs = new List<string>();

            foreach (var kv in roles)
            {
                if (kv.Value != null)
                {
                    kv.Value.Dispose();
                }
            }

            roles = new Dictionary<string, Role>();
        }

        NativeReceiver.ResetFirstJson();

    }

    IEnumerator GenerateAvatarFromLocalServerBundle(Action<byte[]> callback)
    {
        //调用生成bundle
        if (callback == null)
        {
            yield break;
        }

        // Drops the last seven characters of ApplicationE.dataPath; for a path ending in "/Assets"
        // that leaves the parent folder.
        string runPath = ApplicationE.dataPath.Substring(0, ApplicationE.dataPath.Length - 7);

        string bundlePath = runPath + "/BackResources/Debug/";

        // P2AProcessHead runs on the fixed debug bundle, and only its output bytes reach the
        // callback; the string output is ignored.
        yield return P2AWorker.P2AProcessHead(bundlePath + "mid_server_bundle.bundle", (outputbytes, outputstr) =>
        {
            callback.Invoke(outputbytes);
        });
    }
}
