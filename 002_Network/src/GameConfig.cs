/*
 * Lazily creates one process-wide configuration. On first access to Ins, it loads GameConfigAsset
 * from Resources and then reads the global JSON settings from the persistent data folder, writing
 * a default file when none exists or it cannot be read. Server entries in baseConfig are looked up
 * by mode, either the asset's current one or a given one, and SaveGlobalDataConfig writes the
 * in-memory GlobalDataConfig back to the same path.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// 游戏公共配置文件（感知底层直接使用，其它应用层模块不应该使用这个这个文件进行访问！！！）
/// </summary>
public class GameConfig
{
    private GameConfig()
    {
    }
    /// <summary>
    /// volatile together with the lock below gives double-checked creation, so concurrent first
    /// calls still construct only one instance.
    /// </summary>
    private static volatile GameConfig _instance;
    private static readonly object obj = new object();
    private const string assetConfigPath = "Asset/GameConfigAsset";//配置文件路径

    /// <summary>
    /// 全局数据配置文件
    /// </summary>
    public const string globalDataConfigPath = "/U3D/ConfigData/globalDataConfig.data";

    /// <summary>
    /// 构建平台
    /// </summary>
    public const GameRunPlatform buildPlatform = GameRunPlatform.Android;

    /// <summary>
    /// 单例
    /// </summary>
    public static GameConfig Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new GameConfig();
                        // Resources.Load returns null if no asset exists at that path, leaving
                        // baseConfig null; it is loaded before the global data file is read.
                        _instance.baseConfig = Resources.Load<GameConfigAsset>(assetConfigPath);
                        _instance.InitGlobalDataConfig();
                    }
                }
                
            }
            return _instance;
        }
    }

    /// <summary>
    /// 基础配置文件
    /// </summary>
    public GameConfigAsset baseConfig
    {
        get;private set;
    } = null;

    /// <summary>
    /// 全局共享数据配置文件
    /// </summary>
    public GlobalDataConfig globalDataConfig
    {
        get; private set;
    } = null;

    /// <summary>
    /// 是否使用人脸感知 混合 原生插件
    /// 这个参数的权限优先于配置文件，原因是需要可以动态修改
    /// </summary>
    public bool useHybridNativeTec
    {
        get; set;
    } = true;


    /// <summary>
    /// 人脸跟踪技术类型
    /// </summary>
    public FaceTrackTecType faceTrackTecType
    {
        get; private set;
    }

    /// <summary>
    /// 获取当前的 ZENDALOR 配置
    /// </summary>
    /// <returns></returns>
    public ZENDALORServerConfig GetCurrentZENDALORConfig()
    {
        // Returns the first entry whose server_mode equals the asset's current mode. It logs and
        // returns null when the array is missing or no entry matches.
        if (baseConfig.zendalor_server_config == null)
        {
            DebugE.LogError("ZENDALOR 配置不存在");
            return null;
        }

        for (int i = 0; i < baseConfig.zendalor_server_config.Length; i++)
        {
            if (baseConfig.zendalor_server_config[i].server_mode == baseConfig.current_zendalor_server_mode)
            {
                return baseConfig.zendalor_server_config[i];
            }
        }

        DebugE.LogError("ZENDALOR 配置不存在");

        return null;
    }

    /// <summary>
    /// 获取指定模式的 PTA配置
    /// </summary>
    /// <param name="mode"></param>
    /// <returns></returns>
    public ZENDALORServerConfig GetZENDALORConfig(ZENDALORServerMode mode)
    {
        // Same search as above, but against the given mode instead of the asset's current one.
        if (baseConfig.zendalor_server_config == null)
        {
            DebugE.LogError("ZENDALOR 配置不存在");
            return null;
        }

        for (int i = 0; i < baseConfig.zendalor_server_config.Length; i++)
        {
            if (baseConfig.zendalor_server_config[i].server_mode == mode)
            {
                return baseConfig.zendalor_server_config[i];
            }
        }

        DebugE.LogError("ZENDALOR 配置不存在");

        return null;
    }

    /// <summary>
    /// 设置新的 ZENDALOR 模式（不能在游戏运行中切换）
    /// </summary>
    /// <param name="mode"></param>
    public void SetZENDALORMode(ZENDALORServerMode mode)
    {
        // Changes only the loaded asset's value in memory; nothing here saves it.
        baseConfig.current_zendalor_server_mode = mode;
    }


    /// <summary>
    /// 保存全局配置文件到磁盘
    /// </summary>
    public void SaveGlobalDataConfig()
    {
        if (globalDataConfig == null)
        {
            // A default object is created when nothing was loaded, so a save always writes a file
            // unless writing throws.
            globalDataConfig = new GlobalDataConfig();
        }
        string path = ApplicationE.persistentDataPath + globalDataConfigPath;
        WriteData(globalDataConfig, path);
    }

    /// <summary>
    /// 初始化加载全局配置文件
    /// </summary>
    private void InitGlobalDataConfig()
    {

        // The path is the persistent data folder joined with globalDataConfigPath, which already
        // starts with a slash.
        string path = ApplicationE.persistentDataPath + globalDataConfigPath;

        // Loads only while nothing is loaded yet. A missing file and a failed or null parse both
        // fall back to a fresh default that is written straight back.
        if (globalDataConfig==null)
        {
            if (!File.Exists(path))
            {
                globalDataConfig = new GlobalDataConfig();
                WriteData(globalDataConfig, path);
            }
            else
            {
                globalDataConfig = ReadRoleData<GlobalDataConfig>(path);
                if (globalDataConfig == null)
                {
                    globalDataConfig = new GlobalDataConfig();
                    WriteData(globalDataConfig, path);
                }
            }

            
        }
       
    }


    /// <summary>
    /// 写入数据
    /// </summary>
    /// <param name="data"></param>
    /// <param name="fullPath"></param>
    /// <returns></returns>
    private static string WriteData<T>(T data, string fullPath)
    {
        try
        {
            BraneRex.IO.FileExpansion.CheckOrCreate(fullPath);
            File.WriteAllText(fullPath, JsonUtility.ToJson(data));
            // Returns the path on success, or null after logging any exception; the callers here
            // ignore the result.
            return fullPath;
        }
        catch (Exception e)
        {
            DebugE.LogError(e.Message + " " + e.StackTrace);
            return null;
        }
    }


    /// <summary>
    /// 读取数据
    /// </summary>
    /// <param name="fullPath"></param>
    /// <returns></returns>
    private static T ReadRoleData<T>(string fullPath)
    {
        try
        {
            if (File.Exists(fullPath))
            {
                // JsonUtility.FromJson throws on malformed JSON, and the catch below turns that
                // into default(T), which is null for a class such as GlobalDataConfig.
                T d = JsonUtility.FromJson<T>(File.ReadAllText(fullPath));


                return d;
            }
            return default(T);
        }
        catch (Exception e)
        {
            DebugE.LogError(e.Message + " " + e.StackTrace);
            return default(T);
        }

    }
}

/// <summary>
/// JsonUtility serialises the public fields of this [Serializable] class, so lastLoadRoleJson
/// round-trips through the file as a plain string.
/// </summary>
[Serializable]
public class GlobalDataConfig
{
    /// <summary>
    /// 最近载入的角色JSON数据
    /// </summary>
    public string lastLoadRoleJson = null;
}
