/*
 * Places and orients the camera given to Init, using explicit vectors, named stands, or
 * look-position presets from CameraStandConfig.Ins. Look direction is applied by turning the
 * room's fakeRC transform. It can also capture one camera render to a JPG file. Init must be
 * called first. The position and rotation setters and ResetCameraPosAndRot return silently while
 * cam is null, but the toggle methods and ShotCamera do not check for null.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
public class FakeRoleCamera : MonoBehaviour
{
    //相机位置
    public Camera cam { get; private set; }
    public FakeRoom roomer { get; private set; }

    /// <summary>
    /// 初始化相机控制器
    /// </summary>
    /// <param name="cam"></param>
    public void Init(Camera cam, FakeRoom roomer)
    {
        this.cam = cam;
        this.roomer = roomer;
    }

    public void SetCameraPosition(Vector3 localPos)
    {
        if (this.cam == null) return;
        // A zero vector means "leave unchanged", so this method can never place the camera exactly
        // at the local origin.
        if (localPos != Vector3.zero)
            this.cam.transform.localPosition = localPos;
    }

    public void SetCameraRotation(Vector3 localRot)
    {
        if (this.cam == null) return;
        if (localRot != Vector3.zero)
            this.cam.transform.localEulerAngles = localRot;
    }

    public void SetCameraPosAndRot(string standName)
    {
        if (this.cam == null) return;
        var stand = CameraStandConfig.Ins.GetStand(standName);
        // The stand values go through the overload below, so a zero position or zero rotation in
        // the stand is skipped rather than applied.
        SetCameraPosAndRot(stand.position, stand.rotation);
    }
    /// <summary>
    /// 控制相机的放置 -- 角色的大小相机表现
    /// </summary>
    /// <param name="localPos"></param>
    public void SetCameraPosAndRot(Vector3 localPos,Vector3 localRot)
    {
        if (this.cam == null) return;
        if (localPos != Vector3.zero)
            this.cam.transform.localPosition = localPos;
        if (localRot != Vector3.zero)
            this.cam.transform.localEulerAngles = localRot;
    }

    public void ResetCameraPosAndRot()
    {
        if (this.cam == null) return;
        // Restores the pose from the role camera's currently recorded look position and direction,
        // so a reset returns to whatever those fields last held.
        ToogleRoleCameraCloseLook(roomer.role.roleCamera.currentRoleCamPos);
        ToogleRoleCameraLook(roomer.role.roleCamera.currentRoleCamDir);
    }

    /// <summary>
    /// 当前摄像机
    /// 远景 -- 近景
    /// 远景 -- 中景 
    /// 近景 -- 中景
    /// </summary>
    public void ToogleRoleCameraCloseLook(RoleCameraLookPosition target)
    {
        var pos = CameraStandConfig.Ins.GetCameraPosition(target);
        var rot = CameraStandConfig.Ins.GetCameraRotation(target);
        this.cam.transform.localPosition = pos;
        this.cam.transform.localEulerAngles = rot;
    }

    public void ToogleRoleCameraLook(RoleCameraLookDirection direction)
    {
        // The direction turns the room's fakeRC transform, not cam itself.
        var upRot = this.roomer.fakeRC.transform;
        var rot = Vector3.zero;
        // Only yaw is set. Front, or any value not listed here, leaves rot at zero, for example
        // FrontRight gives 45 degrees around Y.
        switch (direction)
        {
            case RoleCameraLookDirection.Front:
                rot = Vector3.zero;
                break;
            case RoleCameraLookDirection.Back:
                rot = new Vector3(0, 180, 0);
                break;
            case RoleCameraLookDirection.Left:
                rot = new Vector3(0, -90, 0);
                break;
            case RoleCameraLookDirection.Right:
                rot = new Vector3(0, 90, 0);
                break;
            case RoleCameraLookDirection.FrontLeft:
                rot = new Vector3(0,-45,0);
                break;
            case RoleCameraLookDirection.FrontRight:
                rot = new Vector3(0, 45, 0);
                break;
        }
        upRot.localEulerAngles = rot;
    }

    public void ShotCamera(string filePath, string fileName, int width,int height, Action<bool, string> callback)
    {
        // A disabled camera, or one already rendering into a texture, is refused because the
        // capture replaces targetTexture.
        if (this.cam.enabled == false || this.cam.targetTexture != null)
        {
            if (callback != null)
                callback(false, "相机暂时不能截图");
            return;
        }
        StartCoroutine(ShotCameraAsync(filePath, fileName, width, height, callback));
    }

    IEnumerator ShotCameraAsync(string filePath, string fileName, int width, int height, Action<bool, string> callback)
    {
        var temp = cam.targetTexture;//保存原cameraRT  
        // The texture uses a 24-bit depth buffer and 4x multisampling, at the requested size.
        RenderTexture rt = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.Default, RenderTextureReadWrite.sRGB, 4);
        rt.antiAliasing = 4;
        cam.targetTexture = rt;

        // The coroutine waits until the frame has finished before rendering manually into rt.
        yield return new WaitForEndOfFrame();
        cam.Render();
        //调用截屏方法
        string path = BraneRex.UnityRenderer.TextureExpansion.SaveTexture2DToJPG(BraneRex.UnityRenderer.RendererExpansion.RenderTexToTex2D(cam.targetTexture), BraneRex.IO.FileExpansion.GetFileNameWithoutExtension(fileName), filePath + "/");
        cam.targetTexture = temp;
        // The temporary texture is released only after the previous target has been restored.
        RenderTexture.ReleaseTemporary(rt);
        if(callback != null)
            callback(true, path);
        
    }
}
