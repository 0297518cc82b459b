/*
 * Lazily created singleton that loads UI panel prefabs from paths under Prefabs/UI/ and tracks
 * them in two lists. uGUI panels are parented to the MainCanvas, and NGUI panels to an NGUIRoot
 * instantiated on first use. Each panel is identified by its GameObject name, which the Show
 * methods set to the menu name, so showing a name again destroys the earlier panel with that name.
 * Lookups and removals also drop list entries whose objects Unity has already destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIManager
{
    #region 成员

    //路径
    public const string PrefabPath = "Prefabs/UI/";

    private UIManager()
    {
    }

    /// <summary>
    /// Double-checked locking: the outer test skips the lock once built, and the inner test stops
    /// two threads that both saw null from building twice; volatile makes the new instance visible
    /// to other threads.
    /// </summary>
    public static UIManager Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        BuildIns();
                    }
                }
            }

            return _instance;
        }
    }

    private static readonly object obj = new object();
    private static volatile UIManager _instance;

    private Canvas _mainUguiCanvas;

    /// <summary>
    /// Assigns a brand-new instance, so calling it directly discards any existing singleton along
    /// with its panel lists and caches.
    /// </summary>
    public static void BuildIns()
    {
        _instance = new UIManager();
        // FindObjectOfType returns null when no active MainCanvas exists; the mainCanvas getter
        // then searches again on later reads.
        _instance._mainCanvas = GameObject.FindObjectOfType<MainCanvas>();
    }

    public static void BuildIns(MainCanvas mainCanvas)
    {
        _instance = new UIManager();
        _instance._mainCanvas = mainCanvas;
    }

    /// <summary>
    /// 获取主Canvas，需要先赋值 mainCanvas
    /// </summary>
    public Canvas mainUguiCanvas
    {
        get
        {
            if (_mainUguiCanvas == null)
            {
                // Cached only once it is non-null, so a missing canvas is looked up again on the
                // next read.
                _mainUguiCanvas = (mainCanvas != null) ? mainCanvas.mainUguiCanvas : null;
            }

            return _mainUguiCanvas;
        }
    }

    private MainCanvas _mainCanvas;

    public MainCanvas mainCanvas
    {
        get
        {
            if (_mainCanvas == null)
            {
                try
                {
                    _mainCanvas = GameObject.FindObjectOfType<MainCanvas>();
                }
                catch (Exception)
                {
                    DebugE.LogError("找不到 UGUI MainCanvas");
                }
            }

            return _mainCanvas;
        }
    }

    #endregion

    #region show hide

    private List<GameObject> panels = new List<GameObject>();

    public GameObject ShowPanel(string menuName)
    {
        GameObject go = UnityE.LoadGameObjectPrefab(PrefabPath + menuName);
        go.SetParent(this.mainCanvas.transform);

        RectTransform rectTransform = go.GetComponent<RectTransform>();
        // Zero offsets make the panel match its anchors, so a panel anchored to the full screen
        // fills the canvas.
        rectTransform.offsetMax = Vector3.zero;
        rectTransform.offsetMin = Vector3.zero;

        // The name is the key that FindPanel and RemovePanel match on.
        go.name = menuName;

        // Runs before the new panel is added to the list, so only an older panel with the same
        // name is destroyed, never the one just created.
        RemovePanel(menuName);
        panels.Add(go);

        return go;
    }

    public GameObject FindPanel(string menuName)
    {
        // Scans backwards so that RemoveAt on destroyed entries, which compare equal to null under
        // Unity's ==, does not skip an element; the most recently added match is found first.
        for (int i = panels.Count - 1; i >= 0; i--)
        {
            if (panels[i] == null)
            {
                panels.RemoveAt(i);
            }
            else if (panels[i].name == menuName)
            {
                return panels[i];
            }
        }

        return null;
    }

    public void RemovePanel(string menuName)
    {
        for (int i = panels.Count - 1; i >= 0; i--)
        {
            if (panels[i] == null)
            {
                panels.RemoveAt(i);
            }
            else if (panels[i].name == menuName)
            {
                GameObject go = panels[i];

                panels.RemoveAt(i);
                // DestroyImmediate removes the object at once, so it is gone before ShowPanel adds
                // its replacement in the same frame.
                GameObject.DestroyImmediate(go);
                return;
            }
        }
    }

    public void RemoveAllPanel()
    {
        // Any exception ends the loop silently, and entries not yet reached stay in the list.
        try
        {
            for (int i = panels.Count - 1; i >= 0; i--)
            {
                GameObject go = panels[i];

                panels.RemoveAt(i);
                GameObject.DestroyImmediate(go);
            }
        }
        catch
        {
        }
    }

    #endregion

    #region NGUI所需

    private UIRoot _uiroot;

    public UIRoot uiroot
    {
        get
        {
            if (_uiroot == null)
            {
                // Instantiated on first access and cached; if the root is destroyed later, the
                // next read creates a new one.
                GameObject go = UnityE.LoadGameObjectPrefab("Prefabs/UI/NGUIRoot");
                go.name = "NGUIRoot";
                _uiroot = go.GetComponent<UIRoot>();
            }

            return _uiroot;
        }
    }

    private Camera _nguiCamera;

    public Camera nguiCamera
    {
        get
        {
            if (_nguiCamera == null)
            {
                // Requires a UICamera somewhere under the root; the Camera on that same object is
                // cached.
                _nguiCamera = uiroot.GetComponentInChildren<UICamera>().GetComponent<Camera>();
            }

            return _nguiCamera;
        }
    }

    private List<GameObject> nguiPanels = new List<GameObject>();

    public GameObject ShowNGUIPanel(string menuName)
    {
        GameObject go = UnityE.LoadGameObjectPrefab(PrefabPath + menuName);
        // Parented to the NGUI root with no offset adjustment; otherwise the same naming and
        // replace-by-name rules as ShowPanel apply.
        go.SetParent(uiroot.transform);

        go.name = menuName;

        RemoveNGUIPanel(menuName);
        nguiPanels.Add(go);

        return go;
    }

    /// <summary>
    /// Same backward scan and destroyed-entry cleanup as FindPanel, applied to the NGUI list.
    /// </summary>
    public GameObject FindNGUIPanel(string menuName)
    {
        for (int i = nguiPanels.Count - 1; i >= 0; i--)
        {
            if (nguiPanels[i] == null)
            {
                nguiPanels.RemoveAt(i);
            }
            else if (nguiPanels[i].name == menuName)
            {
                return nguiPanels[i];
            }
        }

        return null;
    }

    public void RemoveNGUIPanel(string menuName)
    {
        for (int i = nguiPanels.Count - 1; i >= 0; i--)
        {
            if (nguiPanels[i] == null)
            {
                nguiPanels.RemoveAt(i);
            }
            else if (nguiPanels[i].name == menuName)
            {
                GameObject go = nguiPanels[i];

                nguiPanels.RemoveAt(i);
                GameObject.DestroyImmediate(go);
                return;
            }
        }
    }

    public void RemoveAllNGUIPanel()
    {
        try
        {
            for (int i = nguiPanels.Count - 1; i >= 0; i--)
            {
                GameObject go = nguiPanels[i];

                nguiPanels.RemoveAt(i);
                GameObject.DestroyImmediate(go);
            }
        }
        catch
        {
        }
    }

    #endregion
}
