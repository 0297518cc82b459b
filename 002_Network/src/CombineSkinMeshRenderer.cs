/*
 * At Start, flattens every Transform under each rootTrans entry into one array and passes it, with
 * msrs and this object, to RendererExpansion.CombineSkinMeshRenderer.
 */
using UnityEngine;
using System.Collections.Generic;
using BraneRex.UnityRenderer;


public class CombineSkinMeshRenderer : MeshCombine
{
    /// <summary>
    /// 需要合批的渲染器
    /// </summary>
    public SkinnedMeshRenderer[] msrs;

    /// <summary>
    /// 对于合批的渲染器  拥有改渲染器骨架信息的transform
    /// </summary>
    public Transform[] rootTrans;

    // Use this for initialization
    public void Start()
    {
        // With no renderers set, nothing is combined.
        if (msrs == null || msrs.Length == 0)
        {
            return;
        }

        List<Transform> trans = new List<Transform>();
        for (int i = 0; i < rootTrans.Length; i++)
        {
            trans.AddRange(rootTrans[i].GetComponentsInChildren<Transform>());
        }

        RendererExpansion.CombineSkinMeshRenderer(gameObject, msrs, trans.ToArray());
    }
}
