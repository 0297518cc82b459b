/*
 * Keeps at most one recorder object. It copies a given camera onto a new child object and renders
 * that copy into its own RenderTexture. On every frame where a listener is set, it reads the
 * pixels into a Texture2D and passes the raw bytes and the texture to onRecordData and
 * onRecordTex2D.
 */
using UnityEngine;
using NatCorder;
using NatCorder.Inputs;
using NatCorder.Clocks;
using BraneRex.Date;
using BraneRex.UnityRenderer;
public class CameraRecorderByReadPixels : MonoBehaviour
{

    public static CameraRecorderByReadPixels _ins { get; private set; }

    private Texture2D texture2D;
    private RenderTexture currentRT;
    private RenderTexture tempRT;
    private byte[] currentData;
    public int width { get; private set; }
    public int height { get; private set; }

    public Camera cam { get; private set; }
    public RenderTexture renderTexture { get; private set; }

    private MainPanel panel;
    public static CameraRecorderByReadPixels StartRecord(Camera cam, int width, int height)
    {
        // A second call returns the existing instance and ignores the new camera and size.
        if (_ins != null)
        {
            return _ins;
        }
        GameObject obj = new GameObject("camera_recorder");
        UnitySE.SetParentForce(obj, cam.transform);
        obj.transform.SetParent(cam.transform.parent);
        _ins = obj.AddComponent<CameraRecorderByReadPixels>();
        _ins.Init(cam, width, height);
        return _ins;
    }
    private void Init(Camera cam, int wid, int hei)
    {
        width = wid;
        height = hei;
        this.cam = gameObject.AddComponent<Camera>();

        this.cam.CopyFrom(cam);
        renderTexture = new RenderTexture(width, height, 8);
        // StartRecord assigns _ins before Init runs, so this is the renderTexture created just
        // above.
        this.cam.targetTexture = _ins.renderTexture;
        texture2D = new Texture2D(width, height, TextureFormat.RGBA32, false);
        mat = new Material(Shader.Find("Mobile/Unlit (Supports Lightmap)"));
    }
    public delegate void ByteDelegate(byte[] data);
    public ByteDelegate onRecordData;
    public delegate void Tex2DDelegate(Texture2D data);
    public Tex2DDelegate onRecordTex2D;
    public Material mat;
    private void Update()
    {
        // No readback happens until Init has made the texture and at least one delegate is set.
        if (texture2D == null || (onRecordData == null && onRecordTex2D == null))
        {
            return;
        }
        tempRT = RenderTexture.GetTemporary(width, height);
        Graphics.Blit(renderTexture, tempRT);
        texture2D.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
        texture2D.Apply();
        RenderTexture.ReleaseTemporary(tempRT);
        // The same Texture2D and byte array are handed to every listener each frame. The byte
        // reference is dropped right after the calls.
        currentData = texture2D.GetRawTextureData();
        if (onRecordData != null)
        {
            onRecordData(currentData);
        }
        if (onRecordTex2D != null)
        {
            onRecordTex2D(texture2D);
        }
        currentData = null;
        DebugE.Log(BraneRex.Date.DateExpansion.GetNowDateString());
    }
}
