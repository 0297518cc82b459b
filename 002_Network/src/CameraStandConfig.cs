/*
 * A lazily created singleton that loads a CameraStandConfigAsset from Resources on first access
 * and looks up named camera stands in it by linear search. The enum overloads turn the enum into a
 * string and pass it to the string overloads. An unknown name gives null from GetStand and
 * Vector3.zero from the position and rotation getters.
 */
using BraneRex;
using UnityEngine;

/// <summary>
/// 相机站位配置
/// </summary>
public class CameraStandConfig
{
    #region  单例
    private static volatile CameraStandConfig _instance;
    public static CameraStandConfig Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new CameraStandConfig();

                        // If nothing is found at the path, baseConfig stays null and every lookup
                        // below throws.
                        _instance.baseConfig = Resources.Load<CameraStandConfigAsset>(assetConfigPath);
                    }
                }
            }
            return _instance;
        }
    }
    private CameraStandConfig() { }
    #endregion

    static System.Object obj = new System.Object();

    private const string assetConfigPath = "Asset/CameraStandConfigAsset";

    /// <summary>
    /// 基础配置表
    /// </summary>
    public CameraStandConfigAsset baseConfig { get; private set; }

    /// <summary>
    /// 获取指定的站位
    /// </summary>
    public OneCameraStandConfig GetStand(string name)
    {
        // A missing stand list is treated the same as an unknown name.
        if (baseConfig.camStands == null)
            return null;
        // Names are compared exactly, and the first matching stand is returned when names repeat.
        for (int i = 0; i < baseConfig.camStands.Length; i++)
        {
            if (baseConfig.camStands[i].name == name)
                return baseConfig.camStands[i];
        }
        return null;
    }

    /// <summary>
    /// 获取指定相机的位置
    /// </summary>
    public Vector3 GetCameraPosition(RoleCameraLookPosition lookPosition)
    {
        return GetCameraPosition(CSharp.convertToString(lookPosition));
    }
    public Vector3 GetCameraPosition(string name)
    {
        var target = GetStand(name);
        // Vector3.zero is also what a stand at the origin returns, so callers cannot tell the two
        // apart.
        if (target == null)
            return Vector3.zero;
        return target.position;
    }

    /// <summary>
    /// 获取指定相机的角度
    /// </summary>
    public Vector3 GetCameraRotation(RoleCameraLookPosition lookPosition)
    {
        return GetCameraRotation(CSharp.convertToString(lookPosition));
    }
    public Vector3 GetCameraRotation(string name)
    {
        var target = GetStand(name);
        if (target == null)
            return Vector3.zero;
        return target.rotation;
    }
}
