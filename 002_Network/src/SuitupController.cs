/*
 * Dresses a character at runtime by swapping mesh parts, head textures and colors on the parts
 * under the controller's mesh root, and records each chosen type number in the role's runtime
 * config data. Entry points such as Suitup, the Set*Type methods and AutoFaceup route a request by
 * accessory kind. Mesh changes run as coroutines on the RoleController: they load a prefab from a
 * local bundle, build its skinned renderer against the shared bone map, settle conflicts with worn
 * parts and then enable the part. Bulk dressing through AutoSuitupAll or SuitupAll applies meshes,
 * then textures, then colors, runs each group in parallel and falls back to a part's default type
 * when a load fails. The shared isInChanging flag makes a single mesh change fail while another is
 * under way, and hair built during a first load is deformed later, once the controller reports
 * initDone.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using BraneRex;

public class SuitupController
{
    /// <summary>
    /// The parts currently worn, starting with those found under meshs_root at construction.
    /// FindPart, CalcReject and the removal helpers all read this list, so a newly loaded part is
    /// seen by them only once its renderer has been built and it has been added here.
    /// </summary>
    private List<OneRolePart> bodyParts = new List<OneRolePart>();

    /// <summary>
    /// These three properties read through roleController on each access, so they follow the
    /// controller's current avatar, runtime role data and bone map instead of values captured at
    /// construction.
    /// </summary>
    private Avatar avatar { get { return roleController.avatar; } }
    private BaseRoleData configData { get { return roleController.runtimeRoleData; } }
    private Dictionary<string, Transform> bonesMap { get { return roleController.bonesMap; } }

    private Role role;
    private RoleController roleController;
    /// <summary>
    /// Raised by the single-part apply coroutines while a load is in progress; the mesh Set*Type
    /// methods check it and fail through their callback instead of starting a second change.
    /// </summary>
    private bool isInChanging = false;

    /// <summary>
    /// AutoSuitupAll leaves parts of these kinds in place when it reconciles the worn parts with
    /// the config; RemoveAllBodyPart keeps the same five kinds through its own BodyPart array.
    /// </summary>
    public static readonly ACCPart[] canotRemovePart = new ACCPart[]
    {
        ACCPart.Body,
        ACCPart.Head,
        ACCPart.EyeL,
        ACCPart.EyeR,
        ACCPart.Tooth,
    };

    static object locker = new object();
    private static Dictionary<int, float[]> color_config = new Dictionary<int, float[]>()
    {
        { 0,new float[4] { 255,111,222,255 } },
        { 1,new float[4] { 255,111,222,255 } }
    };

    /// <summary>
    /// Seeds bodyParts with the OneRolePart components already under meshs_root.
    /// GetComponentsInChildren called without arguments skips inactive objects, so only active
    /// parts are tracked from the start.
    /// </summary>
    public SuitupController(Role role, RoleController controller)
    {
        this.role = role;
        this.roleController = controller;
        OneRolePart[] smrs = controller.meshs_root.GetComponentsInChildren<OneRolePart>();
        for (int i = 0; i < smrs.Length; i++)
        {
            bodyParts.Add(smrs[i]);
        }
    }

    /// <summary>
    /// Reconciles the worn parts with configData in two passes: first it drops each removable part
    /// whose ID differs from the configured type, then it queues each mesh, texture and color
    /// accessory that has no kept match. The queue is applied in bulk and the callback reports the
    /// result; eye scale and the delayed hair deform follow only on success.
    /// </summary>
    public IEnumerator AutoSuitupAll(Action<bool> callback = null)
    {
        // 原来的装饰
        Dictionary<ACCPart, OneRolePart> oldAccDict = new Dictionary<ACCPart, OneRolePart>();
        // 不可移除的部分
        for (int i = 0; i < bodyParts.Count; i++)
        {
            ACCPart accType = bodyParts[i].partType.ToACCPart();
            bool canot = false;
            for (int t = 0; t < canotRemovePart.Length; t++)
            {
                if (canotRemovePart[t] == accType)
                {
                    canot = true;
                    break;
                }
            }
            // Fixed kinds are skipped entirely, so they are neither removed here nor entered in
            // oldAccDict.
            if (!canot)
            {
                // A part that already matches its configured type is kept and remembered. For
                // example, with hair 3 configured, a worn Hair part of ID 3 is kept, while a worn
                // ID 2 is removed and hair 3 is queued below.
                if (configData.GetACCPartType(accType) == bodyParts[i].partID)
                {
                    oldAccDict.Add(accType, bodyParts[i]);
                }
                else
                {
                    RemoveBodyPart(bodyParts[i]);
                    // RemoveBodyPart takes the entry out of bodyParts, so the index steps back to
                    // visit the element that has shifted into this slot.
                    i--;
                }
            }
        }
        List<OneACCData> accList = new List<OneACCData>();
        // 需要更换的
        for (int i = 0; i < ACCPartE.MESH_ACCS.Length; i++)
        {
            ACCPart accPart = ACCPartE.MESH_ACCS[i];
            int type = configData.GetACCPartType(accPart);
            // oldAccDict holds only parts whose ID already equals the configured type, so an
            // accessory is queued exactly when no matching part was kept. The same test repeats
            // for the texture and color lists below.
            if (!oldAccDict.ContainsKey(accPart) || oldAccDict[accPart].partID != type)
            {
                accList.Add(new OneACCData(accPart, type));
            }
        }
        for (int i = 0; i < ACCPartE.TEXTURE_ACCS.Length; i++)
        {
            ACCPart accPart = ACCPartE.TEXTURE_ACCS[i];
            int type = configData.GetACCPartType(accPart);
            if (!oldAccDict.ContainsKey(accPart) || oldAccDict[accPart].partID != type)
            {
                accList.Add(new OneACCData(accPart, type));
            }
        }
        for (int i = 0; i < ACCPartE.COLOR_ACCS.Length; i++)
        {
            ACCPart accPart = ACCPartE.COLOR_ACCS[i];
            int type = configData.GetACCPartType(accPart);
            if (!oldAccDict.ContainsKey(accPart) || oldAccDict[accPart].partID != type)
            {
                accList.Add(new OneACCData(accPart, type));
            }
        }
        bool buildSuc = true;
        // Waits for the whole bulk apply. The lambda copies its result into buildSuc, which is
        // read only after the yield returns.
        yield return roleController.StartCoroutine(AsyncApplyACCPartsWithoutReject(accList, (suc) =>
        {
            buildSuc = suc;
        }));
        if (!buildSuc)
        {
            callback?.Invoke(false);
            yield break;
        }
        // The callback fires before SetEyeScale and before the hair deform starts, so a caller
        // sees success while deformation may still be pending.
        callback?.Invoke(true);
        SetEyeScale(configData.pupil_scale);
        // Not awaited: the deform coroutine waits for initDone on its own and runs independently
        // of this one.
        roleController.StartCoroutine(AutoDeformSMRAfterInitDone());
    }

    /// <summary>
    /// Routes by accessory kind to the mesh, color or texture handler and passes forceSet and
    /// callback through unchanged; an unknown kind is logged and fails through the callback.
    /// </summary>
    public void Suitup(ACCPart accPart, int type,bool forceSet = false, Action<bool, string> callback = null)
    {
        TypeOfACC accType = accPart.GetTypeOfACC();
        switch (accType)
        {
            case TypeOfACC.Mesh:
                SuitupMeshACC(accPart, type, forceSet, callback);
                break;
            case TypeOfACC.Color:
                SuitupColorACC(accPart, type, forceSet, callback);
                break;
            case TypeOfACC.Texture:
                SuitupTextureACC(accPart, type, forceSet, callback);
                break;
            default:
                string error = "没有此配饰，BodyPart：" + accPart.convertToString() + " type:" + type;
                DebugE.LogError(error);
                callback?.Invoke(false, error);
                break;
        }
    }

    /// <summary>
    /// 部件试衣
    /// </summary>
    public void SuitupMeshACC(ACCPart accPart, int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        // A type below -1 returns without calling the callback. A type of -1 means the default
        // type for this accessory and the role's sex, which is resolved before dispatch.
        if (type < -1) { return; }
        if (type == -1)
        {
            type = RoleConfiger.GetDefaultType(accPart, role.sex);
        }
        string error = "";
        // Only the nine mesh accessories listed have a setter; any other accessory reaches the
        // default branch, is logged and fails.
        switch (accPart)
        {
            case ACCPart.Hair:
                SetHairType(type, forceSet, callback);
                break;
            case ACCPart.Sockes:
                SetSockesType(type, forceSet, callback);
                break;
            case ACCPart.Clothes:
                SetClothesType(type, forceSet, callback);
                break;
            case ACCPart.Glasses:
                SetGlassesType(type, forceSet, callback);
                break;
            case ACCPart.Shoes:
                SetShoesType(type, forceSet, callback);
                break;
            case ACCPart.Earrings:
                SetEarringsType(type, forceSet, callback);
                break;
            case ACCPart.Headwear:
                SetHeadwearType(type, forceSet, callback);
                break;
            case ACCPart.Pants:
                SetPantsType(type, forceSet, callback);
                break;
            case ACCPart.Necklace:
                SetNecklaceType(type, forceSet, callback);
                break;
            default:
                error = "没有此配饰，BodyPart：" + accPart.convertToString() + " type:" + type;
                DebugE.LogError(error);
                callback?.Invoke(false, error);
                break;
        }
    }

    /// <summary>
    /// 贴图 试衣
    /// </summary>
    public void SuitupTextureACC(ACCPart accPart, int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        // Same type rules as SuitupMeshACC. Besides the head texture layers, the cases below also
        // cover the room wall and floor, which go to the roomer rather than to the head material.
        if (type < -1) { return; }
        if (type == -1)
        {
            type = RoleConfiger.GetDefaultType(accPart, role.sex);
        }
        string error = "";
        switch (accPart)
        {
            case ACCPart.Brow:
                SetBrowType(type, forceSet, callback);
                break;
            case ACCPart.Lash:
                SetLashType(type, forceSet, callback);
                break;
            case ACCPart.Beard:
                SetBeardType(type, forceSet, callback);
                break;
            case ACCPart.Wall:
                SetWallType(type, forceSet, callback);
                break;
            case ACCPart.Floor:
                SetFloorType(type, forceSet, callback);
                break;
            case ACCPart.Cheek:
                SetCheekType(type, forceSet, callback);
                break;
            case ACCPart.Eyelid:
                SetEyelidType(type, forceSet, callback);
                break;
            case ACCPart.Spots:
                SetSpotsType(type, forceSet, callback);
                break;
            case ACCPart.Mole:
                SetMoleType(type, forceSet, callback);
                break;
            case ACCPart.EyeShadow:
                SetEyeShadowType(type, forceSet, callback);
                break;
            case ACCPart.Eyeliner:
                SetEyelinerType(type, forceSet, callback);
                break;
            default:
                error = "没有此配饰，BodyPart：" + accPart.convertToString() + " type:" + type;
                DebugE.LogError(error);
                callback?.Invoke(false, error);
                break;
        }
    }

    /// <summary>
    /// 颜色 试衣
    /// </summary>
    public void SuitupColorACC(ACCPart accPart, int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (type < -1) { return; }
        if (type == -1)
        {
            type = RoleConfiger.GetDefaultType(accPart, role.sex);
        }

        // The color entry is looked up by accessory and index; a null result fails here, before
        // the kind check below.
        OneColorConfigData data = ColorConfig.Ins.GetColorDataByIndex(accPart, type);
        string error = "";
        if (data == null)
        {
            error = "此配饰，ACCPart：" + accPart.convertToString() + " 不能设置颜色" + type;
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }

        if (accPart.GetTypeOfACC() != TypeOfACC.Color)
        {
            error = "此配饰，ACCPart：" + accPart.convertToString() + " 并不是颜色类型";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        bool suc = false;
        float[] colFloats = data.GetColor();
        // A color needs exactly four components. Otherwise the stored type is reset to the default
        // so the bad index is not kept on configData, and the call fails.
        if (colFloats == null || colFloats.Length != 4)
        {
            ACCPartE.SetACCPartType(configData, accPart, RoleConfiger.GetDefaultType(accPart, role.sex));
            error = "颜色错误，ACCPart：" + accPart.convertToString() + " color:" + (colFloats == null ? "NULL" : colFloats.ConvertToString());
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        // PupilColor, SkinColor and HairColor go through their own setters, which also store the
        // raw array on configData; the other listed colors become a vector on the head material,
        // under the property name RoleConfiger gives for that accessory.
        switch (accPart)
        {
            case ACCPart.PupilColor:
                SetEyeMixColor(colFloats);
                suc = true;
                break;
            case ACCPart.SkinColor:
                SetSkinMixColor(colFloats);
                suc = true;
                break;
            case ACCPart.HairColor:
                SetHairMixColor(colFloats);
                suc = true;
                break;
            case ACCPart.LipsColor:
            case ACCPart.BrowColor:
            case ACCPart.BeardColor:
            case ACCPart.LashColor:
            case ACCPart.CheekColor:
            case ACCPart.EyelidColor:
            case ACCPart.SpotsColor:
            case ACCPart.MoleColor:
            case ACCPart.EyeShadowColor:
            case ACCPart.EyelinerColor:
                // Components are on a 0–255 scale and are divided by 255; for example {255, 128,
                // 0, 255} becomes (1, 0.502, 0, 1).
                Vector4 color = new Vector4(colFloats[0] / 255f, colFloats[1] / 255f, colFloats[2] / 255f, colFloats[3] / 255f);
                var item = FindPart(BodyPart.Head);
                item.SetVector(RoleConfiger.GetHeadShaderColorName(accPart), color);
                suc = true;
                break;
            default:
                break;
        }
        // The type index is recorded on configData only after the color has been applied; any kind
        // not handled above fails and leaves the stored type unchanged.
        if (suc)
        {
            ACCPartE.SetACCPartType(configData, accPart, type);
            callback?.Invoke(true, "");
        }
        else
        {
            error = "没有此配饰，BodyPart：" + accPart.convertToString() + " type:" + type;
            DebugE.LogError(error);
            callback?.Invoke(false, error);
        }
    }

    /// <summary>
    /// Starts the bulk apply on the controller and returns at once; the callback receives true
    /// after every queued part has finished, including parts that fell back to their defaults.
    /// </summary>
    public void SuitupAll(List<OneACCData> accDatas, Action<bool> callback = null)
    {
        roleController.StartCoroutine(AsyncApplyACCPartsWithoutReject(accDatas, callback));
    }

    /// <summary>
    /// Color options are applied as color indices, with the float truncated by the int cast (3.9
    /// becomes 3), and each returns at once; every other option is applied to the avatar's blend
    /// shapes.
    /// </summary>
    public void AutoFaceup(FaceupOption option, float value)
    {
        switch (option)
        {
            case FaceupOption.pupil_color:
                this.SuitupColorACC(ACCPart.PupilColor, (int)value);
                return;
            case FaceupOption.lips_color:
                this.SuitupColorACC(ACCPart.LipsColor, (int)value);
                return;
            case FaceupOption.skin_color:
                this.SuitupColorACC(ACCPart.SkinColor, (int)value);
                return;
            case FaceupOption.hair_color:
                this.SuitupColorACC(ACCPart.HairColor, (int)value);
                return;
            case FaceupOption.brow_color:
                this.SuitupColorACC(ACCPart.BrowColor, (int)value);
                return;
            case FaceupOption.beard_color:
                this.SuitupColorACC(ACCPart.BeardColor, (int)value);
                return;
            case FaceupOption.lash_color:
                this.SuitupColorACC(ACCPart.LashColor, (int)value);
                return;
        }
        avatar.ApplyFaceupOptionOfBS(option, value);
    }

    public float GetFaceupData(FaceupOption option)
    {
        // Reads back the avatar's blend-shape weight for the option; color options are not handled
        // separately here.
        return avatar.GetBSWeightByFaceupOption(option);
    }

    public OneColorConfigData GetFaceupColorData(FaceupOption option)
    {
        // Maps a color option to the color entry that matches the array stored on configData for
        // that accessory, filtered by the role's sex flag; non-color options are logged and give
        // null.
        switch (option)
        {
            case FaceupOption.pupil_color:
                return ColorConfig.Ins.GetColorData(ACCPart.PupilColor, configData.eyes_mix_color, this.configData.isMale);
            case FaceupOption.lips_color:
                return ColorConfig.Ins.GetColorData(ACCPart.LipsColor, configData.lips_mix_color, this.configData.isMale);
            case FaceupOption.skin_color:
                return ColorConfig.Ins.GetColorData(ACCPart.SkinColor, configData.skin_mix_color, this.configData.isMale);
            case FaceupOption.hair_color:
                return ColorConfig.Ins.GetColorData(ACCPart.HairColor, configData.hair_mix_color, this.configData.isMale);
            case FaceupOption.brow_color:
                return ColorConfig.Ins.GetColorData(ACCPart.BrowColor, configData.brow_mix_color, this.configData.isMale);
            case FaceupOption.beard_color:
                return ColorConfig.Ins.GetColorData(ACCPart.BeardColor, configData.beard_mix_color, this.configData.isMale);
            case FaceupOption.lash_color:
                return ColorConfig.Ins.GetColorData(ACCPart.LashColor, configData.lash_mix_color, this.configData.isMale);
            default:
                DebugE.LogError("此类型不支持获取颜色Data:" + option);
                return null;
        }
    }

    public int GetFaceupColorDataIndex(FaceupOption option, OneColorConfigData color)
    {
        // Inverse of GetFaceupColorData: finds the index of a color entry in the accessory's list
        // for the role's sex; non-color options are logged and give -1.
        switch (option)
        {
            case FaceupOption.pupil_color:
                return ColorConfig.Ins.GetColorDataIndex(ACCPart.PupilColor, color, this.configData.isMale);
            case FaceupOption.lips_color:
                return ColorConfig.Ins.GetColorDataIndex(ACCPart.LipsColor, color, this.configData.isMale);
            case FaceupOption.skin_color:
                return ColorConfig.Ins.GetColorDataIndex(ACCPart.SkinColor, color, this.configData.isMale);
            case FaceupOption.hair_color:
                return ColorConfig.Ins.GetColorDataIndex(ACCPart.HairColor, color, this.configData.isMale);
            case FaceupOption.brow_color:
                return ColorConfig.Ins.GetColorDataIndex(ACCPart.BrowColor, color, this.configData.isMale);
            case FaceupOption.beard_color:
                return ColorConfig.Ins.GetColorDataIndex(ACCPart.BeardColor, color, this.configData.isMale);
            case FaceupOption.lash_color:
                return ColorConfig.Ins.GetColorDataIndex(ACCPart.LashColor, color, this.configData.isMale);
            default:
                DebugE.LogError("此类型不支持获取颜色Index:" + option);
                return -1;
        }
    }

    /// <summary>
    /// 设置头发类型
    /// </summary>
    public void SetHairType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        // A mesh change already under way makes this call fail at once instead of queuing behind
        // it.
        if (isInChanging)
        {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type == -1)
        {
            type = RoleConfiger.GetDefaultType(ACCPart.Hair, this.role.sex);
        }
        // An unchanged type with forceSet false succeeds at once with a null error and loads
        // nothing.
        if (type != configData.hair_type || forceSet)
        {
            roleController.StartCoroutine(SetHairTypeAsync(type, forceSet, callback));
        }
        else
        {
            callback?.Invoke(true, null);
        }
    }
    /// <summary>
    /// The tint is written on the hair part's own material, so the array stored before the swap is
    /// written again onto the newly loaded hair part after a successful load.
    /// </summary>
    private IEnumerator SetHairTypeAsync(int type, bool forceSet, Action<bool, string> callback = null)
    {
        var preHairMixColor = configData.hair_mix_color;
        yield return roleController.StartCoroutine(AsyncApplyOneACCPart(ACCPart.Hair, type, (suc, error)=> {
            if (suc)
            {
                ACCPartE.SetACCPartType(configData, ACCPart.Hair, type);
            }
            // type is negative here only when the hair default itself is -1; the hair was then
            // removed and there is nothing to tint.
            if (type >= 0 && suc)
            {
                SetHairMixColor(preHairMixColor);
            }
            callback?.Invoke(suc, error);
        }));
    }

    /// <summary>
    /// Unlike hair, clothes and pants, -1 is not replaced by a default here, so it reaches
    /// AsyncApplyOneACCPart and removes each glasses part.
    /// </summary>
    public void SetGlassesType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (isInChanging)
        {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type != configData.glasses_type || forceSet)
        {
            roleController.StartCoroutine(AsyncApplyOneACCPart(ACCPart.Glasses, type, (suc, error) =>
            {
                if (suc)
                {
                    ACCPartE.SetACCPartType(configData, ACCPart.Glasses, type);
                }
                callback?.Invoke(suc, error);
            }));
        }
        else
        {
            callback?.Invoke(true, null);
        }
    }
    /// <summary>
    /// 设置衣服类型
    /// </summary>
    public void SetClothesType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (isInChanging)
        {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type == -1)
        {
            type = RoleConfiger.GetDefaultType(ACCPart.Clothes, this.role.sex);
        }
        if (type != configData.clothes_type || forceSet)
        {
            // Inside AsyncApplyOneACCPart, new clothes also go through CalcReject, which may
            // remove conflicting parts and add default pants or hair.
            roleController.StartCoroutine(AsyncApplyOneACCPart(ACCPart.Clothes, type, (suc, error) =>
            {
                if (suc)
                {
                    ACCPartE.SetACCPartType(configData, ACCPart.Clothes, type);
                }
                callback?.Invoke(suc, error);
            }));
        }
        else
        {
            callback?.Invoke(true, null);
        }
    }
    /// <summary>
    /// 设置耳饰类型
    /// </summary>
    public void SetEarringsType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (isInChanging)
        {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type != configData.earrings_type || forceSet)
        {
            // configData is updated only on success; on failure the previously recorded type stays
            // in place.
            roleController.StartCoroutine(AsyncApplyOneACCPart(ACCPart.Earrings, type, (suc, error) => {
                if (suc)
                {
                    ACCPartE.SetACCPartType(configData, ACCPart.Earrings, type);
                }
                callback?.Invoke(suc, error);
            }));
        }
        else
        {
            callback?.Invoke(true, null);
        }
    }
    /// <summary>
    /// 设置顶饰类型
    /// </summary>
    public void SetHeadwearType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (isInChanging)
        {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type != configData.headwear_type || forceSet)
        {
            // As with glasses, -1 is passed through unchanged and removes the headwear.
            roleController.StartCoroutine(AsyncApplyOneACCPart(ACCPart.Headwear, type, (suc, error) => {
                if (suc)
                {
                    ACCPartE.SetACCPartType(configData, ACCPart.Headwear, type);
                }
                callback?.Invoke(suc, error);
            }));
        }
        else
        {
            callback?.Invoke(true, null);
        }
    }
    /// <summary>
    /// 设置项链类型
    /// </summary>
    public void SetNecklaceType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (isInChanging)
        {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type != configData.necklace_type || forceSet)
        {
            roleController.StartCoroutine(AsyncApplyOneACCPart(ACCPart.Necklace, type, (suc, error) => {
                if (suc)
                {
                    ACCPartE.SetACCPartType(configData, ACCPart.Necklace, type);
                }
                callback?.Invoke(suc, error);
            }));
        }
        else
        {
            callback?.Invoke(true, null);
        }
    }
    /// <summary>
    /// 设置裤子类型
    /// </summary>
    public void SetPantsType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (isInChanging)
        {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type == -1)
        {
            type = RoleConfiger.GetDefaultType(ACCPart.Pants, this.role.sex);
        }
        // Pants are compared against trousers_type, the config field that holds this accessory's
        // type.
        if (type != configData.trousers_type || forceSet)
        {
            roleController.StartCoroutine(AsyncApplyOneACCPart(ACCPart.Pants, type, (suc, error) => {
                if (suc)
                {
                    ACCPartE.SetACCPartType(configData, ACCPart.Pants, type);
                }
                callback?.Invoke(suc, error);
            }));
        }
        else
        {
            callback?.Invoke(true, null);
        }
    }
    /// <summary>
    /// 设置袜子类型
    /// </summary>
    public void SetSockesType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (isInChanging)
        {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type != configData.sockes_type|| forceSet)
        {
            roleController.StartCoroutine(AsyncApplyOneACCPart(ACCPart.Sockes, type, (suc, error) => {
                if (suc)
                {
                    ACCPartE.SetACCPartType(configData, ACCPart.Sockes, type);
                }
                callback?.Invoke(suc, error);
            }));
        }
        else
        {
            callback?.Invoke(true, null);
        }
    }
    /// <summary>
    /// 设置鞋子类型
    /// </summary>
    public void SetShoesType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (isInChanging)
        {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        if (type != configData.shoes_type || forceSet)
        {
            roleController.StartCoroutine(AsyncApplyOneACCPart(ACCPart.Shoes, type, (suc, error) => {
                if (suc)
                {
                    ACCPartE.SetACCPartType(configData, ACCPart.Shoes, type);
                }
                callback?.Invoke(suc, error);
            }));
        }
        else
        {
            callback?.Invoke(true, null);
        }
    }

    /// <summary>
    /// 设置皮肤混合颜色
    /// </summary>
    public void SetSkinMixColor(float[] color)
    {
        // For a four-element input CheckFixColor returns the caller's own array, so that same
        // array is stored on configData rather than a copy.
        color = CheckFixColor(color);
        configData.skin_mix_color = color;
        Vector4 _color = new Vector4(color[0] / 255f, color[1] / 255f, color[2] / 255f, color[3] / 255f);
        // 头部网格
        var headPart = FindPart(BodyPart.Head);
        // Skin tone is written to both the head and body meshes so they match; the property names
        // come from RoleConfiger for Head and Body.
        headPart.SetVector(RoleConfiger.GetHeadShaderColorName(ACCPart.Head), _color);
        // 身体网格
        var bodyPart = FindPart(BodyPart.Body);
        bodyPart.SetVector(RoleConfiger.GetHeadShaderColorName(ACCPart.Body), _color);
    }
    /// <summary>
    /// 设置眼睛颜色
    /// </summary>
    public void SetEyeMixColor(float[] color)
    {
        color = CheckFixColor(color);
        configData.eyes_mix_color = color;
        var eyeL = FindPart(BodyPart.EyeL);
        // Float2Color wraps the float[] extension method of the same name.
        Color _color = Float2Color(color);
        // Both eye parts get the same _PupilColor value.
        eyeL.SetColor("_PupilColor", _color);
        var eyeR = FindPart(BodyPart.EyeR);
        eyeR.SetColor("_PupilColor", _color);
    }
    /// <summary>
    /// 设置头发颜色
    /// </summary>
    public void SetHairMixColor(float[] color)
    {
        // Without a hair part nothing is stored or applied, so configData keeps its previous hair
        // tint.
        var hairs = FindPart(BodyPart.Hair);
        if (hairs != null)
        {
            color = CheckFixColor(color);
            configData.hair_mix_color = color;
            Vector4 _color = new Vector4(color[0] / 255f, color[1] / 255f, color[2] / 255f, color[3] / 255f);
            hairs.SetColor("_color_scale", _color);
        }
    }
    /// <summary>
    /// 设置眉毛类型
    /// </summary>
    public void SetBrowType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        // The auto-brow arrays are read at indices 0 and 1 below, so an empty array is treated as
        // bad user data and fails before anything changes.
        if (configData == null||configData.auto_brow_offset == null || configData.auto_brow_offset.Length == 0
            || configData.auto_brow_scale == null || configData.auto_brow_scale.Length == 0)
        {
            string error = "SetBrowType：用户数据错误";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            return;
        }
        // Any negative type becomes the default, so the auto-brow branch below runs only when that
        // default is itself -1.
        if (type <= -1)
        {
            type = RoleConfiger.GetDefaultType(ACCPart.Brow, role.sex);
        }
        if (type == configData.brow_type && !forceSet)
        {
            callback?.Invoke(true, null);
            return;
        }
        string texNameOfMat = RoleConfiger.GetHeadShaderTexName(ACCPart.Brow);

        Vector2 scale = Vector2.one;
        Vector2 offset = Vector2.zero;
        if (type == -1)
        {
            scale = new Vector2(configData.auto_brow_scale[0], configData.auto_brow_scale[1]);
            offset = new Vector2(configData.auto_brow_offset[0], configData.auto_brow_offset[1]);
            Texture2D tex = configData.GetAutoBrow();
            if (tex == null)
            {
                string error = "眉毛贴图丢失：GetAutoBrow()";
                DebugE.LogError(error);
                callback?.Invoke(false, error);
                return;
            }
            // Clamp wrap mode stops the brow texture from tiling once scale and offset place it on
            // the head.
            tex.wrapMode = TextureWrapMode.Clamp;
            var parts = FindPart(BodyPart.Head);
            parts.SetTexture(texNameOfMat, tex);
            parts.SetTextureScale(texNameOfMat, scale);
            parts.SetTextureOffset(texNameOfMat, offset);
            ACCPartE.SetACCPartType(configData, ACCPart.Brow, type);
            callback?.Invoke(true, null);
        }
        else
        {
            // Bundle brows take their placement from AssetsManager, while the auto brow uses the
            // per-role scale and offset stored in configData.
            scale = AssetsManager.Ins.GetBrowScale();
            offset = AssetsManager.Ins.GetBrowOffset();
            // The texture loads asynchronously. The lambda captures the scale, offset and property
            // name, and the type is recorded only after the texture is set.
            RoleConfigLoader.LoadTexture2DFromLocalAB(ACCPart.Brow, type, (loadTex) =>
            {
                if (loadTex == null)
                {
                    string error = "眉毛贴图丢失：" + ACCPart.Brow + " " + type;
                    DebugE.LogError(error);
                    callback?.Invoke(false, error);
                    return;
                }
                loadTex.wrapMode = TextureWrapMode.Clamp;
                var parts = FindPart(BodyPart.Head);
                parts.SetTexture(texNameOfMat, loadTex);
                parts.SetTextureScale(texNameOfMat, scale);
                parts.SetTextureOffset(texNameOfMat, offset);
                ACCPartE.SetACCPartType(configData, ACCPart.Brow, type);
                callback?.Invoke(true, null);
            });
        }
    }
    /// <summary>
    /// 设置胡子类型
    /// </summary>
    public void SetBeardType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        // Head texture accessories skip the isInChanging check. An unchanged type succeeds at once
        // unless forceSet is true, and -1 passes through so SetHeadTextureACC clears the layer.
        if (type == configData.beard_type && !forceSet)
        {
            callback?.Invoke(true, null);
        }
        else
        {
            SetHeadTextureACC(ACCPart.Beard, type, callback);
        }
    }
    /// <summary>
    /// 设置睫毛类型
    /// </summary>
    public void SetLashType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        // Lash is the only head texture here that maps negative types to its default, so lashes
        // cannot be cleared through this method.
        if (type < 0)
        {
            type = RoleConfiger.GetDefaultType(ACCPart.Lash, role.sex);
        }
        if (type == configData.lash_type && !forceSet)
        {
            callback?.Invoke(true, null);
        }
        else
        {
            SetHeadTextureACC(ACCPart.Lash, type, callback);
        }
    }
    /// <summary>
    /// 设置腮红类型
    /// </summary>
    public void SetCheekType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (type == configData.cheek_type && !forceSet)
        {
            callback?.Invoke(true, null);
        }
        else
        {
            SetHeadTextureACC(ACCPart.Cheek, type, callback);
        }
    }
    /// <summary>
    /// 设置眼睑类型
    /// </summary>
    public void SetEyelidType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (type == configData.eyelid_type && !forceSet)
        {
            callback?.Invoke(true, null);
        }
        else
        {
            SetHeadTextureACC(ACCPart.Eyelid, type, callback);
        }
    }
    /// <summary>
    /// 设置斑点类型
    /// </summary>
    public void SetSpotsType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (type == configData.spots_type && !forceSet)
        {
            callback?.Invoke(true, null);
        }
        else
        {
            SetHeadTextureACC(ACCPart.Spots, type, callback);
        }
    }
    /// <summary>
    /// 设置痣点类型
    /// </summary>
    public void SetMoleType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (type == configData.mole_type && !forceSet)
        {
            callback?.Invoke(true, null);
        }
        else
        {
            SetHeadTextureACC(ACCPart.Mole, type, callback);
        }
    }
    /// <summary>
    /// 设置眼影类型
    /// </summary>
    public void SetEyeShadowType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (type == configData.eyeShadow_type && !forceSet)
        {
            callback?.Invoke(true, null);
        }
        else
        {
            SetHeadTextureACC(ACCPart.EyeShadow, type, callback);
        }
    }
    /// <summary>
    /// 设置眼线类型
    /// </summary>
    public void SetEyelinerType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        if (type == configData.eyeliner_type && !forceSet)
        {
            callback?.Invoke(true, null);
        }
        else
        {
            SetHeadTextureACC(ACCPart.Eyeliner, type, callback);
        }
    }

    /// <summary>
    /// 设置事务所墙纸
    /// </summary>
    public void SetWallType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        // The wall goes to role.roomer with no equality check; the type is recorded only when the
        // roomer reports success, and the error is logged otherwise.
        role.roomer.SetWallType(type, (suc, error) =>
        {
            if (!suc)
            {
                DebugE.LogError(error);
            }
            else
            {
                ACCPartE.SetACCPartType(configData, ACCPart.Wall, type);
            }
            callback?.Invoke(suc, error);
        });
    }

    /// <summary>
    /// 设置事务所协作区地毯
    /// </summary>
    public void SetFloorType(int type, bool forceSet = false, Action<bool, string> callback = null)
    {
        // Same flow as SetWallType, recording the type under ACCPart.Floor.
        role.roomer.SetFloorType(type, (suc, error) =>
        {
            if (!suc)
            {
                DebugE.LogError(error);
            }
            else
            {
                ACCPartE.SetACCPartType(configData, ACCPart.Floor, type);
            }
            callback?.Invoke(suc, error);
        });
    }

    /// <summary>
    /// 设置皮肤类贴图
    /// </summary>
    private void SetHeadTextureACC(ACCPart accType, int accID, Action<bool, string> callback = null)
    {
        // Each head texture accessory has a texture slot and a color vector on the head material,
        // and the vector's w component acts as the layer's on/off switch.
        string texNameOfMat = RoleConfiger.GetHeadShaderTexName(accType);
        string colorNameOfMat = RoleConfiger.GetHeadShaderColorName(accType);
        // Non-negative IDs load a texture; any negative ID clears the layer.
        if (accID >= 0)
        {
            RoleConfigLoader.LoadTexture2DFromLocalAB(accType, accID, (loadTex) =>
            {
                if (loadTex == null)
                {
                    string error = "贴图丢失：" + accType + " " + accID;
                    DebugE.LogError(error);
                    callback?.Invoke(false, error);
                    return;
                }
                loadTex.wrapMode = TextureWrapMode.Clamp;
                var headParts = FindPart(BodyPart.Head);
                headParts.SetTexture(texNameOfMat, loadTex);
                Vector4 lowColor = headParts.GetVector(colorNameOfMat);
                // A layer switched off earlier has w 0, so loading a texture turns it back on:
                // (0.8, 0.2, 0.3, 0) becomes (0.8, 0.2, 0.3, 1), while any other w is kept.
                if (lowColor.w == 0)
                {
                    lowColor.w = 1;
                    headParts.SetVector(colorNameOfMat, lowColor);
                }
                ACCPartE.SetACCPartType(configData, accType, accID);
                callback?.Invoke(true, null);
            });
        }
        else
        {
            var headParts = FindPart(BodyPart.Head);
            // Clearing removes the texture and sets w to 0, and the negative ID is still recorded
            // as the type.
            headParts.SetTexture(texNameOfMat, null);
            Vector4 lowColor = headParts.GetVector(colorNameOfMat);
            lowColor.w = 0;
            headParts.SetVector(colorNameOfMat, lowColor);
            ACCPartE.SetACCPartType(configData, accType, accID);
            callback?.Invoke(true, null);
        }
    }

    /// <summary>
    /// 设置眼睛放缩
    /// </summary>
    public void SetEyeScale(float scale)
    {
        // Offset and scale come from configData.eyes_offset and eyes_scale, read at indices 0 and
        // 1. They are applied to both _MainTex and _SecondTex of each eye so the two layers stay
        // aligned.
        var eye = FindPart(BodyPart.EyeL);
        eye.SetTextureOffset("_MainTex", new Vector2(configData.eyes_offset[0], configData.eyes_offset[1]));
        eye.SetTextureScale("_MainTex", new Vector2(configData.eyes_scale[0], configData.eyes_scale[1]));
        eye.SetTextureOffset("_SecondTex", new Vector2(configData.eyes_offset[0], configData.eyes_offset[1]));
        eye.SetTextureScale("_SecondTex", new Vector2(configData.eyes_scale[0], configData.eyes_scale[1]));
        var eye2 = FindPart(BodyPart.EyeR);
        eye2.SetTextureOffset("_MainTex", new Vector2(configData.eyes_offset[0], configData.eyes_offset[1]));
        eye2.SetTextureScale("_MainTex", new Vector2(configData.eyes_scale[0], configData.eyes_scale[1]));
        eye2.SetTextureOffset("_SecondTex", new Vector2(configData.eyes_offset[0], configData.eyes_offset[1]));
        eye2.SetTextureScale("_SecondTex", new Vector2(configData.eyes_scale[0], configData.eyes_scale[1]));
    }

    /// <summary>
    /// 异步安装部件
    /// </summary>
    private IEnumerator AsyncApplyOneACCPart(ACCPart type, int ID, Action<bool, string> callback)
    {
        // Applies one accessory with conflict handling. ID -1 removes each part of that accessory
        // and succeeds without touching isInChanging; for other IDs the flag is held until the
        // change ends, and each failure path below clears it before returning.
        string error = "";
        if (ID < -1)
        {
            error = "ID < -1";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            yield break;
        }
        if (ID == -1)
        {
            RemoveBodyPartByType(type);
            callback?.Invoke(true, error);
            yield break;
        }
        isInChanging = true;
        TypeOfACC typeOfACC = type.GetTypeOfACC();
        string accName = type.convertToString();
        if (typeOfACC == TypeOfACC.Mesh)
        {
            bool loadDone = false;
            GameObject loadOBJ = null;
            RoleConfigLoader.LoadACCPartFromLocalAB(type, ID, (newObj) =>
            {
                loadOBJ = newObj;
                loadDone = true;
            });
            // The bundle loader reports through a callback, and loadDone turns that into a
            // condition the coroutine can wait on.
            yield return new WaitUntil(() => { return loadDone; });
            if (loadOBJ == null)
            {
                error = "本地没有[" + accName + ID + "]部件";
                DebugE.LogError(error);
                GameObject.Destroy(loadOBJ);
                UnloadBundle(type, ID);
                callback?.Invoke(false, error);
                isInChanging = false;
                yield break;
            }
            // 实例化身体部件
            GameObject insObj = GameObject.Instantiate(loadOBJ, roleController.transform);
            OneRolePart rolePartCS = insObj.GetComponent<OneRolePart>();
            if (rolePartCS == null)
            {
                error = "此组件" + insObj.name + "组装有误";
                DebugE.LogError(error);
                GameObject.Destroy(insObj);
                GameObject.Destroy(loadOBJ);
                UnloadBundle(type, ID);
                callback?.Invoke(false, error);
                isInChanging = false;
                yield break;
            }
            List<OneRolePart> need_remove_parts;
            List<OneACCData> need_add_parts;
            // CalcReject runs before the new part is added to bodyParts, so it never compares the
            // part with itself; it also clears the body masks of the parts it marks for removal.
            CalcReject(rolePartCS, out need_remove_parts, out need_add_parts);
            bool smr_build_done = false;
            bool smr_build_suc = false;
            AutoBuildSMR(rolePartCS, (suc) =>
            {
                smr_build_suc = suc;
                smr_build_done = true;
            });
            yield return new WaitUntil(() => { return smr_build_done; });
            // A failed renderer build destroys the instance and the loaded object and releases the
            // bundle; the part was never added to bodyParts.
            if (!smr_build_suc)
            {
                error = "smr_build_suc: false";
                DebugE.LogError(error);
                GameObject.Destroy(insObj);
                GameObject.Destroy(loadOBJ);
                UnloadBundle(type, ID);
                callback?.Invoke(false, error);
                isInChanging = false;
                yield break;
            }
            // Only a part whose renderer built is tracked; its name becomes the accessory name, an
            // underscore and the ID.
            bodyParts.Add(rolePartCS);
            insObj.name = accName + "_" + ID;
            insObj.SetParentForce(roleController.meshs_root);
            bool other_build_done = false;
            bool other_build_suc = false;
            // Defaults chosen by CalcReject, such as pants or hair, are applied before the new
            // part is shown. The extra WaitUntil below is already satisfied when the inner
            // coroutine returns, because its callback runs at that coroutine's end.
            yield return roleController.StartCoroutine(AsyncApplyACCPartsWithoutReject(need_add_parts, (suc) =>
            {
                other_build_suc = suc;
                other_build_done = true;
            }));
            yield return new WaitUntil(() => { return other_build_done; });
            // The new part is shown once the companion defaults have finished, whether or not they
            // succeeded.
            rolePartCS.partRenderer.enabled = true;
            // Removed parts get type -1 in the config. When a part of the same kind was replaced,
            // the final SetACCPartType below overwrites that -1; for example, swapping hair 2 for
            // hair 5 records -1 and then 5.
            for (int i = 0; i < need_remove_parts.Count; i++)
            {
                configData.SetACCPartType(need_remove_parts[i].partType.ToACCPart(), -1);
                RemoveBodyPart(need_remove_parts[i]);
            }
            // 事务所背景色调遮罩
            SetBodyTransMask(rolePartCS);
        }
        else if (typeOfACC == TypeOfACC.Texture)
        {
            bool done = false;
            bool success = true;
            Action<bool, string> success_callback = (suc, err) =>
            {
                success = suc;
                error = err;
                done = true;
            };
            // Texture accessories go through SuitupTextureACC with forceSet true, and its callback
            // is turned into a wait.
            SuitupTextureACC(type, ID, true, success_callback);
            yield return new WaitUntil(() => { return done; });
            if (!success)
            {
                DebugE.LogError(error);
                callback?.Invoke(false, error);
                isInChanging = false;
                yield break;
            }
        }
        else if (typeOfACC == TypeOfACC.Color)
        {
            // Color accessories are applied synchronously, with no callback.
            SuitupColorACC(type, ID, true, null);
        }
        ACCPartE.SetACCPartType(configData, type, ID);
        isInChanging = false;
        callback?.Invoke(true, error);
    }

    /// <summary>
    /// Same load, build and attach path as AsyncApplyOneACCPart but without CalcReject: no worn
    /// part is removed and no defaults are added. isFirstLoad goes to AutoBuildSMR, where a true
    /// value makes hair and hat builds skip deformation.
    /// </summary>
    private IEnumerator AsyncApplyOneACCPartWithoutReject(ACCPart type, int ID, Action<bool, string> callback, bool isFirstLoad = false)
    {
        string error = "";
        if (ID < -1)
        {
            error = "ID < -1";
            DebugE.LogError(error);
            callback?.Invoke(false, error);
            yield break;
        }
        isInChanging = true;
        TypeOfACC typeOfACC = type.GetTypeOfACC();
        string accName = type.convertToString();
        if (typeOfACC == TypeOfACC.Mesh)
        {
            // Here -1 removes parts only for mesh accessories; texture and color accessories pass
            // it to their Suitup methods, which turn it into the default type.
            if (ID == -1)
            {
                RemoveBodyPartByType(type);
                callback?.Invoke(true, error);
                yield break ;
            }
            bool loadDone = false;
            GameObject loadOBJ = null;
            RoleConfigLoader.LoadACCPartFromLocalAB(type, ID, (newObj) =>
            {
                loadOBJ = newObj;
                loadDone = true;
            });
            yield return new WaitUntil(() => { return loadDone; });
            if (loadOBJ == null)
            {
                error = "本地没有[" + accName + ID + "]部件";
                DebugE.LogError(error);
                GameObject.Destroy(loadOBJ);
                UnloadBundle(type, ID);
                callback?.Invoke(false, error);
                isInChanging = false;
                yield break;
            }
            // 实例化身体部件
            GameObject insObj = GameObject.Instantiate(loadOBJ, roleController.transform);
            OneRolePart rolePartCS = insObj.GetComponent<OneRolePart>();
            if (rolePartCS == null)
            {
                error = "此组件" + insObj.name + "组装有误";
                DebugE.LogError(error);
                GameObject.Destroy(insObj);
                GameObject.Destroy(loadOBJ);
                UnloadBundle(type, ID);
                callback?.Invoke(false, error);
                isInChanging = false;
                yield break;
            }
            bool smr_build_done = false;
            bool smr_build_suc = false;
            AutoBuildSMR(rolePartCS, (suc) =>
            {
                smr_build_suc = suc;
                smr_build_done = true;
            }, isFirstLoad);
            yield return new WaitUntil(() => { return smr_build_done; });
            if (!smr_build_suc)
            {
                error = "smr_build_suc: false";
                DebugE.LogError(error);
                GameObject.Destroy(insObj);
                GameObject.Destroy(loadOBJ);
                UnloadBundle(type, ID);
                callback?.Invoke(false, error);
                isInChanging = false;
                yield break;
            }
            bodyParts.Add(rolePartCS);
            insObj.name = accName + "_" + ID;
            insObj.SetParentForce(roleController.meshs_root);
            // The renderer is enabled right after attaching, since no companion parts are awaited
            // on this path.
            rolePartCS.partRenderer.enabled = true;
            // 事务所背景色调遮罩
            SetBodyTransMask(rolePartCS);
        }
        else if (typeOfACC == TypeOfACC.Texture)
        {
            bool done = false;
            bool success = true;
            Action<bool, string> success_callback = (suc, err) =>
            {
                success = suc;
                error = err;
                done = true;
            };
            SuitupTextureACC(type, ID, true, success_callback);
            yield return new WaitUntil(() => { return done; });
            if (!success)
            {
                DebugE.LogError(error);
                callback?.Invoke(false, error);
                isInChanging = false;
                yield break;
            }
        }
        else if (typeOfACC == TypeOfACC.Color)
        {
            SuitupColorACC(type, ID, true, null);
        }
        ACCPartE.SetACCPartType(configData, type, ID);
        isInChanging = false;
        callback?.Invoke(true, error);
    }

    /// <summary>
    /// Applies a list in three stages: meshes, then textures, then colors. Each stage starts one
    /// coroutine per entry and waits until each entry has counted itself in index. A failed mesh or
    /// texture entry retries with its default type and is counted when the retry finishes, whether
    /// or not the retry succeeds. The callback only ever receives true.
    /// </summary>
    private IEnumerator AsyncApplyACCPartsWithoutReject(List<OneACCData> need_add_parts, Action<bool> callback = null)
    {
        List<OneACCData> mesh_add_parts = new List<OneACCData>();
        List<OneACCData> texture_add_parts = new List<OneACCData>();
        List<OneACCData> color_add_parts = new List<OneACCData>();
        for (int i = 0; i < need_add_parts.Count; i++)
        {
            // Kinds other than mesh, texture and color are left out.
            switch (need_add_parts[i].type.GetTypeOfACC())
            {
                case TypeOfACC.Mesh:
                    mesh_add_parts.Add(need_add_parts[i]);
                    break;
                case TypeOfACC.Texture:
                    texture_add_parts.Add(need_add_parts[i]);
                    break;
                case TypeOfACC.Color:
                    color_add_parts.Add(need_add_parts[i]);
                    break;
            }
        }
        int length = mesh_add_parts.Count;
        int index = 0;
        // Set when a Clothes entry needed its default; pants are then applied again after the mesh
        // stage.
        bool fixCloth = false;
        // 优化一：部件并行加载，需要时间：最长of1，2，3，4
        for (int i = 0; i < length; i++)
        {
            ACCPart tmpType = mesh_add_parts[i].type;
            int tmpID = mesh_add_parts[i].ID;
            // All entries start at once, and index is a local shared by the callbacks of this
            // stage. For example, with three meshes of which one fails, index reaches 3 only after
            // that entry's default retry reports.
            roleController.StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpID, (suc, err) =>
            {
                if (!suc)
                {
                    int tmpDefaultID = RoleConfiger.GetDefaultType(tmpType, role.sex);
                    roleController.StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpDefaultID, (suc2, err2) =>
                    {
                        // fixCloth is set whether or not the default clothes loaded.
                        if (tmpType == ACCPart.Clothes) { fixCloth = true; }
                        // 优化一处理
                        index++;
                        if (suc2)
                        {
                            DebugE.LogErrorFormat("自动修复 {0}_{1} 为 {0}_{2}", tmpType, tmpID, tmpDefaultID);
                        }
                    }, true));
                    return;
                }
                // 优化一处理
                index++;
            }, true));
        }
        // Continues only after every mesh entry, retries included, has reported.
        yield return new WaitUntil(() => { return index == length; });
        // The pants apply is started but not awaited, so the texture stage may begin before it
        // ends.
        if (fixCloth) // 修复Clothes情况下重打一次裤子
        {
            ACCPart tmpType = ACCPart.Pants;
            int tmpDefaultID = RoleConfiger.GetDefaultType(tmpType, role.sex);
            roleController.StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpDefaultID, (suc, err) =>
            {
                if (suc)
                {
                    DebugE.LogErrorFormat("自动修复 {0} 为 {0}_{1}", tmpType, tmpDefaultID);
                }
            }, true));
        }
        // 优化一：贴图部件并行加载，需要时间：最长of1，2，3，4
        length = texture_add_parts.Count;
        // index is reset for the texture stage; the mesh callbacks have all run by now, because
        // the wait above needed each of them.
        index = 0;
        for (int i = 0; i < length; i++)
        {
            ACCPart tmpType = texture_add_parts[i].type;
            int tmpID = texture_add_parts[i].ID;
            roleController.StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpID, (suc, err) =>
            {
                if (!suc)
                {
                    int tmpDefaultID = RoleConfiger.GetDefaultType(tmpType, role.sex);
                    roleController.StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpDefaultID, (suc2, err2) =>
                    {
                        // 优化一处理
                        index++;
                        if (suc2)
                        {
                            DebugE.LogErrorFormat("自动修复 {0}_{1} 为 {0}_{2}", tmpType, tmpID, tmpDefaultID);
                        }
                    }, true));
                    return;
                }
                // 优化一处理
                index++;
            }, true));
        }
        yield return new WaitUntil(() => { return index == length; });
        // 优化一：颜色部件并行加载
        length = color_add_parts.Count;
        index = 0;
        for (int i = 0; i < length; i++)
        {
            // Color entries are counted whether or not they succeed, and a failed color entry is
            // not retried.
            roleController.StartCoroutine(AsyncApplyOneACCPartWithoutReject(color_add_parts[i].type, color_add_parts[i].ID, (suc, err) =>
            {
                // 优化一处理
                index++;
            }, true));
        }
        yield return new WaitUntil(() => { return index == length; });
        callback?.Invoke(true);
    }

    /// <summary>
    /// 计算是否会造成冲突
    /// </summary>
    private void CalcReject(OneRolePart rolePartCS, out List<OneRolePart> need_remove_parts, out List<OneACCData> need_add_accs)
    {
        // Splits the worn parts into those the new part displaces and those it keeps, then picks
        // default clothes, pants or hair to fill gaps. An old part is displaced if it has the same
        // type, if either part's exclusParts names the other's type, or if either part's
        // rejectParts names the other's exact type and ID; exclusParts blocks a whole type while
        // rejectParts blocks one ID.
        List<OneRolePart> need_not_remove = new List<OneRolePart>();
        need_remove_parts = new List<OneRolePart>();
        need_add_accs = new List<OneACCData>();
        for (int i = 0; i < bodyParts.Count; i++)
        {
            if (bodyParts[i].partType == rolePartCS.partType)
            {
                need_remove_parts.Add(bodyParts[i]);
                continue;
            }
            bool have_remove = false;
            // 如果新的OneRolePart的排斥列表中有老的OneRolePart，则删除老的OneRolePart
            if (rolePartCS.exclusParts != null)
            {
                for (int t = 0; t < rolePartCS.exclusParts.Length; t++)
                {
                    if (bodyParts[i].partType == rolePartCS.exclusParts[t])
                    {
                        need_remove_parts.Add(bodyParts[i]);
                        have_remove = true;
                        break;
                    }
                }
            }
            if (have_remove) { continue; }

            if (rolePartCS.rejectParts != null)
            {
                for (int t = 0; t < rolePartCS.rejectParts.Length; t++)
                {
                    if (bodyParts[i].partType == rolePartCS.rejectParts[t].bodyPart && bodyParts[i].partID == rolePartCS.rejectParts[t].type)
                    {
                        need_remove_parts.Add(bodyParts[i]);
                        have_remove = true;
                        break;
                    }
                }
            }
            if (have_remove) { continue; }
            // 如果老的OneRolePart的排斥列表中有新的OneRolePart，则删除老的OneRolePart
            if (bodyParts[i].exclusParts != null)
            {
                for (int t = 0; t < bodyParts[i].exclusParts.Length; t++)
                {
                    if (rolePartCS.partType == bodyParts[i].exclusParts[t])
                    {
                        need_remove_parts.Add(bodyParts[i]);
                        have_remove = true;
                        break;
                    }
                }
            }
            if (have_remove) { continue; }

            if (bodyParts[i].rejectParts != null)
            {
                for (int t = 0; t < bodyParts[i].rejectParts.Length; t++)
                {
                    if (rolePartCS.partType == bodyParts[i].rejectParts[t].bodyPart && rolePartCS.partID == bodyParts[i].rejectParts[t].type)
                    {
                        need_remove_parts.Add(bodyParts[i]);
                        have_remove = true;
                        break;
                    }
                }
            }
            if (have_remove) { continue; }
            
            need_not_remove.Add(bodyParts[i]);
        }
        // Removed clothes or pants lose their body mask now; the new part sets its own mask after
        // it is attached.
        for (int i = 0; i < need_remove_parts.Count; i++)
        {
            SetBodyTransMask(need_remove_parts[i].partType, null);
        }
        // Only these three kinds are refilled with defaults, and the kind being put on is skipped.
        BodyPart[] refreshBodyParts = new BodyPart[] { BodyPart.Clothes, BodyPart.Pants, BodyPart.Hair };
        for (int t = 0; t < refreshBodyParts.Length; t++)
        {
            if (refreshBodyParts[t] == rolePartCS.partType) { continue; }
            int tmpDefaultID = RoleConfiger.GetDefaultType(refreshBodyParts[t].ToACCPart(), role.sex);
            // A negative default means this kind has nothing to add.
            if (tmpDefaultID < 0) { continue; }
            bool isContain = false;
            // 使用 Default 的衣服检测是否和保留的配饰排斥
            for (int i = need_not_remove.Count - 1; i >= 0; i--)
            {
                if (need_not_remove[i].partType == refreshBodyParts[t])
                {
                    isContain = true;
                    break;
                }
                if (need_not_remove[i].exclusParts != null)
                {
                    for (int j = 0; j < need_not_remove[i].exclusParts.Length; j++)
                    {
                        if (need_not_remove[i].exclusParts[j] == refreshBodyParts[t])
                        {
                            isContain = true;
                            break;
                        }
                    }
                    if (isContain) { break; }
                }
                if (need_not_remove[i].rejectParts != null)
                {
                    for (int j = 0; j < need_not_remove[i].rejectParts.Length; j++)
                    {
                        if (refreshBodyParts[t] == need_not_remove[i].rejectParts[j].bodyPart && tmpDefaultID == need_not_remove[i].rejectParts[j].type)
                        {
                            isContain = true;
                            break;
                        }
                    }
                    if (isContain) { break; }
                }
            }
            if (isContain) { continue; }
            // The new part gets the same test: a default it excludes or rejects is not added.
            if (rolePartCS.exclusParts != null)
            {
                for (int j = 0; j < rolePartCS.exclusParts.Length; j++)
                {
                    if (refreshBodyParts[t] == rolePartCS.exclusParts[j])
                    {
                        isContain = true;
                        break;
                    }
                }
                if (isContain) { continue; }
            }
            if (rolePartCS.rejectParts != null)
            {
                for (int j = 0; j < rolePartCS.rejectParts.Length; j++)
                {
                    if (refreshBodyParts[t] == rolePartCS.rejectParts[j].bodyPart && tmpDefaultID == rolePartCS.rejectParts[j].type)
                    {
                        isContain = true;
                        break;
                    }
                }
                if (isContain) { continue; }
            }
            need_add_accs.Add(new OneACCData(refreshBodyParts[t].ToACCPart(), tmpDefaultID));
        }
    }

    /// <summary>
    /// Builds the part's dynamic bones and then its renderer. Hair and hat parts go through the
    /// coroutine that may deform the mesh, every other part is built synchronously, and the
    /// callback receives the build result.
    /// </summary>
    private void AutoBuildSMR(OneRolePart rolePartCS, Action<bool> callback, bool isFirstLoad = false)
    {
        // 自动构建DynamicBone，需要先构建SMR才行
        bool hasDynamicBone = rolePartCS.dynamicBone != null && rolePartCS.dynamicBone.boneRoot != null;
        try
        {
            if (hasDynamicBone) { AutoBuildDynamicBone(rolePartCS); }
        }
        catch (Exception ex)
        {
            DebugE.LogException(ex);
            callback?.Invoke(false);
        }
        // 图层
        LayerE.SetLayer(rolePartCS.transform, 9, false);
        // 自动构建Renderer
        BodyPart tmpPartType = rolePartCS.partType;
        if (tmpPartType == BodyPart.Hair || tmpPartType == BodyPart.Hat)
        {
            roleController.StartCoroutine(BuildDeformSMR(rolePartCS, hasDynamicBone, callback, isFirstLoad));
        }
        else
        {
            bool suc = BuildDefaultSMR(rolePartCS, hasDynamicBone);
            callback?.Invoke(suc);
        }
    }

    /// <summary>
    /// Each guard returns quietly when a piece of the part's dynamic-bone setup is missing, which
    /// leaves the part without physics. The bonesMap lookups below throw when a named bone is
    /// absent, and AutoBuildSMR catches that.
    /// </summary>
    private void AutoBuildDynamicBone(OneRolePart rolePartCS)
    {
        if (rolePartCS.dynamicBone == null) { return; }
        DynamicBone dynamicBoneCS = rolePartCS.dynamicBone.boneRoot;
        if (dynamicBoneCS == null) { return; }
        if (rolePartCS.dynamicBone.pinkerBone == null) { return; }
        if (dynamicBoneCS.m_Root == null) { return; }

        // The pinker bone is reparented under the skeleton bone named by pinkerParent, so the
        // part's simulated chain moves with the body.
        rolePartCS.dynamicBone.pinkerBone.gameObject.SetParentForce(bonesMap[rolePartCS.dynamicBone.pinkerParent]);
        if (rolePartCS.dynamicBone.colliders != null)
        {
            for (int i = 0; i < rolePartCS.dynamicBone.colliders.Length; i++)
            {
                DynamicBoneColliderPart col = rolePartCS.dynamicBone.colliders[i];
                // Plane colliders take direction, bound and center; the other collider type also
                // takes height and radius. Each is added to the skeleton bone named by pinkerName.
                if (col.isPlaneCollider)
                {
                    col.collider = bonesMap[col.pinkerName].gameObject.AddComponent<DynamicBonePlaneCollider>();
                    DynamicBonePlaneCollider dynamicBonePlaneCollider = (DynamicBonePlaneCollider)col.collider;
                    // Enum values are converted through their names, so the part's enums and
                    // DynamicBone's enums must share member names.
                    dynamicBonePlaneCollider.m_Direction = col.colliderDirection.convertToString().convertToEnum<DynamicBoneColliderBase.Direction>();
                    dynamicBonePlaneCollider.m_Bound = col.colliderBound.convertToString().convertToEnum<DynamicBoneColliderBase.Bound>();
                    dynamicBonePlaneCollider.m_Center = col.colliderCenter;
                }
                else
                {
                    col.collider = bonesMap[col.pinkerName].gameObject.AddComponent<DynamicBoneCollider>();
                    DynamicBoneCollider dynamicBonePlaneCollider = (DynamicBoneCollider)col.collider;
                    dynamicBonePlaneCollider.m_Direction = col.colliderDirection.convertToString().convertToEnum<DynamicBoneColliderBase.Direction>();
                    dynamicBonePlaneCollider.m_Bound = col.colliderBound.convertToString().convertToEnum<DynamicBoneColliderBase.Bound>();
                    dynamicBonePlaneCollider.m_Center = col.colliderCenter;
                    dynamicBonePlaneCollider.m_Height = col.height;
                    dynamicBonePlaneCollider.m_Radius = col.radius;
                }
                // The new collider joins the bone root's collider list so the simulation uses it.
                dynamicBoneCS.m_Colliders.Add(col.collider);
            }
        }
    }
    /// <summary>
    /// 生成默认SMR
    /// </summary>
    private bool BuildDefaultSMR(OneRolePart rolePartCS, bool hasDynamicBone)
    {
        // A failure inside the build is logged and reported as false, so the part is not added
        // to bodyParts.
        try
        {
            // The renderer starts disabled; the apply coroutines enable it once the part is fully
            // attached.
            SkinnedMeshRenderer smr = rolePartCS.gameObject.AddComponent<SkinnedMeshRenderer>();
            smr.enabled = false;
            rolePartCS.partRenderer = smr;
            // 材质构建
            List<Material> validMats = new List<Material>();

            if (rolePartCS.materials != null)
            {
                for (int mIndex = 0; mIndex < rolePartCS.materials.Length; mIndex++)
                {
                    bool fixShader = false;
                    Shader shader = null;
                    // A null material sets fixShader and gets a new material with the default
                    // shader below.
                    if (rolePartCS.materials[mIndex] == null)
                    {
                        DebugE.LogError("材质丢失：" + smr.name + "的第" + mIndex + "个材质");
                        fixShader = true;
                    }
                    else if ("Hidden/InternalErrorShader" == rolePartCS.materials[mIndex].shader.name)
                    {
                        DebugE.LogError("Shader丢失：" + smr.name);
                        fixShader = true;
                    }
                    if (fixShader)
                    {
                        // The default shader depends on the part's accessory kind; when none is
                        // available the material is left out of the renderer.
                        var defaultShader = RoleConfiger.GetDefaultShader(rolePartCS.partType.ToACCPart());
                        if (defaultShader == null)
                        {
                            DebugE.LogError("Shader无法自动修复：" + rolePartCS.partType);
                            continue;
                        }
                        else
                        {
                            shader = defaultShader;
                        }
                    }
                    else
                    {
                        // A material in good order has its shader replaced by ShaderManager's
                        // shader of the same name.
                        shader = ShaderManager.Ins.Find(rolePartCS.materials[mIndex].shader.name);
                    }
                    // A null slot gets a new material on the default shader, and that material is
                    // stored back into the part's array.
                    if (rolePartCS.materials[mIndex] == null)
                    {
                        rolePartCS.materials[mIndex] = new Material(shader);
                    }
                    rolePartCS.materials[mIndex].shader = shader;
                    validMats.Add(rolePartCS.materials[mIndex]);
                }
            }
            // rootBone_name must be a key of bonesMap; a missing key throws and is caught below as
            // a build failure.
            smr.rootBone = bonesMap[rolePartCS.rootBone_name];
            smr.materials = validMats.ToArray();
            smr.sharedMesh = rolePartCS.mesh;

            // 骨骼挂接
            List<Transform> bones = new List<Transform>();
            // smr.bones is matched with the mesh by index, so names are resolved in bones_name
            // order. Without dynamic bones only the skeleton is searched; with them the part's own
            // chain is tried first and the skeleton second.
            for (int boneIndex = 0; boneIndex < rolePartCS.bones_name.Length; boneIndex++)
            {
                string bone_name = rolePartCS.bones_name[boneIndex];
                if (!hasDynamicBone)
                {
                    if (bonesMap.ContainsKey(bone_name))
                    {
                        bones.Add(bonesMap[bone_name]);
                    }
                    else
                    {
                        DebugE.LogErrorFormat("{0}组装有误:找不到骨骼：{1}", rolePartCS.name, bone_name);
                    }
                }
                else
                {
                    Transform result = rolePartCS.dynamicBone.GetBone(bone_name);
                    if (result != null)
                    {
                        bones.Add(result);
                    }
                    else if (bonesMap.ContainsKey(bone_name))
                    {
                        bones.Add(bonesMap[bone_name]);
                    }
                    else
                    {
                        DebugE.LogErrorFormat("{0}组装有误:找不到骨骼：{1}", rolePartCS.name, bone_name);
                    }
                }
            }
            smr.bones = bones.ToArray();
        }
        catch (System.Exception ex)
        {
            DebugE.LogErrorFormat("{0}组装有误:{1} /n{2}", rolePartCS.name, ex.Message, ex.StackTrace);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the renderer for hair or hats like BuildDefaultSMR, then deforms the mesh unless it
    /// is already deformed or this is a first load. Broken materials are dropped instead of
    /// repaired, and shaders are resolved again with Shader.Find.
    /// </summary>
    private IEnumerator BuildDeformSMR(OneRolePart rolePartCS, bool hasDynamicBone, Action<bool> callback, bool isFirstLoad = false)
    {
        // Only the build steps sit inside the try, because C# does not allow yield return inside a
        // try block that has a catch clause; the deform wait comes after it.
        SkinnedMeshRenderer smr = rolePartCS.gameObject.AddComponent<SkinnedMeshRenderer>();
        try
        {
            smr.enabled = false;
            rolePartCS.partRenderer = smr;
            // 材质构建
            List<Material> validMats = new List<Material>();
            if (rolePartCS.materials != null)
            {
                for (int mIndex = 0; mIndex < rolePartCS.materials.Length; mIndex++)
                {
                    if (rolePartCS.materials[mIndex] == null)
                    {
                        DebugE.LogError("材质丢失：" + smr.name + "的第" + mIndex + "个材质");
                        continue;
                    }
                    if ("Hidden/InternalErrorShader" == rolePartCS.materials[mIndex].shader.name)
                    {
                        DebugE.LogError("Shader丢失：" + smr.name);
                        continue;
                    }
                    rolePartCS.materials[mIndex].shader = Shader.Find(rolePartCS.materials[mIndex].shader.name);
                    validMats.Add(rolePartCS.materials[mIndex]);
                }
            }
            smr.rootBone = bonesMap[rolePartCS.rootBone_name];
            smr.materials = validMats.ToArray();
            smr.sharedMesh = rolePartCS.mesh;

            // 骨骼挂接
            List<Transform> bones = new List<Transform>();
            for (int boneIndex = 0; boneIndex < rolePartCS.bones_name.Length; boneIndex++)
            {
                // When a dynamic bone exists, every bone is looked up only in the part's own
                // chain, with no fallback to the skeleton. When none exists, a name missing from
                // bonesMap reaches the else branch and is only logged.
                if (!hasDynamicBone && bonesMap.ContainsKey(rolePartCS.bones_name[boneIndex]))
                {
                    bones.Add(bonesMap[rolePartCS.bones_name[boneIndex]]);
                }
                else
                {
                    Transform result = hasDynamicBone ? rolePartCS.dynamicBone.GetBone(rolePartCS.bones_name[boneIndex]) : null;
                    if (hasDynamicBone && result != null)
                    {
                        bones.Add(result);
                    }
                    else
                    {
                        DebugE.LogErrorFormat("{0}组装有误:找不到骨骼：{1}", rolePartCS.name, rolePartCS.bones_name[boneIndex]);
                    }
                }
            }
            smr.bones = bones.ToArray();
        }
        catch (System.Exception ex)
        {
            DebugE.LogErrorFormat("{0}组装有误:{1} /n{2}", rolePartCS.name, ex.Message, ex.StackTrace);
            callback?.Invoke(false);
            yield break;
        }
        // First loads skip deformation; AutoDeformSMRAfterInitDone deforms hair later, once the
        // controller has finished initializing.
        if (!rolePartCS.deformed && !isFirstLoad)
        {
            yield return roleController.StartCoroutine(AsyncDeformSMR(smr, (result) => 
            {
                // A null or empty result string means the deform succeeded.
                callback?.Invoke(string.IsNullOrEmpty(result));
            }));
        }
        else
        {
            callback?.Invoke(true);
        }
    }

    private IEnumerator AsyncDeformSMR(SkinnedMeshRenderer smr, Action<string> callback)
    {
        // Times the hair deform and logs the duration. The deform uses the origin bytes from the
        // controller's blend-shape generator, and the result string, empty on success, is passed
        // to the callback unchanged.
        System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
        watch.Start();
        var bytes = roleController.bsGenerator.GetOriginBytes();
        yield return roleController.StartCoroutine(MeshBuilder.Ins.HairDeform(bytes, smr, (result) =>
        {
            watch.Stop();
            DebugE.LogStopwatch("P2A", "Hair Deform 时长", watch);
            if (!string.IsNullOrEmpty(result))
            {
                DebugE.LogError("AsyncDeformSMR " + smr.name + " 错误: " + result);
            }
            callback?.Invoke(result);
        })) ;
    }

    private IEnumerator AutoDeformSMRAfterInitDone()
    {
        // Waits for initDone, then deforms the first Hair part found if its skinned renderer is
        // not yet deformed. Errors are logged and nothing is reported back.
        yield return new WaitUntil(() => { return roleController.initDone; });
        ACCPart[] needDeformACC = new ACCPart[] { ACCPart.Hair };
        for (int i = 0; i < needDeformACC.Length; i++)
        {
            var rolePart = FindPart(needDeformACC[i]);
            // A part with no renderer yet is skipped.
            if (rolePart.partRenderer == null) continue;
            if (rolePart.partRenderer is SkinnedMeshRenderer && !rolePart.deformed)
            {
                System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
                watch.Start();
                var bytes = roleController.bsGenerator.GetOriginBytes();
                yield return roleController.StartCoroutine(MeshBuilder.Ins.HairDeform(bytes, (SkinnedMeshRenderer)rolePart.partRenderer, (result) =>
                {
                    watch.Stop();
                    DebugE.LogStopwatch("P2A", rolePart.partName + " Deform 时长", watch);
                    if (!string.IsNullOrEmpty(result))
                    {
                        DebugE.LogError("AsyncDeformSMR " + rolePart.partName + " 错误: " + result);
                    }
                }));
            }
        }
    }

    private void SetBodyTransMask(OneRolePart rolePartCS)
    {
        // The mask texture comes from the part itself, so clothes or pants without one clear the
        // matching slot.
        SetBodyTransMask(rolePartCS.partType, rolePartCS.transMask);
    }

    private void SetBodyTransMask(BodyPart type, Texture transMask)
    {
        // Clothes write the upper-body mask and pants the lower-body mask on the body part; other
        // types change nothing, and a null texture clears the slot.
        if (type == BodyPart.Clothes)
        {
            var body = FindPart(BodyPart.Body);
            body.SetTexture("_UpBodyTransMaskTex", transMask);
            return;
        }
        if (type == BodyPart.Pants)
        {
            var body = FindPart(BodyPart.Body);
            body.SetTexture("_DownBodyTransMaskTex", transMask);
            return;
        }
    }
    private void ClearBodyTransMask()
    {
        // Clears both body masks, as RemoveAllBodyPart does after removing clothing.
        var body = FindPart(BodyPart.Body);
        body.SetTexture("_UpBodyTransMaskTex", null);
        body.SetTexture("_DownBodyTransMaskTex", null);
    }

    /// <summary>
    /// 移除网格部件
    /// </summary>
    private void RemoveBodyPart(OneRolePart rolePart, bool doNotUnloadAB=false)
    {
        // The entry leaves bodyParts before the null check, so a null entry is still dropped from
        // the list. The object is then deactivated, its bundle is released unless doNotUnloadAB is
        // set, and the part disposes itself last.
        if (bodyParts == null)
        {
            return;
        }
        bodyParts.Remove(rolePart);
        if (rolePart == null)
        {
            return;
        }
        rolePart.gameObject.SetActive(false);
        string bundleName = RoleConfigLoader.GetBundleName(rolePart.partType.ToACCPart(), rolePart.partID);
        if (!doNotUnloadAB)
        {
            BraneRex.AB.AssetBundleManager.Ins.UnloadBundle(bundleName, false);
        }
        rolePart.Dispose();
    }
    /// <summary>
    /// 根据类型移除部件
    /// </summary>
    private bool RemoveBodyPartByType(ACCPart part)
    {
        if (bodyParts == null)
        {
            return false;
        }
        bool result = false;
        // Walks backwards so removals do not shift entries not yet visited; each part of the
        // accessory kind is removed, not only the first.
        for (int i = bodyParts.Count - 1; i >= 0; i--)
        {
            if (bodyParts[i].partType.ToACCPart() == part)
            {
                RemoveBodyPart(bodyParts[i]);
            }
        }
        return result;
    }
    /// <summary>
    /// 移除所有部件
    /// </summary>
    private void RemoveAllBodyPart()
    {
        // Keeps the same five fixed kinds as canotRemovePart, matched by BodyPart, removes
        // everything else back to front, then clears the body masks.
        if (bodyParts == null || bodyParts.Count == 0)
        {
            return;
        }
        BodyPart[] needNotReject = new BodyPart[] { BodyPart.Body, BodyPart.Head, BodyPart.EyeL, BodyPart.EyeR, BodyPart.Tooth };
        for (int i = bodyParts.Count - 1; i >= 0; i--)
        {
            bool findIt = false;
            for (int t = 0; t < needNotReject.Length; t++)
            {
                if (needNotReject[t] == bodyParts[i].partType)
                {
                    findIt = true;
                    break;
                }
            }
            if (findIt)
            {
                continue;
            }
            RemoveBodyPart(bodyParts[i]);
        }
        ClearBodyTransMask();
    }
    /// <summary>
    /// 卸载网格部件
    /// </summary>
    private void UnloadBundle(ACCPart type, int ID, bool force = false)
    {
        // The bundle name comes from accessory kind and ID, matching the name RemoveBodyPart
        // releases.
        string bundleName = RoleConfigLoader.GetBundleName(type, ID);
        BraneRex.AB.AssetBundleManager.Ins.UnloadBundle(bundleName, force);
    }
    /// <summary>
    /// 根据Type型号搜索网格部件
    /// </summary>
    private OneRolePart FindPart(BodyPart type)
    {
        // Returns the first part of the type, or null when none is worn, so callers that expect
        // one part of a kind see only the first match.
        if (bodyParts == null)
        {
            return null;
        }
        for (int i = 0; i < bodyParts.Count; i++)
        {
            if (bodyParts[i].partType == type)
            {
                return bodyParts[i];
            }
        }
        return null;
    }
    /// <summary>
    /// 根据Type搜索网格部件
    /// </summary>
    private OneRolePart FindPart(ACCPart type)
    {
        // Same search, comparing through ToACCPart, for callers that hold an accessory kind.
        if (bodyParts == null)
        {
            return null;
        }
        for (int i = 0; i < bodyParts.Count; i++)
        {
            if (bodyParts[i].partType.ToACCPart() == type)
            {
                return bodyParts[i];
            }
        }
        return null;
    }
    /// <summary>
    /// 根据Type列出搜索网格部件的下标
    /// </summary>
    private List<int> FindPartIndexs(BodyPart type)
    {
        // Gives an empty list when nothing matches and null only when bodyParts itself is null;
        // the indices hold only until bodyParts changes.
        if (bodyParts == null)
        {
            return null;
        }
        List<int> partsList = new List<int>();
        for (int i = 0; i < bodyParts.Count; i++)
        {
            if (bodyParts[i].partType == type)
            {
                partsList.Add(i);
            }
        }
        return partsList;
    }
    /// <summary>
    /// 根据Type列出搜索网格部件列表
    /// </summary>
    private List<OneRolePart> FindParts(BodyPart type)
    {
        // Collects every matching part in list order; empty when none match.
        if (bodyParts == null)
        {
            return null;
        }
        List<OneRolePart> partsList = new List<OneRolePart>();
        for (int i = 0; i < bodyParts.Count; i++)
        {
            if (bodyParts[i].partType == type)
            {
                partsList.Add(bodyParts[i]);
            }
        }
        return partsList;
    }
    /// <summary>
    /// 工具函数：将float[]转为Color
    /// </summary>
    private Color Float2Color(float[] col)
    {
        // Delegates to the float[] extension method of the same name.
        return col.Float2Color();
    }

    /// <summary>
    /// Normalizes a color to four components on the 0–255 scale. Null, or any length other than 3
    /// or 4, gives opaque white; length 3 gets alpha 255 appended, so {10, 20, 30} becomes {10, 20,
    /// 30, 255}; length 4 returns the same array.
    /// </summary>
    private float[] CheckFixColor(float[] color)
    {
        if (color == null) { return new float[] { 255, 255, 255, 255 }; }
        if (color.Length==4) { return color; }
        if (color.Length == 3) { return new float[] { color[0], color[1], color[2], 255 }; }
        return new float[] { 255, 255, 255, 255 };
    }
}
