/*
 * At Start, passes this object and every SkinnedMeshRenderer and Transform beneath it, itself
 * included, to RendererExpansion.CombineSkinMeshRenderer.
 */
using UnityEngine;
using BraneRex.UnityRenderer;


public class AutoCombineSkinMeshRenderer : MeshCombine
{
    // Use this for initialization
    public void Start()
    {
        SkinnedMeshRenderer[] msrs = transform.GetComponentsInChildren<SkinnedMeshRenderer>();
        Transform[] rootTrans = transform.GetComponentsInChildren<Transform>();
        RendererExpansion.CombineSkinMeshRenderer(gameObject, msrs, rootTrans);
    }
}
