/*
 * Redirects a camera into its own RenderTexture and attaches RecordCameraMono, which reads back
 * each rendered frame and then passes the image on unchanged. RecordCamera listens for
 * NativeReceiver.onEncodeForRecordDone. When that fires, it removes the component, unsubscribes,
 * and gives the camera back its earlier target texture.
 */
using UnityEngine;
using System.Threading;

public class RecordCamera
{
    public int width { get; private set; }
    public int height { get; private set; }
    public string path { get; private set; }
    public string nativeID { get; private set; }
    public Camera camera { get; private set; }
    public GameObject cameraObj { get; private set; }
    public delegate void StringDelegate(string data);
    private Thread senderThread;
    private Texture2D texture2D;
    private RecordCameraMono recordMono;
    private RenderTexture renderTexture;
    private RenderTexture previousTarget;
    public StringDelegate OnRecordAllDone;

    public RecordCamera(Camera camera, string path, string nativeID, int width, int height)
    {
        this.camera = camera;
        this.path = path;
        this.nativeID = nativeID;
        NativeReceiver.onEncodeForRecordDone += OnEncodeDone;
        this.width = width;
        this.height = height;
        renderTexture = new RenderTexture(width, height, 8);
        // The earlier target is kept so OnEncodeDone can restore it, but only if the camera still
        // points at this texture.
        previousTarget = camera.targetTexture;
        camera.targetTexture = renderTexture;

        recordMono = camera.gameObject.AddComponent<RecordCameraMono>();
        recordMono.recordCamera = this;
    }
    private void OnEncodeDone(string filePath)
    {
        // DestroyImmediate removes the component at once, so no further OnRenderImage readback
        // runs on this camera.
        GameObject.DestroyImmediate(recordMono);
        texture2D = null;
        NativeReceiver.onEncodeForRecordDone -= OnEncodeDone;
        if (camera != null && camera.targetTexture == renderTexture)
        {
            camera.targetTexture = previousTarget;
        }
        if (renderTexture != null)
        {
            renderTexture.Release();
            GameObject.Destroy(renderTexture);
            renderTexture = null;
        }
    }
    public void SenderLoop(RenderTexture rt)
    {
        if (texture2D == null)
        {
            // Created once from the first texture's size and reused by later calls.
            texture2D = new Texture2D(rt.width, rt.height);
        }
        texture2D.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        texture2D.Apply();
        byte[] bytes = texture2D.EncodeToJPG();
        curbytes = bytes;
    }
    private byte[] curbytes;
    public void SaveToPNG()
    {
        // RecordCameraMono reads and clears this flag on its next rendered frame.
        recordMono.needSavePNG = true;
    }

}
public class RecordCameraMono : MonoBehaviour
{
    public RecordCamera recordCamera;

    //test
    public bool needSavePNG;
    private int width;
    private int height;
    private
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // The size is taken from RecordCamera on the first frame and then kept.
        if (width == 0 || height == 0)
        {
            width = recordCamera.width;
            height = recordCamera.height;
        }
        RenderTexture rt = RenderTexture.GetTemporary(width, height);
        Graphics.Blit(source, rt);

        Texture2D result = new Texture2D(width, height, TextureFormat.RGB24, false);
        result.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
        result.Apply();
        byte[] bytes = result.GetRawTextureData();
        if (needSavePNG)
        {
            needSavePNG = false;
            // Writes one PNG to persistentDataPath, replacing any earlier file of the same name.
            string path = Application.persistentDataPath + "/test.png";
            System.IO.File.WriteAllBytes(path, result.EncodeToPNG());
            DebugE.Log("[RecordCameraMono]:" + path);
        }
        GameObject.Destroy(result);
        RenderTexture.ReleaseTemporary(rt);
        // The unchanged source goes to the destination, so the camera's own output is not altered.
        Graphics.Blit(source, destination);
    }

}
