/*
 * Dresses a role by turning accessory IDs into loaded mesh parts, head textures and material
 * colors, and keeps ACCMap and runtimeRoleData in step with what was applied. A single change goes
 * from Suitup or a SetXxxType method into AsyncApplyOneACCPart. That coroutine loads the part,
 * uses CalcReject to find the worn parts it displaces and the default clothes or hair it still
 * needs, builds a SkinnedMeshRenderer, then applies those extras. Batches go through
 * AsyncApplyACCPartsWithoutReject, which applies meshes, then textures, then colors, and retries
 * failures with defaults. InitData must run first, and the isInChanging flag makes the mesh
 * setters refuse new work while a change is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Pathfinding;
using UnityEngine;
using Debug = UnityEngine.Debug;
using BraneRex.AB;
using BraneRex.UnityRenderer;



public class RoleSuituper : MonoBehaviour {

    /// <summary>
    /// Set once by InitData and never replaced. Nearly every method reaches roleParts, bonesMap or
    /// isMale through it, so calling them before InitData ends in a null reference.
    /// </summary>
    private RolePresenter rolePresenter;
    /// <summary>
    /// Read through the presenter on every access, so a new data object on the presenter is picked
    /// up at once. Every setter writes the chosen IDs and colors here as well as into ACCMap.
    /// </summary>
    private BaseRoleData runtimeRoleData => rolePresenter.runtimeRoleData;

    //ACCMap的key是ACCPart，value是那件装备的ID
    private Dictionary<ACCPart, int> ACCMap = new Dictionary<ACCPart, int>();

    /// <summary>
    /// True while AsyncApplyOneACCPart or AsyncApplyOneACCPartWithoutReject is between its start
    /// and its end. The mesh setters check it and answer their callback with failure instead of
    /// starting a second change. A batch starts several of these coroutines at once, and the first
    /// one to finish sets the flag back to false.
    /// </summary>
    private bool isInChanging = false;

    /// <summary>
    /// Binds this component to a presenter and registers the parts already placed under meshs_root.
    /// A second call returns at once, even with a different presenter, so this registration happens
    /// only once.
    /// </summary>
    public void InitData(RolePresenter rolePresenter) {

        if (this.rolePresenter != null) {
            return;
        }
        this.rolePresenter = rolePresenter;

        //加载Prefab上已经组装好的部件，添加到roleParts里面去，用于自动组合
        OneRolePart[] parts = rolePresenter.meshs_root.GetComponentsInChildren<OneRolePart>();
        // GetComponentsInChildren without an includeInactive argument returns only parts on active
        // objects. Each part found is initialised against the presenter before AddRolePart, which
        // ignores a part that is already in roleParts.
        for (int i = 0; i < parts.Length; i++) {
            parts[i].Init(rolePresenter);
            AddRolePart(parts[i]);
        }
    }


    // 一键换装
    public IEnumerator AutoSuitupAll(Action<bool> callback = null, bool rebuildBundle = false) {

        //需要更新的部件数据
        List<OneACCData> need_add_parts = new List<OneACCData>();

        // An empty ACCMap marks the first run. The whole map is taken from runtimeRoleData, every
        // removable part is taken off, and every mesh, texture and color entry is queued. On later
        // runs only entries that differ from ACCMap are queued, so an unchanged look loads
        // nothing. Example: ACCMap has Hair 2 and the data now says Hair 5, so Hair 5 is queued
        // and the parts currently under Hair are collected for removal.
        if (ACCMap.Count == 0) {
            ACCMap = runtimeRoleData.GetACCMap();
            //先卸载已经装备的
            for (int i = rolePresenter.roleParts.Count - 1; i >= 0; i--) {
                // The loop walks backwards because RemoveBodyPart takes the part out of roleParts,
                // and going backwards keeps the remaining indexes valid. Parts whose type is
                // listed in RoleEntity.canotRemovePart stay on.
                var type = ACCPartE.ToACCPart(rolePresenter.roleParts[i].partType);
                bool isCantRemoveType = false;
                for (int j = 0; j < RoleEntity.canotRemovePart.Length; j++) {
                    if (RoleEntity.canotRemovePart[j] == type) {
                        isCantRemoveType = true;
                        break;
                    }
                }
                if (isCantRemoveType) {
                    continue;
                }
                RemoveBodyPart(rolePresenter.roleParts[i]);
            }
            //需要换的数据
            for (int i = 0; i < ACCPartE.MESH_ACCS.Length; i++) {
                // Each type in MESH_ACCS, TEXTURE_ACCS and COLOR_ACCS is read through the
                // dictionary indexer. The map from GetACCMap therefore needs a key for every type
                // in those three lists, or the indexer throws KeyNotFoundException.
                var tmpType = ACCPartE.MESH_ACCS[i];
                var tmpRandomID = ACCMap[tmpType];
                need_add_parts.Add(new OneACCData(tmpType, tmpRandomID));
            }

            for (int i = 0; i < ACCPartE.TEXTURE_ACCS.Length; i++) {
                var tmpType = ACCPartE.TEXTURE_ACCS[i];
                var tmpRandomID = ACCMap[tmpType];
                need_add_parts.Add(new OneACCData(tmpType, tmpRandomID));
            }

            for (int i = 0; i < ACCPartE.COLOR_ACCS.Length; i++) {
                var tmpType = ACCPartE.COLOR_ACCS[i];
                var tmpRandomID = ACCMap[tmpType];
                need_add_parts.Add(new OneACCData(tmpType, tmpRandomID));
            }
        }
        else {
            //自定义的，本地数据 只更新和之前的数据不一样的部分
            var newDatas = runtimeRoleData.GetACCMap();
            // Mesh changes are scanned first. The parts they replace are collected here and
            // removed in one pass after all three scans.
            var changedMeshPart = new List<OneRolePart>();
            foreach (var kv in newDatas) {
                var acc = kv.Key;
                var id = kv.Value;
                var accType = ACCPartE.GetTypeOfACC(acc);
                if (accType == TypeOfACC.Mesh) {
                    // Only a changed ID is queued, and the inner Mesh check repeats the outer one.
                    // FindParts returns every registered part whose type maps to this accessory,
                    // and those parts are removed before the new list is applied.
                    if (id != ACCMap[acc]) {
                        need_add_parts.Add(new OneACCData(acc, id));
                        //上一次这个部位进来的东西也需要剔除
                        if (accType == TypeOfACC.Mesh) {
                            var changedParts = FindParts(acc);
                            if (changedParts != null) {
                                changedMeshPart.AddRange(changedParts);
                            }
                        }
                    }
                }
            }
            foreach (var kv in newDatas) {
                var acc = kv.Key;
                var id = kv.Value;
                var accType = ACCPartE.GetTypeOfACC(acc);
                // A texture entry is queued only when its ID differs from ACCMap. Nothing is
                // removed for textures, because the new texture is written over the old one on the
                // head material.
                if (accType == TypeOfACC.Texture) {
                    if (id != ACCMap[acc]) {
                        need_add_parts.Add(new OneACCData(acc, id));
                    }
                }
            }
            foreach (var kv in newDatas) {
                var acc = kv.Key;
                var id = kv.Value;
                var accType = ACCPartE.GetTypeOfACC(acc);
                // Color entries are not compared with ACCMap. A color is queued when the presenter
                // reports its data as modified, or otherwise when ACCPartE.IsRebuildBundleACC
                // marks it. Any other color entry is left as it is.
                if (accType == TypeOfACC.Color) {
                    //5个必需颜色属性
                    if (rolePresenter.HasACCDataModify(acc)) {
                        need_add_parts.Add(new OneACCData(acc, id));
                    }
                    else
                    {
                        //额外颜色属性 只设置那些需要重新Bundle的部位属性
                        if (ACCPartE.IsRebuildBundleACC(acc)) {
                            need_add_parts.Add(new OneACCData(acc, id));
                        }
                    }
                }
            }

            //需要剔除的mesh
            for (int i = 0; i < changedMeshPart.Count; i++) {
                // Removal runs before application, so each replaced mesh is taken off, and its
                // bundle unloaded by RemoveBodyPart, before its successor loads.
                RemoveBodyPart(changedMeshPart[i]);
            }
        }

        //检测同步贴图和颜色
        CheckColorACCOfTexture(ref need_add_parts);

        // CheckColorACCOfTexture may rewrite or append color entries, so it runs before the list
        // is handed on. The outer coroutine yields on StartCoroutine, and the batch calls its
        // callback before it ends, so buildSuc is already set when it is checked below.
        bool buildSuc = true;
        yield return StartCoroutine (AsyncApplyACCPartsWithoutReject(need_add_parts, (bool suc) =>
        {
            buildSuc = suc;
        }));

        if (!buildSuc) {
            if (callback != null) {
                callback(false);
            }
            yield break;
        }

        if (callback != null) {
            callback(true);
        }

        // Eye texture offset and scale are applied again after the callback, once every mesh has
        // been processed, so both eye parts receive the stored values.
        SetEyeScale(runtimeRoleData.pupil_scale);

    }

    //检测贴图和颜色一致性
    private void CheckColorACCOfTexture(ref List<OneACCData> accDatas) {
        //检测所有装备，是否贴图的ID和颜色的ID同步，如果没同步，就要取消
        //颜色优先
        int len = accDatas.Count;
        // newMap holds the first ID queued for each type, and allColorACCMap holds the matching
        // entry object, for every type and not only colors. Later duplicates of a type are
        // ignored. Assigning an ID through allColorACCMap changes the object that is inside
        // accDatas, which is how a queued color is corrected in place.
        Dictionary<ACCPart, int> newMap = new Dictionary<ACCPart, int>();
        Dictionary<ACCPart, OneACCData> allColorACCMap = new Dictionary<ACCPart, OneACCData>();
        for (int i = 0; i < len; i++) {
            var type = accDatas[i].type;
            var id = accDatas[i].ID;
            if (!newMap.ContainsKey(type)) {
                newMap.Add(type, id);
                allColorACCMap.Add(type, accDatas[i]);
            }
        }
        // Only texture entries are checked. The loop runs to len, the count taken before it
        // started, so entries appended below are not revisited.
        for (int i = 0; i < len; i++) {
            var type = accDatas[i].type;
            var id = accDatas[i].ID;
            //只检查贴图
            if (ACCPartE.GetTypeOfACC(type) != TypeOfACC.Texture) {
                continue;
            }
            var colorType = CheckOneColorACCOfTexture(type);
            if (colorType == ACCPart.END) {
                continue;
            }
            // The color ID comes from the queued list when the color is queued, and otherwise from
            // ACCMap, that is, as currently applied.
            bool hasColorType = newMap.ContainsKey(colorType);
            var curColorID = -1;
            if (hasColorType) {
                curColorID = newMap[colorType];
            }
            else {
                //测试那边可以无视正则问题
                curColorID = ACCMap[colorType];
            }

            // A mismatch exists only when one side is on (0 or more) and the other is off (-1).
            // Example: Brow 3 queued while BrowColor is -1 gives needCheck true, and Brow -1 with
            // BrowColor 2 also gives true. Brow 3 with BrowColor 2 is left alone.
            bool needCheck = ((curColorID >= 0) != (id >= 0));
            if (!needCheck) {
                continue;
            }
            // A texture that is on takes a color ID from RoleConfiger.GetDefaultType for the
            // texture's part, raised to 0 if that value is negative. A texture that is off forces
            // its color to -1. Example: Brow 3 with a default of -1 ends with BrowColor 0.
            if (id >= 0) {
                //去找一个颜色属性的最小值，设置给眉毛（女性）
                curColorID = RoleConfiger.GetDefaultType(type, rolePresenter.isMale);
                if (curColorID < 0) {
                    curColorID = 0;
                }
            }
            else {
                curColorID = -1;
            }
            // A color that is already queued is rewritten in place. Otherwise a new color entry is
            // appended to the caller's list.
            if (hasColorType) {
                allColorACCMap[colorType].ID = curColorID;
            }
            else {
                accDatas.Add(new OneACCData(colorType, curColorID));
            }
        }
    }

    //贴图部件获取颜色部件
    private ACCPart CheckOneColorACCOfTexture(ACCPart type) {
        // Maps each head texture accessory to the color accessory that tints it. Wall, Floor and
        // every other value return ACCPart.END, which the caller treats as having no color to keep
        // in step.
        switch (type) {
            case ACCPart.Brow: return ACCPart.BrowColor;
            case ACCPart.Lash: return ACCPart.LashColor;
            case ACCPart.Beard: return ACCPart.BeardColor;
            case ACCPart.Cheek: return ACCPart.CheekColor;
            case ACCPart.Eyelid: return ACCPart.EyelidColor;
            case ACCPart.Spots: return ACCPart.SpotsColor;
            case ACCPart.Mole: return ACCPart.MoleColor;
            case ACCPart.EyeShadow: return ACCPart.EyeShadowColor;
            case ACCPart.Eyeliner: return ACCPart.EyelinerColor;
        }
        return ACCPart.END;
    }

    // 换装 - 核心逻辑
    public void Suitup(ACCPart accPart, int type, bool forceSet = false, Action<bool, string> callback = null) {
        // Dispatches on the accessory's category from ACCPartE.GetTypeOfACC. Any category other
        // than Mesh, Color and Texture is logged and reported as failure with the message text. In
        // all three handlers the type argument is an index into that accessory's list, and -1
        // stands for the configured default.
        var accType = ACCPartE.GetTypeOfACC(accPart);
        switch (accType) {
            case TypeOfACC.Mesh: SuitupMeshACC(accPart, type, forceSet, callback); break;
            case TypeOfACC.Color: SuitupColorACC(accPart, type, forceSet, callback); break;
            case TypeOfACC.Texture: SuitupTextureACC(accPart, type, forceSet, callback); break;
            default: {
                string error = $"没有此配饰，BodyPart：{BraneRex.CSharp.convertToString(accPart)} type:{type}";
                DebugE.LogError(error);
                if (callback != null) {
                    callback(false, error);
                }
                break;
            }
        }
    }

    public void SuitupMeshACC(ACCPart accPart, int type, bool forceSet = false, Action<bool, string> callback = null) {
        // IDs below -1 return at once without invoking the callback. -1 becomes the default for
        // the role's sex. That default can itself be -1, in which case most mesh setters pass it
        // on and AsyncApplyOneACCPart removes the part.
        if (type < -1) {
            return;
        }
        if (type == -1) {
            type = RoleConfiger.GetDefaultType(accPart, rolePresenter.isMale);
        }
        string error = "";
        // Each mesh setter checks isInChanging and then the same-ID shortcut before starting its
        // coroutine. A call can therefore finish synchronously with success when that ID is
        // already worn.
        switch (accPart) {
            case ACCPart.Hair: SetHairType(type, forceSet, callback); break;
            case ACCPart.Sockes: SetSockesType(type, forceSet, callback); break;
            case ACCPart.Clothes: SetClothesType(type, forceSet, callback); break;
            case ACCPart.Glasses: SetGlassesType(type, forceSet, callback); break;
            case ACCPart.Shoes: SetShoesType(type, forceSet, callback); break;
            case ACCPart.Earrings: SetEarringsType(type, forceSet, callback); break;
            case ACCPart.Headwear: SetHeadwearType(type, forceSet, callback); break;
            case ACCPart.Pants: SetPantsType(type, forceSet, callback); break;
            case ACCPart.Necklace: SetNecklaceType(type, forceSet, callback); break;
            default: {
                error = $"没有此配饰，BodyPart：{BraneRex.CSharp.convertToString(accPart)} type:{type}";
                DebugE.LogError(error);
                if (callback != null) {
                    callback(false, error);
                }
                break;
            }
        }


    }

    public void SuitupTextureACC(ACCPart accPart, int type, bool forceSet = false, Action<bool, string> callback = null) {
        if (type < -1) {
            return;
        }
        // -1 is swapped for the default here. After that, Beard, Cheek, Eyelid, Spots, Mole,
        // EyeShadow and Eyeliner treat a negative ID as removal, while Brow and Lash swap it for a
        // default again.
        if (type == -1) {
            type = RoleConfiger.GetDefaultType(accPart, rolePresenter.isMale);
        }

        string error = "";
        // Wall and Floor are routed through the same switch as the head textures, but their
        // setters hand the ID to the room object instead of the head material.
        switch (accPart) {
            case ACCPart.Brow: SetBrowType(type, forceSet, callback); break;
            case ACCPart.Lash: SetLashType(type, forceSet, callback); break;
            case ACCPart.Beard: SetBeardType(type, forceSet, callback); break;
            case ACCPart.Wall: SetWallType(type, forceSet, callback); break;
            case ACCPart.Floor: SetFloorType(type, forceSet, callback); break;
            case ACCPart.Cheek: SetCheekType(type, forceSet, callback); break;
            case ACCPart.Eyelid: SetEyelidType(type, forceSet, callback); break;
            case ACCPart.Spots: SetSpotsType(type, forceSet, callback); break;
            case ACCPart.Mole: SetMoleType(type, forceSet, callback); break;
            case ACCPart.EyeShadow: SetEyeShadowType(type, forceSet, callback); break;
            case ACCPart.Eyeliner: SetEyelinerType(type, forceSet, callback); break;
            default: {
                error = $"没有此配饰，BodyPart：{BraneRex.CSharp.convertToString(accPart)} type:{type}";
                DebugE.LogError(error);
                if (callback != null) {
                    callback(false, error);
                }
                break;
            }
        }
    }

    public void SuitupColorACC(ACCPart accPart, int type, bool forceSet = false, Action<bool, string> callback = null) {
        if (type < -1) {
            return;
        }
        if (type == -1) {
            type = RoleConfiger.GetDefaultType(accPart, rolePresenter.isMale);
        }

        // The color table is looked up by index within the accessory's list. A missing entry fails
        // before any material is touched.
        var color = ColorConfig.Ins.GetColorDataByIndex(accPart, type);
        string error = "";
        if (color == null) {
            error = $"此配饰，ACCPart：{BraneRex.CSharp.convertToString(accPart)} 不能设置颜色{type}";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }
        // Only accessories of the Color category reach the material code. A mismatch is logged and
        // reported as failure.
        var partType = ACCPartE.GetTypeOfACC(accPart);
        if (partType != TypeOfACC.Color) {
            error = $"此配饰，ACCPart：{BraneRex.CSharp.convertToString(accPart)} 并不是颜色类型";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }

        bool suc = false;

        var colArray = color.GetColor();
        // A color must have exactly four components. Otherwise the stored ID is reset to this
        // part's default and the call fails, so the unusable index is not kept in ACCMap. No
        // material is changed in this case.
        if (colArray == null || colArray.Length != 4) {
            //那重新setType设置其他安全Type
            SetACCPartType(accPart, RoleConfiger.GetDefaultType(accPart, rolePresenter.isMale));
            error = $"颜色错误，ACCPart：{BraneRex.CSharp.convertToString(accPart)} color:{(colArray == null ? "NULL" : UnitySE.ConvertToString(colArray))}";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }
        // Pupil, skin and hair go through the mix-color setters, which also store the array in
        // runtimeRoleData. The ten head-texture colors are written straight into the head material
        // as a 0 to 1 vector. Example: {255, 128, 0, 255} becomes (1, 0.502, 0, 1).
        switch (accPart) {
            // 角色颜色属性由Data设置
            case ACCPart.PupilColor: SetEyeMixColor(colArray); suc = true; break;
            case ACCPart.SkinColor: SetSkinMixColor(colArray); suc = true; break;
            case ACCPart.HairColor: SetHairMixColor(colArray); suc = true; break;
            // 角色贴图颜色属性由shader内调整
            case ACCPart.LipsColor:
            case ACCPart.BrowColor:
            case ACCPart.BeardColor:
            case ACCPart.LashColor:
            case ACCPart.CheekColor:
            case ACCPart.EyelidColor:
            case ACCPart.SpotsColor:
            case ACCPart.MoleColor:
            case ACCPart.EyeShadowColor:
            case ACCPart.EyelinerColor: {
                var tmpColor = new Vector4(colArray[0] / 255f, colArray[1] / 255f, colArray[2] / 255f, colArray[3] / 255f);
                FindPart(BodyPart.Head).SetVector(RoleConfiger.GetHeadShaderColorName(accPart), tmpColor);
                suc = true;
                break;
            }
        }
        // Only a color handled by the switch records its index through SetACCPartType. Any other
        // color accessory is reported as missing.
        if (suc) {
            SetACCPartType(accPart, type);
            if (callback != null) {
                callback(true, "");
            }
        } else {
            error = $"没有此配饰，BodyPart：{BraneRex.CSharp.convertToString(accPart)} type:{type}";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }
    }

    // 批量换装
    public void SuitupAll(List<OneACCData> accDatas, Action<bool> callback = null) {

        // Returns at once. The callback fires when the batch coroutine ends, after meshes,
        // textures and colors have been applied in that order.
        StartCoroutine(AsyncApplyACCPartsWithoutReject(accDatas, callback));


    }

    

    // 自动调整Face参数
    public void AutoFaceup(FaceupOption option, float value) {
        // The seven color options treat value as a color index and truncate it, so 2.7 selects
        // index 2. Every other option is a blend shape weight passed to headMesher unchanged. No
        // callback is given, so color failures show only in the log.
        switch (option) {
            // 颜色
            case FaceupOption.pupil_color: SuitupColorACC(ACCPart.PupilColor, (int)value); break;
            case FaceupOption.lips_color: SuitupColorACC(ACCPart.LipsColor, (int)value); break;
            case FaceupOption.skin_color: SuitupColorACC(ACCPart.SkinColor, (int)value); break;
            case FaceupOption.hair_color: SuitupColorACC(ACCPart.HairColor, (int)value); break;
            case FaceupOption.brow_color: SuitupColorACC(ACCPart.BrowColor, (int)value); break;
            case FaceupOption.beard_color: SuitupColorACC(ACCPart.BeardColor, (int)value); break;
            case FaceupOption.lash_color: SuitupColorACC(ACCPart.LashColor, (int)value); break;
            // BlendShape参数
            default: rolePresenter.headMesher.ApplyFaceupOptionOfBS(option, value); break;
        }
    }

    /// <summary>
    /// Reads the blend shape weight that headMesher holds for the option. ColorConfig is not
    /// consulted here.
    /// </summary>
    public float GetFaceupData(FaceupOption option) {
        return rolePresenter.headMesher.GetBSWeightByFaceupOption(option);
    }

    //颜色状态，需要外界获取值来判断自己数组上下值的合法性 下面两个Get方法配合使用
    public OneColorConfigData GetFaceupColorData(FaceupOption option) {
        // Finds the table entry that matches the color currently stored in runtimeRoleData for
        // this option and the role's sex. Options that are not colors log an error and return
        // null.
        switch (option) {
            case FaceupOption.pupil_color: return ColorConfig.Ins.GetColorData(ACCPart.PupilColor, runtimeRoleData.eyes_mix_color, rolePresenter.isMale);
            case FaceupOption.lips_color: return ColorConfig.Ins.GetColorData(ACCPart.LipsColor, runtimeRoleData.lips_mix_color, rolePresenter.isMale);
            case FaceupOption.skin_color: return ColorConfig.Ins.GetColorData(ACCPart.SkinColor, runtimeRoleData.skin_mix_color, rolePresenter.isMale);
            case FaceupOption.hair_color: return ColorConfig.Ins.GetColorData(ACCPart.HairColor, runtimeRoleData.hair_mix_color, rolePresenter.isMale);
            case FaceupOption.brow_color: return ColorConfig.Ins.GetColorData(ACCPart.BrowColor, runtimeRoleData.brow_mix_color, rolePresenter.isMale);
            case FaceupOption.beard_color: return ColorConfig.Ins.GetColorData(ACCPart.BeardColor, runtimeRoleData.beard_mix_color, rolePresenter.isMale);
            case FaceupOption.lash_color: return ColorConfig.Ins.GetColorData(ACCPart.LashColor, runtimeRoleData.lash_mix_color, rolePresenter.isMale);
        }
        DebugE.LogError($"此类型不支持获取颜色Data:{option}");
        return null;
    }

    /// <summary>
    /// Reverse of GetFaceupColorData: returns the entry's position in the list for this option and
    /// sex. Options that are not colors log an error and return -1.
    /// </summary>
    public int GetFaceupColorDataIndex(FaceupOption option, OneColorConfigData color) {
        switch (option) {
            case FaceupOption.pupil_color: return ColorConfig.Ins.GetColorDataIndex(ACCPart.PupilColor, color, rolePresenter.isMale);
            case FaceupOption.lips_color: return ColorConfig.Ins.GetColorDataIndex(ACCPart.LipsColor, color, rolePresenter.isMale);
            case FaceupOption.skin_color: return ColorConfig.Ins.GetColorDataIndex(ACCPart.SkinColor, color, rolePresenter.isMale);
            case FaceupOption.hair_color: return ColorConfig.Ins.GetColorDataIndex(ACCPart.HairColor, color, rolePresenter.isMale);
            case FaceupOption.brow_color: return ColorConfig.Ins.GetColorDataIndex(ACCPart.BrowColor, color, rolePresenter.isMale);
            case FaceupOption.beard_color: return ColorConfig.Ins.GetColorDataIndex(ACCPart.BeardColor, color, rolePresenter.isMale);
            case FaceupOption.lash_color: return ColorConfig.Ins.GetColorDataIndex(ACCPart.LashColor, color, rolePresenter.isMale);
        }
        DebugE.LogError($"此类型不支持获取颜色Index:{option}");
        return -1;
    }

    // 换装
    public void SetHairType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        // The busy check comes before the same-ID check, so while another change is running even a
        // request that would change nothing is answered with failure.
        if (isInChanging) {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }

        // -1 is replaced by the default hair, so this method removes hair only when that default
        // is itself -1.
        if (type == -1) {
            type = RoleConfiger.GetDefaultType(ACCPart.Hair, rolePresenter.isMale);
        }
        // When the ID equals the stored hair_type and forceSet is false, the callback receives
        // success with a null message and nothing is loaded.
        if (type == runtimeRoleData.hair_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        StartCoroutine(SetHairTypeAsync(type, forceSet, callback));
    }

    private IEnumerator SetHairTypeAsync(int type, bool forceSet = false, Action<bool, string> callback = null) {

        // The current mix color is copied before loading because the new hair part arrives with
        // its own material, and the saved color is applied to that part once it is registered. The
        // trailing true asks AsyncApplyOneACCPart to wait for deformation, which matters when
        // ACCPartE.IsDeformACC marks hair.
        var origin_mix_color = runtimeRoleData.hair_mix_color;
        //换装
        yield return StartCoroutine (AsyncApplyOneACCPart(ACCPart.Hair, type, (bool suc, string error) =>
        {
            // On success AsyncApplyOneACCPart has already stored the ID. For -1, however, its
            // removal path stores nothing, so this call is the only record.
            if (suc) {
                SetACCPartType(ACCPart.Hair, type);
            }
            //设置默认颜色属性 或者保留之前颜色属性
            if (type >= 0 && suc) {
                SetHairMixColor(origin_mix_color);
            }
            if (callback != null) {
                callback(suc, error);
            }
        }, true));

    }

    /// <summary>
    /// Unlike hair, clothes and pants, -1 is not swapped for a default here. It reaches
    /// AsyncApplyOneACCPart, which removes every glasses part, and the callback then stores -1.
    /// </summary>
    public void SetGlassesType(int type, bool forceSet = false, Action<bool, string> callback = null) {

        if (isInChanging) {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }

        if (type == runtimeRoleData.glasses_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        StartCoroutine(AsyncApplyOneACCPart(ACCPart.Glasses, type, (bool suc, string error) =>
        {
            if (suc) {
                SetACCPartType(ACCPart.Glasses, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        }));
    }

    /// <summary>
    /// Clothes take the default for -1, so calling this with -1 puts on the default clothes instead
    /// of leaving the slot empty.
    /// </summary>
    public void SetClothesType(int type, bool forceSet = false, Action<bool, string> callback = null) {

        if (isInChanging) {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }

        if (type == -1) {
            type = RoleConfiger.GetDefaultType(ACCPart.Clothes, rolePresenter.isMale);
        }
        if (type == runtimeRoleData.clothes_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        // CalcReject inside AsyncApplyOneACCPart may take off pants or a one-piece item and add
        // default companions. Those IDs are stored by that coroutine, and only the clothes ID is
        // stored here.
        StartCoroutine(AsyncApplyOneACCPart(ACCPart.Clothes, type, (bool suc, string error) =>
        {
            if (suc) {
                SetACCPartType(ACCPart.Clothes, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        }));
    }

    /// <summary>
    /// Same flow as glasses, compared against earrings_type. -1 takes off every earrings part.
    /// </summary>
    public void SetEarringsType(int type, bool forceSet = false, Action<bool, string> callback = null) {

        if (isInChanging) {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }

        if (type == runtimeRoleData.earrings_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        StartCoroutine(AsyncApplyOneACCPart(ACCPart.Earrings, type, (bool suc, string error) =>
        {
            if (suc) {
                SetACCPartType(ACCPart.Earrings, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        }));
    }

    /// <summary>
    /// Same flow as glasses, compared against headwear_type. -1 takes off every headwear part.
    /// </summary>
    public void SetHeadwearType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        if (isInChanging) {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }

        if (type == runtimeRoleData.headwear_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        StartCoroutine(AsyncApplyOneACCPart(ACCPart.Headwear, type, (bool suc, string error) =>
        {
            if (suc) {
                SetACCPartType(ACCPart.Headwear, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        }));
    }

    /// <summary>
    /// Same flow as glasses, compared against necklace_type. -1 takes off every necklace part.
    /// </summary>
    public void SetNecklaceType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        if (isInChanging) {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }

        if (type == runtimeRoleData.necklace_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        StartCoroutine(AsyncApplyOneACCPart(ACCPart.Necklace, type, (bool suc, string error) =>
        {
            if (suc) {
                SetACCPartType(ACCPart.Necklace, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        }));
    }

    /// <summary>
    /// Pants follow the clothes flow, with -1 swapped for the default, but the current ID is read
    /// from trousers_type.
    /// </summary>
    public void SetPantsType(int type, bool forceSet = false, Action<bool, string> callback = null) {

        if (isInChanging) {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }

        if (type == -1) {
            type = RoleConfiger.GetDefaultType(ACCPart.Pants, rolePresenter.isMale);
        }
        if (type == runtimeRoleData.trousers_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        StartCoroutine(AsyncApplyOneACCPart(ACCPart.Pants, type, (bool suc, string error) =>
        {
            if (suc) {
                SetACCPartType(ACCPart.Pants, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        }));
    }

    /// <summary>
    /// Same flow as glasses, compared against sockes_type. -1 takes off every socks part.
    /// </summary>
    public void SetSockesType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        if (isInChanging) {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }

        if (type == runtimeRoleData.sockes_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        StartCoroutine(AsyncApplyOneACCPart(ACCPart.Sockes, type, (bool suc, string error) =>
        {
            if (suc) {
                SetACCPartType(ACCPart.Sockes, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        }));
    }

    /// <summary>
    /// Same flow as glasses, compared against shoes_type. -1 takes off every shoes part.
    /// </summary>
    public void SetShoesType(int type, bool forceSet = false, Action<bool, string> callback = null) {

        if (isInChanging) {
            string error = "点击太快！上个正在更换中";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }
        if (type == runtimeRoleData.shoes_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        StartCoroutine(AsyncApplyOneACCPart(ACCPart.Shoes, type, (bool suc, string error) =>
        {
            if (suc) {
                SetACCPartType(ACCPart.Shoes, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        }));
    }

    public void SetSkinMixColor(float[] color) {
        //做经验检测数据，为低于6个设置一个默认值
        color = CheckFixColor(color);

        // The corrected array is stored first. The same 0 to 255 color then goes to both the head
        // and the body material, under the property names RoleConfiger gives for Head and Body.
        // Example: {200, 180, 160} is padded to {200, 180, 160, 255} and set as (0.784, 0.706,
        // 0.627, 1).
        runtimeRoleData.skin_mix_color = color;
        var tmpColor = new Vector4(color[0] / 255f, color[1] / 255f, color[2] / 255f, color[3] / 255f);
        FindPart(BodyPart.Head).SetVector(RoleConfiger.GetHeadShaderColorName(ACCPart.Head), tmpColor);
        FindPart(BodyPart.Body).SetVector(RoleConfiger.GetHeadShaderColorName(ACCPart.Body), tmpColor);
    }

    public void SetEyeMixColor(float[] color) {

        color = CheckFixColor(color);
        runtimeRoleData.eyes_mix_color = color;

        var part_eye_l = FindPart(BodyPart.EyeL);
        // Both eyes receive one color on _PupilColor. Unlike skin and hair it is not divided by
        // 255 here, and the conversion is left to ColorExpansion.
        var color_eye = Float2Color(color);
        part_eye_l.SetColor("_PupilColor", color_eye);

        var part_eye_r = FindPart(BodyPart.EyeR);
        part_eye_r.SetColor("_PupilColor", color_eye);

    }

    public void SetHairMixColor(float[] color) {

        // Nothing is stored or set when no hair part is registered, so a hair color chosen while
        // no hair is worn is not kept in runtimeRoleData.
        var part_hair = FindPart(BodyPart.Hair);
        if (part_hair != null) {
            color = CheckFixColor(color);
            runtimeRoleData.hair_mix_color = color;
            var tmpColor = new Vector4(color[0] / 255f, color[1] / 255f, color[2] / 255f, color[3] / 255f);
            part_hair.SetColor("_color_scale", tmpColor);
        }
    }

    public void SetBrowType(int type, bool forceSet = false, Action<bool, string> callback = null) {

        // Fails before anything else unless runtimeRoleData exists and both auto-brow arrays are
        // present and non-empty. The auto-brow path then reads elements 0 and 1 of each array.
        if (runtimeRoleData == null ||
            runtimeRoleData.auto_brow_offset == null || runtimeRoleData.auto_brow_offset.Length == 0 ||
            runtimeRoleData.auto_brow_scale == null || runtimeRoleData.auto_brow_scale.Length == 0) {
            string error = $"SetBrowType：用户数据错误";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            return;
        }
        // Any negative ID is replaced by the default brow for the role's sex. The -1 branch below
        // is reached only when that default is itself -1. It uses the generated auto-brow texture
        // with the role's own scale and offset instead of a bundle texture.
        if (type <= -1) {
            type = RoleConfiger.GetDefaultType(ACCPart.Brow, rolePresenter.isMale);
        }
        if (type == runtimeRoleData.brow_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }

        var matName = BodyPartConvert.ToString(BodyPart.Brow);
        var texNameOfMat = RoleConfiger.GetHeadShaderTexName(ACCPart.Brow);
        var newScale = Vector2.one;
        var newOffset = Vector2.zero;
        if (type == -1) {
            newScale = new Vector2(runtimeRoleData.auto_brow_scale[0], runtimeRoleData.auto_brow_scale[1]);
            newOffset = new Vector2(runtimeRoleData.auto_brow_offset[0], runtimeRoleData.auto_brow_offset[1]);
            var loadTex = runtimeRoleData.GetAutoBrow();
            if (loadTex == null) {
                var error = $"眉毛贴图丢失：GetAutoBrow()";
                DebugE.LogError(error);
                if (callback != null) {
                    callback(false, error);
                }
                return;
            }
            // Clamp stops the texture repeating where the scaled and offset coordinates leave the
            // 0 to 1 range.
            loadTex.wrapMode = TextureWrapMode.Clamp;
            //上贴图
            var rolePartCS = FindPart(BodyPart.Head);
            rolePartCS.SetTexture(texNameOfMat, loadTex);
            rolePartCS.SetTextureScale(texNameOfMat, newScale);
            rolePartCS.SetTextureOffset(texNameOfMat, newOffset);
            SetACCPartType(ACCPart.Brow, type);
            if (callback != null) {
                callback(true, null);
            }
        }
        else {
            // Bundle brows share one scale and offset from AssetsManager. The texture loads
            // asynchronously, so the ID is stored and the callback runs only when the load
            // returns, and a null texture fails without touching the material.
            newScale = AssetsManager.Ins.GetBrowScale();
            newOffset = AssetsManager.Ins.GetBrowOffset();
            RoleConfigLoader.LoadTexture2DFromLocalAB(ACCPart.Brow, type, (Texture2D loadTex) =>
            {
                if (loadTex == null) {
                    var error = $"眉毛贴图丢失：{ACCPart.Brow} {type}";
                    DebugE.LogError(error);
                    if (callback != null) {
                        callback(false, error);
                    }
                    return;
                }
                loadTex.wrapMode = TextureWrapMode.Clamp;
                //上贴图
                var rolePartCS = FindPart(BodyPart.Head);
                rolePartCS.SetTexture(texNameOfMat, loadTex);
                rolePartCS.SetTextureScale(texNameOfMat, newScale);
                rolePartCS.SetTextureOffset(texNameOfMat, newOffset);
                SetACCPartType(ACCPart.Brow, type);
                if (callback != null) {
                    callback(true, null);
                }
            });
        }
    }

    public void SetBeardType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        //胡子不支持捏脸
        if (type == runtimeRoleData.beard_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        SetHeadTextureACC(ACCPart.Beard, type, callback);
    }

    public void SetLashType(int type, bool forceSet = false, Action<bool, string> callback = null) {

        // Lashes resolve every negative ID to the default, so they are cleared only when that
        // default is negative.
        if (type < 0) {
            type = RoleConfiger.GetDefaultType(ACCPart.Lash, rolePresenter.isMale);
        }

        if (type == runtimeRoleData.lash_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        SetHeadTextureACC(ACCPart.Lash, type, callback);
    }

    public void SetCheekType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        // Same as beard: there is no default substitution, and a negative ID removes the cheek
        // texture.
        if (type == runtimeRoleData.cheek_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        SetHeadTextureACC(ACCPart.Cheek, type, callback);
    }

    public void SetEyelidType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        // Same as beard, compared against eyelid_type. A negative ID clears the eyelid texture.
        if (type == runtimeRoleData.eyelid_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        SetHeadTextureACC(ACCPart.Eyelid, type, callback);
    }

    public void SetSpotsType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        // Same as beard, compared against spots_type. A negative ID clears the spots texture.
        if (type == runtimeRoleData.spots_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        SetHeadTextureACC(ACCPart.Spots, type, callback);
    }

    public void SetMoleType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        // Compared against mole_type, then handled by SetHeadTextureACC like the other head
        // textures.
        if (type == runtimeRoleData.mole_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        var checkType = ACCPart.Mole;
        bool curHasAcc = type >= 0;
        bool belongTypeHasACC = ACCMap[checkType] >= 0;
        SetHeadTextureACC(checkType, type, callback);
    }

    public void SetEyeShadowType(int type, bool forceSet = false, Action<bool, string> callback = null) {

        // Compared against eyeShadow_type, then handled by SetHeadTextureACC. A negative ID clears
        // the eye shadow texture.
        if (type == runtimeRoleData.eyeShadow_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        var checkType = ACCPart.EyeShadow;
        SetHeadTextureACC(checkType, type, callback);
    }

    public void SetEyelinerType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        // Compared against eyeliner_type, then handled by SetHeadTextureACC. A negative ID clears
        // the eyeliner texture.
        if (type == runtimeRoleData.eyeliner_type && !forceSet) {
            if (callback != null) {
                callback(true, null);
            }
            return;
        }
        SetHeadTextureACC(ACCPart.Eyeliner, type, callback);
    }

    public void SetWallType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        // Handed to the room object. forceSet is not checked, so the room is asked every time, and
        // the ID is stored only when the room reports success.
        rolePresenter.roomer.SetWallType(type, (bool suc, string error) =>
        {
            if (!suc) {
                DebugE.LogError(error);
            }
            else {
                SetACCPartType(ACCPart.Wall, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        });
    }

    public void SetFloorType(int type, bool forceSet = false, Action<bool, string> callback = null) {
        // Same as walls: the room object does the work, and the floor ID is stored only on
        // success.
        rolePresenter.roomer.SetFloorType(type, (bool suc, string error) =>
        {
            if (!suc) {
                DebugE.LogError(error);
            }
            else {
                SetACCPartType(ACCPart.Floor, type);
            }
            if (callback != null) {
                callback(suc, error);
            }
        });
    }

    private void SetHeadTextureACC(ACCPart accType, int accID, Action<bool, string> callback = null) {
        // Each head texture accessory has a texture slot and a color vector on the shared head
        // material, and w of that vector is switched together with the texture. A non-negative ID
        // loads the texture asynchronously and stores the ID inside the load callback. A negative
        // ID clears the slot at once.
        var texNameOfMat = RoleConfiger.GetHeadShaderTexName(accType);
        var colorNameOfMat = RoleConfiger.GetHeadShaderColorName(accType);
        if (accID >= 0) {
            RoleConfigLoader.LoadTexture2DFromLocalAB(accType, accID, (Texture2D loadTex) =>
            {
                if (loadTex == null) {
                    var error = $"贴图丢失：{accType} {accID}";
                    DebugE.LogError(error);
                    if (callback != null) {
                        callback(false, error);
                    }
                    return;
                }
                loadTex.wrapMode = TextureWrapMode.Clamp;
                var rolePartCS = FindPart(BodyPart.Head);
                rolePartCS.SetTexture(texNameOfMat, loadTex);
                var tmpColor = rolePartCS.GetVector(colorNameOfMat);
                // w is raised to 1 only when it was 0, so an alpha set earlier by a color change
                // is kept. Example: (0.4, 0.2, 0.1, 0) becomes (0.4, 0.2, 0.1, 1).
                if (tmpColor.w == 0) {
                    tmpColor.w = 1;
                    rolePartCS.SetVector(colorNameOfMat, tmpColor);
                }
                SetACCPartType(accType, accID);
                if (callback != null) {
                    callback(true, null);
                }
            });
        }
        else {
            // Clearing sets the texture to null and w to 0 but keeps the RGB tint. Loading a
            // texture again later puts w back to 1 with the same tint.
            var rolePartCS = FindPart(BodyPart.Head);
            rolePartCS.SetTexture(texNameOfMat, null);
            var tmpColor = rolePartCS.GetVector(colorNameOfMat);
            tmpColor.w = 0;
            rolePartCS.SetVector(colorNameOfMat, tmpColor);
            SetACCPartType(accType, accID);
            if (callback != null) {
                callback(true, null);
            }
        }
    }

    //数值方式设置眼睛大小
    public void SetEyeScale(float scale) {
        // Both eyes receive the same offset and scale on _MainTex and _SecondTex, taken from
        // runtimeRoleData.eyes_offset and eyes_scale, each of which needs at least two entries.
        // The scale argument appears only in the log line.
        DebugE.LogError("SetEyeScale: " + scale);
        var part_eye_l = FindPart(BodyPart.EyeL);
        part_eye_l.SetTextureOffset("_MainTex", new Vector2(runtimeRoleData.eyes_offset[0], runtimeRoleData.eyes_offset[1]));
        part_eye_l.SetTextureScale("_MainTex", new Vector2(runtimeRoleData.eyes_scale[0], runtimeRoleData.eyes_scale[1]));
        part_eye_l.SetTextureOffset("_SecondTex", new Vector2(runtimeRoleData.eyes_offset[0], runtimeRoleData.eyes_offset[1]));
        part_eye_l.SetTextureScale("_SecondTex", new Vector2(runtimeRoleData.eyes_scale[0], runtimeRoleData.eyes_scale[1]));

        var part_eye_r = FindPart(BodyPart.EyeR);
        part_eye_r.SetTextureOffset("_MainTex", new Vector2(runtimeRoleData.eyes_offset[0], runtimeRoleData.eyes_offset[1]));
        part_eye_r.SetTextureScale("_MainTex", new Vector2(runtimeRoleData.eyes_scale[0], runtimeRoleData.eyes_scale[1]));
        part_eye_r.SetTextureOffset("_SecondTex", new Vector2(runtimeRoleData.eyes_offset[0], runtimeRoleData.eyes_offset[1]));
        part_eye_r.SetTextureScale("_SecondTex", new Vector2(runtimeRoleData.eyes_scale[0], runtimeRoleData.eyes_scale[1]));
    }

    /// <summary>
    /// 单个配饰换装统一入口：内部会处理是否需要自动调整PutOn与SMRDeform 注意：当前已经换装的其他部件依旧已经完成!!!（如果当前是裤子，那裤子和衣服都会完成换装 ; 后置换装不会改变前置换装,如果当前是衣服那裤子还是裤子）
    /// </summary>
    /// <param name="type"></param>
    /// <param name="ID"></param>
    /// <param name="callback"></param>
    /// <param name="needWaitDeform"></param>
    /// <returns></returns>
    private IEnumerator AsyncApplyOneACCPart(ACCPart type, int ID, Action<bool, string> callback, bool needWaitDeform = false) {
        string error = "";
        // IDs below -1 fail without touching isInChanging. -1 removes every registered part of
        // this type and reports success without storing -1, so the mesh setters store it in their
        // own callback.
        if (ID < -1) {
            error = "ID < -1";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            yield break;
        }
        if (ID == -1) {
            //除去之前的，不向后面装
            RemoveBodyPartByType(type);
            if (callback != null) {
                callback(true, error);
            }
            yield break;
        }

        // From here until every exit below, the busy flag is set. Each failure path clears it
        // before it returns.
        isInChanging = true;

        var accType = ACCPartE.GetTypeOfACC(type);
        var accName = BraneRex.CSharp.convertToString(type);
        if (accType == TypeOfACC.Mesh) {
            // The loader callback is turned into a flag so the coroutine can yield until the
            // prefab is available.
            bool loadDone = false;
            GameObject loadOBJ = null;
            //先加载bundle AB 所有包AB内所有资源
            RoleConfigLoader.LoadACCPartFromLocalAB(type, ID, (GameObject newObj) =>
            {
                //这一步，暂且认为是不耗时的，因为接下去的逻辑需要依赖它，它不能异步
                loadOBJ = newObj;
                loadDone = true;
            });

            yield return new WaitUntil(() => loadDone);

            // A null prefab means nothing could be loaded. The bundle for this type and ID is
            // unloaded, and nothing on the role has changed yet.
            if (loadOBJ == null) {
                error = $"本地没有[{accName}{ID}]部件";
                DebugE.LogError(error);
                //加载新的部件都失败了，直接return
                Destroy(loadOBJ);
                UnloadBundle(type, ID);
                if (callback != null) {
                    callback(false, error);
                }
                isInChanging = false;
                yield break;
            }


            // The prefab is first instantiated under the presenter and only moved under meshs_root
            // after its renderer is built. A prefab without OneRolePart is destroyed together with
            // its bundle.
            var insObj = Instantiate(loadOBJ, rolePresenter.transform);
            var rolePartCS = insObj.GetComponent<OneRolePart>();
            if (rolePartCS == null) {
                error = $"此组件{insObj.name}组装有误";
                DebugE.LogError(error);
                Destroy(insObj);
                Destroy(loadOBJ);
                UnloadBundle(type, ID);
                if (callback != null) {
                    callback(false, error);
                }
                isInChanging = false;
                yield break;
            }

            //换装这块，修改一个部位，可能会需要另一个部位需要修改
            //例如 包含上衣，肯定有下衣，需要修改下衣，要不然下衣显示不
            //下衣包含裤子，肯定有上衣，需要修改上衣
            //另外，要先计算出依赖全局，然后同时加载

            //计算剔除 和 添加
            var need_remove_parts = new List<OneRolePart>();
            var need_add_accs = new List<OneACCData>();
            // CalcReject runs before the new part joins roleParts, so it compares only against the
            // worn parts and the new part never appears in its own removal list.
            CalcReject(rolePartCS, out need_remove_parts, out need_add_accs);
            //按照优先级执行
            //加载mat、texture、dynamicBone 构造一个SMR


            bool smr_build_done = false;
            bool smr_build_suc = false;
            // AutoBuildSMR may call back in the same frame, or later for deformed parts, and the
            // flags let both cases be awaited the same way. needWaitDeform is passed through so
            // hair can hold the callback until its deformation ends.
            AutoBuildSMR(rolePartCS, (bool suc) =>
            {
                smr_build_suc = suc;
                smr_build_done = true;
            }, needWaitDeform);

            yield return new WaitUntil(() => smr_build_done);

            if (!smr_build_suc) {
                error = $"smr_build_suc: false";
                DebugE.LogError(error);
                Destroy(insObj);
                Destroy(loadOBJ);
                UnloadBundle(type, ID);
                if (callback != null) {
                    callback(false, error);
                }
                isInChanging = false;
                yield break;
            }
            // The part joins roleParts only after its renderer is built, so FindPart never returns
            // a part that is half built.
            AddRolePart(rolePartCS);
            insObj.name = $"{accName}_{ID}";
            UnitySE.SetParentForce(insObj, rolePresenter.meshs_root);

            //应用
            bool other_build_done = false;
            bool other_build_suc = false;

            // Default companions, such as pants after a one-piece item is replaced, are applied
            // without reject checks. The batch coroutine is awaited, and the extra WaitUntil
            // checks the flag set by its callback.
            yield return StartCoroutine(AsyncApplyACCPartsWithoutReject(need_add_accs, (bool suc) =>
            {
                other_build_suc = suc;
                other_build_done = true;
            }));
            yield return new WaitUntil(() => other_build_done);

            // The new renderer, created disabled, is shown only now. The parts it displaces are
            // removed after that, so the old look stays until the new part and its companions are
            // in place. Each removed part's type is stored as -1, and this includes the old part
            // of the same type, which the final SetACCPartType below overwrites with the new ID.
            rolePartCS.partRenderer.enabled = true;
            for (int i = 0; i < need_remove_parts.Count; i++) {
                //这些属性类别剔除的同时，ID和位置等属性一并刷新。
                SetACCPartType(need_remove_parts[i].partType.ToACCPart(), -1);
                RemoveBodyPart(need_remove_parts[i]);
            }
            //后续一些需要应用需要更新的装备数据
            for (int i = 0; i < need_add_accs.Count; i++) {
                SetACCPartType(need_add_accs[i].type, need_add_accs[i].ID);
            }

            // The body material takes its upper or lower mask from the new part. CalcReject has
            // already cleared the masks of the clothes or pants it removed.
            SetBodyTransMask(rolePartCS);
        }
        else if (accType == TypeOfACC.Texture) {
            //注意这个回调同步转异步，因为只需要异步接口
            bool done = false;
            // The texture setters report through a callback, possibly after an asynchronous load,
            // and this adapter turns that into a flag the coroutine can yield on. forceSet is true
            // so the same-ID shortcut never skips the work.
            bool success = true;
            Action<bool, string> applyTextureCallback = (bool suc, string err) =>
            {
                success = suc;
                error = err;
                done = true;
            };
            SuitupTextureACC(type, ID, true, applyTextureCallback);

            yield return new WaitUntil(() => done);

            if (!success) {
                DebugE.LogError(error);
                if (callback != null) {
                    callback(false, error);
                }
                isInChanging = false;
                yield break;
            }
        }
        else if (accType == TypeOfACC.Color) {
            //立即执行
            SuitupColorACC(type, ID, true);
        }

        //更新一下实时的ACCMap 表示那个部件即将穿上，剔除的只会在roleParts里面没有，确依旧保存数据
        SetACCPartType(type, ID);

        // The flag is cleared before the callback, so code run from the callback can start another
        // change.
        isInChanging = false;
        if (callback != null) {
            callback(true, error);
        }
    }

    /// <summary>
    /// Variant used for batches and companions. It runs no CalcReject, adds no companions, and does
    /// not wait for deformation. -1 means removal only for mesh accessories; texture and color IDs
    /// of -1 go to SuitupTextureACC or SuitupColorACC, which swap in the default.
    /// </summary>
    private IEnumerator AsyncApplyOneACCPartWithoutReject(ACCPart type, int ID, Action<bool, string> callback) {
        string error = "";
        if (ID < -1) {
            error = "ID < -1";
            DebugE.LogError(error);
            if (callback != null) {
                callback(false, error);
            }
            yield break;
        }

        isInChanging = true;

        var accType = ACCPartE.GetTypeOfACC(type);
        var accName = BraneRex.CSharp.convertToString(type);
        if (accType == TypeOfACC.Mesh) {
            if (ID == -1) {
                //除去之前的，不向后面装
                RemoveBodyPartByType(type);
                isInChanging = false;
                if (callback != null) {
                    callback(true, error);
                }
                yield break;
            }

            bool loadDone = false;
            GameObject loadOBJ = null;
            //先加载bundle AB 所有包AB内所有资源
            RoleConfigLoader.LoadACCPartFromLocalAB(type, ID, (GameObject newObj) =>
            {
                //这一步，暂且认为是不耗时的，因为接下去的逻辑需要依赖它，它不能异步
                loadOBJ = newObj;
                loadDone = true;
            });

            yield return new WaitUntil(() => loadDone);

            if (loadOBJ == null) {
                error = $"本地没有[{accName}{ID}]部件";
                DebugE.LogError(error);
                //加载新的部件都失败了，直接return
                Destroy(loadOBJ);
                UnloadBundle(type, ID);
                if (callback != null) {
                    callback(false, error);
                }
                isInChanging = false;
                yield break;
            }


            var insObj = Instantiate(loadOBJ, rolePresenter.transform);
            var rolePartCS = insObj.GetComponent<OneRolePart>();
            if (rolePartCS == null) {
                error = $"此组件{insObj.name}组装有误";
                DebugE.LogError(error);
                Destroy(insObj);
                Destroy(loadOBJ);
                UnloadBundle(type, ID);
                if (callback != null) {
                    callback(false, error);
                }
                isInChanging = false;
                yield break;
            }

            bool smr_build_done = false;
            bool smr_build_suc = false;
            // Deformation is not awaited here, so a deformed part can become visible before its
            // deformation finishes.
            AutoBuildSMR(rolePartCS, (bool suc) =>
            {
                smr_build_suc = suc;
                smr_build_done = true;
            }, false);

            yield return new WaitUntil(() => smr_build_done);

            if (!smr_build_suc) {
                error = $"smr_build_suc: false";
                DebugE.LogError(error);
                Destroy(insObj);
                Destroy(loadOBJ);
                UnloadBundle(type, ID);
                if (callback != null) {
                    callback(false, error);
                }
                isInChanging = false;
                yield break;
            }
            AddRolePart(rolePartCS);
            insObj.name = $"{accName}_{ID}";
            UnitySE.SetParentForce(insObj, rolePresenter.meshs_root);
            // The renderer is shown and the mask applied at once, because this variant has no
            // displaced parts to remove afterwards.
            rolePartCS.partRenderer.enabled = true;
            SetBodyTransMask(rolePartCS);

        }
        else if (accType == TypeOfACC.Texture) {
            //注意这个回调同步转异步，因为只需要异步接口
            bool done = false;
            bool success = true;
            Action<bool, string> applyTextureCallback = (bool suc, string err) =>
            {
                success = suc;
                error = err;
                done = true;
            };
            SuitupTextureACC(type, ID, true, applyTextureCallback);

            yield return new WaitUntil(() => done);

            if (!success) {
                DebugE.LogError(error);
                if (callback != null) {
                    callback(false, error);
                }
                isInChanging = false;
                yield break;
            }
        }
        else if (accType == TypeOfACC.Color) {
            //立即执行
            SuitupColorACC(type, ID, true);
        }

        //更新一下实时的ACCMap 表示那个部件即将穿上，剔除的只会在roleParts里面没有，确依旧保存数据
        SetACCPartType(type, ID);

        isInChanging = false;
        if (callback != null) {
            callback(true, error);
        }
    }

    private IEnumerator AsyncApplyACCPartsWithoutReject(List<OneACCData> need_add_parts, Action<bool> callback = null) {

        // Splits the list into mesh, texture and color groups. Each group runs in parallel, and
        // the next group starts only after the current one has settled. Entries of any other
        // category are dropped. The callback always reports true, so failures show only in the log
        // and in the repair attempts.
        List<OneACCData> newMeshParts = new List<OneACCData>();
        List<OneACCData> textureAccs = new List<OneACCData>();
        List<OneACCData> colorAccs = new List<OneACCData>();
        for (int i = 0; i < need_add_parts.Count; i++) {
            var type = need_add_parts[i].type;
            var accType = ACCPartE.GetTypeOfACC(type);
            if (accType == TypeOfACC.Mesh) {
                newMeshParts.Add(need_add_parts[i]);
            }
            else if (accType == TypeOfACC.Texture) {
                textureAccs.Add(need_add_parts[i]);
            }
            else if (accType == TypeOfACC.Color) {
                colorAccs.Add(need_add_parts[i]);
            }
        }
        // index counts finished entries, including those finished through a retry, and WaitUntil
        // compares it with the group size. An empty group passes at once because 0 equals 0.
        // Example: three meshes where one fails and its default retry also fails still end with
        // index 3.
        int length = newMeshParts.Count;
        int index = 0;
        bool fixCloth = false;
        for (int i = 0; i < length; i++) {
            var tmpType = newMeshParts[i].type;
            var tmpID = newMeshParts[i].ID;

            StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpID, (bool suc, string err) =>
            {
                // A failed entry is retried once with the default ID for the role's sex. index
                // advances only after the retry returns, whether it succeeded or not. tmpType and
                // tmpID are declared inside the loop body, so each lambda captures its own values.
                if (suc == false) {
                    //修复该部件
                    int tmpDefaultID = RoleConfiger.GetDefaultType(tmpType, rolePresenter.isMale);
                    StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpDefaultID, (bool suc2, string err2) =>
                        {
                            //如果衣服都有问题了，那裤子默认值肯定也有问题
                            if (tmpType == ACCPart.Clothes) {
                                // A clothes failure sets fixCloth regardless of the retry's
                                // outcome.
                                fixCloth = true;
                            }
                            index++;
                            if (suc2) {
                                DebugE.LogErrorFormat("自动修复 {0}_{1} 为 {0}_{2}", tmpType, tmpID, tmpDefaultID);
                            }
                        }));
                }
                else {
                    index++;
                }
            }));
        }

        yield return new WaitUntil(() => index == length);

        // When clothes needed repair, default pants are applied as well. This coroutine is started
        // without waiting for it, so it may still be running when the textures begin.
        if (fixCloth) {
            //修复裤子
            var tmpType = ACCPart.Pants;
            int tmpDefaultID = RoleConfiger.GetDefaultType(tmpType, rolePresenter.isMale);
            StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpDefaultID, (bool suc2, string err2) =>
            {
                if (suc2) {
                    DebugE.LogErrorFormat("自动修复 {0} 为 {0}_{1}", tmpType, tmpDefaultID);
                }
            }));
        }

        // Textures start only after every mesh has settled, so head texture writes land on the
        // head part that is registered by then.
        length = textureAccs.Count;
        index = 0;
        for (int i = 0; i < length; i++) {
            var tmpType = textureAccs[i].type;
            var tmpID = textureAccs[i].ID;



            StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpID, (bool suc, string err) =>
            {
                if (suc == false) {
                    //修复该部件
                    int tmpDefaultID = RoleConfiger.GetDefaultType(tmpType, rolePresenter.isMale);
                    StartCoroutine(AsyncApplyOneACCPartWithoutReject(tmpType, tmpDefaultID, (bool suc2, string err2) =>
                        {
                            index++;
                            if (suc2) {
                                DebugE.LogErrorFormat("自动修复 {0}_{1} 为 {0}_{2}", tmpType, tmpID, tmpDefaultID);
                            }
                        }));
                }
                else {
                    index++;
                }
            }));
        }

        yield return new WaitUntil(() => index == length);

        //颜色部件在贴图部件之后应用
        length = colorAccs.Count;
        // Colors run last, after the textures they tint. A color failure is not retried, and every
        // color counts as finished when its coroutine calls back.
        index = 0;
        for (int i = 0; i < length; i++) {
            StartCoroutine(AsyncApplyOneACCPartWithoutReject(colorAccs[i].type, colorAccs[i].ID, (bool suc, string err) =>
            {
                index++;
            }));
        }
        yield return new WaitUntil(() => index == length);

        if (callback != null) {
            callback(true);
        }
    }

    // 剔除 和 附带试穿
    private void CalcReject(OneRolePart rolePartCS, out List<OneRolePart> need_remove_parts, out List<OneACCData> need_add_accs) {
        //拷贝一份List，预防万一
        var rolePartCopy = new List<OneRolePart>();
        // Classifies every worn part against the new one, in this order: same body part; excluded
        // by the new part; rejected by the new part for its exact ID; an old part that excludes
        // the new part's type; an old part that rejects the new part's exact ID. A match on any
        // rule puts the worn part in need_remove_parts, and parts matching none go to
        // rolePartCopy, the set that stays.
        need_remove_parts = new List<OneRolePart>();
        need_add_accs = new List<OneACCData>();

        for (int i = 0; i < rolePresenter.roleParts.Count; i++) {
            if (rolePresenter.roleParts[i].partType == rolePartCS.partType) {
                need_remove_parts.Add(rolePresenter.roleParts[i]);
                continue;
            }
            bool needRejectByExclusive = false;
            // exclusParts names whole body parts, so any worn part of such a type goes, whatever
            // its ID.
            if (rolePartCS.exclusParts != null)
                for (int j = 0; j < rolePartCS.exclusParts.Length; j++) {
                    if (rolePresenter.roleParts[i].partType == rolePartCS.exclusParts[j]) {
                        need_remove_parts.Add(rolePresenter.roleParts[i]);
                        needRejectByExclusive = true;
                        break;
                    }
                }
            if (needRejectByExclusive) {
                continue;
            }
            else {
                //当前部件剔除部件
                if (rolePartCS.rejectParts != null)
                    for (int j = 0; j < rolePartCS.rejectParts.Length; j++) {
                        //不兼容当前部位的部件，剔除掉
                        if (rolePresenter.roleParts[i].partType == rolePartCS.rejectParts[j].bodyPart && rolePresenter.roleParts[i].partID == rolePartCS.rejectParts[j].type) {
                            need_remove_parts.Add(rolePresenter.roleParts[i]);
                            needRejectByExclusive = true;
                            break;
                        }
                    }
                // rejectParts pairs a body part with one ID, so only that exact item is removed.
                // Example: a rule for Hair with type 4 removes hair 4 and leaves hair 5.
                if (needRejectByExclusive) {
                    continue;
                }
                else {
                    //被动吊起以前部件
                    if (rolePresenter.roleParts[i].exclusParts != null)
                        for (int j = 0; j < rolePresenter.roleParts[i].exclusParts.Length; j++) {
                            //以前部件与当前部件互斥
                            if (rolePartCS.partType == rolePresenter.roleParts[i].exclusParts[j]) {
                                need_remove_parts.Add(rolePresenter.roleParts[i]);
                                needRejectByExclusive = true;
                                break;
                            }
                        }
                    // The last two rules look from the worn part's side. A worn item that excludes
                    // Pants is itself removed when pants are put on.
                    if (needRejectByExclusive) {
                        continue;
                    }
                    else {
                        //没有剔除以前部件
                        if (rolePresenter.roleParts[i].rejectParts != null) {
                            for (int j = 0; j < rolePresenter.roleParts[i].rejectParts.Length; j++) {
                                //以前部件剔除当前部件
                                if (rolePartCS.partType == rolePresenter.roleParts[i].rejectParts[j].bodyPart && rolePartCS.partID == rolePresenter.roleParts[i].rejectParts[j].type) {
                                    need_remove_parts.Add(rolePresenter.roleParts[i]);
                                    needRejectByExclusive = true;
                                    break;
                                }
                            }
                        }
                        if (!needRejectByExclusive) {
                            //最终这个部件被保留
                            rolePartCopy.Add(rolePresenter.roleParts[i]);
                        }
                    }
                }

            }
        }

        // Masks of removed clothes or pants are cleared on the body now, before the new part is
        // built. SetBodyTransMask ignores every other type.
        for (int i = 0; i < need_remove_parts.Count; i++) {
            SetBodyTransMask(need_remove_parts[i].partType, null);
        }


        //附带穿衣逻辑 比如，下衣穿上，可能上衣被剔除掉了，那就需要一件默认上衣应用到上衣位置，切随下衣位置变化而变化（之前可能是长裙，长裙被脱下衣给剔除了，领了一件上衣，那么随着脱下衣剔除去除，上衣还是长裙）
        BodyPart[] checkTypes = new BodyPart[] { BodyPart.Clothes, BodyPart.Pants, BodyPart.Hair };
        // Clothes, pants and hair must stay covered after the change. For each of them other than
        // the new part's own type, with a default ID of 0 or more, a default is queued. No default
        // is queued when a kept part has that type, excludes it or rejects exactly that default
        // ID, or when the new part excludes it or rejects that default.
        for (int i = 0; i < checkTypes.Length; i++) {
            if (checkTypes[i] != rolePartCS.partType) {
                int defaultType = RoleConfiger.GetDefaultType(checkTypes[i].ToACCPart(), rolePresenter.isMale);
                if (defaultType < 0) {
                    continue;
                }
                bool hasType = false;
                for (int j = rolePartCopy.Count - 1; j >= 0; j--) {
                    if (rolePartCopy[j].partType == checkTypes[i]) {
                        hasType = true;
                        break;
                    }
                    else {
                        if (rolePartCopy[j].exclusParts != null) {
                            for (int i2 = 0; i2 < rolePartCopy[j].exclusParts.Length; i2++) {
                                if (rolePartCopy[j].exclusParts[i2] == checkTypes[i]) {
                                    hasType = true;
                                    break;
                                }
                            }
                            if (hasType) {
                                break;
                            }
                        }
                        if (rolePartCopy[j].rejectParts != null) {
                            for (int i2 = 0; i2 < rolePartCopy[j].rejectParts.Length; i2++) {
                                if (checkTypes[i] == rolePartCopy[j].rejectParts[i2].bodyPart && defaultType == rolePartCopy[j].rejectParts[i2].type) {
                                    hasType = true;
                                    break;
                                }
                            }
                            if (hasType) {
                                break;
                            }
                        }

                    }
                }
                // Example: a worn Clothes item excludes Pants and is replaced by a Clothes item
                // that does not. The old item goes as the same body part, no kept part covers
                // Pants, and the new item does not exclude Pants, so the default pants are queued.
                // If the new item excluded Pants, nothing would be queued for Pants.
                if (!hasType) {
                    if (rolePartCS.exclusParts != null) {
                        for (int j = 0; j < rolePartCS.exclusParts.Length; j++) {
                            if (checkTypes[i] == rolePartCS.exclusParts[j]) {
                                hasType = true;
                                break;
                            }
                        }
                    }
                    if (!hasType) {
                        if (rolePartCS.rejectParts != null) {
                            for (int j = 0; j < rolePartCS.rejectParts.Length; j++) {
                                if (checkTypes[i] == rolePartCS.rejectParts[j].bodyPart && defaultType == rolePartCS.rejectParts[j].type) {
                                    hasType = true;
                                    break;
                                }
                            }
                        }
                        if (!hasType) {
                            need_add_accs.Add(new OneACCData(checkTypes[i].ToACCPart(), defaultType));
                        }
                    }
                }

            }
        }
    }

    /// <summary>
    /// 装备换装数据，由于某些配饰可以初始化自动换装（如玩家初始化的易拉罐A）
    /// </summary>
    /// <param name="type"></param>
    /// <param name="ID"></param>
    private void SetACCPartType(ACCPart type, int ID) {
        // The only place where an applied ID is stored. It updates both ACCMap, which
        // AutoSuitupAll compares against, and runtimeRoleData. -1 is allowed and means nothing is
        // worn; anything lower is logged and ignored.
        if (ID < -1) {
            DebugE.LogError("UpdateACCPartType 不允许设置小于-1的ID");
            return;
        }
        ACCMap[type] = ID;
        runtimeRoleData.SetACCPartType(type, ID);
    }

    //单个部位自动组合
    private void AutoBuildSMR(OneRolePart rolePartCS, Action<bool> callback, bool needWaitDeform = false) {
        //此处需要知道四件装备的名
        rolePartCS.Init(rolePresenter);
        // Dynamic bones are used only when the part has both a dynamicBone block and its boneRoot.
        // The same flag later decides where bones are looked up.
        bool hasDynamicBone = rolePartCS.dynamicBone != null && rolePartCS.dynamicBone.boneRoot != null;

        //dynamicBone
        try {
            // An exception while wiring dynamic bones is logged and reported as failure through
            // the callback.
            if (hasDynamicBone) {
                AutoBuildDynamicBone(rolePartCS);
            }
        }
        catch (Exception e) {
            DebugE.LogException(e);
            if (callback != null) {
                callback(false);
            }
        }

        //构造一个smr
        LayerE.SetLayer(rolePartCS.transform, 9, false);

        // LayerE has just put the part on layer 9, before its renderer exists. Deform accessories
        // build asynchronously, while the others build at once and call back in the same frame.
        if (ACCPartE.IsDeformACC(rolePartCS.partType.ToACCPart())) {
            //需要破环结构的部件 使用Deform构造SMR
            StartCoroutine(BuildDeformSMR(rolePartCS, hasDynamicBone, callback, needWaitDeform));
        }
        else {
            //默认SMR构造
            bool suc = BuildDefaultSMR(rolePartCS, hasDynamicBone);
            if (callback != null) {
                callback(suc);
            }
        }
    }

    private void AutoBuildDynamicBone(OneRolePart rolePartCS) {
        // Returns silently unless the part has a dynamicBone block, a boneRoot with m_Root set,
        // and a pinkerBone. The pinker bone is then moved under the skeleton bone named by
        // pinkerParent, so the chain follows that bone.
        if (rolePartCS.dynamicBone == null) {
            return;
        }
        DynamicBone tmpBone = rolePartCS.dynamicBone.boneRoot;
        if (tmpBone == null) {
            return;
        }
        if (rolePartCS.dynamicBone.pinkerBone == null) {
            return;
        }
        if (tmpBone.m_Root == null) {
            return;
        }
        //安置mdRoot
        UnitySE.SetParentForce(rolePartCS.dynamicBone.pinkerBone.gameObject, rolePresenter.bonesMap[rolePartCS.dynamicBone.pinkerParent]);
        //装载colliders
        if (rolePartCS.dynamicBone.colliders != null) {
            // Each collider is added as a component on the skeleton bone named by pinkerName, and
            // its reference is stored back into the part's collider data. Direction and bound are
            // copied by enum name, so the part's enums need member names that match DynamicBone's.
            // Plane colliders get direction, bound and centre; the other colliders also get height
            // and radius.
            for (int i = 0; i < rolePartCS.dynamicBone.colliders.Length; i++) {
                var colliderCS = rolePartCS.dynamicBone.colliders[i];
                if (colliderCS.isPlaneCollider) {
                    colliderCS.collider = rolePresenter.bonesMap[colliderCS.pinkerName].gameObject.AddComponent<DynamicBonePlaneCollider>();
                    var tmpCollider = (DynamicBonePlaneCollider)colliderCS.collider;
                    tmpCollider.m_Direction = BraneRex.CSharp.convertToEnum<DynamicBoneColliderBase.Direction>(BraneRex.CSharp.convertToString(colliderCS.colliderDirection));
                    tmpCollider.m_Bound = BraneRex.CSharp.convertToEnum<DynamicBoneColliderBase.Bound>(BraneRex.CSharp.convertToString(colliderCS.colliderBound));
                    tmpCollider.m_Center = colliderCS.colliderCenter;
                }
                else {
                    colliderCS.collider = rolePresenter.bonesMap[colliderCS.pinkerName].gameObject.AddComponent<DynamicBoneCollider>();
                    var tmpCollider = (DynamicBoneCollider)colliderCS.collider;
                    tmpCollider.m_Direction = BraneRex.CSharp.convertToEnum<DynamicBoneColliderBase.Direction>(BraneRex.CSharp.convertToString(colliderCS.colliderDirection));
                    tmpCollider.m_Bound = BraneRex.CSharp.convertToEnum<DynamicBoneColliderBase.Bound>(BraneRex.CSharp.convertToString(colliderCS.colliderBound));
                    tmpCollider.m_Center = colliderCS.colliderCenter;
                    tmpCollider.m_Height = colliderCS.height;
                    tmpCollider.m_Radius = colliderCS.radius;
                }
                // Every collider is appended to the bone root's m_Colliders list, which the
                // DynamicBone chain reads for collisions.
                tmpBone.m_Colliders.Add(colliderCS.collider);
            }
        }
    }

    //普通构造SMR方式
    private bool BuildDefaultSMR(OneRolePart rolePartCS, bool hasDynamicBone) {
        try {
            //构造一个smr
            var smr = rolePartCS.gameObject.AddComponent<SkinnedMeshRenderer>();
            // The renderer is created disabled. AsyncApplyOneACCPart and its batch variant enable
            // it once the part is registered.
            smr.enabled = false;
            rolePartCS.partRenderer = smr;
            var matRes = new List<Material>();
            if (rolePartCS.materials != null) {
                for (int i = 0; i < rolePartCS.materials.Length; i++) {
                    bool needFix = false;
                    Shader resFindShader = null;
                    // A null material, or one showing Unity's error shader, is repaired with the
                    // part's default shader from RoleConfiger. If there is none, that slot is left
                    // out, so the renderer can end with fewer materials than the part lists.
                    // Working materials have their shader looked up again by name through
                    // ShaderManager.
                    if (rolePartCS.materials[i] == null) {
                        DebugE.LogError($"材质丢失：{smr.name}的第{i}个材质");
                        needFix = true;
                    }
                    else if ("Hidden/InternalErrorShader" == rolePartCS.materials[i].shader.name) {
                        DebugE.LogError($"Shader丢失：{smr.name}");
                        needFix = true;
                    }
                    if (needFix) {
                        var tmpFindShader = RoleConfiger.GetDefaultShader(rolePartCS.partType.ToACCPart());
                        if (tmpFindShader == null) {
                            DebugE.LogError($"Shader无法自动修复：{rolePartCS.partType}");
                            continue;
                        }
                        else {
                            resFindShader = tmpFindShader;
                        }
                    }
                    else {
                        resFindShader = ShaderManager.Ins.Find(rolePartCS.materials[i].shader.name);
                    }
                    if (rolePartCS.materials[i] == null) {
                        // A null slot gets a new material on the shader that was found, written
                        // back into the part's own array.
                        rolePartCS.materials[i] = new Material(resFindShader);
                    }
                    rolePartCS.materials[i].shader = resFindShader;
                    matRes.Add(rolePartCS.materials[i]);
                }
            }
            smr.rootBone = rolePresenter.bonesMap[rolePartCS.rootBone_name];
            smr.materials = matRes.ToArray();
            smr.sharedMesh = rolePartCS.mesh;
            var boneRes = new List<Transform>();
            // Without a dynamic bone, every bone comes from the role skeleton by name. With one,
            // the part's own chain is tried first and the skeleton second. Missing bones are
            // logged and skipped, which shortens the bones array, and an exception at any step
            // makes the method return false.
            for (int i = 0; i < rolePartCS.bones_name.Length; i++) {
                var tmpName = rolePartCS.bones_name[i];
                if (!hasDynamicBone) {
                    //无DynamicBone情况下的SMR装载
                    if (rolePresenter.bonesMap.ContainsKey(tmpName)) {
                        boneRes.Add(rolePresenter.bonesMap[tmpName]);
                    }
                    else {
                        DebugE.LogErrorFormat("{0}组装有误:找不到骨骼：{1}", rolePartCS.name, tmpName);
                    }
                    continue;
                }
                var tmpTrans = rolePartCS.dynamicBone.GetBone(tmpName);
                if (tmpTrans != null) {
                    boneRes.Add(tmpTrans);
                }
                else {
                    //不保险的方法，问审美：他们自己能否保证一定是此种组装方式，暂时无法判断
                    if (rolePresenter.bonesMap.ContainsKey(tmpName)) {
                        boneRes.Add(rolePresenter.bonesMap[tmpName]);
                    }
                    else {
                        DebugE.LogErrorFormat("{0}组装有误:找不到骨骼：{1}", rolePartCS.name, tmpName);
                    }
                }
            }
            smr.bones = boneRes.ToArray();
            return true;
        }
        catch (Exception e) {
            DebugE.LogErrorFormat("{0}组装有误:{1} /n{2}", rolePartCS.name, e.Message, e.StackTrace);
            return false;
        }
    }

    private IEnumerator BuildDeformSMR(OneRolePart rolePartCS, bool hasDynamicBone, Action<bool> callback, bool needWaitDeform = false) {
        // C# does not allow yield return inside a try block that has a catch. The setup therefore
        // runs in the try, deformation is reported through deformDone, and the wait happens after
        // the block. Broken materials are dropped rather than repaired, and shaders are found
        // again with Shader.Find.
        var smr = rolePartCS.gameObject.AddComponent<SkinnedMeshRenderer>();
        bool deformDone = false;
        try {
            //构造一个smr
            smr.enabled = false;
            rolePartCS.partRenderer = smr;
            var matRes = new List<Material>();

            if (rolePartCS.materials != null) {
                for (int i = 0; i < rolePartCS.materials.Length; i++) {
                    if (rolePartCS.materials[i] == null) {
                        DebugE.LogError($"材质丢失：{smr.name}的第{i}个材质");
                        continue;
                    }
                    if ("Hidden/InternalErrorShader" == rolePartCS.materials[i].shader.name) {
                        DebugE.LogError($"Shader丢失：{smr.name}");
                        continue;
                    }
                    rolePartCS.materials[i].shader = Shader.Find(rolePartCS.materials[i].shader.name);
                    matRes.Add(rolePartCS.materials[i]);
                }
            }

            smr.rootBone = rolePresenter.bonesMap[rolePartCS.rootBone_name];
            smr.materials = matRes.ToArray();
            smr.sharedMesh = rolePartCS.mesh;
            var boneRes = new List<Transform>();
            // With a dynamic bone, bones are looked up only in the part's chain, with no skeleton
            // fallback. Without one, they come only from the skeleton.
            for (int i = 0; i < rolePartCS.bones_name.Length; i++) {
                if (!hasDynamicBone) {
                    //同非DynamicBone的情况下也会遇到找不到骨骼，近段时间遇到的bug都是这个原因，影响不是特别大，但也会引起问题（SMR没设置骨骼或设置了错误骨骼）
                    //所以此方法可以当补救手段使用
                    if (rolePresenter.bonesMap.ContainsKey(rolePartCS.bones_name[i])) {
                        boneRes.Add(rolePresenter.bonesMap[rolePartCS.bones_name[i]]);
                    }
                    else {
                        //这种情况 等于没装载骨骼，是不允许的，报错提醒
                        DebugE.LogErrorFormat("{0}组装有误:找不到骨骼：{1}", rolePartCS.name, rolePartCS.bones_name[i]);
                    }
                    continue;
                }
                var tmpTrans = rolePartCS.dynamicBone.GetBone(rolePartCS.bones_name[i]);
                if (hasDynamicBone && tmpTrans != null) {
                    boneRes.Add(tmpTrans);
                }
                else {
                    //这种情况 等于没装载骨骼，是不允许的，报错提醒
                    DebugE.LogErrorFormat("{0}组装有误:找不到骨骼：{1}", rolePartCS.name, rolePartCS.bones_name[i]);
                }
            }
            smr.bones = boneRes.ToArray();
            // Deformation runs on the part and only sets deformDone; its success value is not
            // used. When needWaitDeform is false, the callback reports success before deformation
            // finishes.
            rolePartCS.AsyncDeformSMR((bool suc) =>
            {
                deformDone = true;
            });

        }
        catch (Exception e) {
            DebugE.LogErrorFormat("{0}组装有误:{1} /n{2}", rolePartCS.name, e.Message, e.StackTrace);
            if (callback != null) {
                callback(false);
            }
            yield break;
        }

        if (needWaitDeform) {
            yield return new WaitUntil(() => deformDone);
        }

        if (callback != null) {
            callback(true);
        }
    }

    private IEnumerator AsyncDeformSMR(SkinnedMeshRenderer smr, Action<string> callback) {
        // Times the hair deformation of one renderer against the role's original blend shape bytes
        // from bsGenerator. A null or empty result string means success, and anything else is
        // logged. The string is passed to the callback in both cases.
        var watch = new Stopwatch();
        watch.Start();

        byte[] blendShapeBytes = rolePresenter.bsGenerator.GetOriginBytes();

        yield return StartCoroutine(MeshBuilder.Ins.HairDeform(blendShapeBytes, smr, (string result) =>
        {
            watch.Stop();
            DebugE.LogStopwatch("P2A", "Hair Deform 时长", watch);
            if (!string.IsNullOrEmpty(result)) {
                DebugE.LogError($"AsyncDeformSMR {smr.name} 错误: {result}");
            }
            if (callback != null) {
                callback(result);
            }
        }));
    }

    /// <summary>
    /// 初始化完成后，对可形变部件执行形变，全部完成后结束
    /// </summary>
    /// <param name="force">强制刷新所有可形变部件</param>
    public IEnumerator AutoDeformSMRAfterInitDone(bool force = false) {
        // Only hair is deformed. A part that is not worn counts as done at once, and force resets
        // each part's deformed state first. The coroutine ends when every entry has been counted.
        ACCPart[] needDeformACC = { ACCPart.Hair };

        int count = 0;
        for (int i = 0; i < needDeformACC.Length; i++) {
            var tmpPart = FindPart(needDeformACC[i]);
            if (tmpPart == null) {
                count++;
                continue;
            }
            if (force) {
                tmpPart.ResetDeformed();
            }
            tmpPart.AsyncDeformSMR((bool suc) =>
            {
                count++;
            });
        }

        yield return new WaitUntil(() => count == needDeformACC.Length);
    }

    //TransMask 本身实际也扮演着一个类自定义ACC属性，暗示动态衣服身体
    private void SetBodyTransMask(OneRolePart rolePartCS) {
        // Passes the part's own mask texture, which may be null.
        SetBodyTransMask(rolePartCS.partType, rolePartCS.transMask);
    }

    private void SetBodyTransMask(BodyPart type, Texture transMask) {
        // Clothes drive the upper-body mask and pants the lower-body mask on the body material,
        // and every other type is ignored. A null texture clears the mask, which is how CalcReject
        // clears it for removed parts.
        if (type == BodyPart.Clothes) {
            FindPart(BodyPart.Body).SetTexture("_UpBodyTransMaskTex", transMask);
            return;
        }
        if (type == BodyPart.Pants) {
            FindPart(BodyPart.Body).SetTexture("_DownBodyTransMaskTex", transMask);
            return;
        }
    }

    /// <summary>
    /// Clears both body masks. RemoveAllBodyPart calls it after taking off every removable part.
    /// </summary>
    private void ClearBodyTransMask() {
        var part = FindPart(BodyPart.Body);
        part.SetTexture("_UpBodyTransMaskTex", null);
        part.SetTexture("_DownBodyTransMaskTex", null);
    }


    /// <summary>
    /// Static, so one lock is shared by every RoleSuituper instance. It guards the membership test
    /// and the change to roleParts.
    /// </summary>
    static readonly object obj = new object();

    private void AddRolePart(OneRolePart rolePart) {
        // Null and duplicates are ignored, so a part is registered at most once.
        if (rolePart == null) {
            return;
        }
        lock (obj) {
            if (rolePresenter.roleParts.Contains(rolePart)) {
                return;
            }
            rolePresenter.roleParts.Add(rolePart);
        }
    }

    private void RemoveBodyPart(OneRolePart rolePart, bool doNotUnloadAB = false) {
        // Steps in order: the part leaves roleParts under the lock, is deactivated, has its bundle
        // unloaded without forcing unless doNotUnloadAB is set, and is then disposed. A part that
        // is not registered is left untouched.
        if (rolePresenter.roleParts == null) {
            return;
        }
        if (rolePart == null) {
            return;
        }
        lock (obj) {
            if (!rolePresenter.roleParts.Contains(rolePart)) {
                return;
            }
            rolePresenter.roleParts.Remove(rolePart);
        }
        rolePart.gameObject.SetActive(false);
        var name = RoleConfigLoader.GetBundleName(rolePart.partType.ToACCPart(), rolePart.partID);
        if (!doNotUnloadAB) {
            AssetBundleManager.Ins.UnloadBundle(name, false);
        }
        rolePart.Dispose();
    }

    private bool RemoveBodyPartByType(ACCPart part) {
        if (rolePresenter.roleParts == null) {
            return false;
        }
        bool res = false;
        // Iterates backwards because each match is removed from roleParts during the loop. Every
        // part of this type goes, not only the first one.
        for (int i = rolePresenter.roleParts.Count - 1; i >= 0; i--) {
            if (rolePresenter.roleParts[i].partType.ToACCPart() == part) {
                RemoveBodyPart(rolePresenter.roleParts[i]);
            }
        }
        return res;
    }

    private void RemoveAllBodyPart() {
        if (rolePresenter.roleParts == null || rolePresenter.roleParts.Count == 0) {
            return;
        }
        for (int i = rolePresenter.roleParts.Count - 1; i >= 0; i--) {
            //不允许剔除一些部位 调用方式为 Label1_RemoveBodyParts() => OneRoleConfig SetLabel() => AnimKey_OnLabelReadyStart()
            bool cantRemove = false;
            // canotRemovePart is matched here by lower-cased names. AutoSuitupAll instead compares
            // enum values after ACCPartE.ToACCPart.
            for (int j = 0; j < RoleEntity.canotRemovePart.Length; j++) {
                if (BraneRex.CSharp.convertToString(rolePresenter.roleParts[i].partType).ToLower() == BraneRex.CSharp.convertToString(RoleEntity.canotRemovePart[j]).ToLower()) {
                    cantRemove = true;
                    break;
                }
            }
            if (cantRemove) {
                continue;
            }
            RemoveBodyPart(rolePresenter.roleParts[i]);
        }

        //TransMask 本身实际也扮演着一个类自定义ACC属性，暗示动态衣服身体
        ClearBodyTransMask();
    }

    private void UnloadBundle(ACCPart type, int ID, bool force = false) {
        // The bundle name comes from RoleConfigLoader.GetBundleName, which RemoveBodyPart also
        // uses. force is passed straight to AssetBundleManager.
        var name = RoleConfigLoader.GetBundleName(type, ID);
        AssetBundleManager.Ins.UnloadBundle(name, force);
    }

    //根据类型 寻找当前装备的部件（可能会没有 那就返回null 因为可能部件被剔除了）
    private OneRolePart FindPart(BodyPart type) {
        // Returns the first registered part of this body part in roleParts order, or null when
        // none is worn.
        if (rolePresenter.roleParts == null) {
            return null;
        }
        for (int i = 0; i < rolePresenter.roleParts.Count; i++) {
            if (rolePresenter.roleParts[i].partType == type) {
                return rolePresenter.roleParts[i];
            }
        }
        return null;
    }

    //根据类型 寻找当前装备的部件（可能会没有 那就返回null 因为可能部件被剔除了）
    private OneRolePart FindPart(ACCPart type) {
        // Same search keyed by accessory. A registered part matches when its body part maps to
        // this accessory through ToACCPart.
        if (rolePresenter.roleParts == null) {
            return null;
        }
        for (int i = 0; i < rolePresenter.roleParts.Count; i++) {
            if (rolePresenter.roleParts[i].partType.ToACCPart() == type) {
                return rolePresenter.roleParts[i];
            }
        }
        return null;
    }

    //根据类型 寻找当前装备的部件 序列
    private List<int> FindPartIndexs(BodyPart type) {
        // Returns positions in roleParts. These shift as soon as any part is removed.
        if (rolePresenter.roleParts == null) {
            return null;
        }
        var tmpRoleParts = new List<int>();
        for (int i = 0; i < rolePresenter.roleParts.Count; i++) {
            if (rolePresenter.roleParts[i].partType == type) {
                tmpRoleParts.Add(i);
            }
        }
        return tmpRoleParts;
    }

    //还可以根据类型 寻找当前装备的部件
    private List<OneRolePart> FindParts(ACCPart type) {
        // Unlike FindPart, this gathers every matching part; AutoSuitupAll uses it to collect old
        // meshes for removal. An empty list, not null, means none are worn.
        if (rolePresenter.roleParts == null) {
            return null;
        }
        var tmpRoleParts = new List<OneRolePart>();
        for (int i = 0; i < rolePresenter.roleParts.Count; i++) {
            if (rolePresenter.roleParts[i].partType.ToACCPart() == type) {
                tmpRoleParts.Add(rolePresenter.roleParts[i]);
            }
        }
        return tmpRoleParts;
    }

    private Color Float2Color(float[] col) {
        // Leaves the float-to-Color conversion to ColorExpansion.
        return ColorExpansion.Float2Color(col);
    }

    //颜色Mix检测更正
    private float[] CheckFixColor(float[] color) {
        // Example: null gives {255, 255, 255, 255}, and {10, 20, 30} gives {10, 20, 30, 255}. A
        // four-entry array is returned as the same instance. Any other length, such as 2 or 5,
        // gives opaque white.
        if (color == null) {
            return new float[] { 255, 255, 255, 255 };
        }
        else if (color.Length == 4) {
            return color;
        }
        else if (color.Length == 3) {
            return new float[] { color[0], color[1], color[2], 255 };
        }
        return new float[] { 255, 255, 255, 255 };
    }


}
