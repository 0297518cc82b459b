/*
 * Startup root of the app. The first GameMain to wake becomes the singleton, switches off Unity
 * analytics and waits for the first scene load. If that scene is Main, one of two coroutines
 * brings up services in a fixed order: native bridge, music and UI managers, the P2A and face
 * plugins, bundle and network config, colours, and then a preloaded role once the P2A plugin
 * reports ready. The editor path takes its face mode and server from inspector fields. The mobile
 * path reads them from GameConfig and hands control back to the native side through SceneReady.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Analytics;
using NativeConnect;
using BraneRex.IO;
using UnityEngine.Rendering;
using BraneRex.UnityRenderer;

public class GameMain : MonoBehaviour
{
	/// <summary>
	/// The constructor is private; the instance comes only from Awake on a scene object.
	/// </summary>
	private GameMain() { }
	private static readonly object obj = new object();
	private static volatile GameMain _instance = null;
	public static GameMain Ins
	{
		get
		{
			return _instance;
		}
	}

    #region 可改变的配置
    /// <summary>
    /// Editor Only
    /// </summary>
    [Header("人脸生成模式(仅编辑器有效)")]
    public FaceMode faceMode;
    /// <summary>
    /// Editor Only
    /// </summary>
    [Header("使用服务器(仅编辑器有效)")]
    public ZENDALORServerMode current_zendalor_server_mode;
    /// <summary>
    /// Editor Only
    /// </summary>
    [Header("是否保存服务器下载的bundle(仅编辑器有效)")]
    public bool needSaveDownloadBundle = false;
    [Header("默认加载角色")]
    public string firstLoadRole = "main";
    [Header("启用FPS显示")]
    public bool debugerFPS = false;
    [Header("打包到手机")]
    public bool packToMobile = false;
    #endregion

    #region 场景物体
    [HideInInspector]
	public GUISkin guiSKin;
    [Header("不可改动")]
    public MainCanvas mainCanvas;
    public MusicManager musicManager;
    /// <summary>
    /// 背景相机
    /// 切动画时保证背景纯色不变
    /// </summary>
    public Camera bgCamera;
    #endregion
	void Awake()
	{
        Analytics.enabled = false;
        Analytics.deviceStatsEnabled = false;
        Analytics.initializeOnStartup = false;
        Analytics.limitUserTracking = false;
        PerformanceReporting.enabled = false;
        // The first Awake wins; a later GameMain still runs InitGlobalThing but does not replace
        // _instance.
        if (null == _instance)
        {
            lock (obj)
            {
                if (null == _instance)
                {
                    _instance = this;
                }
            }
        }
        
        

        InitGlobalThing();
	}

	void OnSceneLoaded(Scene scence, LoadSceneMode mod)
	{
        if (scence.name == "Main")
        {
            ///场景加载完成后开始初始化
            InitTimeDebuger.StopWatch_SceneLoad();
            if (packToMobile)
            {
                StartCoroutine(Init_Mobile());
            }
            else
            {
                StartCoroutine(Init_Editor());
            }            
        }
		// The handler unsubscribes after the first load of any scene. Only that first scene is
		// checked for the name Main, so later loads never start init again.
		SceneManager.sceneLoaded -= OnSceneLoaded;
    }

	void InitGlobalThing()
	{
        InitTimeDebuger.StartWatch_SceneInit();
        InitTimeDebuger.StartWatch_SceneLoad();
        DebugE.enableDebug = true;
        // Subscribing in Awake lets OnSceneLoaded catch the load of the Main scene.
        SceneManager.sceneLoaded += OnSceneLoaded;
	}

	IEnumerator Init_Editor()
    {
        // The object is kept across scene loads, so the singleton and the coroutines it started
        // live on.
        DontDestroyOnLoad(this.gameObject);
        bool isHybridNative = false;
        // Only the Elnoria_FromNative face mode makes the editor run as hybrid native. That mode
        // adds the NativeAPIDebug panel for calling NativeReceiver by hand.
        if (faceMode == FaceMode.Elnoria_FromNative)
        {
            isHybridNative = true;
            gameObject.AddComponent<NativeAPIDebug>();
        }
        GameConfig.Ins.useHybridNativeTec = isHybridNative;

        if (packToMobile)
        {
            guiSKin = Resources.Load<GUISkin>("Asset/GUISkin_mobile");
        }
        else
        {
            guiSKin = Resources.Load<GUISkin>("Asset/GUISkin_mobile");
        }
        InitBGCamera();
	    // The editor keeps config and resource roots under persistent data; the mobile path asks
	    // NativeAPI for them instead.
	    RoleConfigLoader.SetBasePath(ApplicationE.persistentDataPath + "/U3D/ConfigData/", ApplicationE.persistentDataPath + "/U3D/Resources/");
        if (isHybridNative)
        {
	        NativeReceiver.Create(gameObject);
	    }
        bool isMonoListenerInit = MonoListener.Ins.focus;   //初始化MonoListener
	    MusicManager.BuildIns(musicManager);
	    UIManager.BuildIns(mainCanvas);
	    DontDestroyOnLoad(UIManager.Ins.mainCanvas.gameObject);
	    // InitElnoria runs alongside the rest of this coroutine. The later wait on
	    // P2AWorker.m_plugin_inited is what puts role loading after it.
	    StartCoroutine(InitElnoria());

        BraneRex.AB.AssetBundleManager.Ins.SetConfig(RoleConfigLoader.ResourcesBasePath, ApplicationE.streamingAssetsPathForAB + "/U3D/Resources/", 20);        
        NetWorkerManager.Ins.SetZENDALORConfig(GameConfig.Ins.GetZENDALORConfig(current_zendalor_server_mode));

        // The colour config must finish before the FPS counter, the plugin wait and the role
        // preload.
        yield return StartCoroutine(ColorConfig.Ins.Init());

        if (debugerFPS)
        {
            gameObject.AddComponent<FPS>();
        }
        yield return new WaitUntil(()=>P2AWorker.m_plugin_inited);
        yield return InitBasePrefab();
        // Path finding is set up after the base role preload; the mobile path does not call it.
        PathFindManager.Ins.Init();

        if (!isHybridNative)
        {
	        yield return new WaitForEndOfFrame();

	        InitTimeDebuger.StartWatch_HeadbundleCreate();
	        bool firstRoleLoadDone = false;
	        // If firstLoadRole is empty or has no saved config, the wait is skipped and MainPanel
	        // shows at once.
	        if (!string.IsNullOrEmpty(firstLoadRole) && RoleConfigLoader.ConfigRoleDataExist(firstLoadRole))
	        {
		        var roleData = new InitRoleData(firstLoadRole, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfUnity);
		        roleData.needRotate = true;
		        // The callback ends the wait whether or not generation succeeded.
		        roleData.initCallback = (bool suc) =>
		        {
		            firstRoleLoadDone = true;
		        };
		        RoleManager.Ins.GenerateRole(roleData);
	        }
	        else
	        {
		        firstRoleLoadDone = true;
	        }

	        yield return new WaitUntil(() => firstRoleLoadDone);
	        
	        UIManager.Ins.ShowPanel("MainPanel");
        }
        

        InitTimeDebuger.StopWatch_SceneInit();
	}

	IEnumerator Init_Mobile()
	{
        DontDestroyOnLoad(this.gameObject);
        // Mobile builds run as hybrid native, with the face mode taken from GameConfig's base
        // config.
        bool isHybridNative = true;
        GameConfig.Ins.useHybridNativeTec = isHybridNative;
        faceMode = GameConfig.Ins.baseConfig.faceMode;
        // Keeps the screen from sleeping for the whole session.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        guiSKin = Resources.Load<GUISkin>("Asset/GUISkin_mobile");
        InitBGCamera();
        if (isHybridNative)
	    {
	        NativeReceiver.Create(gameObject);
	        RoleConfigLoader.SetBasePath(NativeAPI.GetConfigDataBasicPath(), NativeAPI.GetResourcesBasicPath());
	        // SceneReady("load") tells the native side the scene has loaded. SceneReady("main")
	        // below follows once the plugins and the preloaded role are ready.
	        NativeAPI.SceneReady("load");
	    }
	    bool isMonoListenerInit = MonoListener.Ins.focus;   //初始化MonoListener
	    MusicManager.BuildIns(musicManager);
	    UIManager.BuildIns(mainCanvas);
	    DontDestroyOnLoad(UIManager.Ins.mainCanvas.gameObject);
	    StartCoroutine(InitElnoria());
	    
        BraneRex.AB.AssetBundleManager.Ins.SetConfig(RoleConfigLoader.ResourcesBasePath, ApplicationE.streamingAssetsPathForAB + "/U3D/Resources/", 20);
       
        NetWorkerManager.Ins.SetZENDALORConfig(GameConfig.Ins.GetCurrentZENDALORConfig());

        yield return StartCoroutine(ColorConfig.Ins.Init());

        if (debugerFPS)
        {
            gameObject.AddComponent<FPS>();
        }
        yield return new WaitUntil(() => P2AWorker.m_plugin_inited);
        yield return InitBasePrefab();
        yield return new WaitForEndOfFrame();

        if (!isHybridNative)
        {
            yield return StartCoroutine(InitFirstRole());
            UIManager.Ins.ShowPanel("MainPanel");
        }
        else
        {
            NativeAPI.SceneReady("main");
        }
        
	    InitTimeDebuger.StopWatch_SceneInit();
	}
	
	private void InitBGCamera()
	{
		bgCamera.backgroundColor = Color.black;
	}
    
    IEnumerator InitBasePrefab()
    {
        //尝试使用上次生成角色的设置生成默认角色
        GenerateRoleData lastGenerateConfig = null;
        string lastGenerateJson =  GameConfig.Ins.globalDataConfig.lastLoadRoleJson;
        // Empty or unparseable JSON leaves lastGenerateConfig null, and the base role prefab is
        // loaded instead.
        if (!string.IsNullOrEmpty(lastGenerateJson))
        {
            try
            {
	            lastGenerateConfig = lastGenerateJson.JsonToObj<GenerateRoleData>();
            }
            catch
            {
	            lastGenerateConfig = null;
            }
        }	    

        if (lastGenerateConfig != null)
        {
	        // These flags turn off portrait output, bundle rebuilds and resets for this preload.
	        lastGenerateConfig.isPreload = true;
	        lastGenerateConfig.needPortrait = false;
	        lastGenerateConfig.portraitHeight = 0;
	        lastGenerateConfig.portraitWidth = 0;
	        lastGenerateConfig.rebuildRoleBundle = false;
	        lastGenerateConfig.rebuildFaceupBundle = false;
	        lastGenerateConfig.resetAll = false;
	        bool initDone = false;
	        bool initSuc = false;
	        InitRoleData initData = new InitRoleData(lastGenerateConfig);
	        initData.initCallback = (suc) =>
	        {
		        initSuc = suc;
		        initDone = true;
	        };

	        RoleManager.Ins.GenerateRole(initData);
	        yield return new WaitUntil(() => initDone);
	        Debug.LogFormat("预加载{0}: {1}", initSuc ? "成功" : "失败", lastGenerateConfig.roleID);
	        // A failed preload clears and saves the stored JSON, so the next launch takes the
	        // base-prefab branch instead of retrying the same role.
	        if (!initSuc)
	        {
		        GameConfig.Ins.globalDataConfig.lastLoadRoleJson = "";
		        GameConfig.Ins.SaveGlobalDataConfig();
	        }
        }
        else
        {
	        yield return StartCoroutine(AssetsManager.Ins.InitBaseRolePrefab());
        }
    }
	
    IEnumerator InitElnoria()
    {
        InitTimeDebuger.StartWatch_P2AInit();
        // The HasDelegate check keeps the handler from being added twice if InitElnoria runs more
        // than once.
        if (!DelegateE.HasDelegate(P2AWorker.onInitDone, OnP2AWorkerInit))
        {
            P2AWorker.onInitDone += OnP2AWorkerInit;
        }
        gameObject.AddComponent<P2AWorker>().Init();
        yield return new WaitUntil(() => P2AWorker.m_plugin_inited);
        InitTimeDebuger.StopWatch_P2AInit();


	    // Outside hybrid native mode, the Faceunity plugin is also started, on the object that
	    // Global.Ins.mono returns, and is waited on separately.
	    if (!GameConfig.Ins.useHybridNativeTec)
	    {
		    InitTimeDebuger.StartWatch_NamaInit();
		    Global.Ins.mono.gameObject.AddComponent<FaceunityWorker>().Init();
		    yield return new WaitUntil(() => FaceunityWorker.m_plugin_inited);
		    InitTimeDebuger.StopWatch_NamaInit();
	    }        
    }

    /// <summary>
    /// Only logs a failure; the init coroutines wait on m_plugin_inited rather than on this
    /// callback.
    /// </summary>
    private void OnP2AWorkerInit(bool suc)
    {
        if (!suc)
        {
            DebugE.LogError("P2AWorker 初始化失败");
            return;
        }
    }
    
    /// <summary>
    /// The same first-role loading as the editor's non-hybrid branch, packaged as a coroutine.
    /// </summary>
    IEnumerator InitFirstRole()
    {
        InitTimeDebuger.StartWatch_HeadbundleCreate();
        bool firstRoleLoadDone = false;
        if (!string.IsNullOrEmpty(firstLoadRole) && RoleConfigLoader.ConfigRoleDataExist(firstLoadRole))
        {
            var roleData = new InitRoleData(firstLoadRole, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfUnity);
            roleData.needRotate = true;
            roleData.initCallback = (bool suc) =>
            {
                firstRoleLoadDone = true;
            };
            RoleManager.Ins.GenerateRole(roleData);
        }
        else
        {
            firstRoleLoadDone = true;
        }

        yield return new WaitUntil(() => firstRoleLoadDone);
    }
}
