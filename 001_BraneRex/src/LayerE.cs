/*
 * Extension methods for Unity layers: setting a layer on an object alone or on its whole
 * hierarchy, adding layers to a LayerMask as bits, and testing whether a layer's bit is set in a
 * mask.
 */
using UnityEngine;
public static class LayerE
{
    public static bool SetLayer(this Transform _t,int layerIndex,bool onlyThisObj = false)
    {
        if (_t == null) { return false; }
        if (onlyThisObj)
        {
            _t.gameObject.layer = layerIndex;
            return true;
        }
        // GetAllChilds includes inactive children and the root itself.
        var cs = _t.GetAllChilds();
        foreach(var c in cs)
        {
            c.gameObject.layer = layerIndex;
        }
        _t.gameObject.layer = layerIndex;
        return true;
    }
    public static LayerMask SetLayerMask(this LayerMask _layerMask, int[] layers)
    {
        if (layers == null) return _layerMask;
        for (int i = 0; i < layers.Length; i++)
        {
            _layerMask = AddLayerMask(_layerMask, layers[i]);
        }
        return _layerMask;
    }
    public static LayerMask AddLayerMask(this LayerMask _layerMask, int layer)
    {
        // Only layers 0 to 31 fit in the 32-bit mask; others are ignored. For example, layer 5
        // sets bit value 32.
        if (layer < 32 && layer >= 0)
        {
            _layerMask.value = _layerMask.value | (1 << layer);
        }
        return _layerMask;
    }

    public static bool IsInLayerMask(this GameObject obj, LayerMask layerMask)
    {
        return (obj.layer).IsInLayerMask(layerMask);
    }
    public static bool IsInLayerMask(this int _layer, LayerMask layerMask)
    {
        // For example, layer 3 gives 8, and the test is true when the mask has that bit set.
        int layer = 1 << _layer;
        return (layerMask.value & layer) > 0;
    }
}
