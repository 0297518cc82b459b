/*
 * Opens, stops and reads a device webcam through WebCamTexture, running the permission coroutine
 * on the MonoBehaviour from Global.Ins. OpenDeviceCamera must succeed before GetCurrentCamTexPtr
 * or CaptureCamera return frame data. GetCurrentCamTexPtr copies each frame into a pinned Color32
 * buffer, which ReleaseResource frees. When GameConfig.Ins.useHybridNativeTec is set, opening
 * reports failure, closing does nothing and CaptureCamera returns null.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Runtime.InteropServices;
using BraneRex.UnityRenderer;

public class DeviceCameraController
{
    public int defaultWidth { get; private set; }
    public int defaultHeight { get; private set; }
    public int defaultFPS { get; private set; }
    private Color32[] camTexDatas;
    private GCHandle camTexHandle;
    private IntPtr camTexPtr;
    private WebCamDevice currentCam;
    private MonoBehaviour mono { get { return Global.Ins.mono; } }
    /// <summary>
    /// Read from WebCamTexture on every access, so the list shows the devices present at that
    /// moment.
    /// </summary>
    private WebCamDevice[] camDevices { get { return WebCamTexture.devices; } }
    public bool isPlaying { get { return camTexture != null && camTexture.isPlaying; } }
    public bool hasWebCam { get { return camDevices.Length > 0; } }
    public bool hasFrontCam
    {
        get
        {
            if (camDevices == null || camDevices.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < camDevices.Length; i++)
            {
                if (camDevices[i].isFrontFacing)
                {
                    return true;
                }
            }
            return false;
        }
    }
    public WebCamTexture camTexture { get; private set; }

    public DeviceCameraController()
    {
        defaultWidth = 640;
        defaultHeight = 480;
        defaultFPS = 30;
    }

    /// <summary>
    /// Zero or negative values keep the current default. Changes only affect a WebCamTexture
    /// created later.
    /// </summary>
    public void SetDefaultValue(int width, int height, int fps)
    {
        if (width > 0) defaultWidth = width;
        if (height > 0) defaultHeight = height;
        if (fps > 0) defaultFPS = fps;
    }

    public void OpenDeviceCamera(Action<bool, WebCamTexture> callback = null)
    {
        if (GameConfig.Ins.useHybridNativeTec)
        {
            if (callback != null)
            {
                callback(false, null);
                callback = null;
            }
            return;
        }
        mono.StartCoroutine(RequestUserAuthorization(UserAuthorization.WebCam, (bool hasAuth) =>
        {
            // Fails without permission, without any camera, or when the camera is already playing.
            // The callback is nulled after use, so it fires at most once.
            if (!hasAuth || !hasWebCam || isPlaying)
            {
                if (callback != null)
                {
                    callback(false, null);
                    callback = null;
                }
                return;
            }
            if (camTexture == null)
            {
                // The first front-facing device is chosen. If there is none, the first listed
                // device is used.
                WebCamDevice activityCam = camDevices[0];
                if (hasFrontCam)
                {
                    for (int i = 0; i < camDevices.Length; i++)
                    {
                        if (camDevices[i].isFrontFacing)
                        {
                            activityCam = camDevices[i];
                            break;
                        }
                    }
                }
                currentCam = activityCam;
                // Width, height and FPS are requests to WebCamTexture. The buffer is sized from
                // the size the texture reports.
                camTexture = new WebCamTexture(currentCam.name, defaultWidth, defaultHeight, defaultFPS);
                camTexture.wrapMode = TextureWrapMode.Repeat;
                camTexture.Play();
                EnsureCamTexBuffer();
            }
            else
            {
                // A stopped camera is restarted with the same device and settings.
                camTexture.Play();
            }
            if (callback != null)
            {
                callback(true, camTexture);
                callback = null;
            }
        }));
    }

    public void CloseDeviceCamera()
    {
        if (GameConfig.Ins.useHybridNativeTec)
        {
            return;
        }
        // Returns quietly when nothing is playing, so repeated calls do nothing.
        if (!UnityEngine.Application.HasUserAuthorization(UserAuthorization.WebCam) || !hasWebCam || camTexture == null || !isPlaying)
        {
            return;
        }
        camTexture.Stop();
    }

    public void ReleaseResource()
    {
        if (camTexHandle.IsAllocated)
        {
            camTexHandle.Free();
        }
        camTexPtr = IntPtr.Zero;
    }

    /// <summary>
    /// Keeps one pinned buffer the size of the delivered frame: any previous handle is freed
    /// before a new one is allocated, and camTexPtr stays valid for native readers until the size
    /// changes or ReleaseResource frees the handle.
    /// </summary>
    private void EnsureCamTexBuffer()
    {
        int size = camTexture.width * camTexture.height;
        if (camTexHandle.IsAllocated && camTexDatas != null && camTexDatas.Length == size)
        {
            return;
        }
        if (camTexHandle.IsAllocated)
        {
            camTexHandle.Free();
        }
        camTexDatas = new Color32[size];
        camTexHandle = GCHandle.Alloc(camTexDatas, GCHandleType.Pinned);
        camTexPtr = camTexHandle.AddrOfPinnedObject();
    }

    public IntPtr GetCurrentCamTexPtr()
    {
        if (!isPlaying)
        {
            return IntPtr.Zero;
        }
        // Checked again on every call, so the buffer follows any change in the reported frame
        // size.
        EnsureCamTexBuffer();
        // Each call copies the whole frame, so the buffer holds only the latest frame until the
        // next call.
        camTexture.GetPixels32(camTexDatas);
        return camTexPtr;
    }
    /// <summary>
    /// 拍照并返回数据
    /// </summary>
    public byte[] CaptureCamera()
    {
        if (GameConfig.Ins.useHybridNativeTec)
        {
            //由Native来拍照
            return null;
        }
        // The output swaps width and height. Source pixel (i, j) goes to (height-1-j, i), a
        // quarter turn. With a 640x480 feed the JPG is 480 wide and 640 tall, and source pixel
        // (0,0) lands at (479,0).
        Texture2D t2d = new Texture2D(camTexture.height, camTexture.width, TextureFormat.RGBA32, false);
        for (int i = 0; i < camTexture.width; i++)
        {
            for (int j = 0; j < camTexture.height; j++)
            {
                Color color = camTexture.GetPixel(i, j);
                t2d.SetPixel(camTexture.height - 1 - j, i, color);
            }
        }
        t2d.Apply();
        return t2d.EncodeToJPG();
    }

    private IEnumerator RequestUserAuthorization(UserAuthorization authorization, Action<bool> callback)
    {
        // Check if the user has already authorized.
        if (Application.HasUserAuthorization(authorization))
        {
            if (callback != null)
            {
                callback(true);
            }
            yield break;
        }
        // Waits for the system prompt, then reports the permission state read afterwards rather
        // than a result from the request itself.
        yield return Application.RequestUserAuthorization(authorization);
        if (callback != null)
        {
            callback(Application.HasUserAuthorization(authorization));
        }
    }
}
