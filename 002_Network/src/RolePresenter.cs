/*
 * Loads, shows, hides, edits and saves one role in a Unity scene. InitRole starts a coroutine that
 * records the head bones' idle pose, creates a renderer for the face tracker, and dresses the
 * role. It reports to its caller and then builds the head mesh and an optional portrait. The
 * visibility and mode methods use the shared fields mode, animMode, isVisible and initDone, and
 * the SetActive family refuses to run until initDone is set. Edits live in runtimeRoleData and are
 * compared against role.roleData. SaveConfig writes them back and ResetModify discards them.
 * GetRuntimeRoleDataCopy fills the preSavedFaceupWeight and preSavedBSGenerator cache, which
 * SaveFaceupData reuses when the face weights have not changed since.
 */
using DG.Tweening;

using BraneRex;
using BraneRex.ECS;
using BraneRex.UnityRenderer;
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Doubles as an IComponent, so DestoryComponent removes the whole GameObject rather than only this
/// script.
/// </summary>
public class RolePresenter : RoleEntity, IComponent
{
    #region Public Methods
    public void DestoryComponent()
    {
        GameObject.Destroy(this.gameObject);
    }

    /// <summary>
    /// Overload for plain setup: after the base initialization both init flags are cleared, and no
    /// renderer, accessory or head-mesh work is started.
    /// </summary>
    public override void InitRole(Role role)
    {
        base.InitRole(role);
        SetInitState(false, false);
    }

    /// <summary>
    /// The mode is stored before the coroutine starts because InitHeadMesher compares it with
    /// headMesher.lastMode to decide whether a new head mesh is needed. Init state is cleared so
    /// the role reads as not ready until the coroutine reaches SetInitState(true, true).
    /// </summary>
    public void InitRole(InitRolePresenterData data, Action<bool> initCallback)
    {
        mode = data.mode;
        SetInitState(false, false);
        StartCoroutine(InitRoleAsync(data, initCallback));
    }

    /// <summary>
    /// initCallback fires exactly once: false if dressing fails, otherwise true right after
    /// dressing and the expression reset. The head mesh, skinned-mesh deformation and portrait are
    /// produced after that call, so a true result does not mean they are ready.
    /// </summary>
    private IEnumerator InitRoleAsync(InitRolePresenterData data, Action<bool> initCallback)
    {
        Stopwatch watch_initRole = new Stopwatch();
        Stopwatch watch1 = new Stopwatch();
        Stopwatch watch2 = new Stopwatch();
        Stopwatch watch3 = new Stopwatch();

        watch_initRole.Start();
        watch1.Start();
        watch2.Start();

        // Moves the meshs_root hierarchy onto layer 9 before any rendering work.
        LayerE.SetLayer(meshs_root, 9, false);

        DebugE.LogStopwatch("watch2", watch2);
        watch2.Restart();

        // The idle pose must be sampled and the head bone angles stored before the renderer is
        // created and the role is dressed.
        yield return StartCoroutine(InitOrgHeadRootRotates());

        InitRoleRender();

        DebugE.LogStopwatch("watch2", watch2);
        watch2.Restart();

        // InitSuitupAsync is started rather than yielded, so this flag, set by its callback, is
        // the only thing that ends the wait below. If the callback is never invoked, the coroutine
        // never moves on.
        bool done = false;
        done = false;

        bool suitUpInitSuc = false;
        StartCoroutine(InitSuitupAsync((bool suc) =>
        {
            suitUpInitSuc = suc;
            done = true;
        }, data.rebuildHeadMesh));
        yield return new WaitUntil(() => { return done; });
        // On failure the coroutine stops here: no head mesh, deformation or portrait is produced,
        // and the init state stays false.
        if (!suitUpInitSuc)
        {
            DebugE.LogError("InitSuitupAsync失败");
            initCallback?.Invoke(false);
            yield break;
        }

        yield return UnityE.endOfFrame;

        roleRender.ResetExpressionAndRotation();

        watch_initRole.Stop();
        DebugE.LogStopwatch("Role角色初始化时长", watch_initRole);
        SetInitState(true, true);
        initCallback?.Invoke(true);

        yield return UnityE.endOfFrame;

        // The result is ignored; InitHeadMesher passes true in every case anyway.
        yield return StartCoroutine(InitHeadMesher((bool suc) =>
        {

        }, data.rebuildHeadMesh));

        // Uses the same rebuild flag as the head mesh, so both steps rebuild or reuse together.
        yield return StartCoroutine(suituper.AutoDeformSMRAfterInitDone(data.rebuildHeadMesh));
        // The portrait is only produced on request. data.portraitCallback receives the path string
        // returned by RoleConfigLoader.WriteJPG.
        if (data.needHeadPortait)
        {
            GenerateRolePortrait(data.portraitWidth, data.portraitHeight, data.portraitCallback);
        }
    }

    /// <summary>
    /// Captures the rest pose of the head bones once per instance. It enables the animator, turns
    /// IK off, installs the Normal override controller, and snaps to idle with a zero-length
    /// crossfade. It then waits a frame so the pose is applied, and leaves the animator disabled.
    /// </summary>
    private IEnumerator InitOrgHeadRootRotates()
    {
        // A filled array means the pose was already sampled. If rotate_head_bones is empty, the
        // array stays at length zero and the sampling reruns on every init.
        if (orgHeadRootRotates != null && orgHeadRootRotates.Length > 0)
        {
            yield break;
        }

        Stopwatch watch3 = new Stopwatch();
        watch3.Start();

        if (!animator.enabled)
        {
            animator.enabled = true;
        }

        string clipMode = RoleAnimationMode.Normal.convertToString();
        fullBodyBipedIK.enabled = false;

        animator.runtimeAnimatorController = null;
        animator.runtimeAnimatorController = AnimationClipConfig.Ins.GetOverrideController(clipMode, false);
        animator.CrossFade("idle", 0);

        yield return UnityE.endOfFrame;
        // The animator stays off after sampling, so the bones keep the idle pose until something
        // re-enables it.
        animator.enabled = false;
        DebugE.LogStopwatch("watch3", watch3);
        watch3.Stop();
        orgHeadRootRotates = new Vector3[rotate_head_bones.Length];
        for (int i = 0; i < rotate_head_bones.Length; i++)
        {
            orgHeadRootRotates[i] = rotate_head_bones[i].localEulerAngles;
        }
    }

    /// <summary>
    /// Creates the renderer at most once and passes this presenter to it. The component type
    /// follows trackerType, and an unknown value is logged and falls back to UnityRoleRenderer. The
    /// renderer is added to the meshs_root GameObject, not to this one.
    /// </summary>
    private void InitRoleRender()
    {
        if (roleRender != null)
        {
            return;
        }

        switch (trackerType)
        {
            case FaceTrackerType.ElnoriaOfUnity:
                roleRender = meshs_root.gameObject.AddComponent<UnityRoleRenderer>();
                break;
            case FaceTrackerType.ElnoriaOfAndroid:
                roleRender = meshs_root.gameObject.AddComponent<AndroidRoleRenderer>();
                break;
            case FaceTrackerType.ElnoriaOfiOS:
                roleRender = meshs_root.gameObject.AddComponent<iOSRoleRenderer>();
                break;
            case FaceTrackerType.ARKit:
                roleRender = meshs_root.gameObject.AddComponent<ARKitRoleRenderer>();
                break;
            default:
                DebugE.LogError("请检查trackerType是否正确！RoleController.InitRoleRender:" + trackerType);
                roleRender = meshs_root.gameObject.AddComponent<UnityRoleRenderer>();
                break;
        }
        roleRender.Init(this);
    }

    /// <summary>
    /// Regenerates the head mesh only when mode differs from headMesher.lastMode or a rebuild is
    /// requested. After regenerating in faceup mode, the stored base_face_bs weights are reapplied
    /// to the renderer. The callback receives true whether generation ran, was skipped or failed.
    /// </summary>
    private IEnumerator InitHeadMesher(Action<bool> callback, bool rebuildBundle = false)
    {

        Stopwatch watch_initAvata = new Stopwatch();
        watch_initAvata.Start();

        bool success = false;
        if (headMesher.lastMode != mode || rebuildBundle)
        {
            yield return StartCoroutine(headMesher.GeneratorHeadMeshAsync(mode, (bool suc) =>
            {
                success = suc;
            }, rebuildBundle));

            if (isFaceupMode && runtimeRoleData.base_face_bs != null)
            {
                roleRender.UpdateExpression(runtimeRoleData.base_face_bs);
            }
        }
        watch_initAvata.Stop();

        DebugE.LogStopwatch("Role Avatar初始化时长", watch_initAvata);
        callback?.Invoke(true);
    }

    /// <summary>
    /// Timing stops and the caller is notified inside AutoSuitupAll's completion callback. The
    /// coroutine itself ends when AutoSuitupAll finishes.
    /// </summary>
    private IEnumerator InitSuitupAsync(Action<bool> callback, bool rebuildBundle = false)
    {
        Stopwatch watch_initAvata = new Stopwatch();
        watch_initAvata.Start();

        yield return StartCoroutine(
        suituper.AutoSuitupAll((suitUpSuccess) =>
        {
            watch_initAvata.Stop();
            DebugE.LogStopwatch("Role 配饰初始化时长", watch_initAvata);
            callback?.Invoke(suitUpSuccess);
        }, rebuildBundle));
    }

    public void OnClick()
    {
        roleAnimator.OnClickRole();
    }

    /// <summary>
    /// The captured texture is encoded as JPG and written under the name "portrait" for this
    /// roleID. The callback gets the string that WriteJPG returns.
    /// </summary>
    public void GenerateRolePortrait(int width, int height, Action<string> callback)
    {
        Stopwatch watch1 = new Stopwatch();
        watch1.Start();
        StartCoroutine(PortraitShotcut(width, height, (Texture2D headTex) =>
        {
            string saveHead = RoleConfigLoader.WriteJPG(headTex.EncodeToJPG(), "portrait", roleID);
            watch1.Stop();
            DebugE.LogStopwatch("Role 生成头像时长", watch1);
            callback?.Invoke(saveHead);
        }));
    }

    public int GetACCPartType(ACCPart part)
    {
        return runtimeRoleData.GetACCPartType(part);
    }

    /// <summary>
    /// Only Wall and Floor are stored in runtimeRoleData; any other part is ignored without an
    /// error.
    /// </summary>
    public void UpdateRoomPartType(ACCPart part, int ID)
    {
        switch (part)
        {
            case ACCPart.Wall:
                runtimeRoleData.wall_type = ID;
                break;
            case ACCPart.Floor:
                runtimeRoleData.floor_type = ID;
                break;
        }
    }

    /// <summary>
    /// True subscribes the renderer to tracking events. False unsubscribes and also resets
    /// expression and rotation, so the face does not keep the last tracked values.
    /// </summary>
    private void RigiestTrackeEventAfterInit(bool rigiestEnable)
    {
        if (rigiestEnable)
        {
            roleRender.RigiestTrackeEvent();
        }
        else
        {
            roleRender.UnrigiestTrackeEvent();
            roleRender.ResetExpressionAndRotation();
        }
    }

    /// <summary>
    /// Returns true without doing anything when the role is already in the requested mode, unless
    /// force is set; ResetRoleState uses force to re-enter the current mode. Input rotation is
    /// reset before every switch. Unsupported modes are logged and return false.
    /// </summary>
    public bool SwitchRoleAnimationMode(RoleAnimationMode mode, bool force = false)
    {
        if (animMode == mode && force == false)
        {
            return true;
        }

        inputHandle.Reset();

        switch (mode)
        {
            case RoleAnimationMode.Invisible:
                {
                    EnterModeInvisible();
                }
                break;
            case RoleAnimationMode.Normal:
                {
                    EnterModeNormal();
                }
                break;
            case RoleAnimationMode.Faceup:
                {
                    EnterModeFaceup();
                }
                break;
            case RoleAnimationMode.Facetrack:
                {
                    EnterModeFacetrack();
                }
                break;
            case RoleAnimationMode.CustomAnimtion:
                {
                    EnterModeCustomAnimtion();
                }
                break;
            default:
                DebugE.LogError("SwitchRoleAnimationMode mode不支持");
                return false;
        }

        return true;
    }

    /// <summary>
    /// Hidden role: input off and tracking off. Every Enter method ends by resetting blend shape
    /// weights through the renderer.
    /// </summary>
    private void EnterModeInvisible()
    {
        roleAnimator.SwitchAnimationMode(RoleAnimationMode.Invisible);
        inputHandle.Active(false);
        RigiestTrackeEventAfterInit(false);
        roleRender.InitBlendShapeWeight();
    }

    /// <summary>
    /// Normal mode turns on both rotation and click input and leaves tracking off.
    /// </summary>
    private void EnterModeNormal()
    {
        roleAnimator.SwitchAnimationMode(RoleAnimationMode.Normal);
        inputHandle.Active(true);
        RigiestTrackeEventAfterInit(false);
        roleRender.InitBlendShapeWeight();
    }

    /// <summary>
    /// The second argument is the click flag, as ActiveRotate and ActiveClick show, so rotation
    /// stays on and clicking is off.
    /// </summary>
    private void EnterModeFaceup()
    {
        roleAnimator.SwitchAnimationMode(RoleAnimationMode.Faceup);
        inputHandle.Active(true, false);
        RigiestTrackeEventAfterInit(false);
        roleRender.InitBlendShapeWeight();
    }

    /// <summary>
    /// The only mode that subscribes to tracking events; user input is off so it does not compete
    /// with the tracked pose.
    /// </summary>
    private void EnterModeFacetrack()
    {
        roleAnimator.SwitchAnimationMode(RoleAnimationMode.Facetrack);
        inputHandle.Active(false);
        RigiestTrackeEventAfterInit(true);
        roleRender.InitBlendShapeWeight();
    }

    /// <summary>
    /// Drives the animator in Normal mode but with all input off and no tracking, which is the only
    /// difference from EnterModeNormal.
    /// </summary>
    private void EnterModeCustomAnimtion()
    {
        roleAnimator.SwitchAnimationMode(RoleAnimationMode.Normal);
        inputHandle.Active(false);
        RigiestTrackeEventAfterInit(false);
        roleRender.InitBlendShapeWeight();
    }

    /// <summary>
    /// Returns false without doing anything before init has finished. END stands for "keep the
    /// current mode". True means only that the coroutine was started; the change happens later.
    /// </summary>
    public bool SetActive(bool visible, BSGeneratorMode mode = BSGeneratorMode.END)
    {
        if (!initDone)
        {
            DebugE.LogError("角色还未初始化完成");
            return false;
        }

        if (mode == BSGeneratorMode.END)
        {
            mode = this.mode;
        }

        StartCoroutine(SetActiveAsync(visible, mode));
        return true;
    }

    /// <summary>
    /// Same as SetActive, but the object is also moved under targetParent when that parent is not
    /// null.
    /// </summary>
    public bool SetActiveAndMove(bool visible, BSGeneratorMode mode, Transform targetParent)
    {
        if (!initDone)
        {
            DebugE.LogError("角色还未初始化完成");
            return false;
        }

        if (mode == BSGeneratorMode.END)
        {
            mode = this.mode;
        }

        StartCoroutine(SetActiveAsync(visible, mode, targetParent));
        return true;
    }

    /// <summary>
    /// Callback form: an early failure is reported as false through the callback instead of a
    /// return value.
    /// </summary>
    public void SetActiveAndMove(bool visible, BSGeneratorMode mode, Transform targetParent, Action<bool> callback)
    {
        if (!initDone)
        {
            DebugE.LogError("角色还未初始化完成");
            callback?.Invoke(false);
            return;
        }

        if (mode == BSGeneratorMode.END)
        {
            mode = this.mode;
        }

        StartCoroutine(SetActiveAsync(visible, mode, targetParent, callback));
    }

    public void ActiveRotate(bool enable)
    {
        // Reads the current click flag so that only rotation changes.
        inputHandle.Active(enable, inputHandle.activeClick);
    }

    public void ActiveClick(bool enable)
    {
        // Reads the current rotation flag so that only clicking changes.
        inputHandle.Active(inputHandle.activeRotate, enable);
    }

    public void ResetRotate()
    {
        inputHandle.Reset();
    }

    public void ResetRoleState()
    {
        // Forces a full re-entry of the current animation mode, resetting input, tracking and
        // blend shapes.
        SwitchRoleAnimationMode(animMode, true);
    }

    public void ActiveLiveMode(bool activeLive)
    {
        // Input is reset and disabled whether live mode is turned on or off; only the flag records
        // which.
        inputHandle.Reset();
        inputHandle.Active(false);
        isInLiveMode = activeLive;
    }

    /// <summary>
    /// 用于非avatar界面的表现表现mode切换
    /// </summary>
    /// <param name="mode"></param>
    public void SwitchModeForGif(BSGeneratorMode mode)
    {
        //保证可见
        this.mode = mode;

        // Sets visibility directly, skipping SetActiveAsync's init check, events and reparenting.
        // The head mesh is regenerated for the new mode and the result is discarded.
        isVisible = true;
        StartCoroutine(headMesher.GeneratorHeadMeshAsync(mode, (bool suc) =>
        {
        }, false));
    }

    /// <summary>
    /// 获取Faceup数据BundleBytes,如果为改变Faceup数据则只返回脸型数据bundle
    /// </summary>
    /// <param name="callback"></param>
    public void GetCurrentFaceupBundle(Action<byte[]> callback)
    {
        // With no callback, nothing is computed.
        if (callback == null)
        {
            return;
        }

        bool modify = HasFaceupModify();

        byte[] originBytes = bsGenerator.GetOriginBytes();

        if (modify)
        {

            // The first weight is left out. For example, with Faceup_Blendshape_Count of 50,
            // weights 1 through 49 of base_face_bs are copied into a 49-entry array. base_face_bs
            // must hold at least Faceup_Blendshape_Count values, or Array.Copy throws.
            int faceup_Blendshape_Count = bsGenerator.Faceup_Blendshape_Count - 1;
            float[] saveBS = new float[faceup_Blendshape_Count];

            Array.Copy(runtimeRoleData.base_face_bs, 1, saveBS, 0, faceup_Blendshape_Count);

            // The configured save mode chooses between local processing by P2AWorker and a network
            // request. In both paths, a non-empty message string means failure, and the callback
            // gets null.
            if (GameConfig.Ins.baseConfig.faceupDataSaveMode == FaceupDataSaveMode.WithProcess)
            {
                P2AWorker.P2AProcessHeadFacePup(originBytes, saveBS, (byte[] outputbytes, string outputstr) =>
                  {
                      if (!string.IsNullOrEmpty(outputstr))
                      {
                          DebugE.LogError("SaveFaceupWeight: " + outputstr);
                          callback?.Invoke(null);
                      }
                      else
                      {
                          callback?.Invoke(outputbytes);
                      }
                  }, "", "");
            }
            else
            {
                // role.sex true maps to Male. The enum's integer value is sent as a string. The
                // request runs on Global.Ins.mono, so it is not stopped by deactivating this
                // role's GameObject.
                Gender gender = role.sex ? Gender.Male : Gender.Female;
                Global.Ins.mono.StartCoroutine(NetWorkerManager.Ins.zendalor.GetFacepupBundle(originBytes, "head.bundle", ((int)gender).ToString(), saveBS, (byte[] outputbytes, string outputstr) =>
                {
                    if (!string.IsNullOrEmpty(outputstr))
                    {
                        DebugE.LogError("SaveFaceupWeight: " + outputstr);
                        callback?.Invoke(null);
                    }
                    else
                    {
                        callback?.Invoke(outputbytes);
                    }
                }, "", ""));
            }
        }
        else
        {
            // Unchanged faces get the original head bundle bytes.
            callback?.Invoke(originBytes);
        }
    }

    /// <summary>
    /// 判断编辑内的相比原形象是否数据已经改变
    /// </summary>
    /// <returns></returns>
    public bool HasRoleModify()
    {
        //判断非脸型数据是否修改
        bool modify = RoleConfiger.HasRoleDataModify(runtimeRoleData, role.roleData);
        // Non-face fields are compared first; face weights are compared only in faceup mode, so
        // face edits made in other modes are not counted.
        if (modify)
        {
            return true;
        }

        //判断脸型数据是否修改
        bool faceup_modify = false;
        if (isFaceupMode)
        {
            faceup_modify = HasFaceupModify();
        }
        // modify is always false at this point, so the result is faceup_modify.
        return modify | faceup_modify;
    }

    /// <summary>
    /// Maps each part to the name of its BaseRoleData field, and RoleConfiger compares only that
    /// field. Pants maps to trousers_type. Parts without an entry return false. The strings must
    /// match the real field names.
    /// </summary>
    public bool HasACCDataModify(ACCPart type)
    {
        string fieldName = "";
        switch (type)
        {
            case ACCPart.Hair: fieldName = "hair_type"; break;
            case ACCPart.Brow: fieldName = "brow_type"; break;
            case ACCPart.Lash: fieldName = "lash_type"; break;
            case ACCPart.Beard: fieldName = "beard_type"; break;
            case ACCPart.Sockes: fieldName = "sockes_type"; break;
            case ACCPart.Clothes: fieldName = "clothes_type"; break;
            case ACCPart.Glasses: fieldName = "glasses_type"; break;
            case ACCPart.Shoes: fieldName = "shoes_type"; break;
            case ACCPart.Earrings: fieldName = "earrings_type"; break;
            case ACCPart.Headwear: fieldName = "headwear_type"; break;
            case ACCPart.Pants: fieldName = "trousers_type"; break;
            case ACCPart.Necklace: fieldName = "necklace_type"; break;
            case ACCPart.Wall: fieldName = "wall_type"; break;
            case ACCPart.Floor: fieldName = "floor_type"; break;
            case ACCPart.PupilColor: fieldName = "eyes_mix_color"; break;
            case ACCPart.LipsColor: fieldName = "lips_mix_color"; break;
            case ACCPart.SkinColor: fieldName = "skin_mix_color"; break;
            case ACCPart.HairColor: fieldName = "hair_mix_color"; break;
            case ACCPart.BrowColor: fieldName = "brow_mix_color"; break;
            case ACCPart.BeardColor: fieldName = "beard_mix_color"; break;
            case ACCPart.LashColor: fieldName = "lash_mix_color"; break;
            case ACCPart.Cheek: fieldName = "cheek_type"; break;
            case ACCPart.CheekColor: fieldName = "cheek_mix_color"; break;
            case ACCPart.Eyelid: fieldName = "eyelid_type"; break;
            case ACCPart.EyelidColor: fieldName = "eyelid_mix_color"; break;
            case ACCPart.Spots: fieldName = "spots_type"; break;
            case ACCPart.SpotsColor: fieldName = "spots_mix_color"; break;
            case ACCPart.Mole: fieldName = "mole_type"; break;
            case ACCPart.MoleColor: fieldName = "mole_mix_color"; break;
            case ACCPart.EyeShadow: fieldName = "eyeShadow_type"; break;
            case ACCPart.EyeShadowColor: fieldName = "eyeShadow_mix_color"; break;
            case ACCPart.Eyeliner: fieldName = "eyeliner_type"; break;
            case ACCPart.EyelinerColor: fieldName = "eyeliner_mix_color"; break;
            default: return false;
        }
        return RoleConfiger.HasRoleDataModify(runtimeRoleData, role.roleData, fieldName);
    }

    /// <summary>
    /// 重置为没有编辑之前的状态
    /// </summary>
    public void ResetModify(Action callback)
    {
        // Runs on this object's coroutines, so deactivating or destroying the role stops the reset
        // partway.
        StartCoroutine(ResetModifyAsync(callback));
    }

    /// <summary>
    /// 保存当前的Modify值
    /// </summary>
    /// <param name="callback"></param>
    public void SaveConfig(Action<bool> callback)
    {
        // Face data is saved first. Only on success is a deep copy of runtimeRoleData handed to
        // the role, so later edits do not reach the saved data. The refresh flag is ignored. On
        // failure the role keeps its old data, so HasFaceupModify stays true.
        SaveFaceupData((bool suc, bool refresh) =>
        {
            if (suc)
            {
                var saveData = CSharp.DeepCopyByBinaryFormatter(runtimeRoleData);
                role.SyncRuntimeRoleDataModifyToRole(saveData);
            }
            callback?.Invoke(suc);
        });
    }

    public void GetRuntimeRoleDataCopy(Action<BaseRoleData> callback)
    {
        // Builds a serialized deep copy and leaves runtimeRoleData and the live generator
        // untouched.
        bool faceModify = HasFaceupModify();
        var saveData = CSharp.DeepCopyByBinaryFormatter(runtimeRoleData);
        if (faceModify)
        {
            DebugE.LogFormat("SaveFaceupData:{0}", UnitySE.ConvertToString(saveData.base_face_bs));

            // A throwaway generator is built from the copied weights plus the current origin bytes
            // and bundle info. On failure the copy is returned without new bundle fields.
            ElnoriaBlendShapeGenerator tmpBSGenerator = new ElnoriaBlendShapeGenerator();
            tmpBSGenerator.SaveFaceupWeightWithCustomData(saveData.base_face_bs, bsGenerator.GetOriginBytes(), role.bsGenerator.GetBundleInfo(), (bool suc) =>
            {
                if (suc)
                {
                    tmpBSGenerator.GetAutoBrowBytes((byte[] _texBytes) =>
                    {
                        // Caches a cloned copy of the weights and the generator that produced
                        // them. SaveFaceupData reuses them when the weights are still identical.
                        // The clone keeps later edits to saveData from changing the cache.
                        preSavedFaceupWeight = (float[])saveData.base_face_bs.Clone();
                        preSavedBSGenerator = tmpBSGenerator;

                        saveData.proxyID = tmpBSGenerator.proxyID;
                        saveData.bundleInfo = tmpBSGenerator.GetBundleInfo();
                        saveData.headBundleBytes = tmpBSGenerator.GetOriginBytes();
                        saveData.autoBrowTexBytes = _texBytes;

                        callback?.Invoke(saveData);
                    });
                }
                else
                {
                    callback?.Invoke(saveData);
                }
            });
        }
        else
        {
            callback?.Invoke(saveData);
        }
    }

    /// <summary>
    /// 保存当前脸型数据,并切换bsGenerator的bundle,以应用bundle原始数据
    /// </summary>
    private void SaveFaceupData(Action<bool, bool> callback)
    {
        bool modify = HasFaceupModify();
        if (modify)
        {
            DebugE.LogFormat("SaveFaceupData:{0}", UnitySE.ConvertToString(runtimeRoleData.base_face_bs));
            // If the weights equal the last cached ones and a cached generator exists, its bytes,
            // bundle info, brow texture and proxy ID are loaded into bsGenerator instead of
            // generating again. The bundle fields are then read back from role.bsGenerator.
            if (CSharp.IsSame(runtimeRoleData.base_face_bs, preSavedFaceupWeight))
            {
                if (preSavedBSGenerator != null)
                {
                    (bsGenerator as ElnoriaBlendShapeGenerator).InitFromData(preSavedBSGenerator.GetOriginBytes(), preSavedBSGenerator.GetBundleInfo(), preSavedBSGenerator.GetAutoBrowBytes(), preSavedBSGenerator.proxyID, preSavedBSGenerator.isMale);
                    runtimeRoleData.proxyID = role.bsGenerator.proxyID;
                    runtimeRoleData.bundleInfo = role.bsGenerator.GetBundleInfo();
                    runtimeRoleData.headBundleBytes = role.bsGenerator.GetOriginBytes();
                    runtimeRoleData.autoBrowTexBytes = role.bsGenerator.GetAutoBrowBytes();
                    callback?.Invoke(true, true);
                    return;
                }
                // Weights match but there is no cached generator, so the cache is cleared and a
                // full save follows. A cache whose weights differ is left in place.
                preSavedFaceupWeight = null;
            }

            // Full save: on success the brow texture is fetched before the bundle fields are
            // copied, so the callback runs only after all four fields are updated. On failure
            // runtimeRoleData is left as it was.
            bsGenerator.SaveFaceupWeight(runtimeRoleData.base_face_bs, (bool suc) =>
            {
                if(suc)
                {
                    role.bsGenerator.GetAutoBrowBytes((byte[] _texBytes) =>
                    {
                        runtimeRoleData.proxyID = role.bsGenerator.proxyID;
                        runtimeRoleData.bundleInfo = role.bsGenerator.GetBundleInfo();
                        runtimeRoleData.headBundleBytes = role.bsGenerator.GetOriginBytes();
                        runtimeRoleData.autoBrowTexBytes = _texBytes;
                        callback?.Invoke(suc, true);
                    });
                }
                else
                {
                    callback?.Invoke(suc, true);
                }
            });
        }
        else
        {
            callback?.Invoke(true, false);
        }
    }

    /// <summary>
    /// 判断脸型数据是否修改
    /// </summary>
    /// <returns></returns>
    private bool HasFaceupModify()
    {
        // A null runtime array counts as unmodified even if the role has weights. A null stored
        // array with runtime weights present counts as modified.
        float[] selfBS = runtimeRoleData.base_face_bs;
        float[] targetBS = role.roleData.base_face_bs;

        if (selfBS == null)
        {
            return false;
        }

        if (targetBS == null)
        {
            DebugE.Log("Faceup is Modified: targetBS == null");
            return true;
        }

        if (selfBS.Length != targetBS.Length)
        {
            DebugE.Log("Faceup is Modified: selfBS.Length != targetBS.Length");
            return true;
        }

        // Exact float comparison: [0, 0.5] against [0, 0.5000001] is reported as modified at index
        // 1.
        for (int i = 0; i < targetBS.Length; i++)
        {
            if (targetBS[i] != selfBS[i])
            {
                DebugE.LogFormat("Faceup is Modified: \nIndex:{0} \nNew:{1} \nOld:{2}", i, UnitySE.ConvertToString(selfBS), UnitySE.ConvertToString(targetBS));
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 将runtimeData配回到role.roleData
    /// </summary>
    private IEnumerator ResetModifyAsync(Action callback = null)
    {

        ResetRuntimeRoleData();

        yield return StartCoroutine(InitHeadMesher((bool suc) =>
        {
            if (!suc)
            {
                DebugE.LogError("ResetModify InitHeadMesher Error!");
                return;
            }
        }));
        yield return StartCoroutine(InitSuitupAsync((bool suc) =>
        {
            if (!suc)
            {
                DebugE.LogError("ResetModify InitSuitupAsync Error!");
                return;
            }
        }));

        callback?.Invoke();
    }

    /// <summary>
    /// Copies every public, private and static field except the four names listed. Null values are
    /// skipped so the target keeps its own value. Value-type fields are boxed and never null, so
    /// they are always copied. A field that fails to copy is logged and the loop goes on.
    /// </summary>
    private void SyncRoleDataModifyToRole(ref BaseRoleData targetData, BaseRoleData sourceData)
    {
        string[] exceptFieldName = { "ID", "pupil_scale", "eyes_scale", "eyes_offset" };

        FieldInfo[] fieldInfo = sourceData.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

        for (int i = 0; i < fieldInfo.Length; i++)
        {
            bool exceptType = false;
            for (int j = 0; j < exceptFieldName.Length; j++)
            {
                if (fieldInfo[i].Name == exceptFieldName[j])
                {
                    exceptType = true;
                    break;
                }
            }

            if (exceptType)
            {
                continue;
            }

            try
            {
                var value = fieldInfo[i].GetValue(sourceData);
                if (value == null)
                {
                    continue;
                }
                fieldInfo[i].SetValue(targetData, value);
            }
            catch (Exception e)
            {
                DebugE.LogException(e);
            }
        }
    }

    /// <summary>
    /// 设置角色激活状态
    /// </summary>
    /// <param name="visible">激活状态</param>
    /// <param name="mode">模式</param>
    private IEnumerator SetActiveAsync(bool visible, BSGeneratorMode mode, Transform targetParent = null, Action<bool> callback = null)
    {
        if (!initDone)
        {
            DebugE.LogError("角色还未初始化完成");
            callback?.Invoke(false);
            yield break;
        }

        if ((HasRoleModify() || mode != this.mode) && visible)
        {
            this.mode = mode;
            yield return StartCoroutine(ResetModifyAsync());
        }

        // No change in visibility: events are not raised and the object is not reparented, even
        // when targetParent is given.
        if (isVisible == visible)
        {
            callback?.Invoke(true);
            yield break;
        }

        if (visible)
        {
            onBeforeActive?.Invoke();
        }
        else
        {
            onBeforeDisactive?.Invoke();
            // When hiding, the object is reparented before the state changes. When showing, it is
            // reparented after isVisible is set, just before the shadow drawer updates.
            if (targetParent != null)
            {
                UnitySE.SetParentForce(gameObject, targetParent);
            }
        }
        isVisible = visible;

        if (!visible)
        {
            SwitchRoleAnimationMode(RoleAnimationMode.Invisible);
        }

        if (visible)
        {
            if (targetParent != null)
            {
                UnitySE.SetParentForce(gameObject, targetParent);
            }
            roomer.shadowDrawer.UpdateDrawer();
            onAfterActive?.Invoke();
        }
        else
        {
            onAfterDisactive?.Invoke();
        }

        // The callback fires one frame after the change and the delayed event a frame later, so
        // listeners of the delayed event see the callback's effects.
        yield return new WaitForEndOfFrame();
        callback?.Invoke(true);
        yield return new WaitForEndOfFrame();
        onDelayAfterActiveOrDisactive?.Invoke(visible);
    }

    /// <summary>
    /// Snaps to idle, resets expression and waits a frame so the pose is applied, then freezes the
    /// animator. A temporary copy of the role camera, placed at the portrait position, renders once
    /// into a temporary width by height target with ARGB32 color, 24-bit depth, sRGB and 4x MSAA.
    /// Camera, render target, wall size and animator state are restored before the texture is
    /// passed on.
    /// </summary>
    private IEnumerator PortraitShotcut(int width, int height, Action<Texture2D> callback)
    {
        bool lastAnistate = animator != null && animator.enabled;
        if (animator != null)
        {
            animator.CrossFade("idle", 0);
            roleRender.ResetExpressionAndRotation();
            yield return new WaitForEndOfFrame();
            animator.enabled = false;
        }
        else
        {
            roleRender.ResetExpressionAndRotation();
            yield return new WaitForEndOfFrame();
        }

        // 添加相机
        GameObject go = new GameObject("_RolePortraitShotcutCamera");
        Camera cam = go.AddComponent<Camera>();
        cam.CopyFrom(role.roleCamera.cam);
        go.transform.SetParent(role.roleCamera.transform);
        go.transform.localPosition = CameraStandConfig.Ins.GetCameraPosition(RoleCameraLookPosition.HalfForPortrait);
        go.transform.localEulerAngles = CameraStandConfig.Ins.GetCameraRotation(RoleCameraLookPosition.HalfForPortrait);

        // Resets user rotation before the shot. The rotation is not restored afterwards.
        ResetRotate();

        Texture2D tempTex = null;

        RenderTexture tempTetTexture = cam.targetTexture;
        RenderTexture renderTexture = RenderTexture.GetTemporary(new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, 24)
        {
            sRGB = true,
            msaaSamples = 4,
        });

        cam.targetTexture = renderTexture;
        // 刷新一下墙体大小
        role.roomer.ResizeWall(new Vector2(width, height * 1.7777778f), cam);

        cam.Render();
        tempTex = cam.targetTexture.RenderTexToTex2D();

        // The camera's previous target is put back before the temporary texture is released.
        cam.targetTexture = tempTetTexture;

        RenderTextureE.ReleaseTemporary(renderTexture);

        GameObject.DestroyImmediate(cam.gameObject);
        role.roomer.AutoResizeWall();

        if (animator != null)
        {
            // Restores the animator's earlier enabled state, which may leave it running again
            // after the capture froze it.
            animator.enabled = lastAnistate;
        }

        callback?.Invoke(tempTex);
    }

    #endregion

    #region Private Methods
    void OnDestroy()
    {

    }
    #endregion
}
