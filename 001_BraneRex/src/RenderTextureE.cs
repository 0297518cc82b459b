/*
 * Returns a temporary RenderTexture to Unity's pool, and does nothing when it is null.
 */
using UnityEngine;
using UnityEngine.UI;

public static class RenderTextureE
{
    public static void ReleaseTemporary(this RenderTexture _tempRT)
    {
        if (_tempRT == null)
        {
            return;
        }
        RenderTexture.ReleaseTemporary(_tempRT);
    }
}
