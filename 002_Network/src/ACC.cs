/*
 * Converts between the BodyPart, RoomPart and ACCPart enums and their names, and sorts ACCPart
 * values into mesh, texture and color groups using fixed arrays. ACCPartE reads and writes the
 * per-part values of a BaseRoleData. Plain parts store an integer type directly, while color parts
 * store a color that is converted to or from an index through ColorConfig.Ins. Name helpers parse
 * asset names of the form part_number, and GetACCMap collects the current value of every grouped
 * part. Every name lookup loops from 0 up to ACCPart.END and compares lowercased convertToString
 * text, so it relies on END coming after a contiguous run of values starting at 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using BraneRex;

public static class BodyPartConvert
{
    /// <summary>
    /// Produces the lowercase text that ToEnum below turns back into a value.
    /// </summary>
    public static string ToString(BodyPart type)
    {
        return BraneRex.CSharp.convertToString(type).ToLower();
    }

    /// <summary>
    /// Expects the lowercase form that ToString produces. Only the first character is uppercased
    /// before convertToEnum, so "hair" becomes "Hair", and the other characters keep their case.
    /// The string needs at least one character, because Substring(0, 1) throws on an empty string.
    /// </summary>
    public static BodyPart ToEnum(string str)
    {
        str = str.Substring(0, 1).ToUpper() + str.Substring(1);
        return str.convertToEnum<BodyPart>();
    }
}

/// <summary>
/// ACCPart上具有的扩展方法
/// </summary>
public static class ACCPartE
{

    /// <summary>
    /// GetTypeOfACC and GetACCMap both read the three group arrays below. The arrays share no
    /// member, and GetACCMap depends on this because Dictionary.Add throws on a repeated key.
    /// </summary>
    public static readonly ACCPart[] MESH_ACCS = new ACCPart[] {
        ACCPart.Hair, ACCPart.Sockes, ACCPart.Clothes, ACCPart.Glasses,
        ACCPart.Shoes, ACCPart.Earrings, ACCPart.Headwear,ACCPart.Pants,ACCPart.Necklace
    };

    public static readonly ACCPart[] TEXTURE_ACCS = new ACCPart[] {
        ACCPart.Brow, ACCPart.Lash,ACCPart.Beard,  ACCPart.Wall,ACCPart.Floor,
        ACCPart.Cheek, ACCPart.Eyelid, ACCPart.Spots, ACCPart.Mole, ACCPart.EyeShadow, ACCPart.Eyeliner
    };

    public static readonly ACCPart[] COLOR_ACCS = new ACCPart[] {
        ACCPart.PupilColor, ACCPart.LipsColor, ACCPart.SkinColor, ACCPart.HairColor,
        ACCPart.BrowColor, ACCPart.BeardColor, ACCPart.LashColor, ACCPart.CheekColor,
        ACCPart.EyelidColor, ACCPart.SpotsColor, ACCPart.MoleColor, ACCPart.EyeShadowColor, ACCPart.EyelinerColor
    };

    /// <summary>
    /// Lists parts that are not accessories. GetTypeOfACC does not read this array; it reports
    /// NotACC for any part that is outside the three groups.
    /// </summary>
    public static readonly ACCPart[] NOT_ACCS = new ACCPart[] {
        ACCPart.Head, ACCPart.EyeL, ACCPart.EyeR, ACCPart.Tooth, ACCPart.Body,  ACCPart.Lips,
        ACCPart.END
    };

    /// <summary>
    /// IsDeformACC answers true only for the parts listed here, which is just Hair.
    /// </summary>
    public static readonly ACCPart[] DEFORM_ACCS = new ACCPart[] {
        ACCPart.Hair
    };

    /// <summary>
    /// IsRebuildBundleACC checks this array. Its seven parts are the first seven entries of
    /// COLOR_ACCS.
    /// </summary>
    public static readonly ACCPart[] REBUILD_BUNDLE_COLOR_ACCS = new ACCPart[] {
        ACCPart.PupilColor, ACCPart.LipsColor, ACCPart.SkinColor, ACCPart.HairColor,
        ACCPart.BrowColor, ACCPart.BeardColor, ACCPart.LashColor
    };

    /// <summary>
    /// Maps every ACCPart below END to its own integer value, so the part with value 3 maps to 3.
    /// END itself is left out.
    /// </summary>
    public static Dictionary<ACCPart, int> GetOneAccConfig()
    {
        Dictionary<ACCPart, int> config = new Dictionary<ACCPart, int>();
        for (int i = 0; i < (int)ACCPart.END; ++i)
        {
            ACCPart type = (ACCPart)i;
            config.Add(type, i);
        }
        return config;
    }

    /// <summary>
    /// Lookup by name that ignores case: both the input and each part's convertToString text are
    /// lowercased, so "HAIR" and "hair" give the same part. A null, empty or unmatched name returns
    /// END, which acts as the not-found result.
    /// </summary>
    public static ACCPart ToACCPart(this string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return ACCPart.END;
        }

        name = name.ToLower();
        for (int i = 0; i < (int)ACCPart.END; ++i)
        {
            ACCPart acc = (ACCPart)i;
            if (name == acc.convertToString().ToLower())
            {
                return acc;
            }
        }
        return ACCPart.END;
    }

    /// <summary>
    /// Both overloads go through the name, so a RoomPart or BodyPart converts only when an ACCPart
    /// has the same name ignoring case. Otherwise the result is END.
    /// </summary>
    public static ACCPart ToACCPart(this RoomPart type)
    {
        return type.convertToString().ToACCPart();
    }

    public static ACCPart ToACCPart(this BodyPart bodyPart)
    {
        return bodyPart.convertToString().ToACCPart();
    }

    /// <summary>
    /// Classifies with a fixed switch rather than the arrays. The nine clothing-style parts are
    /// Mesh; Brow, Lash, Lips and Beard are Texture; every other BodyPart is NotACC.
    /// </summary>
    public static TypeOfACC GetTypeOfACC(this BodyPart bodyPart)
    {
        switch (bodyPart)
        {
            case BodyPart.Hair:
            case BodyPart.Sockes:
            case BodyPart.Clothes:
            case BodyPart.Glasses:
            case BodyPart.Shoes:
            case BodyPart.Earrings:
            case BodyPart.Headwear:
            case BodyPart.Pants:
            case BodyPart.Necklace:
                return TypeOfACC.Mesh;
            case BodyPart.Brow:
            case BodyPart.Lash:
            case BodyPart.Lips:
            case BodyPart.Beard:
                return TypeOfACC.Texture;
            default:
                return TypeOfACC.NotACC;
        }
    }

    /// <summary>
    /// Checks MESH_ACCS, then TEXTURE_ACCS, then COLOR_ACCS, and returns on the first hit. Parts
    /// that appear in none of them, such as Hat, Head or END, give NotACC.
    /// </summary>
    public static TypeOfACC GetTypeOfACC(this ACCPart type)
    {
        for (int i = 0; i < MESH_ACCS.Length; ++i)
        {
            if (type == MESH_ACCS[i])
            {
                return TypeOfACC.Mesh;
            }
        }
        for (int i = 0; i < TEXTURE_ACCS.Length; ++i)
        {
            if (type == TEXTURE_ACCS[i])
            {
                return TypeOfACC.Texture;
            }
        }
        for (int i = 0; i < COLOR_ACCS.Length; ++i)
        {
            if (type == COLOR_ACCS[i])
            {
                return TypeOfACC.Color;
            }
        }
        return TypeOfACC.NotACC;
    }

    /// <summary>
    /// 设置某部分的ACC类型(无动画)
    /// </summary>
    /// <param name="roleData"></param>
    /// <param name="part"></param>
    /// <param name="type"></param>
    public static void SetACCPartType(this BaseRoleData roleData, ACCPart part, int type)
    {
        // Values below -1 are ignored, so -1 is the smallest value that can be stored.
        if (type < -1) return;
        // Parts that have no case, such as END, fall through the switch and change nothing.
        switch (part)
        {
            // Fixed parts have nothing to store, because GetACCPartType derives them from isMale.
            // Lips is skipped the same way further down.
            case ACCPart.Head:
            case ACCPart.EyeL:
            case ACCPart.EyeR:
            case ACCPart.Tooth:
            case ACCPart.Body:
                break;
            case ACCPart.Brow:
                roleData.brow_type = type;
                break;
            case ACCPart.Lash:
                roleData.lash_type = type;
                break;
            case ACCPart.Lips:
                break;
            case ACCPart.Beard:
                roleData.beard_type = type;
                break;
            case ACCPart.Wall:
                roleData.wall_type = type;
                break;
            case ACCPart.Floor:
                roleData.floor_type = type;
                break;
            case ACCPart.Hair:
                roleData.hair_type = type;
                break;
            case ACCPart.Sockes:
                roleData.sockes_type = type;
                break;
            case ACCPart.Clothes:
                roleData.clothes_type = type;
                break;
            case ACCPart.Glasses:
                roleData.glasses_type = type;
                break;
            case ACCPart.Shoes:
                roleData.shoes_type = type;
                break;
            case ACCPart.Earrings:
                roleData.earrings_type = type;
                break;
            case ACCPart.Headwear:
                roleData.headwear_type = type;
                break;
            case ACCPart.Pants:
                roleData.trousers_type = type;
                break;
            case ACCPart.Necklace:
                roleData.necklace_type = type;
                break;
            // Hat writes hair_type, the same field that Hair writes, so setting either one
            // replaces the other.
            case ACCPart.Hat:
                roleData.hair_type = type;
                break;
            case ACCPart.PupilColor:
                // For color parts, type is an index into ColorConfig's list for that part. The
                // resolved color is stored rather than the index, and GetACCPartType maps it back
                // to an index.
                roleData.eyes_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.PupilColor, type).GetColor();
                break;
            case ACCPart.LipsColor:
                roleData.lips_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.LipsColor, type).GetColor();
                break;
            case ACCPart.SkinColor:
                roleData.skin_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.SkinColor, type).GetColor();
                break;
            case ACCPart.HairColor:
                roleData.hair_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.HairColor, type).GetColor();
                break;
            case ACCPart.BrowColor:
                roleData.brow_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.BrowColor, type).GetColor();
                break;
            case ACCPart.BeardColor:
                roleData.beard_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.BeardColor, type).GetColor();
                break;
            case ACCPart.LashColor:
                roleData.lash_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.LashColor, type).GetColor();
                break;
            case ACCPart.Cheek:
                roleData.cheek_type = type;
                break;
            case ACCPart.CheekColor:
                roleData.cheek_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.CheekColor, type).GetColor();
                break;
            case ACCPart.Eyelid:
                roleData.eyelid_type = type;
                break;
            case ACCPart.EyelidColor:
                roleData.eyelid_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.EyelidColor, type).GetColor();
                break;
            case ACCPart.Spots:
                roleData.spots_type = type;
                break;
            case ACCPart.SpotsColor:
                roleData.spots_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.SpotsColor, type).GetColor();
                break;
            case ACCPart.Mole:
                roleData.mole_type = type;
                break;
            case ACCPart.MoleColor:
                roleData.mole_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.MoleColor, type).GetColor();
                break;
            case ACCPart.EyeShadow:
                roleData.eyeShadow_type = type;
                break;
            case ACCPart.EyeShadowColor:
                roleData.eyeShadow_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.EyeShadowColor, type).GetColor();
                break;
            case ACCPart.Eyeliner:
                roleData.eyeliner_type = type;
                break;
            case ACCPart.EyelinerColor:
                roleData.eyeliner_mix_color = ColorConfig.Ins.GetColorDataByIndex(ACCPart.EyelinerColor, type).GetColor();
                break;
        }
    }

    /// <summary>
    /// 获取某个部分ACC的类型
    /// </summary>
    /// <param name="roleData"></param>
    /// <param name="part"></param>
    /// <returns></returns>
    public static int GetACCPartType(this BaseRoleData roleData, ACCPart part)
    {
        // Inverse of SetACCPartType. Plain parts return their stored type field. Color parts
        // return whatever ColorConfig.Ins.GetColorDataIndex gives for the part, the stored color
        // and isMale.
        var isMale = roleData.isMale;
        switch (part)
        {
            case ACCPart.Head:
                // Head, both eyes, tooth, body and lips have no stored value; they return 1 for a
                // male role and 0 otherwise.
                return isMale ? 1 : 0;
            case ACCPart.EyeL:
                return isMale ? 1 : 0;
            case ACCPart.EyeR:
                return isMale ? 1 : 0;
            case ACCPart.Tooth:
                return isMale ? 1 : 0;
            case ACCPart.Body:
                return isMale ? 1 : 0;
            case ACCPart.Brow:
                return roleData.brow_type;
            case ACCPart.Lash:
                return roleData.lash_type;
            case ACCPart.Lips:
                return isMale ? 1 : 0;
            case ACCPart.Beard:
                return roleData.beard_type;
            case ACCPart.Wall:
                return roleData.wall_type;
            case ACCPart.Floor:
                return roleData.floor_type;
            case ACCPart.Hair:
                return roleData.hair_type;
            case ACCPart.Sockes:
                return roleData.sockes_type;
            case ACCPart.Clothes:
                return roleData.clothes_type;
            case ACCPart.Glasses:
                return roleData.glasses_type;
            case ACCPart.Shoes:
                return roleData.shoes_type;
            case ACCPart.Earrings:
                return roleData.earrings_type;
            case ACCPart.Headwear:
                return roleData.headwear_type;
            case ACCPart.Pants:
                return roleData.trousers_type;
            case ACCPart.Necklace:
                return roleData.necklace_type;
            // Hat reads hair_type, which is the field SetACCPartType writes for it.
            case ACCPart.Hat:
                return roleData.hair_type;
            case ACCPart.PupilColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.eyes_mix_color, isMale);
            case ACCPart.LipsColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.lips_mix_color, isMale);
            case ACCPart.SkinColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.skin_mix_color, isMale);
            case ACCPart.HairColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.hair_mix_color, isMale);
            case ACCPart.BrowColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.brow_mix_color, isMale);
            case ACCPart.BeardColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.beard_mix_color, isMale);
            case ACCPart.LashColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.lash_mix_color, isMale);
            case ACCPart.Cheek:
                return roleData.cheek_type;
            case ACCPart.CheekColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.cheek_mix_color, isMale);
            case ACCPart.Eyelid:
                return roleData.eyelid_type;
            case ACCPart.EyelidColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.eyelid_mix_color, isMale);
            case ACCPart.Spots:
                return roleData.spots_type;
            case ACCPart.SpotsColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.spots_mix_color, isMale);
            case ACCPart.Mole:
                return roleData.mole_type;
            case ACCPart.MoleColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.mole_mix_color, isMale);
            case ACCPart.EyeShadow:
                return roleData.eyeShadow_type;
            case ACCPart.EyeShadowColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.eyeShadow_mix_color, isMale);
            case ACCPart.Eyeliner:
                return roleData.eyeliner_type;
            case ACCPart.EyelinerColor:
                return ColorConfig.Ins.GetColorDataIndex(part, roleData.eyeliner_mix_color, isMale);
            default:
                // Parts with no case, such as END, return -1.
                return -1;
        }
    }

    #region 根据图片名称查找并生成对应对象

    /// <summary>
    /// Takes the first '_'-separated token, so "hair_12" gives "hair", and matches it against each
    /// part's lowercased convertToString text. The token itself is not lowercased, so "Hair_12"
    /// matches nothing. On no match, type stays END and the method returns false.
    /// </summary>
    public static bool GetACCTypeByName(this string name, out ACCPart type)
    {
        type = ACCPart.END;
        var nameSpilts = name.Split('_');
        if (nameSpilts == null || nameSpilts.Length < 1)
        {
            return false;
        }
        for (int i = 0; i < (int)ACCPart.END; ++i)
        {
            ACCPart acc = (ACCPart)i;
            if (nameSpilts[0] == acc.convertToString().ToLower())
            {
                type = acc;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 获取饰品的ID
    /// </summary>
    /// <param name="name"></param>
    /// <param name="ID"></param>
    /// <returns></returns>
    public static bool GetACCIDByName(this string name, out int ID)
    {
        // Requires at least two tokens, and the first token must name a part exactly as in
        // GetACCTypeByName; the second token is the ID. "hair_12" yields 12. "hair_12_b" also
        // yields 12, because later tokens are ignored. "hair" and "hair_x" both return false with
        // ID -1.
        ID = -1;
        var nameSpilts = name.Split('_');
        if (nameSpilts == null || nameSpilts.Length < 2)
        {
            return false;
        }
        bool isFind = false;
        for (int i = 0; i < (int)ACCPart.END; ++i)
        {
            ACCPart acc = (ACCPart)i;
            if (nameSpilts[0] == acc.convertToString().ToLower())
            {
                isFind = true;
                break;
            }
        }
        if (!isFind)
        {
            return false;
        }
        try
        {
            // int.Parse throws on a non-numeric or out-of-range token. The catch turns that into a
            // false result with ID reset to -1.
            ID = int.Parse(nameSpilts[1]);
            return true;
        }
        catch
        {
            ID = -1;
            return false;
        }
    }

    /// <summary>
    /// 通过角色数据获取所有ACC图片
    /// </summary>
    /// <param name="_roleData"></param>
    /// <returns></returns>
    public static Dictionary<ACCPart, int> GetACCMap(this BaseRoleData _roleData)
    {
        // Collects 33 entries: 9 mesh, 11 texture and 13 color parts, each mapped to the value
        // from GetACCPartType, so color parts hold an index rather than a color. Wall and Floor
        // are included because they are in TEXTURE_ACCS. Putting a part into more than one group
        // array would make Add throw here.
        Dictionary<ACCPart, int> accMap = new Dictionary<ACCPart, int>();
        foreach (var acc in MESH_ACCS)
        {
            int type = GetACCPartType(_roleData, acc);
            accMap.Add(acc, type);
        }
        foreach (var acc in TEXTURE_ACCS)
        {
            int type = GetACCPartType(_roleData, acc);
            accMap.Add(acc, type);
        }
        foreach (var acc in COLOR_ACCS)
        {
            int type = GetACCPartType(_roleData, acc);
            accMap.Add(acc, type);
        }
        return accMap;
    }

    /// <summary>
    /// 是否是会形变的模型
    /// </summary>
    /// <param name="_accPart"></param>
    /// <returns></returns>
    public static bool IsDeformACC(this ACCPart _accPart)
    {
        // Linear scan of DEFORM_ACCS. With that array as given, only Hair returns true.
        for (int i = 0; i < DEFORM_ACCS.Length; ++i)
        {
            if (_accPart == DEFORM_ACCS[i])
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 是否需要重新生成包含安卓和苹果的混合AssetBundle
    /// </summary>
    /// <param name="_accPart"></param>
    /// <returns></returns>
    public static bool IsRebuildBundleACC(this ACCPart _accPart)
    {
        // Linear scan. Returns true for the seven basic color parts and false for the other color
        // parts, such as CheekColor.
        for (int i = 0; i < REBUILD_BUNDLE_COLOR_ACCS.Length; ++i)
        {
            if (_accPart == REBUILD_BUNDLE_COLOR_ACCS[i])
            {
                return true;
            }
        }
        return false;
    }

    #endregion
}
