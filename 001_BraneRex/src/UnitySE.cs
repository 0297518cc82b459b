/*
 * Extension helpers for instantiating prefabs, reparenting with optional resets of the local
 * transform, destroying or listing children, reading a RenderTexture into a Texture2D, finding a
 * child component by name, folding Euler angles and formatting float arrays. Each helper is a
 * stand-alone call, and they share no state.
 */
using UnityEngine;

public static class UnitySE
{
    /// <summary>
    /// With no parent the clone is created at the scene root. Otherwise it is created under the
    /// parent, keeping the prefab's local transform values.
    /// </summary>
    public static GameObject ClonePrefab(this GameObject _object, Transform _parent = null)
    {
        if (_parent == null)
        {
            return GameObject.Instantiate(_object);
        }
        else
        {
            return GameObject.Instantiate(_object, _parent);
        }
    }

    public static void SetParentOnly(this GameObject _m, Transform _parent)
    {
        // Assigning parent keeps the object's world position, rotation and scale; only its place
        // in the hierarchy changes.
        _m.transform.parent = _parent;
    }

    public static void SetParent(this GameObject _m, Transform _parent)
    {
        var trans = _m.transform;
        trans.parent = _parent;
        // Local position and scale are reset, but rotation keeps the world orientation preserved
        // by the parent change. SetParentForce also resets rotation.
        trans.localPosition = Vector3.zero;
        trans.localScale = Vector3.one;
    }

    public static void SetParentForce(this GameObject _m, Transform _parent)
    {
        var trans = _m.transform;
        trans.parent = _parent;
        trans.localPosition = Vector3.zero;
        trans.localScale = Vector3.one;
        trans.localRotation = Quaternion.identity;
    }

    public static void DestoryAllChild(this Transform _trans)
    {
        if (_trans != null)
        {
            // Destroy takes effect at the end of the frame, so every child stays in place and
            // reachable by index throughout the loop.
            for (int i = _trans.childCount - 1; i >= 0; i--)
            {
                GameObject.Destroy(_trans.GetChild(i).gameObject);
            }
        }
    }

    public static Transform[] GetAllChilds(this Transform _t)
    {
        if (_t == null) return null;
        // The result includes inactive children and the transform itself.
        return _t.GetComponentsInChildren<Transform>(true);
    }

    public static Texture2D GetTexture2D(this RenderTexture rendert)
    {
        if (rendert == null) return null;
        int width = rendert.width;
        int height = rendert.height;
        // ReadPixels copies from the active render target, so the texture is made active first and
        // its full area is read. Apply then uploads the pixels, and RenderTexture.active remains
        // set to it afterwards.
        Texture2D t2d = new Texture2D(width, height, TextureFormat.ARGB32, false);
        RenderTexture.active = rendert;
        t2d.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        t2d.Apply();
        return t2d;
    }

    public static T FindCompmentByNameInChildren<T>(this Transform _t, string childName, bool includeInactive = true) where T : Component
    {
        // Returns the first component in hierarchy order, root included, whose GameObject name
        // matches exactly, or null when none matches.
        var comps = _t.GetComponentsInChildren<T>(includeInactive);
        if (comps == null) return null;
        for (int i = 0; i < comps.Length; i++)
        {
            if (comps[i].gameObject.name == childName)
            {
                return comps[i];
            }
        }
        return null;
    }


    public static Quaternion ToQuaternion(this Matrix4x4 _martrix)
    {
        return _martrix.rotation;
    }

    public static Vector3 AngleFix(this Vector3 eulerAngles)
    {
        var eulerAnglesResult = eulerAngles;
        // Folds angles above 180 into the negative range on each axis: 270 becomes -90, and 180 or
        // less is left unchanged.
        if (eulerAnglesResult.x > 180f)
        {
            eulerAnglesResult.x -= 360;
        }

        if (eulerAnglesResult.y > 180f)
        {
            eulerAnglesResult.y -= 360;
        }

        if (eulerAnglesResult.z > 180f)
        {
            eulerAnglesResult.z -= 360;
        }
        return eulerAnglesResult;
    }


    public static string ConvertToString(this float[] datas)
    {
        if (datas == null) return "NULL";
        if (datas.Length == 0) return "[]";
        var sb = new System.Text.StringBuilder();
        sb.Append("[");
        // Every element except the last is followed by a comma and a space. For example, {1, 2.5}
        // gives "[1, 2.5]".
        for (int i = 0; i < datas.Length-1; i++)
        {
            sb.AppendFormat("{0}, ", datas[i]);
        }
        sb.AppendFormat("{0}", datas[datas.Length - 1]);
        sb.Append("]");
        return sb.ToString();
    }
}
