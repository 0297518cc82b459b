/*
 * Drives the camera that frames a role inside a room. It switches the camera between drawing to
 * the screen, to a live or record texture it allocates itself, and to a scalable texture the
 * caller supplies, and keeps track of which one in cameraMode. It moves the camera between stand
 * positions and turns the role's parent transform to face a fixed direction. While it does so, it
 * resizes the room's wall to follow the camera's rotation or target texture. InitData must run
 * first, because the look, screenshot and resize paths use the room controller it stores.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using System;
using BraneRex.UnityRenderer;
using BraneRex.IO;

public class RoleCamera : MonoBehaviour
{
    private const int DefaultCamDepth = 1;
    private const int ShotCamDepth    = -1;

    public Vector3 camMoveRate = Vector3.one;

    /// <summary>
    /// Allowed moves are from NoAttachRT to AttachLiveORRecordRT and back, and from NoAttachRT to
    /// AttachScalableRT and back; AttachScalableRT may also be entered again while already active.
    /// </summary>
    public RoleCameraMode cameraMode { get; private set; }
    public RenderTexture viewRT { get; private set; }
    public RenderTexture scalableRT { get; private set; }
    public RoleCameraLookPosition currentRoleCamPos { get; private set; }
    public RoleCameraLookDirection currentRoleCamDir { get; private set; }

    public Camera cam;
    public GameObject camObj;
    private bool cameraActive = false;
    private Tweener cam_move_tweener;
    private Tweener cam_rot_tweener;

    private RoomController roomer;

    /// <summary>
    /// Only the first call takes effect, because a stored room controller returns early. The
    /// delegate check keeps OnRoomActive from being subscribed twice. ResetCamera repeats the
    /// EasyTouch registration for the replacement camera.
    /// </summary>
    public void InitData(RoomController _roomer)
    {
        if (roomer != null) return;

        roomer = _roomer;

        cameraMode           = RoleCameraMode.NoAttachRT;
        currentRoleCamPos    = RoleCameraLookPosition.Full;
        currentRoleCamDir    = RoleCameraLookDirection.Front;

        if (!DelegateE.HasDelegate<DelegateE.BoolDelegate>(roomer.onRoomActive, OnRoomActive))
            roomer.onRoomActive += OnRoomActive;

        HedgehogTeam.EasyTouch.EasyTouch.AddCamera(cam,false);
    }

    /// <summary>
    /// Ties the camera's enabled state to the role's active state, subscribing at most once per
    /// role.
    /// </summary>
    public void InitRole(Role role)
    {
        if (!DelegateE.HasDelegate<DelegateE.BoolDelegate>(role.onActiveChange, OnRoleActive))
            role.onActiveChange += OnRoleActive;
    }

    /// <summary>
    /// Returns null for non-positive sizes or when a texture is already bound. The texture is
    /// temporary, with a 24-bit depth buffer, ARGB32 sRGB color and 4x MSAA, and is kept in viewRT
    /// while live mode lasts.
    /// </summary>
    public RenderTexture StartLiveMode(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return null;

        if(cameraMode != RoleCameraMode.NoAttachRT)
        {
            DebugE.LogError("StartLiveMode Error, current mode isn't RoleCameraMode.NoAttachRT");
            return null;
        }

        cameraMode = RoleCameraMode.AttachLiveORRecordRT;

        viewRT = RenderTexture.GetTemporary(
            width,
            height,
            24,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB,
            4);

        cam.targetTexture = viewRT;

        return viewRT;
    }
    
    /// <summary>
    /// Logs and does nothing unless live mode is active; otherwise the camera draws to the screen
    /// again.
    /// </summary>
    public void ExitLiveMode()
    {
        if (cameraMode != RoleCameraMode.AttachLiveORRecordRT)
        {
            DebugE.LogError("ExitLiveMode Error, current mode isn't RoleCameraMode.AttachLiveORRecordRT");
            return;
        }

        cameraMode = RoleCameraMode.NoAttachRT;
        cam.targetTexture = null;
    }

    /// <summary>
    /// A call while already in scalable mode is accepted, so the caller can swap textures without
    /// exiting first. AutoResizeWall then fits the wall to the new texture's aspect ratio.
    /// </summary>
    public bool StartScalableMode(RenderTexture scalableRT)
    {
        if (scalableRT == null )
            return false;

        if (cameraMode != RoleCameraMode.NoAttachRT && cameraMode != RoleCameraMode.AttachScalableRT)
        {
            DebugE.LogError("StartScalableMode Error, current mode isn't RoleCameraMode.NoAttachRT or RoleCameraMode.AttachScalableRT");
            return false;
        }

        cameraMode = RoleCameraMode.AttachScalableRT;
        this.scalableRT = scalableRT;

        cam.targetTexture = scalableRT;

        AutoResizeWall();

        return true;
    }

    public void ExitScalableMode()
    {
        if (cameraMode != RoleCameraMode.AttachScalableRT)
        {
            DebugE.LogError("ExitScalableMode Error, current mode isn't RoleCameraMode.AttachScalableRT");
            return;
        }

        cameraMode = RoleCameraMode.NoAttachRT;
        cam.targetTexture = null;
    }

    /// <summary>
    /// Turns the room's role parent, not the camera, to a fixed yaw: Back 180, Left -90, Right 90,
    /// FrontLeft -45, FrontRight 45. Front and any unlisted direction give 0, yet the stored
    /// direction still becomes the argument. Without immediately, the turn tweens over 0.5 seconds.
    /// </summary>
    public void ToogleRoleCameraLook(RoleCameraLookDirection direction, bool immediately = false)
    {
        var pinker = roomer.role_pinker.transform;
        var target = Vector3.zero;
        var time   = 0.5f;
        switch(direction)
        {
            case RoleCameraLookDirection.Front:
                target = Vector3.zero;
                break;
            case RoleCameraLookDirection.Back:
                target = new Vector3(0, 180, 0);
                break;
            case RoleCameraLookDirection.Left:
                target = new Vector3(0, -90, 0);
                break;
            case RoleCameraLookDirection.Right:
                target = new Vector3(0, 90, 0);
                break;
            case RoleCameraLookDirection.FrontLeft:
                target = new Vector3(0, -45, 0);
                break;
            case RoleCameraLookDirection.FrontRight:
                target = new Vector3(0, 45, 0);
                break;
            default:
                break;
        }
        if(immediately)
        {
            pinker.localEulerAngles = target;
        }
        else
        {
            pinker.DOLocalRotate(target, time);
        }
        currentRoleCamDir = direction;
    }

    /// <summary>
    /// Flips Full and Half; any other position is kept and reapplied with a tween.
    /// </summary>
    public void ToogleRoleCameraCloseLook()
    {
        if (currentRoleCamPos == RoleCameraLookPosition.Full)
            currentRoleCamPos = RoleCameraLookPosition.Half;
        else if (currentRoleCamPos == RoleCameraLookPosition.Half)
            currentRoleCamPos = RoleCameraLookPosition.Full;
        ToogleRoleCameraCloseLook(currentRoleCamPos);
    }

    /// <summary>
    /// The stand's position and rotation come from CameraStandConfig. The camera snaps when asked
    /// or when it is inactive in the hierarchy. Otherwise earlier tweens are killed first so two
    /// moves don't fight, and the wall is resized on every rotation step and once more 0.1 seconds
    /// after the rotation ends.
    /// </summary>
    public void ToogleRoleCameraCloseLook(RoleCameraLookPosition target, bool immediately = false)
    {
        currentRoleCamPos = target;
        var target_pos = CameraStandConfig.Ins.GetCameraPosition(currentRoleCamPos);
        var target_rot = CameraStandConfig.Ins.GetCameraRotation(currentRoleCamPos);
        if (immediately || !cam.gameObject.activeInHierarchy)
        {
            cam.transform.localPosition    = target_pos;
            cam.transform.localEulerAngles = target_rot;
        }
        else
        {
            if (cam_move_tweener != null) cam_move_tweener.Kill();
            if (cam_rot_tweener != null) cam_rot_tweener.Kill();
            cam_move_tweener = cam.transform.DOLocalMove(target_pos, 0.5f);
            cam_rot_tweener  = cam.transform.DOLocalRotate(target_rot, 0.5f);
            cam_rot_tweener.onUpdate   = () => { AutoResizeWall(); };
            cam_rot_tweener.onComplete = () => { AutoResizeWall(0.1f); };
        }
    }

    /// <summary>
    /// Builds a new GameObject and Camera under the same parent with the same local transform,
    /// copies the listed settings and sets depth to DefaultCamDepth. The target texture is not
    /// copied, which is why the mode returns to NoAttachRT. Only a Camera component is added, so
    /// other components on the old object go with it when it is destroyed.
    /// </summary>
    public void ResetCamera()
    {
        var prevEnable = cam.enabled;
        var prevClearFlags = cam.clearFlags;
        var prevFOV = cam.fieldOfView;
        var prevNear = cam.nearClipPlane;
        var prevFar = cam.farClipPlane;
        var prevHDR = cam.allowHDR;
        var prevMSAA = cam.allowMSAA;
        var prevOccCull = cam.useOcclusionCulling;

        GameObject newCamObj = new GameObject(cam.gameObject.name);
        var camTransform = cam.transform;
        newCamObj.SetParent(camTransform.parent);
        newCamObj.transform.localPosition = camTransform.localPosition;
        newCamObj.transform.localRotation = camTransform.localRotation;
        newCamObj.transform.localScale = camTransform.localScale;

        var newCam = newCamObj.AddComponent<Camera>();
        newCam.enabled = prevEnable;
        newCam.depth = DefaultCamDepth;
        newCam.clearFlags = prevClearFlags;
        newCam.fieldOfView = prevFOV;
        newCam.nearClipPlane = prevNear;
        newCam.farClipPlane = prevFar;
        newCam.allowHDR = prevHDR;
        newCam.allowMSAA = prevMSAA;
        newCam.useOcclusionCulling = prevOccCull;
        newCam.cullingMask = cam.cullingMask;
        Destroy(cam.gameObject);

        cam = newCam;
        camObj = cam.gameObject;

        HedgehogTeam.EasyTouch.EasyTouch.AddCamera(cam, false);
        cameraMode = RoleCameraMode.NoAttachRT;
    }

    public void ToogleCameraActive(bool visible)
    {
        if(cam != null)
            cam.enabled = visible;
    }

    /// <summary>
    /// A zero vector means leave that part unchanged, so these setters cannot put the camera at the
    /// local origin or at zero rotation. For example, position (0,0,0) with rotation (10,0,0)
    /// changes only the rotation.
    /// </summary>
    public void SetCameraPosAndRot(Vector3 localPos, Vector3 localRot)
    {
        if (cam == null) return;
        if(localPos != Vector3.zero)
            cam.transform.localPosition = localPos;
        if (localRot != Vector3.zero)
            cam.transform.localEulerAngles = localRot;
    }

    /// <summary>
    /// Applies a named stand from CameraStandConfig under the same zero-means-unchanged rule.
    /// </summary>
    public void SetCameraPosAndRot(string standName)
    {
        if (cam == null) return;
        var stand = CameraStandConfig.Ins.GetStand(standName);
        SetCameraPosAndRot(stand.position, stand.rotation);
    }

    public void SetCameraPosition(Vector3 localPos)
    {
        if (cam == null) return;
        if (localPos != Vector3.zero)
            cam.transform.localPosition = localPos;
    }

    public void SetCameraRotation(Vector3 localRot)
    {
        if (cam == null) return;
        if (localRot != Vector3.zero)
            cam.transform.localEulerAngles = localRot;
    }

    /// <summary>
    /// Reapplies the stored stand and direction at once, without tweens.
    /// </summary>
    public void ResetCameraPosAndRot()
    {
        if (cam == null) return;
        ToogleRoleCameraCloseLook(currentRoleCamPos,true);
        ToogleRoleCameraLook(currentRoleCamDir, true);
    }

    public void ShotCameraAfterInit(string filePath, string fileName, int width, int height, Action<bool, string> callback)
    {
        StartCoroutine(ShotCameraAfterInitAsync(filePath, fileName, width, height, callback));
    }

    /// <summary>
    /// Waits until the current role presenter reports initDone, then lets three more frames pass
    /// before shooting.
    /// </summary>
    IEnumerator ShotCameraAfterInitAsync(string filePath, string fileName, int width, int height, Action<bool, string> callback)
    {
        yield return new WaitUntil(()=> 
        {
            return roomer.roleGenerator.currentRolePresenter.initDone;
        });
        yield return null;
        yield return null;
        //角色初始化结束往往还会有一些闪烁或者不正常的状态，需要延迟几帧，等角色显示正常
        yield return null;
        ShotCamera(filePath, fileName, width, height, callback);
    }

    public void ShotCamera(string filePath, string fileName, int width, int height, Action<bool, string> callback)
    {
        // Refuses to shoot while the camera is disabled or already rendering into a texture. Note
        // that the callback reports false here, with the message in place of a path.
        if (!cam.enabled || cam.targetTexture != null)
        {
            callback?.Invoke(false, "相机暂时不能截图");
            return;
        }
        StartCoroutine(ShotCameraAsync(filePath, fileName, width, height, callback));
    }

    /// <summary>
    /// Sizes the wall to the shot, lowers the camera depth and binds a temporary 4x MSAA texture.
    /// After the end of the frame it renders once by hand and copies the result to a Texture2D,
    /// then restores the previous target and releases the temporary texture.
    /// </summary>
    IEnumerator ShotCameraAsync(string filePath, string fileName, int width, int height, Action<bool, string> callback)
    {
        roomer.ResizeWall(new Vector2(width, height),cam);
        var camera = this.cam;
        camera.depth = ShotCamDepth;
        var prevTarget = camera.targetTexture;
        var descriptor = new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, 24)
        {
            sRGB = true,
            msaaSamples = 4
        };
        var RT = RenderTexture.GetTemporary(descriptor);
        camera.targetTexture = RT;
        yield return UnityE.endOfFrame;
        camera.Render();
        var rt2d = camera.targetTexture.RenderTexToTex2D();
        camera.targetTexture = prevTarget;
        RenderTextureE.ReleaseTemporary(RT);

        // ResetCamera also puts the depth back to DefaultCamDepth; the wall is then sized to the
        // screen again.
        ResetCamera();
        roomer.ResizeWall(new Vector2(Screen.width, Screen.height), cam);
        // Saved as a JPG under filePath, using fileName without its extension; the callback
        // receives the returned path.
        string savedFilePath = rt2d.SaveTexture2DToJPG(fileName.GetFileNameWithoutExtension(), filePath + "/");
        callback?.Invoke(true, savedFilePath);
    }

    private void OnRoleActive(bool active)
    {
        ToogleCameraActive(active);
    }

    /// <summary>
    /// Only deactivation is forwarded; activating the room does not re-enable the camera.
    /// </summary>
    private void OnRoomActive(bool active)
    {
        if (!active)
            ToogleCameraActive(false);
    }

    /// <summary>
    /// With a bound texture, the wall keeps the screen width and takes the texture's aspect. A
    /// 1080x1920 texture gives mult 1920/1080 ≈ 1.78, so the height is screenWidth × 1.78. Without
    /// a texture, sizing is left to the room controller.
    /// </summary>
    private void AutoResizeWall()
    {
        if (cam == null) return;
        var cur_target = cam.targetTexture;
        if (cur_target != null)
        {
            float mult = cur_target.height / (float)cur_target.width;
            roomer.ResizeWall(new Vector2(ApplicationE.screenWidth, ApplicationE.screenWidth * mult), cam);
        }
        else
        {
            roomer.AutoResizeWall();
        }
    }

    /// <summary>
    /// Runs one resize after secs seconds in a coroutine.
    /// </summary>
    private void AutoResizeWall(float secs)
    {
        StopCoroutine("AutoResizeWallAsync");
        StartCoroutine(AutoResizeWallAsync(secs));
    }

    private IEnumerator AutoResizeWallAsync(float secs)
    {
        yield return new WaitForSeconds(secs);
        AutoResizeWall();
    }
}
