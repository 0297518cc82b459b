using UnityEngine;
public class ApplicationE
{
    static string _identifier;
    static string _dataPath;
    static string _persistentDataPath;
    static string _streamingAssetsPath;
    static string _streamingAssetsPathForAB;
    static string _projectPath;
    static RuntimePlatform _platform;
    public static string identifier
    {
        get
        {
            Init();
            return _identifier;
        }
    }
    public static string dataPath
    {
        get
        {
            Init();
            return _dataPath;
        }
    }
    public static string persistentDataPath
    {
        get
        {
            Init();
            return _persistentDataPath;
        }
    }
    public static string streamingAssetsPath
    {
        get
        {
            Init();
            return _streamingAssetsPath;
        }
    }

    /// <summary>
    /// 加载AB时的目录别忘记这里才是umm
    /// </summary>
    public static string streamingAssetsPathForAB
    {
        get
        {
            Init();
            return _streamingAssetsPathForAB;
        }
    }
    public static RuntimePlatform platform
    {
        get
        {
            Init();
            return _platform;
        }
    }
    public static int screenHeight
    {
        get
        {
            return BraneRex.CustomMono.Ins.screenHeight;
        }
    }
    public static int screenWidth
    {
        get
        {
            Init();
            return BraneRex.CustomMono.Ins.screenWidth;
        }
    }
    static bool inited = false;
    public static void Init()
    {
        if (inited)
        {
            return;
        }
        // The flag must be set before the platform checks below, because those read the platform
        // property, which calls Init again. The flag makes that nested call return early instead
        // of recursing.
        inited = true;
        _platform = Application.platform;
        if(platform == RuntimePlatform.IPhonePlayer)
        {
            _streamingAssetsPath = "file://" + Application.streamingAssetsPath;
        }
        else
        {
            _streamingAssetsPath = Application.streamingAssetsPath;
        }
        if(platform == RuntimePlatform.Android)
        {
            // On Android, streaming assets sit inside the APK, and Application.dataPath followed
            // by "!assets/" is the form used to load AssetBundles from there.
            _streamingAssetsPathForAB = Application.dataPath + "!assets/";
        }
        else
        {
            _streamingAssetsPathForAB = Application.streamingAssetsPath;
        }
        _persistentDataPath = Application.persistentDataPath;
        _dataPath = Application.dataPath;
        // Drops the trailing "/Assets" (7 characters) from the data path and appends a slash. For
        // example, "C:/Game/Assets" becomes "C:/Game/".
        _projectPath = Application.dataPath.Substring(0, Application.dataPath.Length - 7) + "/";
        _identifier = Application.identifier;
    }
    public static bool isRuntimeMobile
    {
        get
        {
            Init();
            return _platform == RuntimePlatform.Android || _platform == RuntimePlatform.IPhonePlayer;
        }
    }
    /// <summary>
    /// Only the Windows and macOS editor platforms count here.
    /// </summary>
    public static bool isRuntimeEditor
    {
        get
        {
            Init();
            return _platform == RuntimePlatform.WindowsEditor || _platform == RuntimePlatform.OSXEditor;
        }
    }
}
