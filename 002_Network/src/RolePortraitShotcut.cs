using BraneRex.UnityRenderer;
using UnityEngine;

/// <summary>
/// Takes portraits with a camera of its own into a fixed-size render texture. The camera only
/// renders on demand; Destory releases the texture and the camera object.
/// </summary>
public class RolePortraitShotcut
{
    Camera cam;
    RenderTexture renderTexture;

    public RolePortraitShotcut(Camera cam, int width, int height)
    {
        this.cam = cam;
        renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
        cam.targetTexture = renderTexture;
        cam.enabled = false;
    }

    /// <summary>
    /// Renders the camera now and returns the picture as a new Texture2D.
    /// </summary>
    public Texture2D PortraitShotcut()
    {
        cam.Render();
        return renderTexture.RenderTexToTex2D();
    }

    public void Destory()
    {
        cam.targetTexture = null;
        renderTexture.Release();
        Object.Destroy(renderTexture);
        Object.Destroy(cam.gameObject);
    }
}
