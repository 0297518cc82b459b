/*
 * A singleton that holds colour palettes for each appearance part, read from a JSON file in
 * streaming assets by the Init coroutine. The lookups read colorConfig without a null check, so
 * Init must have finished successfully first. Each public method maps an ACCPart to its palette
 * array with a switch and passes it to a private helper that matches by exact RGBA value, by
 * object reference or by index. When nothing matches, the helpers fall back to a per-part default
 * index from RoleConfiger.GetDefaultType. Parts outside the thirteen colour parts are logged and
 * give null or -1. A colour with alpha 0 stands for no colour.
 */
using BraneRex;
using BraneRex.AB;
using BraneRex.IO;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 颜色配置表
/// </summary>
public class ColorConfig
{
    #region  单例
    private static volatile ColorConfig _instance;
    public static ColorConfig Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        // Unlike the other configs, nothing is loaded here; the data arrives only
                        // when Init runs.
                        _instance = new ColorConfig();
                    }
                }
            }
            return _instance;
        }
    }
    private ColorConfig() { }
    #endregion

    static System.Object obj = new System.Object();
    static string configFilePath = ApplicationE.streamingAssetsPath + "/U3D/BaseConfig/color.json";

    public ColorConfigData colorConfig { get; private set; }

    /// <summary>
    /// 初始化
    /// </summary>
    public IEnumerator Init()
    {
        // The JSON is fetched with UnityWebRequest, the usual way to read streaming assets on
        // platforms where they are not plain files.
        UnityWebRequest web_req = UnityWebRequest.Get(configFilePath);
        yield return web_req.SendWebRequest();
        string jsonStr = web_req.downloadHandler.text;
        // The request result is not checked on its own; a missing or empty body is logged and ends
        // Init with colorConfig still null.
        if (string.IsNullOrEmpty(jsonStr))
        {
            DebugE.LogError(configFilePath + "文件不存在或为空");
            yield break;
        }
        // If parsing gives null it is logged, and colorConfig stays null.
        colorConfig = JsonE.JsonToObj<ColorConfigData>(jsonStr);
        if (colorConfig == null)
        {
            DebugE.LogErrorFormat("ColorConfig加载错误：{0} \n{1}", configFilePath, jsonStr);
        }
    }


    /// <summary>
    /// 获得颜色数据
    /// </summary>
    public OneColorConfigData GetColorData(ACCPart type, float[] color, bool isMale)
    {
        // The default index is worked out before the switch and is used only when no palette entry
        // matches.
        var defaultID = RoleConfiger.GetDefaultType(type, isMale);
        switch (type)
        {
            case ACCPart.PupilColor:
                return FindColorData(colorConfig.pupil_color, color, defaultID);
            case ACCPart.LipsColor:
                return FindColorData(colorConfig.lips_color, color, defaultID);
            case ACCPart.SkinColor:
                return FindColorData(colorConfig.skin_color, color, defaultID);
            case ACCPart.HairColor:
                return FindColorData(colorConfig.hair_color, color, defaultID);
            case ACCPart.BrowColor:
                return FindColorData(colorConfig.brow_color, color, defaultID);
            case ACCPart.BeardColor:
                return FindColorData(colorConfig.beard_color, color, defaultID);
            case ACCPart.LashColor:
                return FindColorData(colorConfig.lash_color, color, defaultID);
            case ACCPart.CheekColor:
                return FindColorData(colorConfig.cheek_color, color, defaultID);
            case ACCPart.EyelidColor:
                return FindColorData(colorConfig.eyelid_color, color, defaultID);
            case ACCPart.SpotsColor:
                return FindColorData(colorConfig.spots_color, color, defaultID);
            case ACCPart.MoleColor:
                return FindColorData(colorConfig.mole_color, color, defaultID);
            case ACCPart.EyeShadowColor:
                return FindColorData(colorConfig.eyeShadow_color, color, defaultID);
            case ACCPart.EyelinerColor:
                return FindColorData(colorConfig.eyeliner_color, color, defaultID);
            default:
                // An unsupported part is logged together with the current stack trace.
                DebugE.LogError("GetColorData Error:不支持此类型：" + type + " \n" + DebugE.currentStackTrace);
                return null;
        }
    }
    /// <summary>
    /// 获得颜色数据
    /// </summary>
    public OneColorConfigData GetColorDataByIndex(ACCPart type, int index)
    {
        // Negative indexes mean no colour: a new entry is built whose colour is white with alpha 0
        // and whose menu colour is opaque white.
        if (index < 0)
        {
            // Indexes below -1 are logged but still get the same empty entry.
            if (index < -1)
            {
                DebugE.LogError("GetColorDataByIndex Error:不支持index小于-1：" + type + " \n" + DebugE.currentStackTrace);
            }
            OneColorConfigData data = new OneColorConfigData();
            data.color = new OneColorConfigColor();
            data.menu_color = new OneColorConfigColor();
            data.color.a = 0;
            return data;
        }
        // Indexes past the end are replaced with 0 in FindColorDataByIndex.
        switch (type)
        {
            case ACCPart.PupilColor:
                return FindColorDataByIndex(colorConfig.pupil_color, index);
            case ACCPart.LipsColor:
                return FindColorDataByIndex(colorConfig.lips_color, index);
            case ACCPart.SkinColor:
                return FindColorDataByIndex(colorConfig.skin_color, index);
            case ACCPart.HairColor:
                return FindColorDataByIndex(colorConfig.hair_color, index);
            case ACCPart.BrowColor:
                return FindColorDataByIndex(colorConfig.brow_color, index);
            case ACCPart.BeardColor:
                return FindColorDataByIndex(colorConfig.beard_color, index);
            case ACCPart.LashColor:
                return FindColorDataByIndex(colorConfig.lash_color, index);
            case ACCPart.CheekColor:
                return FindColorDataByIndex(colorConfig.cheek_color, index);
            case ACCPart.EyelidColor:
                return FindColorDataByIndex(colorConfig.eyelid_color, index);
            case ACCPart.SpotsColor:
                return FindColorDataByIndex(colorConfig.spots_color, index);
            case ACCPart.MoleColor:
                return FindColorDataByIndex(colorConfig.mole_color, index);
            case ACCPart.EyeShadowColor:
                return FindColorDataByIndex(colorConfig.eyeShadow_color, index);
            case ACCPart.EyelinerColor:
                return FindColorDataByIndex(colorConfig.eyeliner_color, index);
            default:
                DebugE.LogError("GetColorDataByIndex Error:不支持此类型：" + type + " \n" + DebugE.currentStackTrace);
                return null;
        }
    }
    /// <summary>
    /// 获得颜色数据
    /// </summary>
    public int GetColorDataIndex(ACCPart type, OneColorConfigData color, bool isMale)
    {
        // Matches by object reference, so only entries taken from this palette are found; an equal
        // copy gets the default index instead.
        var defaultID = RoleConfiger.GetDefaultType(type, isMale);
        switch (type)
        {
            case ACCPart.PupilColor:
                return FindColorIndex(colorConfig.pupil_color, color, defaultID);
            case ACCPart.LipsColor:
                return FindColorIndex(colorConfig.lips_color, color, defaultID);
            case ACCPart.SkinColor:
                return FindColorIndex(colorConfig.skin_color, color, defaultID);
            case ACCPart.HairColor:
                return FindColorIndex(colorConfig.hair_color, color, defaultID);
            case ACCPart.BrowColor:
                return FindColorIndex(colorConfig.brow_color, color, defaultID);
            case ACCPart.BeardColor:
                return FindColorIndex(colorConfig.beard_color, color, defaultID);
            case ACCPart.LashColor:
                return FindColorIndex(colorConfig.lash_color, color, defaultID);
            case ACCPart.CheekColor:
                return FindColorIndex(colorConfig.cheek_color, color, defaultID);
            case ACCPart.EyelidColor:
                return FindColorIndex(colorConfig.eyelid_color, color, defaultID);
            case ACCPart.SpotsColor:
                return FindColorIndex(colorConfig.spots_color, color, defaultID);
            case ACCPart.MoleColor:
                return FindColorIndex(colorConfig.mole_color, color, defaultID);
            case ACCPart.EyeShadowColor:
                return FindColorIndex(colorConfig.eyeShadow_color, color, defaultID);
            case ACCPart.EyelinerColor:
                return FindColorIndex(colorConfig.eyeliner_color, color, defaultID);
            default:
                DebugE.LogError("GetColorDataIndex Error:不支持此类型：" + type + " \n" + DebugE.currentStackTrace);
                return -1;
        }
    }
    public int GetColorDataIndex(ACCPart type, float[] color, bool isMale)
    {
        // Matches by RGBA value through FindColorIndex.
        var defaultID = RoleConfiger.GetDefaultType(type, isMale);
        switch (type)
        {
            case ACCPart.PupilColor:
                return FindColorIndex(colorConfig.pupil_color, color, defaultID);
            case ACCPart.LipsColor:
                return FindColorIndex(colorConfig.lips_color, color, defaultID);
            case ACCPart.SkinColor:
                return FindColorIndex(colorConfig.skin_color, color, defaultID);
            case ACCPart.HairColor:
                return FindColorIndex(colorConfig.hair_color, color, defaultID);
            case ACCPart.BrowColor:
                return FindColorIndex(colorConfig.brow_color, color, defaultID);
            case ACCPart.BeardColor:
                return FindColorIndex(colorConfig.beard_color, color, defaultID);
            case ACCPart.LashColor:
                return FindColorIndex(colorConfig.lash_color, color, defaultID);
            case ACCPart.CheekColor:
                return FindColorIndex(colorConfig.cheek_color, color, defaultID);
            case ACCPart.EyelidColor:
                return FindColorIndex(colorConfig.eyelid_color, color, defaultID);
            case ACCPart.SpotsColor:
                return FindColorIndex(colorConfig.spots_color, color, defaultID);
            case ACCPart.MoleColor:
                return FindColorIndex(colorConfig.mole_color, color, defaultID);
            case ACCPart.EyeShadowColor:
                return FindColorIndex(colorConfig.eyeShadow_color, color, defaultID);
            case ACCPart.EyelinerColor:
                return FindColorIndex(colorConfig.eyeliner_color, color, defaultID);
            default:
                DebugE.LogError("GetColorDataIndex Error:不支持此类型：" + type + " \n" + DebugE.currentStackTrace);
                return -1;
        }
    }


    /// <summary>
    /// color needs at least four elements, in r, g, b, a order.
    /// </summary>
    int FindColorIndex(OneColorConfigData[] datas, float[] color, int defaultID)
    {
        if (datas == null || color == null)
            return -1;
        // Alpha 0 means no colour, so -1 is returned before any search.
        if (color[3] == 0)
            return -1;
        for (int i = 0; i < datas.Length; i++)
        {
            float[] dataColor = datas[i].GetColor();
            // Exact float equality: [255, 0, 0, 255] matches an entry with those values, but 254.9
            // for red finds nothing and gives defaultID, not -1.
            if (color[0] == dataColor[0] &&
                color[1] == dataColor[1] &&
                color[2] == dataColor[2] &&
                color[3] == dataColor[3])
            {
                return i;
            }
        }
        return defaultID;
    }
    int FindColorIndex(OneColorConfigData[] datas, OneColorConfigData color, int defaultID)
    {
        if (datas == null || color == null)
            return -1;
        for (int i = 0; i < datas.Length; i++)
        {
            // OneColorConfigData defines no == operator, so this compares references.
            if (datas[i] == color)
                return i;
        }
        return defaultID;
    }
    /// <summary>
    /// Like FindColorIndex but returns the entry and has no alpha-0 shortcut.
    /// </summary>
    OneColorConfigData FindColorData(OneColorConfigData[] datas, float[] color, int defaultID)
    {
        if (datas == null || color == null)
            return null;
        for (int i = 0; i < datas.Length; i++)
        {
            float[] dataColor = datas[i].GetColor();
            if (color[0] == dataColor[0] &&
                color[1] == dataColor[1] &&
                color[2] == dataColor[2] &&
                color[3] == dataColor[3])
            {
                return datas[i];
            }
        }
        // A value with no match is logged before falling back to the default entry.
        DebugE.LogErrorFormat("FindColorData Error: {0},{1},{2},{3}", color[0], color[1], color[2], color[3]);
        // The default index is forced into range, e.g. 9 in a 5-entry palette becomes 4 and -1
        // becomes 0.
        defaultID = Mathf.Clamp(defaultID, 0, datas.Length - 1);
        return datas[defaultID];
    }
    OneColorConfigData FindColorDataByIndex(OneColorConfigData[] datas, int index)
    {
        if (datas == null)
            return null;
        // For a 4-entry palette, index 7 is logged and entry 0 is returned.
        if (index > datas.Length - 1)
        {
            DebugE.LogError("FindColorDataByIndex: index过大");
            index = 0;
        }
        return datas[index];
    }
}

/// <summary>
/// 颜色数据集
/// </summary>
public class ColorConfigData
{
    /// <summary>
    /// 瞳色
    /// </summary>
    public OneColorConfigData[] pupil_color { get; set; }
    /// <summary>
    /// 嘴色
    /// </summary>
    public OneColorConfigData[] lips_color { get; set; }
    /// <summary>
    /// 肤色
    /// </summary>
    public OneColorConfigData[] skin_color { get; set; }
    /// <summary>
    /// 发色
    /// </summary>
    public OneColorConfigData[] hair_color { get; set; }
    /// <summary>
    /// 眉毛色
    /// </summary>
    public OneColorConfigData[] brow_color { get; set; }
    /// <summary>
    /// 胡子色
    /// </summary>
    public OneColorConfigData[] beard_color { get; set; }
    /// <summary>
    /// 睫毛色
    /// </summary>
    public OneColorConfigData[] lash_color { get; set; }
    /// <summary>
    /// 腮红
    /// </summary>
    public OneColorConfigData[] cheek_color { get; set; }
    /// <summary>
    /// 眼睑
    /// </summary>
    public OneColorConfigData[] eyelid_color { get; set; }
    /// <summary>
    /// 雀斑
    /// </summary>
    public OneColorConfigData[] spots_color { get; set; }
    /// <summary>
    /// 痣
    /// </summary>
    public OneColorConfigData[] mole_color { get; set; }
    /// <summary>
    /// 眼影
    /// </summary>
    public OneColorConfigData[] eyeShadow_color { get; set; }
    /// <summary>
    /// 眼线
    /// </summary>
    public OneColorConfigData[] eyeliner_color { get; set; }
}

/// <summary>
/// 单个颜色配置数据
/// </summary>
public class OneColorConfigData
{
    /// <summary>
    /// 颜色
    /// </summary>
    public OneColorConfigColor color { get; set; }
    /// <summary>
    /// 菜单颜色
    /// </summary>
    public OneColorConfigColor menu_color { get; set; }
    /// <summary>
    /// A missing colour is replaced with the default white, so the four-float result always exists;
    /// a new array is built on each call, so changing it leaves the stored colour as it was.
    /// </summary>
    public float[] GetColor()
    {
        if (color == null)
        {
            color = new OneColorConfigColor();
        }
        return new float[] { color.r, color.g, color.b, color.a };
    }
    /// <summary>
    /// Same as GetColor, for the menu colour.
    /// </summary>
    public float[] GetMenuColor()
    {
        if (menu_color == null)
        {
            menu_color = new OneColorConfigColor();
        }
        return new float[] { menu_color.r, menu_color.g, menu_color.b, menu_color.a };
    }
}
/// <summary>
/// 颜色配置数据的颜色
/// </summary>
public class OneColorConfigColor
{
    /// <summary>
    /// Components use a 0–255 scale, and the default is opaque white.
    /// </summary>
    public OneColorConfigColor()
    {
        r = 255f;
        g = 255f;
        b = 255f;
        a = 255f;
    }
    public OneColorConfigColor(float _r,float _g,float _b,float _a)
    {
        r = _r;
        g = _g;
        b = _b;
        a = _a;
    }
    public float r { get; set; }
    public float g { get; set; }
    public float b { get; set; }
    public float a { get; set; }
}
