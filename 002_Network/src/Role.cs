/*
 * Ties one character's saved BaseRoleData to a room in the scene and drives its loading, display
 * and saving. InitRole finds or creates the RoomController for the role ID, then runs Init as a
 * coroutine on it. Init loads or recreates the data, fetches a base head bundle when needed,
 * starts the blend-shape generator, applies bundle info, fetches brow texture bytes, generates the
 * presenter, and saves when the data was rebuilt. Most other methods forward to the room's
 * RoleGenerator or its current RolePresenter, switch the room's input on or off, and update
 * isVisible. inSaving and currentLoadRole make loads and saves run one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using BraneRex;
using Object = UnityEngine.Object;

public class Role
{
    /// <summary>
    /// Raised from the isVisible setter with the new value, and only when the value actually
    /// changes.
    /// </summary>
    public DelegateE.BoolDelegate onActiveChange;

    protected BaseRoleData _roleData;
    protected bool _isVisible;
    protected InitRoleData currentLoadRole;
    protected bool inSaving;

    public string roleID { get { return _roleData.ID; } }
    public bool sex { get { return _roleData.gender == 1; } }

    /// <summary>
    /// Null while there is no roleGenerator. The methods below that iterate it either call
    /// ClearNullRole first or skip null values.
    /// </summary>
    protected Dictionary<string, RolePresenter> rolePresenters { get { return roleGenerator == null ? null : roleGenerator.rolePresenters; } }
    /// <summary>
    /// Returns END as a sentinel when there is no generator or no current presenter.
    /// </summary>
    public BSGeneratorMode currentMode
    {
        get
        {
            if (roleGenerator == null)
                return BSGeneratorMode.END;

            if (roleGenerator.currentRolePresenter == null)
                return BSGeneratorMode.END;

            return roleGenerator.currentRolePresenter.mode;
        }
    }
    public FaceTrackerType trackerType { get; protected set; }
    protected Dictionary<BSGeneratorMode, RoleController> controllers = new Dictionary<BSGeneratorMode, RoleController>();

    public BaseRoleData roleData { get { return _roleData; } }
    public bool mirror { get; protected set; }
    /// <summary>
    /// True only when a current presenter exists and the generator also has a live presenter.
    /// </summary>
    public bool isLiveMode
    {
        get
        {
            if (roleGenerator == null)
                return false;
            if (roleGenerator.currentRolePresenter == null)
                return false;
            return roleGenerator.currentLiveRolePresenter != null;
        }
    }

    #region 业务服务数据
    public int proxyID { get { return _roleData.proxyID; } }
    public bool isVisible
    {
        get { return _isVisible; }
        set
        {
            // Assigning the value it already has raises no event.
            if (value != _isVisible)
            {
                _isVisible = value;
                if (onActiveChange != null)
                    onActiveChange(_isVisible);
            }
        }
    }
    public RolePresenter currentRolePresenter { get { return roleGenerator == null ? null : roleGenerator.currentRolePresenter; } }
    public RolePresenter currentLiveRolePresenter { get; protected set; }
    public ElnoriaBlendShapeGenerator bsGenerator { get; protected set; }
    public FaceTrackerBase tracker { get; protected set; }
    public InitRoleData lastLoadRoleInitData { get; protected set; }
    #endregion

    #region 房间数据
    /// <summary>
    /// Set once by InitRoom. roleCamera, pathFinder, petController and roleGenerator read through
    /// it, and all of them are null while it is null.
    /// </summary>
    public RoomController roomer { get; protected set; }
    public RoleCamera roleCamera { get { return roomer == null ? null : roomer.role_camera; } }
    public RoomPathFinder pathFinder { get { return roomer == null ? null : roomer.pathFinder; } }
    public PetController petController { get { return roomer == null ? null : roomer.petController; } }
    public RoleGenerator roleGenerator { get { return roomer == null ? null : roomer.roleGenerator; } }
    #endregion

    /// <summary>
    /// InitRoom must come first, because Init's coroutine is started on the room. roleInitCallback
    /// is passed on to GeneratorRole, which reports whether a presenter was created.
    /// </summary>
    public void InitRole(InitRoleData data, Action<bool> roleInitCallback)
    {
        lastLoadRoleInitData = data;

        InitRoom(data.roleID);
        //初始化前的操作由InitRoleData对象进行控制, Role仅处理初始化逻辑和必须数据设置
        roomer.StartCoroutine(Init(data, roleInitCallback));
    }



    #region 角色初始化前置条件 Start
    /// <summary>
    /// Changes data's flags as it runs, so when it ends, resetAll and the rebuild flags describe
    /// what was actually done. Each failure ends the coroutine after reporting through
    /// data.LoadFinish.
    /// </summary>
    protected virtual IEnumerator Init(InitRoleData data, Action<bool> roleInitCallback)
    {
        Stopwatch watch1 = new Stopwatch();
        Stopwatch watch2 = new Stopwatch();
        Stopwatch watch3 = new Stopwatch();
        watch1.Restart();
        watch2.Start();

        //保证操作依次进行
        yield return new WaitUntil(delegate ()
        {
            // Waits while a save is running or another load is in progress, so two InitRole calls
            // on one Role run strictly one after the other.
            return !inSaving && currentLoadRole == null;
        });

        watch3.Start();
        watch1.Stop();
        DebugE.LogStopwatch("Role.Init等待时长", watch1);

        data.StartLoad();
        // Marks this load as in progress. The handler added next clears the mark when initCallback
        // fires, whether or not the load succeeded, and that releases the next waiting Init.
        currentLoadRole = data;
        data.initCallback += (suc) => currentLoadRole = null;

        // A full reset implies rebuilding both bundles.
        data.rebuildRoleBundle = data.rebuildRoleBundle || data.resetAll;
        data.rebuildFaceupBundle = data.rebuildFaceupBundle || data.resetAll;

        bool needSaveNow = false;

        this.trackerType = data.trackerType;
        this.mirror = data.mirror;
        // InitRoleData can turn resetAll on through ref when no saved data exists, so the rebuild
        // flags are recomputed right after it.
        this.InitRoleData(data.roleID, ref data.resetAll);

        //已存在角色数据但没有头部数据包
        data.rebuildRoleBundle = data.resetAll || data.rebuildRoleBundle;
        // After this point, isMale flows from the caller into the stored data when anything is
        // rebuilt. Otherwise it flows from the stored data back to the caller.
        data.rebuildFaceupBundle = data.resetAll || data.rebuildFaceupBundle;
        //只有重生过后的数据才同步前端值
        if (data.resetAll || data.rebuildFaceupBundle || data.rebuildRoleBundle)
            this._roleData.isMale = data.isMale;
        else data.isMale = this._roleData.isMale;

        // Saved data that has no head bundle forces a role bundle rebuild.
        if (_roleData.headBundleBytes == null)
            data.rebuildRoleBundle = true;

        //已存在角色数据，没有重建，但没有头部数据包
        if (data.resetAll || data.rebuildFaceupBundle || data.rebuildRoleBundle)
        {
            //初始化需要的UV贴图数据
            if (data.headBundleBytes == null)
            {
                // Runs only when the caller supplied no head bundle. Fetches the base bundle for
                // the chosen gender and waits until the callback stores it in data.
                bool done_baseBundle = false;
                AssetsManager.Ins.GetBaseElnoriaBundle(data.isMale, delegate (byte[] bundleData)
                {
                    data.headBundleBytes = bundleData;
                    done_baseBundle = true;
                });
                yield return new WaitUntil(delegate () { return done_baseBundle; });
            }
        }
        // _roleData.headBundleBytes still holds the stored value here, because InitBSGenerator
        // assigns it later. This therefore records whether the role had no saved head bundle, and
        // such a role is saved at the end.
        needSaveNow = _roleData.headBundleBytes == null;

        // A missing pupil color defaults to the PupilColor color at index 0.
        if (_roleData.eyes_mix_color == null)
            _roleData.eyes_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.PupilColor, 0).GetColor();

        // Pupil scale resets to 1 when it is not positive or when anything is rebuilt.
        if (_roleData.pupil_scale <= 0 || data.resetAll || data.rebuildFaceupBundle || data.rebuildRoleBundle)
            _roleData.SetPupilScale(1);

        // The callback sets done and success, and the WaitUntil below checks done every frame.
        bool done = false;
        bool success = false;
        //初始化人头生成器
        InitBSGenerator(data.roleID,
                        data.resetAll || data.rebuildFaceupBundle || data.rebuildRoleBundle,
                        data.headBundleBytes,
                        delegate (bool suc)
                        {
                            success = suc;
                            done = true;
                        });

        yield return new WaitUntil(delegate () { return done; });
        if (!success)
        {
            data.LoadFinish(false, "BSGenerator初始化失败");
            yield break;
        }

        // sex comes from gender == 1 in the role data. If it differs from the generator's isMale,
        // the remaining steps treat the load as a full reset, and the data gets saved.
        bool sexChange = sex != bsGenerator.isMale;
        data.resetAll = data.resetAll || sexChange;

        // Runs synchronously once the generator is ready; a false result ends the load.
        success = InitFromBundleInfoData(data.rebuildRoleBundle, data.rebuildFaceupBundle, data.resetAll, sexChange);
        if (!success)
        {
            data.LoadFinish(false, "InitFromBundleInfoData初始化失败");
            yield break;
        }

        data.proxyID = this.roleData.proxyID;
        // This step and GeneratorRole run on CustomMono.Ins rather than on the room, and Init
        // waits for each to finish.
        yield return CustomMono.Ins.StartCoroutine(InitBundleInfoBaseFile(data.rebuildRoleBundle));

        watch2.Stop();
        DebugE.LogStopwatch("Role.Init时长", watch2);

        //生成角色
        yield return (CustomMono.Ins.StartCoroutine(GeneratorRole(data, roleInitCallback)));
        // Paths are rescanned and shadows redrawn only after the role model exists.
        roomer.pathFinder.ReScan();
        roomer.shadowDrawer.UpdateDrawer();

        // Saves only when the data was reset, the gender changed, or no head bundle had been saved
        // before. SaveConfig sets inSaving, which a later Init waits on.
        if (data.resetAll || sexChange || needSaveNow)
            SaveConfig();
        
        if (!GameConfig.Ins.useHybridNativeTec)     //开启wasm，切换display时，输入会在display间传来传去，导致出现一个房间内的房间模型没法响应交互
            roomer.roomInputHandle.Active(true);
    }
    /// <summary>
    /// Reads saved data unless a reset is requested and data is already loaded. A reset or a
    /// missing record yields a new BaseRoleData holding only roleID, and resetRoleData is set to
    /// true so the caller rebuilds everything.
    /// </summary>
    protected void InitRoleData(string roleID, ref bool resetRoleData)
    {
        if (!resetRoleData || _roleData == null)
        {
            _roleData = RoleConfigLoader.ReadRoleData(roleID);
            if (_roleData != null) return;
        }

        resetRoleData = true;
        _roleData = new BaseRoleData();
        _roleData.ID = roleID;
    }

    /// <summary>
    /// Does nothing after the first call on this Role, so the room stays bound to the first roleID.
    /// An existing room for the ID is reused, otherwise one is added. While RoleManager.isFirstLoad
    /// is set, the role being loaded also shows fake_wall and clears the flag.
    /// </summary>
    protected void InitRoom(string roleID)
    {
        if (roomer == null)
        {
            //找到角色对应的房间，没有则创建
            roomer = RoomManager.Ins.GetRoom(roleID);
            if (roomer == null)
                roomer = RoomManager.Ins.AddRoom(roleID);
            roomer.InitData();

            //关联房间与角色
            roomer.InitRole(this);
            if (RoleManager.Ins.isFirstLoad)
            {
                RoleManager.Ins.isFirstLoad = false;
                roomer.fake_wall.gameObject.SetActive(true);
            }
        }
    }
    /// <summary>
    /// Every path ends by calling callback, if one is given, either directly or from the
    /// generator's completion handler. Without rebuild, an existing generator is reused as it is. A
    /// rebuild needs rebuildBytes: it stores them as the role's head bundle and initializes from
    /// them. Otherwise the generator initializes from the saved role data.
    /// </summary>
    protected void InitBSGenerator(string roleID, bool rebuild, byte[] rebuildBytes, Action<bool> callback)
    {
        Stopwatch watch2 = new Stopwatch();
        watch2.Start();

        //生成角色的修型数据
        if (rebuild == false && bsGenerator != null)
        {
            watch2.Stop();
            DebugE.LogStopwatch("P2A", "BSGenerator初始化时长", watch2);
            if (callback != null)
                callback(true);
            return;
        }

        if (bsGenerator == null)
            bsGenerator = new ElnoriaBlendShapeGenerator();

        //生成角色的修型数据
        if (rebuild)
        {
            //保存角色的贴图和BS数据
            if (rebuildBytes == null)
            {
                watch2.Stop();
                DebugE.LogStopwatch("P2A", "BSGenerator初始化时长", watch2);
                if (callback != null)
                    callback(false);
                return;
            }
            _roleData.headBundleBytes = rebuildBytes;
        }

        //重生后更新数据
        if (rebuild)
            bsGenerator.InitFromHeadBundle(rebuildBytes, delegate (bool suc)
            {
                if (!suc) DebugE.LogError("InitBSGenerator初始化失败");
                // Only the rebuild path replaces bundleInfo with the generator's, and it does so
                // even when suc is false.
                _roleData.bundleInfo = bsGenerator.GetBundleInfo();
                watch2.Stop();
                DebugE.LogStopwatch("P2A", "BSGenerator初始化时长", watch2);
                if (callback != null)
                    callback(suc);
            });
        else
            bsGenerator.InitFromHeadBundle(this.roleData, delegate (bool suc)
            {
                if (!suc) DebugE.LogError("InitBSGenerator初始化失败");
                watch2.Stop();
                DebugE.LogStopwatch("P2A", "BSGenerator初始化时长", watch2);
                if (callback != null)
                    callback(suc);
            });
    }

    /// <summary>
    /// Creates bundleInfo from the generator only when the data has none, copying the generator's
    /// proxyID along with it. Everything else is left to RoleConfiger.InitByBundleInfo, whose
    /// result is returned.
    /// </summary>
    protected bool InitFromBundleInfoData(bool rebuildRoleBundle, bool rebuildFaceupBundle, bool rebuildData, bool sexChange)
    {
        if (_roleData.bundleInfo == null)
        {
            _roleData.bundleInfo = new BundleInfo(bsGenerator.GetBundleInfo());
            _roleData.proxyID = bsGenerator.proxyID;
        }

        int proxyID = bsGenerator == null ? -1 : bsGenerator.proxyID;
        return RoleConfiger.InitByBundleInfo(ref _roleData, _roleData.bundleInfo, sex, proxyID, rebuildRoleBundle, rebuildFaceupBundle, rebuildData, sexChange);
    }
    /// <summary>
    /// Asks the generator for brow texture bytes when rebuilding or when none are stored, and waits
    /// for the callback. The bytes it returns are stored even when they are null.
    /// </summary>
    protected IEnumerator InitBundleInfoBaseFile(bool rebuildBundle)
    {
        Stopwatch watch1 = new Stopwatch();

        //眨眼贴图
        if (rebuildBundle || _roleData.autoBrowTexBytes == null)
        {
            bool done = false;
            bsGenerator.GetAutoBrowBytes(delegate (byte[] _texBytes)
            {
                done = true;
                _roleData.autoBrowTexBytes = _texBytes;
            });
            yield return new WaitUntil(delegate () { return done; });
        }

        watch1.Stop();
        DebugE.LogStopwatch("P2A", "P2AWorker.LoadTextureByte时长", watch1);
    }
    /// <summary>
    /// roleInitCallback receives true only when GeneratorRoleAsync hands back a non-null presenter.
    /// </summary>
    protected IEnumerator GeneratorRole(InitRoleData data, Action<bool> roleInitCallback)
    {
        //等待一帧,保证shader数据与预制体数据分离
        yield return new WaitForEndOfFrame();

        bool suc = false;
        //生成角色的预制体
        yield return roomer.StartCoroutine(roleGenerator.GeneratorRoleAsync(this, data, delegate (RolePresenter roleP)
        {
            suc = roleP != null;
            if (roleInitCallback != null)
                roleInitCallback(suc);
        }));
    } 
    #endregion

    /// <summary>
    /// Order matters here. The tracker is released through FaceTrackManager first. The presenters
    /// are then destroyed through roleGenerator, which is reached through roomer, before the room
    /// is unregistered and its GameObject destroyed.
    /// </summary>
    public void Dispose()
    {
        if (tracker != null)
            FaceTrackManager.Ins.RemoveFaceTrackerAndDispose(tracker);
        tracker = null;

        //销毁角色
        roleGenerator.DestoryAllRolePresenter();

        if (roomer != null)
        {
            RoomManager.Ins.RemoveRoom(roleID);
            if (roomer.gameObject != null)
                Object.Destroy(roomer.gameObject);
        }
    }

    /// <summary>
    /// Forwards only Wall and Floor, to every presenter after null entries are cleared. Nothing
    /// happens before a generator exists.
    /// </summary>
    public void UpdateRoomPartTypeToAllRole(ACCPart type, int ID)
    {
        if (this.rolePresenters == null)
            return;

        if (type != ACCPart.Wall && type != ACCPart.Floor)
            return;

        roleGenerator.ClearNullRole();
        foreach (KeyValuePair<string, RolePresenter> kvp in rolePresenters) 
            kvp.Value.UpdateRoomPartType(type, ID);
    }

    /// <summary>
    /// Returns true as soon as one presenter reports a modification.
    /// </summary>
    public bool HasRoleModify()
    {
        if (this.rolePresenters == null)
            return false;

        roleGenerator.ClearNullRole();
        foreach (KeyValuePair<string, RolePresenter> kvp in rolePresenters)
            if (kvp.Value.HasRoleModify()) return true;
        return false;
    }

    public RolePresenter FindSelfRolePresenter()
    {
        return roleGenerator == null ? null : roleGenerator.FindRolePresenter(roleID);
    }
    /// <summary>
    /// inSaving stays true until the presenter's callback runs, and Init waits on it. Role data is
    /// written to disk only when the presenter reports success. With no current presenter, nothing
    /// happens and callback is not called.
    /// </summary>
    public void SaveConfig(Action<bool> callback = null)
    {
        if (currentRolePresenter == null)
            return;

        inSaving = true;
        currentRolePresenter.SaveConfig(delegate (bool suc)
        {
            if (suc)
            {
                RoleConfigLoader.WriteRoleData(_roleData, roleID);
            }
            inSaving = false;
            if (callback != null) callback(suc);
        });
    }

    /// <summary>
    /// Copies every instance and static field of sourceData's runtime type onto this role's data by
    /// reflection, except ID, pupil_scale, eyes_scale and eyes_offset. Null values are skipped, so
    /// a null field in the source never clears a value here. A field that cannot be set is logged,
    /// and the loop continues.
    /// </summary>
    public void SyncRuntimeRoleDataModifyToRole(BaseRoleData sourceData)
    {
        string[] propertyNames = new string[] { "ID", "pupil_scale", "eyes_scale", "eyes_offset" };
        System.Reflection.FieldInfo[] infos = sourceData.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public); ;
        for (int i = 0; i < infos.Length; i++)
        {
            bool skip = false;
            for (int j = 0; j < propertyNames.Length; j++)
            {
                if (infos[i].Name == propertyNames[j])
                {
                    skip = true;
                    break;
                }
            }

            if (!skip)
            {
                try
                {
                    object value = infos[i].GetValue(sourceData);
                    if (value == null) continue;
                    infos[i].SetValue(_roleData, value);
                }
                catch (Exception e)
                {
                    DebugE.LogException(e);
                }
            }
        }
    }

    /// <summary>
    /// Writes the role data to disk immediately, without going through SaveConfig or inSaving.
    /// </summary>
    public void UpdateHeadBundle(byte[] headBytes)
    {
        //还未获取到头部数据，停止
        if (headBytes == null)
        {
            return;
        }

        this.roleData.headBundleBytes = headBytes;
        RoleConfigLoader.WriteRoleData(_roleData, roleID);
    }

    /// <summary>
    /// In live mode clicks are disabled no matter what enable asks. Null presenters are skipped.
    /// </summary>
    public void ActiveClick(bool enable)
    {
        if (isLiveMode)
            enable = false;

        foreach (KeyValuePair<string, RolePresenter> kvp in roleGenerator.rolePresenters)
        {
            if (kvp.Value == null)
                continue;

            kvp.Value.ActiveClick(enable);
        }
    }
    /// <summary>
    /// Applies the same rule as ActiveClick, for rotation.
    /// </summary>
    public void ActiveRotate(bool enable)
    {
        if (isLiveMode)
            enable = false;

        foreach (KeyValuePair<string, RolePresenter> kvp in roleGenerator.rolePresenters)
        {
            if (kvp.Value == null)
                continue;

            kvp.Value.ActiveRotate(enable);
        }
    }
    public void ResetRotate()
    {
        if (currentRolePresenter == null)
            return;

        currentRolePresenter.ResetRotate();
    }

    public void SetMirror(bool mirror)
    {
        this.mirror = mirror;
    }

    /// <summary>
    /// Requires a current presenter that is visible. Normal mode turns room input on, while Faceup
    /// and Facetrack turn it off. Any other action is logged and returns false.
    /// </summary>
    public bool DoCustomAction(NativeConnect.NativeAction action, bool force = false)
    {
        if (currentRolePresenter == null || !currentRolePresenter.isVisible)
        {
            DebugE.LogError("DoAction无效，角色还未显示");
            return false;
        }

        switch (action)
        {
            case NativeConnect.NativeAction.EnterNormalMode:
                this.roomer.roomInputHandle.Active(true);
                currentRolePresenter.SwitchRoleAnimationMode(RoleAnimationMode.Normal, force);
                break;
            case NativeConnect.NativeAction.EnterFaceup:
                this.roomer.roomInputHandle.Active(false);
                currentRolePresenter.SwitchRoleAnimationMode(RoleAnimationMode.Faceup, force);
                break;
            case NativeConnect.NativeAction.EnterFacetrack:
                this.roomer.roomInputHandle.Active(false);
                currentRolePresenter.SwitchRoleAnimationMode(RoleAnimationMode.Facetrack, force);
                break;
            default:
                DebugE.LogError("DoCustomAction Action不支持: " + action);
                return false;
        }
        return true;
    }
    public void CreateAnimationGIF(NativeConnect.CreateAnimationGIFMsg msg, Action<string> errorCallback, Action<string, string> doneCallback)
    {
        RoleAnimGifer gifer = RoleAnimGifer.CreatGifer(this);
        gifer.StartCoroutine(gifer.Init(msg, errorCallback, doneCallback));
    }

    /// <summary>
    /// Replaces the tracker. A null argument leaves no tracker attached and returns false.
    /// </summary>
    public bool AttachFaceTracker(FaceTrackerBase newTracker)
    {
        if (tracker != null)
            tracker = null;

        if (newTracker == null)
            return false;
        
        this.tracker = newTracker;
        return true;
    }
    /// <summary>
    /// Returns every presenter to Normal mode, without force, before dropping the tracker.
    /// </summary>
    public void UnattachFaceTracker()
    {
        roleGenerator.ClearNullRole();
        foreach (KeyValuePair<string, RolePresenter> kvp in rolePresenters)
        {
            if (kvp.Value != null)
                kvp.Value.SwitchRoleAnimationMode(RoleAnimationMode.Normal, false);
        }

        tracker = null;
    }
    /// <summary>
    /// Requires both an attached tracker and this role's own presenter, which is then switched to
    /// Facetrack with force. Otherwise it logs which of the two is missing and returns false.
    /// </summary>
    public bool StartFaceTracker(BSGeneratorMode bsmode)
    {
        RolePresenter rolePresenter = this.FindSelfRolePresenter();
        if (tracker != null && rolePresenter != null)
        {
            rolePresenter.SwitchRoleAnimationMode(RoleAnimationMode.Facetrack, true);
            return true;
        }

        if (tracker == null)
            DebugE.LogError("StartFaceTracker: tracker == null");
        else DebugE.LogError("StartFaceTracker: ctrl == null 未找到指定的roleController, 没有可以追踪的角色");
        return false;
    }

    /// <summary>
    /// isVisible follows the result, and room input is enabled only on success.
    /// </summary>
    public bool SwitchModeAndActive(BSGeneratorMode mode, Action<bool> callback = null)
    {
        bool suc = roleGenerator.ActiveRole(roleID, mode, callback);
        isVisible = suc;

        if (suc)
            this.roomer.roomInputHandle.Active(true);
        return suc;
    }
    /// <summary>
    /// Refuses while a live presenter already exists; ExitLiveMode below refuses when none exists.
    /// </summary>
    public bool SwitchModeOfLive()
    {
        if (roleGenerator.currentLiveRolePresenter != null)
            return false;
        bool suc = roleGenerator.ActiveLiveMode();
        isVisible = suc;
        return suc;
    }
    public bool ExitLiveMode()
    {
        if (roleGenerator.currentLiveRolePresenter == null)
            return false;
        roleGenerator.DisactiveLiveMode();
        isVisible = false;
        return true;
    }

    public bool Active()
    {
        bool suc = roleGenerator.ActiveCurrentRole();
        this.isVisible = suc;
        if (suc)
            this.roomer.roomInputHandle.Active(true);
        return suc;
    }
    /// <summary>
    /// Always returns true. Leaves TPT, disables room input, hides the role, then deactivates every
    /// presenter.
    /// </summary>
    public bool DisActive()
    {
        roleGenerator.ExitTPT();
        this.roomer.roomInputHandle.Active(false);
        this.isVisible = false;

        roleGenerator.DisActiveAllRole();
        return true;
    }

    public RolePresenter ActiveRoleForGif()
    {
        return roleGenerator.ActiveRoleForGif(this.roleID);
    }
    public void DisactiveRoleForGif()
    {
        roleGenerator.DisactiveRoleForGif();
    }
    /// <summary>
    /// An empty index array fails at once through callback. The role counts as visible only when
    /// the first index is 0.
    /// </summary>
    public void GeneratorTPTRoleAsync(OneAnimPart animPart, int[] tptIndex, Transform pinker, Action<bool> callback)
    {
        if (tptIndex.Length == 0)
        {
            if (callback != null)
                callback(false);
            return;
        }

        this.isVisible = tptIndex[0] == 0;
        roleGenerator.StartCoroutine(roleGenerator.GeneratorTPTRoleAsync(roleID, animPart, tptIndex, pinker, callback));
    }

    public void ShotCamera(string filePath, string fileName, int width, int height, Action<bool, string> callback)
    {
        roomer.StartCoroutine(ShotCameraAsync(filePath, fileName, width, height, callback));
    }
    /// <summary>
    /// Visibility ends as it began: a hidden role is activated for the shot and deactivated again
    /// after the capture callback.
    /// </summary>
    public IEnumerator ShotCameraAsync(string filePath, string fileName, int width, int height, Action<bool, string> callback)
    {
        bool lastVisiable = isVisible;

        //显示角色
        if (lastVisiable == false)
            this.Active();

        //等待镜头和角色位置调整完毕
        yield return UnityE.endOfFrame;
        yield return UnityE.endOfFrame;

        bool done = false;
        roleCamera.ShotCamera(filePath, fileName, width, height, (delegate (bool suc, string path)
        {
            done = true;
            if (callback != null) callback(suc, path);
        }));
        yield return new WaitUntil(delegate () { return done; });

        //恢复
        if (lastVisiable == false)
            this.DisActive();
    }
}
