/*
 * Central access point for cameras. It is a lazily created singleton that hands out a live camera
 * cloned from the UI canvas camera, redirects the current role's camera into a temporary render
 * texture shown full-view on the main canvas, and takes screenshots or starts and stops recording
 * through the role's camera. Only one redirect can be active: CameraDeformToRT records the camera
 * and its HDR and MSAA flags, and CameraDeformBack must run to restore them before another
 * redirect is accepted. The current role is read from RoleManager on each access, so results
 * follow whichever role is current at call time.
 */
using UnityEngine;

public class CameraManager
{
    /// <summary>
    /// volatile together with the lock below gives double-checked creation: only the first caller
    /// inside the lock builds and initializes the instance.
    /// </summary>
    private static volatile CameraManager _instance = null;
    private static readonly object obj = new object();

    private CameraManager() { }

    public static CameraManager Ins
    {
        get
        {
            if (_instance == null)
            {

                lock (obj)
                {
                    if (_instance == null)
                    {

                        _instance = new CameraManager();

                        _instance.Init();

                    }
                }
            }
            return _instance;
        }
    }

    private void Init()
    {
        // Init runs once, inside the lock. The HasDelegate check keeps the quit handler from being
        // added twice to the shared listener.
        if (!DelegateE.HasDelegate<DelegateE.VoidDelegate>(MonoListener.onMonoApplicationQuit, OnMonoApplicationQuit))
        {
            MonoListener.onMonoApplicationQuit += OnMonoApplicationQuit;
        }

    }

    public MonoBehaviour mono
    {
        get
        {
            return Global.Ins.mono;
        }
    }

    private DeviceCameraController _deviceCamController;

    public DeviceCameraController deviceCamController
    {
        get
        {
            // Created on first read, so reading this property never yields null.
            if (_deviceCamController == null)
            {
                _deviceCamController = new DeviceCameraController();
            }
            return _deviceCamController;
        }
    }

    private RoleCamera currentRoleCamera
    {
        get
        {
            // Null whenever there is no current role, so a single null check on currentRoleCamera
            // also covers currentRole.
            if (currentRole != null)
            {
                return currentRole.roleCamera;
            }
            else
            {
                return null;
            }
        }
    }

    private Role currentRole
    {
        get
        {
            return RoleManager.Ins.currentRole;
        }
    }

    /// <summary>
    /// 摄像机
    /// </summary>
    /// <value>The live camera.</value>
    public Camera liveCamera { get; private set; }


    /// <summary>
    /// 获取当前进行的Canvas摄像机
    /// </summary>
    public Camera GetActiveCamera()
    {
        // Reused once created; DisposeLiveCamera clears it so that the next call builds a fresh
        // one.
        if (liveCamera != null)
        {
            return liveCamera;
        }
        Camera _cam = UIManager.Ins.mainCanvas.uguiCamera;
        GameObject _go = new GameObject("LiveCamera");
        UnitySE.SetParentForce(_go, _cam.transform);
        liveCamera = _go.AddComponent<Camera>();
        // CopyFrom takes over the canvas camera's settings, and depth -101 then sets its draw
        // order among cameras, with lower depth drawing earlier.
        liveCamera.CopyFrom(_cam);
        liveCamera.allowMSAA = true;
        liveCamera.depth = -101;
        return liveCamera;
    }

    public void DisposeLiveCamera()
    {
        if (liveCamera != null)
        {
            GameObject.Destroy(liveCamera.gameObject);
        }
        liveCamera = null;
    }

    private RenderTexture lastDeformCamRT;

    /// <summary>
    /// 获取当前角色的Camera的RendertTexture
    /// </summary>
    public RenderTexture GetLiveCamRT()
    {
        // Both GetLiveCamRT overloads keep their texture in lastDeformCamRT, which
        // CameraDeformBack releases; until then the same texture is returned.
        if (lastDeformCamRT != null)
        {
            return lastDeformCamRT;
        }

        if (currentRole == null || currentRoleCamera == null)
        {
            return null;
        }
        lastDeformCamRT = CameraDeformToRT(currentRoleCamera.cam);
        return lastDeformCamRT;
    }

    /// <summary>
    /// 设置分辨率
    /// </summary>
    public RenderTexture GetLiveCamRT(int width, int height)
    {
        // A cached texture is returned as it is, whatever width and height are requested.
        if (lastDeformCamRT != null)
        {
            return lastDeformCamRT;
        }

        if(currentRole != null)
        {
            DebugE.LogErrorFormat("GetLiveCamRT.currentRole:{0}, {1}", currentRole.roleID, currentRole.isVisible);
        }
        else
        {
            DebugE.LogErrorFormat("GetLiveCamRT.currentRole: is NULL");
        }

        if (currentRole == null || currentRoleCamera == null)
        {
            return null;
        }
        lastDeformCamRT = CameraDeformToRT(currentRoleCamera.cam, width, height);
        return lastDeformCamRT;
    }

    public void StopLiveCamRT()
    {
        CameraDeformBack();
    }

    private Camera lastDeformCam;

    private bool lastAllowHDR;
    private bool lastAllowMSAA;

    /// <summary>
    /// 抓屏获取截图
    /// </summary>
    public RenderTexture CameraDeformToRT(Camera cam)
    {
        // Only one camera can be redirected at a time, so a second call before CameraDeformBack
        // returns null. A camera already drawing into a texture is refused as well.
        if (lastDeformCam != null)
        {
            DebugE.LogError("lastDeformCam != null");
            return null;
        }

        if (cam == null)
        {
            return null;
        }
        if (cam.targetTexture != null)
        {
            DebugE.LogError("cam.targetTexture != null");
            return null;
        }

        lastDeformCam = cam;
        // The original HDR and MSAA flags are kept so that CameraDeformBack can restore them after
        // they are turned off here.
        lastAllowHDR = cam.allowHDR;
        lastAllowMSAA = cam.allowMSAA;

        cam.allowMSAA = false;
        cam.allowHDR = false;

        // Temporary texture at the camera's pixel size, with 24-bit depth, ARGB32 sRGB and 4x
        // antialiasing; it goes back through RenderTexture.ReleaseTemporary in CameraDeformBack.
        RenderTexture texture = RenderTexture.GetTemporary(cam.pixelWidth, cam.pixelHeight, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, 4);
        cam.targetTexture = texture;
        UIManager.Ins.mainCanvas.AttachFullView(texture);
        return texture;
    }

    /// <summary>
    /// 设置抓屏分辨率
    /// </summary>
    public RenderTexture CameraDeformToRT(Camera cam, int width, int height)
    {
        if (lastDeformCam != null)
        {
            DebugE.LogError("lastDeformCam != null");
            return null;
        }

        if (cam == null)
        {
            return null;
        }
        if (cam.targetTexture != null)
        {
            DebugE.LogError("cam.targetTexture != null");
            return null;
        }

        lastDeformCam = cam;
        lastAllowHDR = cam.allowHDR;
        lastAllowMSAA = cam.allowMSAA;

        cam.allowMSAA = false;
        cam.allowHDR = false;

        // Same as the other overload but uses the requested size: 720 and 1280 give a 720x1280
        // texture whatever the camera's pixel size is.
        RenderTexture texture = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, 4);
        cam.targetTexture = texture;
        UIManager.Ins.mainCanvas.AttachFullView(texture);
        return texture;
    }

    public void CameraDeformBack()
    {
        if (lastDeformCam == null)
        {
            DebugE.LogError("lastDeformCam == null");
            return;
        }

        // Undoes CameraDeformToRT step by step. It detaches the texture from the camera and the
        // canvas, restores the flags, releases the temporary texture, clears both fields and then
        // resets the role camera.
        lastDeformCam.targetTexture = null;
        UIManager.Ins.mainCanvas.DisattachFullView();
        lastDeformCam.allowMSAA = lastAllowMSAA;
        lastDeformCam.allowHDR = lastAllowHDR;
        RenderTexture.ReleaseTemporary(lastDeformCamRT);
        lastDeformCamRT = null;
        lastDeformCam = null;

        if (currentRole != null && currentRoleCamera != null)
        {
            currentRoleCamera.ResetCamera();
        }
    }

    public void ToogleRoleCameraLook(RoleCameraLookDirection direction)
    {
        if (currentRoleCamera != null)
        {
            currentRoleCamera.ToogleRoleCameraLook(direction, false);
        }
    }

    public void ToogleRoleCameraCloseLook()
    {
        if (currentRoleCamera != null)
        {
            currentRoleCamera.ToogleRoleCameraCloseLook();
        }
    }

    public void ToogleRoleCameraCloseLook(RoleCameraLookPosition target, bool toogleNow = false)
    {
        if (currentRoleCamera != null)
        {
            currentRoleCamera.ToogleRoleCameraCloseLook(target, toogleNow);
        }
    }

    /// <summary>
    /// 截图主角
    /// </summary>
    public void ShotCamera(string filePath, string filename, System.Action<bool, string> callback)
    {
        if (currentRole != null)
        {
            DebugE.LogErrorFormat("currentRole:{0}, {1}", currentRole.roleID, currentRole.isVisible);
        }
        else
        {
            DebugE.LogErrorFormat("currentRole: is NULL");
        }

        // currentRoleCamera is null when there is no role, so passing this check means currentRole
        // is set. The shot uses the full screen size.
        if (currentRoleCamera == null)
        {
            if (callback != null)
            {
                callback(false, "角色摄像头不存在");
            }
            return;
        }

        currentRole.ShotCamera(filePath, filename, Screen.width, Screen.height, callback);
    }

    /// <summary>
    /// 截图,在某个人身上屏幕截图
    /// </summary>
    public void ShotCamera(string roleID, string filePath, string filename, System.Action<bool, string> callback)
    {
        if (string.IsNullOrEmpty(roleID))
        {
            // An empty roleID falls back to a shot of the current role.
            ShotCamera(filePath, filename, callback);
            return;
        }

        // FindRole's result is checked before use.
        var role = RoleManager.Ins.FindRole(roleID);
        if (role == null)
        {
            if (callback != null)
            {
                callback(false, "角色不存在");
            }
            return;
        }
        role.ShotCamera(filePath, filename, Screen.width, Screen.height, callback);
    }

    private CameraRecorder camRecorder;

    /// <summary>
    /// 录屏 作用主角的
    /// </summary>
    public CameraRecoderInitData NativeRecordRoleCameraData(NativeConnect.RecordCamData data)
    {
        // Returns null while a recording is running or when the current role has no camera, and
        // the callers then create no recorder.
        if (camRecorder != null && camRecorder.inRecoding)
        {
            return null;
        }

        if (currentRoleCamera == null)
        {
            return null;
        }
        return new CameraRecoderInitData(
            currentRoleCamera.cam,
            data.width,
            data.height,
            data.recordMicrophone)
        {
            recordingDirectory = data.recordingDirectory,
            recordingFilename = data.recordingFilename,

            videoFramerate = data.videoFramerate,
            videoBitrate = data.videoBitrate,
            videoKeyframeInterval = data.videoKeyframeInterval,
        };
    }
    public CameraRecorder NativeRecordRoleCamera(NativeConnect.RecordCamData data)
    {
        var cameraRecoderInitData = NativeRecordRoleCameraData(data);
        if (cameraRecoderInitData == null) return null;
        GameObject cameraRecoder = new GameObject("CameraRecoder");
        // The new recorder replaces camRecorder. Recording starts only when Init succeeds, and the
        // watermark panel is shown along with it.
        camRecorder = cameraRecoder.AddComponent<CameraRecorder>();
        if (camRecorder.Init(cameraRecoderInitData))
        {
            camRecorder.StartRecording();
            var waterMarkPanel = UIManager.Ins.ShowPanel("WaterMarkPanel").GetComponent<WaterMarkPanel>();
            
            return camRecorder;
        }
        return null;
    }

    public CameraRecorder NativeRecordRoleCameraForLive(NativeConnect.RecordCamData data)
    {
        var cameraRecoderInitData = NativeRecordRoleCameraData(data);
        if (cameraRecoderInitData == null) return null;
        GameObject cameraRecoder = new GameObject("CameraRecoder");
        camRecorder = cameraRecoder.AddComponent<CameraRecorder>();
        if (camRecorder.Init(cameraRecoderInitData))
        {   
            // Same setup as NativeRecordRoleCamera, but it starts a live stream and shows no
            // watermark panel.
            camRecorder.StartLive();
            return camRecorder;
        }
        return null;
    }

    /// <summary>
    /// 关闭RoleCamere主角本身
    /// </summary>
    public void StopRecordRoleCamera(System.Action<CameraRecordCallbackData> callback)
    {
        // The watermark panel is removed even when there is no recorder.
        UIManager.Ins.RemovePanel("WaterMarkPanel");
        if (camRecorder == null) return;
        // A recorder that is recording destroys its object once the stop has finished.
        if (camRecorder.inRecoding)
        {
            camRecorder.StopRecording(callback);
        }
        else
        {
            // A recorder that is not recording is destroyed right away.
            GameObject.Destroy(camRecorder.gameObject);
        }
        camRecorder = null;
    }

    /// <summary>
    /// 播放mp4文件
    /// </summary>
    public void PlayMp4File(string path)
    {
        Handheld.PlayFullScreenMovie("file://" + path, Color.black, FullScreenMovieControlMode.Full, FullScreenMovieScalingMode.AspectFit);
    }

    public void OnMonoApplicationQuit()
    {
        // Reading deviceCamController creates a controller when none exists, so ReleaseResource
        // runs on every quit.
        if (deviceCamController != null)
        {
            deviceCamController.ReleaseResource();
        }
    }


}
