// Stand-in for NGUI: the widgets the face-shaping panel binds. Clicks arrive as the
// "OnClick" message NGUI sends to the touched object (UIEventListener turns it into onClick).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class UIRoot : MonoBehaviour { }

/// <summary>Marks the camera that draws the NGUI layer.</summary>
public class UICamera : MonoBehaviour { }

public class UIScrollView : MonoBehaviour { }

public class UIDragScrollView : MonoBehaviour
{
    public UIScrollView scrollView;
}

/// <summary>Lays its active children out in rows of cellWidth, maxPerLine to a row (0: one row).</summary>
public class UIGrid : MonoBehaviour
{
    public float cellWidth = 200f;
    public float cellHeight = 200f;
    public int maxPerLine;

    public void Reposition()
    {
        int i = 0;
        foreach (Transform child in transform)
        {
            if (!child.gameObject.activeSelf) continue;
            int x = maxPerLine > 0 ? i % maxPerLine : i, y = maxPerLine > 0 ? i / maxPerLine : 0;
            child.localPosition = new Vector3(x * cellWidth, -y * cellHeight, child.localPosition.z);
            i++;
        }
    }
}

public class UIWidget : MonoBehaviour
{
    public Color color = new Color(1f, 1f, 1f, 1f);
}

public class UILabel : UIWidget
{
    public string text = "";
}

public class UI2DSprite : UIWidget { }

/// <summary>A 0..1 slider; setting value raises onChange when it changes.</summary>
public class UISlider : UIWidget
{
    public List<EventDelegate> onChange = new List<EventDelegate>();
    [SerializeField] float mValue = 1f;

    public float value
    {
        get { return mValue; }
        set
        {
            float v = Mathf.Clamp01(value);
            if (v == mValue) return;
            mValue = v;
            foreach (var d in onChange.ToArray()) d.Execute();
        }
    }
}

/// <summary>A call of a target's method by name (private methods too), without arguments.</summary>
[Serializable]
public class EventDelegate
{
    public MonoBehaviour target;
    public string methodName;

    public EventDelegate(MonoBehaviour target, string methodName)
    {
        this.target = target;
        this.methodName = methodName;
    }

    public void Execute()
    {
        if (target == null || string.IsNullOrEmpty(methodName)) return;
        var m = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        m?.Invoke(target, null);
    }
}

/// <summary>Turns NGUI's messages on its object into delegates.</summary>
public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public VoidDelegate onClick;

    void OnClick() { onClick?.Invoke(gameObject); }

    public static UIEventListener Get(GameObject go)
    {
        var listener = go.GetComponent<UIEventListener>();
        return listener != null ? listener : go.AddComponent<UIEventListener>();
    }
}
