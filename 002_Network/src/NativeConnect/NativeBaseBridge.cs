/*
 * Receives JSON commands from the host platform, carries each out on the Unity side and answers
 * with a result message keyed by the caller's funcID. Each public handler deserializes its own
 * message type with JsonE, looks up the target Role or RolePresenter through RoleManager.Ins, and
 * delegates to a singleton manager (RoleManager, FaceTrackManager, CameraManager, LiveManager,
 * UIManager). Many handlers answer from inside asynchronous callbacks, so the reply may come well
 * after the handler returns. Every reply goes through one of the two SendNativeMassageBack
 * overloads, which stamp funcID, success and errorMsg, log failures and serialize the message.
 * Platform-specific work such as toasts, paths, face-tracker data and rendering is left abstract
 * for derived bridges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BraneRex.IO;
using BraneRex.UnityRenderer;
using UnityEngine;

namespace NativeConnect
{
    /// <summary>
    /// Implements four bridge interfaces at once, so one instance serves both directions of host
    /// and Unity calls as well as face-tracker queries.
    /// </summary>
    public abstract class NativeBaseBridge : INativeBridge, INative2UnityBridge, IUnity2NativeBridge, IFaceTracker
    {
        /// <summary>
        /// Members from here down to StopRender are abstract; each derived bridge supplies the
        /// platform call behind them.
        /// </summary>
        public abstract void ShowToast(string content);

        public abstract string GetResourcesBasicPath();
        public abstract string GetConfigDataBasicPath();
        public abstract void SceneReady(string sceneName);
        public abstract void OnClickUnity(string jsonData);

        /// <summary>
        /// Face-tracker queries take the tracker type and an id string; the arrays returned come
        /// straight from the derived bridge, and this class neither checks their length nor their
        /// contents.
        /// </summary>
        public abstract int GetFaceCount(FaceTrackerType trackerType, string id);
        public abstract float[] GetExpressionData(FaceTrackerType trackerType, string id);
        public abstract float[] GetHeadRotation(FaceTrackerType trackerType, string id);
        public abstract float[] GetHeadTranslation(FaceTrackerType trackerType, string id);
        public abstract float[] GetEyesRotation(FaceTrackerType trackerType, string id);
        /// <summary>
        /// Render hooks report success as a bool; textureID and frameCount are passed through
        /// untouched to the derived bridge.
        /// </summary>
        public abstract bool PrepareRender(int width, int height);
        public abstract bool StartRender(int textureID);
        public abstract bool OfferFrame(int textureID, long frameCount);
        public abstract bool StopRender();

        /// <summary>
        /// Switches the server mode and then reconfigures networking; no reply is sent for this
        /// command.
        /// </summary>
        public void SetZENDALORServerMode(string json)
        {
            ServerModeSetData data = JsonE.JsonToObj<ServerModeSetData>(json);
            // The mode must be stored first, because the next line reads the current config back
            // out of GameConfig after the change.
            GameConfig.Ins.SetZENDALORMode(data.serverMode);
            NetWorkerManager.Ins.SetZENDALORConfig(GameConfig.Ins.GetCurrentZENDALORConfig());
        }

        /// <summary>
        /// Creates a role asynchronously and replies once, either when init finishes or, if a
        /// portrait was requested, when the portrait is ready.
        /// </summary>
        public void GenerateRole(string json)
        {
            GenerateRoleData data = JsonE.JsonToObj<GenerateRoleData>(json);
            // Generation needs the P2A plugin; before it reports initialized, the request fails at
            // once with an error reply.
            if (!P2AWorker.m_plugin_inited)
            {
                SendNativeMassageBack(data.funcID, false, "P2AWorker 还未初始化完成");
                return;
            }
            // backData is shared by both callbacks below, so the portrait callback sends the same
            // object that init filled in.
            GenerateRoleDataBack backData = new GenerateRoleDataBack();
            backData.funcID = data.funcID;
            InitRoleData roleData = new InitRoleData(data);
            // With needPortrait false, a successful init replies right away; with needPortrait
            // true, success is held back and the portrait callback answers instead, while a failed
            // init always replies at once.
            roleData.initCallback = (suc) =>
            {
                backData.success = suc;
                backData.errorMsg = roleData.errorMsg;
                if (suc)
                {
                    if (!data.needPortrait)
                        SendNativeMassageBack(backData, data.funcID, suc);
                }
                else
                    SendNativeMassageBack(backData, data.funcID, suc);
            };
            if (data.needPortrait)
            {
                // Success here depends only on the path: for example a null or empty path sends
                // success false, while any non-empty path sends true with proxyID copied from the
                // role data.
                roleData.portraitCallback = (path) =>
                {
                    bool suc = !string.IsNullOrEmpty(path);
                    backData.portraitPath = path;
                    backData.proxyID = roleData.proxyID;
                    SendNativeMassageBack(backData, data.funcID, suc);
                };
            }
            RoleManager.Ins.GenerateRole(roleData);
        }

        /// <summary>
        /// Renders a portrait at the requested size for an existing presenter and replies with its
        /// path and the presenter's proxyID.
        /// </summary>
        public void GenerateHeadPortrait(string json)
        {
            GenerateHeadPortraitData data = JsonE.JsonToObj<GenerateHeadPortraitData>(json);
            RolePresenter role = RoleManager.Ins.FindRolePresenter(data.roleID, data.mode);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            role.GenerateRolePortrait(data.portraitWidth, data.portraitHeight, (path) =>
            {
                // Uses the default success of true, so an empty path still comes back as a
                // success.
                SendNativeMassageBack(new GenerateHeadPortraitDataBack() { portraitPath = path, proxyID = role.proxyID }, data.funcID);
            }
            );
        }

        /// <summary>
        /// Like GenerateRole, but the head bundle is first built locally by P2AProcessHead from a
        /// server bundle file on disk.
        /// </summary>
        public void LocalGenerateRole(string json)
        {
            LocalGenerateRoleData data = JsonE.JsonToObj<LocalGenerateRoleData>(json);
            if (!P2AWorker.m_plugin_inited)
            {
                SendNativeMassageBack(data.funcID, false, "P2AWorker 还未初始化完成");
                return;
            }
            // A file that cannot be read gives null bytes, which ends the request with an error
            // reply before any P2A work starts.
            byte[] serverBytes = FileExpansion.ReadBytes(data.serverBundlePath);
            if (serverBytes == null)
            {
                SendNativeMassageBack(data.funcID, false, "server_bundle 为空");
                return;
            }
            P2AWorker.P2AProcessHead(serverBytes, (headbytes, result) =>
            {
                // A non-empty result string from P2AProcessHead is treated as the error text; only
                // an empty or null result continues with the generated head bytes.
                if (!string.IsNullOrEmpty(result))
                {
                    SendNativeMassageBack(data.funcID, false, "P2AProcessHead错误：" + result);
                    return;
                }
                GenerateRoleDataBack backData = new GenerateRoleDataBack();
                backData.funcID = data.funcID;
                InitRoleData roleData = new InitRoleData(data);
                // The locally generated role is created unmirrored, carries the fresh head bytes,
                // and asks for its faceup bundle to be rebuilt from them.
                roleData.mirror = false;
                roleData.headBundleBytes = headbytes;
                roleData.rebuildFaceupBundle = true;
                // Same reply rule as GenerateRole: a successful init answers only when no portrait
                // was requested, and a failure always answers.
                roleData.initCallback = (suc) =>
                {
                    backData.success = suc;
                    backData.errorMsg = roleData.errorMsg;
                    if (suc)
                    {
                        if (!data.needPortrait)
                            SendNativeMassageBack(backData, data.funcID, suc);
                    }
                    else
                        SendNativeMassageBack(backData, data.funcID, suc);
                };
                if (data.needPortrait)
                {
                    roleData.portraitCallback = (path) =>
                    {
                        bool suc = !string.IsNullOrEmpty(path);
                        backData.portraitPath = path;
                        backData.proxyID = roleData.proxyID;
                        SendNativeMassageBack(backData, data.funcID, suc);
                    };
                }
                RoleManager.Ins.GenerateRole(roleData);
            });
        }

        /// <summary>
        /// Removes every role or one role by id depending on destoryAllRole; this handler sends no
        /// reply.
        /// </summary>
        public void DestoryRole(string json)
        {
            DestoryRoleData data = JsonE.JsonToObj<DestoryRoleData>(json);
            if (data.destoryAllRole)
                RoleManager.Ins.RemoveAllRole();
            else
                RoleManager.Ins.RemoveOneRole(data.roleID);
        }

        /// <summary>
        /// Clears RoleManager's generation cache and always reports success.
        /// </summary>
        public void ClearGenerateRoleCache(string json)
        {
            NativeMassage data = JsonE.JsonToObj<NativeMassage>(json);
            RoleManager.Ins.ClearCache();
            SendNativeMassageBack(data.funcID, true);
        }

        /// <summary>
        /// Activation can fail, and the bool from ActiveRole chooses the reply.
        /// </summary>
        public void ShowRole(string json)
        {
            SwichRoleVisibleData data = JsonE.JsonToObj<SwichRoleVisibleData>(json);
            if (RoleManager.Ins.ActiveRole(data.roleID, data.mode))
                SendNativeMassageBack(data.funcID, true);
            else
                SendNativeMassageBack(data.funcID, false, "角色显示失败");
        }

        /// <summary>
        /// Hides by roleID only; unlike ShowRole, the message's mode is not passed.
        /// </summary>
        public void HideRole(string json)
        {
            SwichRoleVisibleData data = JsonE.JsonToObj<SwichRoleVisibleData>(json);
            if (RoleManager.Ins.DisactiveRole(data.roleID))
                SendNativeMassageBack(data.funcID, true);
            else
                SendNativeMassageBack(data.funcID, false, "角色隐藏失败");
        }

        /// <summary>
        /// Deactivates all roles and always reports success.
        /// </summary>
        public void HideAllRole(string json)
        {
            NativeMassage data = JsonE.JsonToObj<NativeMassage>(json);
            RoleManager.Ins.DisactiveAllRole();
            SendNativeMassageBack(data.funcID, true);
        }

        /// <summary>
        /// Starts or stops face tracking for one role, for a tracker type, or for all roles, then
        /// replies success on every path past the role check.
        /// </summary>
        public void ToogleFaceTrack(string json)
        {
            ToogleFaceTrackData data = JsonE.JsonToObj<ToogleFaceTrackData>(json);
            // A missing role fails the request only when effectAll is false; with effectAll set,
            // an unknown or empty roleID is accepted.
            if (RoleManager.Ins.FindRole(data.roleID) == null && !data.effectAll)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            // Stop order: effectAll stops everything; otherwise a named role in live mode is
            // stopped by id; every other case stops by trackerType.
            if (!data.enableTrack)
            {
                if (data.effectAll)
                {
                    FaceTrackManager.Ins.StopRoleFaceTrackerAll();
                }
                else if (!string.IsNullOrEmpty(data.roleID) && data.isLiveTacke)
                {
                    FaceTrackManager.Ins.StopRoleFaceTracker(data.roleID);
                }
                else
                {
                    FaceTrackManager.Ins.StopRoleFaceTracker(data.trackerType);
                }
            }
            else
            {
                // Starting requires a roleID; with an empty roleID nothing is started but success
                // is still sent. Both start calls use the ElnoriaFacedrive generator mode and pass
                // the face, head and eyes flags through.
                if (!string.IsNullOrEmpty(data.roleID))
                {
                    if (data.isLiveTacke)
                        FaceTrackManager.Ins.StartRoleLiveFaceTracker(data.roleID, BSGeneratorMode.ElnoriaFacedrive, data.trackerType, data.enableFaceTrack, data.enableHeadTrack, data.enableEyesTrack);
                    else
                        FaceTrackManager.Ins.StartRoleFaceTracker(data.roleID, BSGeneratorMode.ElnoriaFacedrive, data.trackerType, data.enableFaceTrack, data.enableHeadTrack, data.enableEyesTrack);
                }
            }
            SendNativeMassageBack(data.funcID, true);
        }

        /// <summary>
        /// Saves the role's faceup config asynchronously, timing the save with InitTimeDebuger.
        /// </summary>
        public void SaveFaceup(string json)
        {
            SaveFaceupData data = JsonE.JsonToObj<SaveFaceupData>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            // The stopwatch is only stopped on a successful save; a failed save leaves it running.
            InitTimeDebuger.StartWatch_FaceupSave();
            role.SaveConfig((success) =>
            {
                if (success)
                {
                    InitTimeDebuger.StopWatch_FaceupSave();
                    SendNativeMassageBack(data.funcID, true);
                }
                else
                    SendNativeMassageBack(data.funcID, false, "保存捏脸数据失败!");
            });
        }

        /// <summary>
        /// Same save as SaveFaceup without the timing, and with a different failure message.
        /// </summary>
        public void RoleSave(string json)
        {
            RoleSaveData data = JsonE.JsonToObj<RoleSaveData>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            role.SaveConfig((suc) =>
            {
                if (suc)
                    SendNativeMassageBack(data.funcID, true);
                else
                    SendNativeMassageBack(data.funcID, false, "保存失败");
            });
        }

        /// <summary>
        /// Writes a copy of the role's data to a backup file and replies with the file path.
        /// </summary>
        public void GetRoleData(string json)
        {
            GetRoleDataMsg data = JsonE.JsonToObj<GetRoleDataMsg>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            // Shared by both sources below; a null data object or an empty path from WriteData
            // both end in the same error reply.
            Action<BaseRoleData> onGetBaseRoleData = (roleData) =>
            {
                if (roleData == null)
                {
                    SendNativeMassageBack(data.funcID, false, "保存Role.data出错");
                    return;
                }
                string path = RoleConfigLoader.WriteData(roleData, "role_backup", data.roleID);
                if (!string.IsNullOrEmpty(path))
                {
                    GetRoleDataMsgBack backData = new GetRoleDataMsgBack() { path = path };
                    SendNativeMassageBack(backData, data.funcID);
                    return;
                }
                SendNativeMassageBack(data.funcID, false, "保存Role.data出错");
            };
            // A loaded presenter supplies its live runtime data asynchronously; without one, the
            // role's stored roleData is used at once.
            if (role.currentRolePresenter != null)
                role.currentRolePresenter.GetRuntimeRoleDataCopy(onGetBaseRoleData);
            else
                onGetBaseRoleData(role.roleData);
        }

        /// <summary>
        /// Writes the role's current faceup bundle to a temporary file and replies with its path.
        /// </summary>
        public void GetRoleBundle(string json)
        {
            GetRoleBundleMsg data = JsonE.JsonToObj<GetRoleBundleMsg>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            // A loaded presenter supplies the current bundle asynchronously; otherwise the head
            // bundle bytes kept in roleData are used directly.
            if (role.currentRolePresenter != null)
            {
                role.currentRolePresenter.GetCurrentFaceupBundle((bytes) =>
                {
                    if (bytes != null)
                    {
                        // hasModified is sent as true in both branches; the path from
                        // WriteTmpBundle is passed on without a check.
                        string path = RoleConfigLoader.WriteTmpBundle(bytes, data.roleID, "role_backup");
                        GetRoleBundleMsgBack backData = new GetRoleBundleMsgBack()
                        {
                            hasModified = true,
                            path = path
                        };
                        SendNativeMassageBack(backData, data.funcID);
                    }
                    else
                        SendNativeMassageBack(data.funcID, false, "bundle 获取失败");
                });
            }
            else
            {
                if (role.roleData.headBundleBytes != null)
                {
                    string path = RoleConfigLoader.WriteTmpBundle(role.roleData.headBundleBytes, data.roleID, "role_backup");
                    GetRoleBundleMsgBack backData = new GetRoleBundleMsgBack()
                    {
                        hasModified = true,
                        path = path
                    };
                    SendNativeMassageBack(backData, data.funcID);
                }
                else
                    SendNativeMassageBack(data.funcID, false, "bundle 获取失败");
            }
        }

        /// <summary>
        /// Applies one faceup value through the presenter's suituper; only a missing role produces
        /// a reply.
        /// </summary>
        public void ApplyFaceupData(string json)
        {
            FaceupSetData data = JsonE.JsonToObj<FaceupSetData>(json);
            RolePresenter role = RoleManager.Ins.FindRolePresenter(data.roleID, data.mode);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            role.suituper.AutoFaceup(data.faceupOption, data.valueData);
        }

        /// <summary>
        /// Reads one faceup value; the seven color options return a palette index plus two colors,
        /// and every other option returns a plain value.
        /// </summary>
        public void GetFaceupData(string json)
        {
            FaceupGetData data = JsonE.JsonToObj<FaceupGetData>(json);
            RolePresenter role = RoleManager.Ins.FindRolePresenter(data.roleID, data.mode);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            FaceupGetDataBack backData = new FaceupGetDataBack();
            switch (data.faceupOption)
            {
                case FaceupOption.pupil_color:
                case FaceupOption.lips_color:
                case FaceupOption.skin_color:
                case FaceupOption.hair_color:
                case FaceupOption.brow_color:
                case FaceupOption.beard_color:
                case FaceupOption.lash_color:
                    OneColorConfigData colorData = role.suituper.GetFaceupColorData(data.faceupOption);
                    // A color option with no color config logs the error and fails the whole
                    // request.
                    if (colorData == null)
                    {
                        string error = $"faceupOption为{data.faceupOption} 的颜色丢失";
                        DebugE.LogError(error);
                        SendNativeMassageBack(data.funcID, false, error);
                        return;
                    }
                    else
                    {
                        // For colors, valueData holds the index of the config within the option's
                        // palette rather than a slider value.
                        backData.valueData = role.suituper.GetFaceupColorDataIndex(data.faceupOption, colorData);
                        backData.color = colorData.GetColor();
                        backData.menuColor = colorData.GetMenuColor();
                    }
                    break;

                default:
                    backData.valueData = role.suituper.GetFaceupData(data.faceupOption);
                    break;
            }
            SendNativeMassageBack(backData, data.funcID);
        }

        /// <summary>
        /// Builds one entry per FaceupOption and replies with them all in enum order.
        /// </summary>
        public void GetAllFaceupData(string json)
        {
            FaceupGetAllData data = JsonE.JsonToObj<FaceupGetAllData>(json);
            RolePresenter role = RoleManager.Ins.FindRolePresenter(data.roleID, data.mode);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            List<OneFaceupData> faceupDatas = new List<OneFaceupData>();
            // Walks every integer from 0 up to but not including FaceupOption.END, so it relies on
            // the enum members being numbered consecutively from 0 with END last.
            for (int i = 0; i < (int)FaceupOption.END; i++)
            {
                FaceupOption option = (FaceupOption)i;
                OneFaceupData backData = new OneFaceupData()
                {
                    faceupOption = option,
                };
                switch (option)
                {
                    case FaceupOption.pupil_color:
                    case FaceupOption.lips_color:
                    case FaceupOption.skin_color:
                    case FaceupOption.hair_color:
                    case FaceupOption.brow_color:
                    case FaceupOption.beard_color:
                    case FaceupOption.lash_color:
                        OneColorConfigData colorData = role.suituper.GetFaceupColorData(backData.faceupOption);
                        // One missing color aborts the loop and replies with only an error; no
                        // partial list is sent.
                        if (colorData == null)
                        {
                            string error = $"faceupOption为{backData.faceupOption} 的颜色丢失";
                            DebugE.LogError(error);
                            SendNativeMassageBack(data.funcID, false, error);
                            return;
                        }
                        backData.color = colorData.GetColor();
                        backData.menuColor = colorData.GetMenuColor();
                        backData.valueData = role.suituper.GetFaceupColorDataIndex(backData.faceupOption, colorData);
                        break;

                    default:
                        backData.valueData = role.suituper.GetFaceupData(backData.faceupOption);
                        break;
                }
                faceupDatas.Add(backData);
            }
            FaceupGetAllDataBack backDataAll = new FaceupGetAllDataBack() { faceupDatas = faceupDatas.ToArray() };
            SendNativeMassageBack(backDataAll, data.funcID);
        }

        /// <summary>
        /// Applies one accessory by part type and ID, and the Suitup callback supplies both the
        /// success flag and the error text of the reply.
        /// </summary>
        public void ApplyACC(string json)
        {
            ACCSetData data = JsonE.JsonToObj<ACCSetData>(json);
            RolePresenter role = RoleManager.Ins.FindRolePresenter(data.roleID, data.mode);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            role.suituper.Suitup(data.partType, data.ID, false, (suc, error) => { SendNativeMassageBack(data.funcID, suc, error); });
        }

        /// <summary>
        /// Applies a list of accessories in one call; a null list is an error, while an empty array
        /// is passed on as an empty list.
        /// </summary>
        public void ApplyACCs(string json)
        {
            SetACCsData data = JsonE.JsonToObj<SetACCsData>(json);
            RolePresenter role = RoleManager.Ins.FindRolePresenter(data.roleID, data.mode);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            if (data.accs == null)
            {
                SendNativeMassageBack(data.funcID, false, "配饰配置为空");
                return;
            }
            List<OneACCData> accs = new List<OneACCData>();
            // Copies each entry into an OneACCData in the same order it arrived.
            for (int i = 0; i < data.accs.Length; i++)
            {
                accs.Add(new OneACCData(data.accs[i].partType, data.accs[i].ID));
            }
            role.suituper.SuitupAll(accs, (suc) => { SendNativeMassageBack(data.funcID, suc); });
        }

        /// <summary>
        /// Reports the current ID for every accessory part, listing mesh parts first, then texture
        /// parts, then color parts.
        /// </summary>
        public void GetAllACC(string json)
        {
            GetAllACCData data = JsonE.JsonToObj<GetAllACCData>(json);
            RolePresenter role = RoleManager.Ins.FindRolePresenter(data.roleID, data.mode);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            List<OneAccData> accs = new List<OneAccData>();
            for (int i = 0; i < ACCPartE.MESH_ACCS.Length; i++)
            {
                ACCPart part = ACCPartE.MESH_ACCS[i];
                accs.Add(new OneAccData()
                {
                    partType = part,
                    ID = role.GetACCPartType(part)
                });
            }
            for (int i = 0; i < ACCPartE.TEXTURE_ACCS.Length; i++)
            {
                ACCPart part = ACCPartE.TEXTURE_ACCS[i];
                accs.Add(new OneAccData()
                {
                    partType = part,
                    ID = role.GetACCPartType(part)
                });
            }
            for (int i = 0; i < ACCPartE.COLOR_ACCS.Length; i++)
            {
                ACCPart part = ACCPartE.COLOR_ACCS[i];
                accs.Add(new OneAccData()
                {
                    partType = part,
                    ID = role.GetACCPartType(part)
                });
            }
            GetAllACCDataBack backDataAll = new GetAllACCDataBack()
            {
                accs = accs.ToArray()
            };
            SendNativeMassageBack(backDataAll, data.funcID);
        }

        /// <summary>
        /// Looks up the default ID for a part type based on the role's sex from RoleConfiger, not
        /// on what the role currently wears.
        /// </summary>
        public void GetDefaultACC(string json)
        {
            GetDefaultACCData data = JsonE.JsonToObj<GetDefaultACCData>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            GetDefaultACCDataBack backData = new GetDefaultACCDataBack()
            {
                ID = RoleConfiger.GetDefaultType(data.partType, role.sex)
            };
            SendNativeMassageBack(backData, data.funcID);
        }

        /// <summary>
        /// Returns the global color configuration; no role lookup is made, so roleID is not used.
        /// </summary>
        public void GetColorConfig(string json)
        {
            GetColorConfigData data = JsonE.JsonToObj<GetColorConfigData>(json);
            GetColorConfigDataBack backData = new GetColorConfigDataBack()
            {
                colorConfigData = ColorConfig.Ins.colorConfig
            };
            SendNativeMassageBack(backData, data.funcID);
        }

        /// <summary>
        /// Switches the presenter to a custom animation and replies with the clip length in
        /// seconds.
        /// </summary>
        public void ApplyAnimation(string json)
        {
            ApplyAnimationMsg data = JsonE.JsonToObj<ApplyAnimationMsg>(json);
            RolePresenter role = RoleManager.Ins.FindRolePresenter(data.roleID, data.mode);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            role.roleAnimator.SwitchCustomAnimationMode(data.type, data.ID, (clip, shotcutKeyFramePos) =>
            {
                // A null clip is an error only when a real ID (0 or more) was asked for; for
                // example ID -1 with no clip replies success with animTime 0.
                if (clip == null && data.ID >= 0)
                {
                    SendNativeMassageBack(data.funcID, false, "找不到此动画文件");
                    return;
                }
                ApplyAnimationMsgBack backData = new ApplyAnimationMsgBack();
                backData.animTime = clip != null ? clip.length : 0;
                SendNativeMassageBack(backData, data.funcID);
            });
        }

        /// <summary>
        /// Sets mirroring on the role; only the role-not-found case sends a reply.
        /// </summary>
        public void Mirror(string json)
        {
            MirrorSetData data = JsonE.JsonToObj<MirrorSetData>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            role.SetMirror(data.mirror);
        }

        /// <summary>
        /// Moves the role camera to a named framing or view direction and then replies success.
        /// </summary>
        public void ToogleCamPose(string json)
        {
            ToogleCamPoseData data = JsonE.JsonToObj<ToogleCamPoseData>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            // The camera exists only after the role has loaded, so this is checked separately from
            // the role lookup.
            if (role.roleCamera == null)
            {
                SendNativeMassageBack(data.funcID, false, "角色还未加载完成，角色相机还未加载");
                return;
            }
            // Names are matched case-sensitively; the first six map to close-look positions, the
            // last six to look directions, and an unmatched name changes nothing but still replies
            // success.
            switch (data.poseName)
            {
                case "Full":
                    role.roleCamera.ToogleRoleCameraCloseLook(RoleCameraLookPosition.Full, false);
                    break;

                case "Half":
                    role.roleCamera.ToogleRoleCameraCloseLook(RoleCameraLookPosition.Half, false);
                    break;

                case "TQHalf":
                    role.roleCamera.ToogleRoleCameraCloseLook(RoleCameraLookPosition.TQHalf, false);
                    break;

                case "CloseFull":
                    role.roleCamera.ToogleRoleCameraCloseLook(RoleCameraLookPosition.CloseFull, false);
                    break;

                case "HalfForPortrait":
                    role.roleCamera.ToogleRoleCameraCloseLook(RoleCameraLookPosition.HalfForPortrait, false);
                    break;

                case "FullForPortrait":
                    role.roleCamera.ToogleRoleCameraCloseLook(RoleCameraLookPosition.FullForPortrait, false);
                    break;

                //开发验证用
                case "Front":
                    role.roleCamera.ToogleRoleCameraLook(RoleCameraLookDirection.Front, false);
                    break;

                case "Back":
                    role.roleCamera.ToogleRoleCameraLook(RoleCameraLookDirection.Back, false);
                    break;

                case "Left":
                    role.roleCamera.ToogleRoleCameraLook(RoleCameraLookDirection.Left, false);
                    break;

                case "Right":
                    role.roleCamera.ToogleRoleCameraLook(RoleCameraLookDirection.Right, false);
                    break;

                case "FrontRight":
                    role.roleCamera.ToogleRoleCameraLook(RoleCameraLookDirection.FrontRight, false);
                    break;

                case "FrontLeft":
                    role.roleCamera.ToogleRoleCameraLook(RoleCameraLookDirection.FrontLeft, false);
                    break;
            }
            SendNativeMassageBack(data.funcID, true);
        }

        /// <summary>
        /// Takes a raw flag string, not JSON: exactly "1" turns rotation input on for the current
        /// role, and any other value, including null, turns it off.
        /// </summary>
        public void EnableRotate(string enable)
        {
            if (enable == "1")
                RoleManager.Ins.currentRole.roomer.roomInputHandle.Active(true);
            else
                RoleManager.Ins.currentRole.roomer.roomInputHandle.Active(false);
        }

        /// <summary>
        /// Resets the presenter's state and always reports success once the presenter is found.
        /// </summary>
        public void ResetRoleState(string json)
        {
            ResetRoleStateData data = JsonE.JsonToObj<ResetRoleStateData>(json);
            RolePresenter role = RoleManager.Ins.FindRolePresenter(data.roleID, data.mode);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            role.ResetRoleState();
            SendNativeMassageBack(data.funcID, true);
        }

        /// <summary>
        /// The bool returned by DoCustomAction is the reply's success flag, with an empty error
        /// message.
        /// </summary>
        public void DoAction(string json)
        {
            ActionData data = JsonE.JsonToObj<ActionData>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            bool result = role.DoCustomAction(data.action);
            SendNativeMassageBack(data.funcID, result);
        }

        /// <summary>
        /// Starts recording the role camera; a null recorder from CameraManager means the recording
        /// could not be started.
        /// </summary>
        public void RecordCam(string json)
        {
            RecordCamData data = JsonE.JsonToObj<RecordCamData>(json);
            var camRecorder = CameraManager.Ins.NativeRecordRoleCamera(data);
            if (camRecorder == null)
            {
                SendNativeMassageBack(data.funcID, false, "启用CameraRecorder失败");
                return;
            }
            SendNativeMassageBack(new RecordCamDataBack(), data.funcID);
        }

        /// <summary>
        /// Stops recording asynchronously; an empty video path in the callback is reported as a
        /// failed recording.
        /// </summary>
        public void StopRecordCam(string json)
        {
            StopRecordCamData data = JsonE.JsonToObj<StopRecordCamData>(json);
            CameraManager.Ins.StopRecordRoleCamera((callback) =>
            {
                if (string.IsNullOrEmpty(callback.videoFilePath))
                {
                    SendNativeMassageBack(data.funcID, false, "录制失败");
                    return;
                }
                StopRecordCamDataBack backData = new StopRecordCamDataBack()
                {
                    mp4Path = callback.videoFilePath,
                    previewPath = callback.previewFilePath
                };
                SendNativeMassageBack(backData, data.funcID);
            });
        }

        /// <summary>
        /// Takes a screenshot, using the live stream's first frame while a live session runs and
        /// the role camera otherwise.
        /// </summary>
        public void CameraShotcut(string json)
        {
            CameraShotcutData data = JsonE.JsonToObj<CameraShotcutData>(json);
            if (Live.LiveManager.Ins.IsInLive())
            {
                Live.LiveManager.Ins.GetFirstFrameTex((tex) =>
                {
                    if (tex == null)
                    {
                        SendNativeMassageBack(data.funcID, false, "LiveManager.Ins.GetShotcut error");
                        return;
                    }
                    // The saved JPG path is sent in the errorMsg field of a success reply, because
                    // this overload has no dedicated path field.
                    string path = tex.SaveTexture2DToJPG(data.filename, data.directory + "/");
                    SendNativeMassageBack(data.funcID, true, path);
                });
            }
            else
                CameraManager.Ins.ShotCamera(data.roleID, data.directory, data.filename, (suc, path) =>
                {
                    // Both branches pass path as the message text, so on failure it carries
                    // whatever CameraManager returned there.
                    if (suc)
                        SendNativeMassageBack(data.funcID, true, path);
                    else
                        SendNativeMassageBack(data.funcID, false, path);
                });
        }

        /// <summary>
        /// 播放Mp4
        /// </summary>
        /// <param name="json"></param>
        public void PlayVideo(string json)
        {
            // The extension check is case-sensitive, so a file ending in ".MP4" is rejected even
            // when it exists.
            PlayVideoData data = JsonE.JsonToObj<PlayVideoData>(json);
            if (!File.Exists(data.mp4Path) || !data.mp4Path.EndsWith(".mp4"))
            {
                SendNativeMassageBack(data.funcID, false, "播放文件有误");
                return;
            }
            CameraManager.Ins.PlayMp4File(data.mp4Path);
            SendNativeMassageBack(data.funcID, true);
        }

        /// <summary>
        /// Builds an animated GIF for the role; the first callback reports an error text and the
        /// second reports the preview and GIF paths.
        /// </summary>
        public void CreateAnimationGIF(string json)
        {
            CreateAnimationGIFMsg data = JsonE.JsonToObj<CreateAnimationGIFMsg>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            role.CreateAnimationGIF(data, (error) =>
            {
                SendNativeMassageBack(data.funcID, false, error);
            }, (previewPath, gifPath) =>
            {
                SendNativeMassageBack(new CreateAnimationGIFMsgBack() { previewPath = previewPath, gifPath = gifPath }, data.funcID);
            });
        }

        /// <summary>
        /// Reuses the record-camera message type for live start, and the bool from StartLive
        /// becomes the reply.
        /// </summary>
        public void StartLive(string json)
        {
            RecordCamData data = JsonE.JsonToObj<RecordCamData>(json);
            bool result = Live.LiveManager.Ins.StartLive(data);
            SendNativeMassageBack(data.funcID, result);
        }

        /// <summary>
        /// Only funcID is read from the message; StopLive's result becomes the reply.
        /// </summary>
        public void StopLive(string json)
        {
            StopRecordCamData data = JsonE.JsonToObj<StopRecordCamData>(json);
            bool result = Live.LiveManager.Ins.StopLive();
            SendNativeMassageBack(data.funcID, result);
        }

        /// <summary>
        /// Removes all pets, or parses relativePath into a pet type and ID and applies that pet.
        /// </summary>
        public void ApplyPet(string json)
        {
            ApplyPetMsg data = JsonE.JsonToObj<ApplyPetMsg>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            // END and -2 are only initial values for the ref parameters; they are used only after
            // GetPetInfo returns true.
            PetType type = PetType.END;
            int ID = -2;
            // An empty or null relativePath removes every pet and replies success immediately.
            if (string.IsNullOrEmpty(data.relativePath))
            {
                role.roomer.petController.RemoveAllPets();
                SendNativeMassageBack(data.funcID, true);
            }
            else if (NativeAPIE.GetPetInfo(data.relativePath, ref type, ref ID))
            {
                role.roomer.petController.ApplyPet(type, ID, (suc) =>
                {
                    SendNativeMassageBack(data.funcID, suc);
                });
            }
            else
            {
                SendNativeMassageBack(data.funcID, false, "relativePath 解析错误");
            }
        }

        /// <summary>
        /// Parses a template ID from relativePath and starts it for the listed roles; a parse
        /// failure replies with an error and starts nothing.
        /// </summary>
        public void StartTPT(string json)
        {
            StartTPTMsg data = JsonE.JsonToObj<StartTPTMsg>(json);
            int tptID = -2;
            if (StartTPTMsgE.GetTPTID(data.relativePath, ref tptID))
            {
                RoleManager.Ins.StartTPT(data.roleIDs, tptID, (suc) =>
                {
                    SendNativeMassageBack(data.funcID, suc);
                });
            }
            else
            {
                SendNativeMassageBack(data.funcID, false, "relativePath 解析错误");
            }
        }

        /// <summary>
        /// Leaves the template mode and always reports success.
        /// </summary>
        public void ExitTPT(string json)
        {
            NativeMassage data = JsonE.JsonToObj<NativeMassage>(json);
            RoleManager.Ins.ExitTPT();
            SendNativeMassageBack(data.funcID, true);
        }

        /// <summary>
        /// 小窗口创建，全局只允许有一个小窗口系统
        /// 切换小窗的角色不用调这个函数，设置IsVisible即可
        /// </summary>
        /// <param name="json"></param>
        public void StartScalableMode(string json)
        {
            // Success and failure depend on the panel's current state rather than on the role
            // alone.
            StartScalableModeMsg data = JsonE.JsonToObj<StartScalableModeMsg>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            // The role must be visible, so hidden roles are refused before the panel is touched.
            if (!role.isVisible)
            {
                SendNativeMassageBack(data.funcID, false, "此角色还未显示");
                return;
            }
            var scalablePanel = UIManager.Ins.mainCanvas.scalablePanel;
            bool result = false;
            string errorMsg = "";
            // While the panel is active only the same role camera may resize it; another role gets
            // an error, and a first call activates the panel with this camera.
            if (scalablePanel.isInScalableMode)
            {
                if (role.roleCamera == scalablePanel.roleCamera)
                {
                    result = scalablePanel.SetRTSize(data.width, data.height);
                }
                else
                {
                    errorMsg = "RoleID与当前开启ScalableMode的RoleID不一致";
                    result = false;
                }
            }
            else
            {
                result = scalablePanel.ActiveScalableMode(role.roleCamera, data.width, data.height);
            }
            // When SetRTSize or ActiveScalableMode returns false, errorMsg stays empty, so the
            // failure reply carries no text.
            SendNativeMassageBack(data.funcID, result, errorMsg);
        }

        /// <summary>
        /// 切换小窗的角色不用调这个函数，设置IsVisible即可
        /// </summary>
        /// <param name="json"></param>
        public void ExitScalableMode(string json)
        {
            // The message is parsed but not used; the panel is deactivated and no reply is sent.
            ExitScalableModeMsg data = JsonE.JsonToObj<ExitScalableModeMsg>(json);
            UIManager.Ins.mainCanvas.scalablePanel.DisactiveScalableMode();
        }

        /// <summary>
        /// 切换小窗的角色不用调这个函数，设置IsVisible即可
        /// 不只是小窗，全局切换IsVisible都得调
        /// </summary>
        /// <param name="json"></param>
        public void EnableClick(string json)
        {
            // Requires a found and visible role; the enable flag is passed to ActiveClick and
            // success is sent.
            EnableClickMsg data = JsonE.JsonToObj<EnableClickMsg>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            if (!role.isVisible)
            {
                SendNativeMassageBack(data.funcID, false, "此角色还未显示");
                return;
            }
            role.ActiveClick(data.enable);
            SendNativeMassageBack(data.funcID, true);
        }

        /// <summary>
        /// 切换小窗的角色不用调这个函数，设置IsVisible即可
        /// 不只是小窗，全局切换IsVisible都得调
        /// </summary>
        /// <param name="json"></param>
        public void EnableDrag(string json)
        {
            // Dragging is controlled through ActiveRotate; the role must exist and be visible
            // first.
            EnableDragMsg data = JsonE.JsonToObj<EnableDragMsg>(json);
            Role role = RoleManager.Ins.FindRole(data.roleID);
            if (role == null)
            {
                SendNativeMassageBack(data.funcID, false, "找不到此角色");
                return;
            }
            if (!role.isVisible)
            {
                SendNativeMassageBack(data.funcID, false, "此角色还未显示");
                return;
            }
            role.ActiveRotate(data.enable);
            SendNativeMassageBack(data.funcID, true);
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="funcID"></param>
        /// <param name="success"></param>
        /// <param name="errorMsg"></param>
        protected virtual void SendNativeMassageBack(NativeMassageBack back, string funcID, bool success = true, string errorMsg = "")
        {
            // Without a funcID the reply is dropped after logging, since there would be no way to
            // match it to a request.
            if (string.IsNullOrEmpty(funcID))
            {
                DebugE.LogError("funcID 为空");
                return;
            }
            // funcID, success and errorMsg already set on back are replaced by the arguments here,
            // so errorMsg ends up as the empty default unless the caller passes one.
            back.funcID = funcID;
            back.success = success;
            back.errorMsg = errorMsg;
            if (!back.success)
                DebugE.LogError(back.errorMsg);
            // Serializes the finished message and logs it with the "-->Native:" prefix; because
            // the method is virtual, derived bridges can override it to deliver the JSON.
            string json = JsonE.ObjToJson(back);
            DebugE.LogFormat("-->Native: {0}", json);
        }

        /// <summary>
        /// Overload for replies with no payload: it builds a bare NativeMassageBack and follows the
        /// same funcID check, failure logging and serialization as the overload above.
        /// </summary>
        protected virtual void SendNativeMassageBack(string funcID, bool success, string errorMsg = "")
        {
            if (string.IsNullOrEmpty(funcID))
            {
                DebugE.LogError("funcID 为空");
                return;
            }
            NativeMassageBack back = new NativeMassageBack();
            back.funcID = funcID;
            back.success = success;
            back.errorMsg = errorMsg;
            if (!back.success)
                DebugE.LogError(back.errorMsg);
            string json = JsonE.ObjToJson(back);
            DebugE.LogFormat("-->Native: {0}", json);
        }
    }
}
