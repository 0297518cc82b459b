/*
 * Fans Unity's per-frame and application events out to static delegates, so code that is not a
 * MonoBehaviour can subscribe to them. The Ins getter lazily creates the MonoListener together
 * with a persistent MonoListenerMono component. That component's Unity callbacks forward to the
 * instance methods, which record focus and pause state and then invoke the matching delegate if
 * one is set. Screen resize is detected by polling in LateUpdate, before the late-update delegates
 * run. Nothing fires until Ins is first read, because that read is what creates the component.
 */
using UnityEngine;
using UnityEngine.Events;

public class MonoListener
{
    private static readonly object obj = new object();
    private static volatile MonoListener _instance;
    private MonoListener() { }
    public static MonoListener Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new MonoListener();
                        // The state starts as focused and not paused until Unity reports
                        // otherwise.
                        _instance.focus = true;
                        _instance.pause = false;
                        var obj = new GameObject("ApplicationStateListener");
                        _instance.thisMono = obj.AddComponent<MonoListenerMono>();
                        GameObject.DontDestroyOnLoad(obj);
                    }
                }
            }
            return _instance;
        }
    }
    /// <summary>
    /// 游戏是否聚焦
    /// </summary>
    public bool focus
    {
        get;
        private set;
    }
    /// <summary>
    /// 游戏是否暂停
    /// </summary>
    public bool pause
    {
        get;
        private set;
    }

    /// <summary>
    /// Static delegates that subscribers combine with +=. Each one is invoked from the component's
    /// matching Unity callback.
    /// </summary>
    public static DelegateE.VoidDelegate onMonoUpdate;
    public static DelegateE.VoidDelegate onMonoLateUpdate;
    public static DelegateE.VoidDelegate onMonoFiexedUpdate;
    public static DelegateE.VoidDelegate onMonoApplicationQuit;
    public static DelegateE.VoidDelegate onApplicationQuit;
    public static DelegateE.BoolDelegate onApplicationFocus;
    public static DelegateE.BoolDelegate onApplicationPause;

    public static DelegateE.Vector2Delegate onScreenResize;

    public void Update()
    {
        if (onMonoUpdate != null)
        {
            onMonoUpdate();
        }
    }

    public void FixedUpdate()
    {
        if (onMonoFiexedUpdate != null)
        {
            onMonoFiexedUpdate();
        }
    }

    public void LateUpdate()
    {
        if (onMonoLateUpdate != null)
        {
            onMonoLateUpdate();
        }
    }

    public void OnApplicationQuit()
    {
        if (onApplicationQuit != null)
        {
            onApplicationQuit();
        }
    }

    public void OnApplicationFocus(bool focus)
    {
        // The new state is stored before handlers run, so a handler that reads Ins.focus sees the
        // updated value.
        this.focus = focus;
        if (onApplicationFocus != null)
        {
            onApplicationFocus(focus);
        }
    }
    public void OnApplicationPause(bool pause)
    {
        this.pause = pause;
        if (onApplicationPause != null)
        {
            onApplicationPause(pause);
        }
    }
    MonoListenerMono thisMono;

    public void OnScreenResize(Vector2 size)
    {
        if (onScreenResize != null)
        {
            onScreenResize(size);
        }
    }
}

public class MonoListenerMono : MonoBehaviour
{
    /// <summary>
    /// Starting at -1 guarantees the first check differs, so the initial screen size is reported as
    /// a resize.
    /// </summary>
    int lastScreenWidth = -1;
    int lastScreenHeight = -1;
    void Update()
    {
        MonoListener.Ins.Update();
    }

    void FixedUpdate()
    {
        MonoListener.Ins.FixedUpdate();
    }

    void LateUpdate()
    {
        // The resize check runs before the late-update delegates.
        CheckScreenResize();
        MonoListener.Ins.LateUpdate();
    }

    void OnApplicationQuit()
    {
        // These callback messages are logged only on Android and iPhone.
        if (ApplicationE.isRuntimeMobile)
        {
            DebugE.Log("Unity OnApplicationQuit");
        }
        MonoListener.Ins.OnApplicationQuit();
    }

    void OnApplicationFocus(bool focus)
    {
        if (ApplicationE.isRuntimeMobile)
        {
            DebugE.Log("Unity OnApplicationFocus:" + focus);
        }
        MonoListener.Ins.OnApplicationFocus(focus);
    }
    
    void OnApplicationPause(bool pause)
    {
        if (ApplicationE.isRuntimeMobile)
        {
            DebugE.Log("Unity OnApplicationPause:" + pause);
        }
        MonoListener.Ins.OnApplicationPause(pause);
    }

    void CheckScreenResize()
    {
        // Polling happens only while a handler is subscribed. Because sizes are compared with the
        // last recorded check, a change made while nobody listened is reported once a handler is
        // added.
        if (MonoListener.onScreenResize != null)
        {
            int newScreenWidth = Screen.width;
            int newScreenHeight = Screen.height;
            if (lastScreenWidth != newScreenWidth || lastScreenHeight != newScreenHeight)
            {
                lastScreenWidth = newScreenWidth;
                lastScreenHeight = newScreenHeight;
                MonoListener.Ins.OnScreenResize(new Vector2(newScreenWidth, newScreenHeight));
            }
        }
    }
}
