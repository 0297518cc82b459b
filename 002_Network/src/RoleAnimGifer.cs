/*
 * Renders a role's animation off-screen into a still image or a GIF. CreatGifer clones the role's
 * room far along x and sets its camera to render only layer 12. The caller then runs Init as a
 * coroutine: it rebuilds a copy of the role presenter inside the clone, waits for the end of a
 * frame, and loads the clip asset named by the message's type and ID. Once the clip loads, it is
 * swapped into the animator and the camera is posed. StartRec then takes one camera shot for Emoji
 * and Expression, or records a GIF for Action. Every error or completion path handled here ends in
 * OnGiferDone, which destroys the loaded part and the whole cloned room.
 */
using BraneRex;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RoleAnimGifer : MonoBehaviour
{
    Camera gifCam;
    Animator gifAnimator;
    AnimationClip gifClip;
    /// <summary>
    /// Clamped to 0..1 when the clip loads, then handed to the GIF recorder.
    /// </summary>
    float shotcutKeyFramePos;
    Role _role;
    RoomController gifRoomer;
    RolePresenter rolePresenter;
    NativeConnect.CreateAnimationGIFMsg msg;
    Action<string> errorCallback;
    Action<string,string> doneCallback;
    /// <summary>
    /// Part from the latest load; kept so it can be destroyed before a reload and when the gifer
    /// finishes.
    /// </summary>
    OneAnimPart lastCustomAnimPart;


    public static RoleAnimGifer CreatGifer(Role _role)
    {
        GameObject rolePropsRoomObj = GameObject.Instantiate(_role.roomer.gameObject);
        // Offset the clone by 3000 units on x so it sits well apart from the original room.
        rolePropsRoomObj.transform.position = _role.roomer.transform.position + new Vector3(3000, 0, 0);
        RoleAnimGifer gifer = rolePropsRoomObj.AddComponent<RoleAnimGifer>();
        gifer._role = _role;
        gifer.gifRoomer = rolePropsRoomObj.GetComponent<RoomController>();
        gifer.gifRoomer.InitData();
        gifer.gifCam = gifer.gifRoomer.role_camera.cam;
        // The camera renders only layer 12, and StartRec moves this hierarchy onto that layer. A
        // depth of -100 makes it draw before cameras with higher depth.
        gifer.gifCam.cullingMask = 1 << 12;
        gifer.gifCam.depth = -100;

        return gifer;
    }

    /// <summary>
    /// Call only on a gifer returned by CreatGifer, since it relies on gifRoomer and _role being
    /// set there.
    /// </summary>
    public IEnumerator Init(NativeConnect.CreateAnimationGIFMsg msg, Action<string> errorCallback, Action<string,string> doneCallback)
    {
        this.msg = msg;
        this.errorCallback = errorCallback;
        this.doneCallback = doneCallback;
        // Remove the clone's invisible holder and input handler and empty role_pinker, so only the
        // fresh presenter copy sits under it.
        Destroy(gifRoomer.role_pinker_invisible.gameObject);
        Destroy(gifRoomer.roomInputHandle);
        gifRoomer.role_pinker.DestoryAllChild();

        var rolePresenterPrefab = _role.ActiveRoleForGif();
        GameObject roleObj = Instantiate(rolePresenterPrefab.gameObject);
        // Keep the prefab's name instead of the "(Clone)" suffix that Instantiate adds.
        roleObj.name = rolePresenterPrefab.gameObject.name;
        roleObj.SetParentForce(gifRoomer.role_pinker);
        this.rolePresenter = roleObj.GetComponent<RolePresenter>();

        this.rolePresenter.InitData();
        // Input is switched off before the effector, fake bone root and input component are
        // destroyed.
        this.rolePresenter.inputHandle.Active(false);
        Destroy(this.rolePresenter.fbbikHeadEffector.gameObject);
        Destroy(this.rolePresenter.fake_bones_root.gameObject);
        Destroy(this.rolePresenter.inputHandle);

        this.gifAnimator = roleObj.GetComponent<Animator>();


        yield return new WaitForEndOfFrame();

        // The source role is released only after the copy exists and a frame end has passed.
        _role.DisactiveRoleForGif();
        LoadAnimClipFromLocalAB();
    }


    private void LoadAnimClipFromLocalAB()
    {
        // Destroy any part left from an earlier load so that only one is alive at a time.
        if(lastCustomAnimPart != null)
        {
            lastCustomAnimPart.DestroySelf();
            lastCustomAnimPart = null;
        }
        RoleConfigLoader.LoadAnimClipFromLocalAB(msg.type, msg.ID, (GameObject newObj)=>{
            // A missing asset reports type_ID through errorCallback and tears down the gifer
            // without recording.
            if(newObj == null)
            {
                errorCallback?.Invoke("loadClip 为空: " + msg.type + "_" + msg.ID);
                OnGiferDone();
                return;
            }
            else
            {
                this.gifAnimator.enabled = true;
                var onAnimPart = newObj.GetComponent<OneAnimPart>();
                lastCustomAnimPart = onAnimPart;

                this.gifClip = onAnimPart.clip;
                // For example, a stored value of 1.4 becomes 1.
                this.shotcutKeyFramePos = Mathf.Clamp01(onAnimPart.keyFramePosition);
                string key = msg.type.convertToString().ToLower();
                // The lowercased type name is both the state whose clip is replaced and the state
                // CrossFade jumps to with no blend time.
                if(AniamtorE.ReplaceClip(gifAnimator, onAnimPart.clip, msg.type.convertToString().ToLower()))
                {
                    gifAnimator.CrossFade(key, 0);
                }
                else
                {
                    DebugE.LogError("SetAnimAsync ReplaceClip 失败");
                    errorCallback?.Invoke("SetAnimAsync ReplaceClip 失败");
                    OnGiferDone();
                    return;
                }
                gifRoomer.role_camera.ResetCameraPosAndRot();
                if(onAnimPart.needSetCam)
                {
                    // With no stand ID and a zero position, fall back to the "Full" stand.
                    if(string.IsNullOrEmpty(onAnimPart.camStandID) && onAnimPart.camPosition == Vector3.zero)
                    {
                        onAnimPart.camStandID = "Full";
                    }
                    if(string.IsNullOrEmpty(onAnimPart.camStandID))
                    {
                        // Camera pitch comes from camRotation.x with yaw fixed at 180, while
                        // camRotation.y turns the role holder instead.
                        gifRoomer.role_camera.SetCameraPosAndRot(onAnimPart.camPosition, new Vector3(onAnimPart.camRotation.x, 180, 0));
                        gifRoomer.role_pinker.localEulerAngles = new Vector3(0, onAnimPart.camRotation.y, 0);
                    }
                    else
                    {
                        gifRoomer.role_camera.SetCameraPosAndRot(onAnimPart.camStandID);
                        gifRoomer.role_pinker.localEulerAngles = Vector3.zero;
                    }
                }
            }
            Resources.UnloadUnusedAssets();
            StartRec();
        });
    }

    private void StartRec()
    {
        string error = "";
        // Put this hierarchy on layer 12, the only layer gifCam renders.
        LayerE.SetLayer(transform, 12, false);

        switch(msg.type)
        {
            case AnimType.Emoji:
            case AnimType.Expression:
                // Emoji and Expression produce a single still and finish whether the shot succeeds
                // or fails.
                gifRoomer.role_camera.ShotCamera(msg.recordingDirectory, msg.recordingFilename, msg.width, msg.height, (bool suc, string path) => {
                    if(!suc)
                    {
                        error = "CreateAnimationGIFForNative: ShotCameraAfterInit失败";
                        DebugE.LogError(error);
                        errorCallback?.Invoke(error);
                        OnGiferDone();
                        return;
                    }
                    doneCallback?.Invoke(path, "");
                    OnGiferDone();
                });
                break;
            case AnimType.Action:
                // Resize the wall to the requested output size before recording starts.
                gifRoomer.ResizeWall(new Vector2(msg.width, msg.height), gifCam);
                CameraRecordGIF.StartRecordGIF(new AnimationGIFInitData(msg){
                    gifCamera = gifCam,
                    animator = gifAnimator,
                    animClip = gifClip,
                    shotcutKeyFramePos = shotcutKeyFramePos,
                    previewCallback = (string path) => {
                        doneCallback?.Invoke(path, "");
                    },
                    recordingCallback = (string previewPath, string gifPath) => {
                        doneCallback?.Invoke(previewPath, gifPath);
                        OnGiferDone();
                    }
                });
                break;
            // Any other type is rejected and torn down immediately.
            default:
                error = "CreateAnimationGIFForNative: Type 类型错误";
                DebugE.LogError(error);
                errorCallback?.Invoke(error);
                OnGiferDone();
                return;
        }
    }

    private void OnGiferDone()
    {
        if(lastCustomAnimPart != null)
        {
            lastCustomAnimPart.DestroySelf();
            lastCustomAnimPart = null;
        }
        // This component sits on the cloned room's root, so this removes the entire clone.
        Destroy(gameObject);
    }
}
