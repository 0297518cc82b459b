/*
 * ScriptableObject holding the default character look and room settings. For each accessory,
 * colour and makeup part there is a default ID per gender. It also lists wall and floor pairs for
 * rooms. Offset and scale vectors go with the lash, cheek, eyelid, spots, mole, eye-shadow,
 * eyeliner and brow parts. Values set in the asset override the field initializers shown here.
 */
using UnityEngine;

[System.Serializable]
public class BasicRoleAsset : ScriptableObject
{
    // 配置默认装扮
    public OneDefaultACCConfig default_Head;           // 头型
    public OneDefaultACCConfig default_Hair;           // 发型
    public OneDefaultACCConfig default_Brow;           // 眉毛
    public OneDefaultACCConfig default_Lash;           // 睫毛
    public OneDefaultACCConfig default_EyeL;           // 左眼型
    public OneDefaultACCConfig default_EyeR;           // 右眼型
    public OneDefaultACCConfig default_Lips;           // 嘴唇
    public OneDefaultACCConfig default_Beard;          // 胡须
    public OneDefaultACCConfig default_Tooth;          // 牙齿
    public OneDefaultACCConfig default_Body;           // 身体
    public OneDefaultACCConfig default_Sockes;         // 袜子
    public OneDefaultACCConfig default_Clothes;        // 衣服
    public OneDefaultACCConfig default_Glasses;        // 眼镜
    public OneDefaultACCConfig default_Shoes;          // 鞋
    public OneDefaultACCConfig default_Earrings;       // 耳环
    public OneDefaultACCConfig default_Headwear;       // 头饰
    public OneDefaultACCConfig default_Pants;          // 裤子
    public OneDefaultACCConfig default_Necklace;       // 项链
    public OneDefaultACCConfig default_Hat;            // 帽子
    public OneDefaultACCConfig default_Wall;           // 墙纸
    public OneDefaultACCConfig default_Floor;          // 地板
    public OneDefaultACCConfig default_PupilColor;     // 瞳孔
    public OneDefaultACCConfig default_LipsColor;      // 嘴唇色
    public OneDefaultACCConfig default_SkinColor;      // 皮肤色
    public OneDefaultACCConfig default_HairColor;      // 发色
    public OneDefaultACCConfig default_BrowColor;      // 眉色
    public OneDefaultACCConfig default_BeardColor;     // 胡子色
    public OneDefaultACCConfig default_LashColor;      // 睫色
    public OneDefaultACCConfig default_Cheek;         // 脸颊
    public OneDefaultACCConfig default_Eyelid;        // 眼皮
    public OneDefaultACCConfig default_Spots;         // 雀斑
    public OneDefaultACCConfig default_Mole;          // 痣
    public OneDefaultACCConfig default_EyeShadow;     // 眼影
    public OneDefaultACCConfig default_Eyeliner;      // 眼线
    /// <summary>
    /// Each entry pairs one wall ID with one floor ID, so picking an entry picks both together.
    /// </summary>
    public OneRoomRandomConfig[] roomRandoms;

    /// <summary>
    /// Offset and scale pairs for each overlay part. Several parts share the same defaults, such as
    /// 0.25, 0.5546875 with scale 2, 4 for eyelid, eye shadow, eyeliner and brow.
    /// </summary>
    public Vector2 lash_offset = new Vector2(0f, 0f);
    public Vector2 lash_scale = new Vector2(1f, 4f);
    public Vector2 cheek_offset = new Vector2(0.3046875f, 0f);
    public Vector2 cheek_scale = new Vector2(1f, 2f);
    public Vector2 eyelid_offset = new Vector2(0.25f, 0.5546875f);
    public Vector2 eyelid_scale = new Vector2(2f, 4f);
    public Vector2 spots_offset = new Vector2(0.3046875f, 0f);
    public Vector2 spots_scale = new Vector2(1f, 4f);
    public Vector2 mole_offset = new Vector2(0.3046875f, 0f);
    public Vector2 mole_scale = new Vector2(1f, 4f);
    public Vector2 eyeShadow_offset = new Vector2(0.25f, 0.5546875f);
    public Vector2 eyeShadow_scale = new Vector2(2f, 4f);
    public Vector2 eyeliner_offset = new Vector2(0.25f, 0.5546875f);
    public Vector2 eyeliner_scale = new Vector2(2f, 4f);
    public Vector2 brow_offset = new Vector2(0.25f, 0.5546875f);
    public Vector2 brow_scale = new Vector2(2f, 4f);
}

/// <summary>
/// Describes one part resource by name, ID, ElnoriaID and gender. The resource field is a
/// UnityEngine.Object, so any Unity asset can be stored there.
/// </summary>
[System.Serializable]
public class OneBasicRolePartAsset
{
    public string name;
    public int ID;
    public int ElnoriaID;
    public Gender gender;
    public Object resource;
}

/// <summary>
/// Default accessory ID for one part, held separately for male and female characters.
/// </summary>
[System.Serializable]
public class OneDefaultACCConfig
{
    /// <summary>
    /// Both IDs start at -1, so a part that is never configured returns -1 for either gender.
    /// </summary>
    public int maleID = -1;
    public int femaleID = -1;

    /// <summary>
    /// Picks by gender: with maleID 3 and femaleID 7, GetID(true) returns 3 and GetID(false)
    /// returns 7.
    /// </summary>
    public int GetID(bool isMale)
    {
        if (!isMale)
        {
            return femaleID;
        }
        return maleID;
    }
}

/// <summary>
/// One wall and floor combination used by BasicRoleAsset.roomRandoms.
/// </summary>
[System.Serializable]
public class OneRoomRandomConfig
{
    public int wallID;
    public int floorID;
}
