/*
 * Drives a character's Animator through display modes and one-off custom, click and idle clips,
 * and moves the camera and wall to suit each clip. Init must run first to bind the Role and
 * RoleController and to subscribe to visibility changes. Mode switches go through
 * SetAnimatorAsync, which swaps the runtime controller and toggles IK. SetAnimAsync loads a custom
 * clip from an asset bundle, replaces it into the animator and places the camera, using a serial
 * counter to drop stale loads. A Stopwatch checked in Update plays a random boring clip once idle
 * time passes boringTime. The timer is restarted on entering Normal mode and after click or boring
 * clips, and paused by the other modes and by custom clips.
 */
using BraneRex;
using System;
using System.Collections;
using UnityEngine;
using System.Diagnostics;

public class RoleAnimController : MonoBehaviour
{
    protected Role role;
    protected RoleController rc;

    /// <summary>
    /// END means no custom clip is active, so OnClickRole has nothing to replay.
    /// </summary>
    protected AnimType lastCustomAnimationType = AnimType.END;

    /// <summary>
    /// Measures idle time in real milliseconds; Update compares it against boringTime seconds.
    /// </summary>
    private Stopwatch stopwatch = new Stopwatch();
    private bool inStopwatching = false;
    private float boringTime = 9f;

    /// <summary>
    /// 动画状态
    /// </summary>
    public RoleAnimationMode animMode { get; private set; }

    /// <summary>
    /// 上一个动画模式
    /// </summary>
    public RoleAnimationMode lastAnimMode { get; private set; }

    public Animator animator { get; private set; }

    /// <summary>
    /// 播放个性动作
    /// </summary>
    private OneAnimPart lastCustomAnimPart;

    /// <summary>
    /// Handle kept so SetAnim can stop an earlier SetAnimAsync before starting another.
    /// </summary>
    private Coroutine setAnimCoroutine;
    /// <summary>
    /// Bumped by each SetAnimAsync so its load callback can tell whether a newer request has
    /// started.
    /// </summary>
    private int setAnimSerial = 0;
    /// <summary>
    /// Pending delayed restart from RestartStopwatch(float), which PauseStopwatch must be able to
    /// cancel.
    /// </summary>
    private Coroutine restartStopwatchCoroutine;

    public void Init(Role rl, RoleController controller)
    {
        role = rl;
        rc = controller;

        // The check stops a second Init call from subscribing the handler twice.
        if (!DelegateE.HasDelegate(rc.onVisibleChange, new DelegateE.BoolDelegate(OnVisibleChange)))
        {
            rc.onVisibleChange += OnVisibleChange;
        }

        animator = controller.GetComponent<Animator>();
        
        // Starts Invisible, but remembers Normal, so a first SetLastAnimator shows the Normal
        // mode.
        animMode = RoleAnimationMode.Invisible;
        lastAnimMode = RoleAnimationMode.Normal;
    }


    /// <summary>
    /// 切换到上一个小人动画
    /// </summary>
    public void SetLastAnimator(bool force=true)
    {
        // Defaults to forced, so the controller is reloaded and the camera and wall reset even if
        // the mode is unchanged.
        StartCoroutine(SetAnimatorAsync(lastAnimMode,force));
    }

    /// <summary>
    /// 切换小人动画
    /// </summary>
    public IEnumerator SetAnimatorAsync(RoleAnimationMode mode,bool force = false)
    {
        // Custom animation is entered only through SetAnimAsync, never as a plain mode.
        if(mode == RoleAnimationMode.CustomAnimtion)
        {
            DebugE.LogError("SetAnimatorAsync 参数错误：mode");
            yield break;
        }
        // The camera reset and wall resize run before the same-mode check, so a forced call always
        // resets them.
        if(lastAnimMode == RoleAnimationMode.CustomAnimtion | force)
        {
            role.roleCamera.ResetCameraPosAndRot();
            role.roomer.AutoResizeWall(true);
        }
        if (animMode == mode && !force)
        {
            yield break;
        }
        animMode = mode;
        // Invisible is not remembered, so SetLastAnimator brings back the last visible mode.
        if (mode != RoleAnimationMode.Invisible)
        {
            lastAnimMode = mode;
        }
       
        if (mode == RoleAnimationMode.Normal)
        {
            if (!animator.enabled)
            {
                animator.enabled = true;
            }
            string controllerName = CSharp.convertToString(mode);
            rc.fullBodyBipedIK.enabled = false;

            animator.runtimeAnimatorController = null;
            animator.runtimeAnimatorController = AnimationClipConfig.Ins.GetOverrideController(controllerName, false);
            // A zero-length CrossFade jumps straight to the idle state.
            animator.CrossFade("idle", 0f);

            // Normal mode starts the idle timer.
            RestartStopwatch();
        }

        else if (mode == RoleAnimationMode.Faceup)
        {
            PauseStopwatch();

            if (!animator.enabled)
            {
                animator.enabled = true;
            }
            string controllerName = CSharp.convertToString(mode);
            rc.fullBodyBipedIK.enabled = false;

            animator.runtimeAnimatorController = null;
            animator.runtimeAnimatorController = AnimationClipConfig.Ins.GetOverrideController(controllerName, false);
            animator.CrossFade("idle", 0f);
            // Waits one frame so the idle pose is applied, then disables the animator to hold that
            // pose.
            yield return UnityE.endOfFrame;
            animator.enabled = false;
        }

        else if (mode == RoleAnimationMode.Facetrack)
        {
            PauseStopwatch();

            if (!animator.enabled)
            {
                animator.enabled = true;
            }
            string controllerName = CSharp.convertToString(mode);
            // Facetrack enables full-body IK, which the Normal and Faceup branches turn off.
            rc.fullBodyBipedIK.enabled = true;

            animator.runtimeAnimatorController = null;
            animator.runtimeAnimatorController = AnimationClipConfig.Ins.GetOverrideController(controllerName, false);
            animator.CrossFade("idle", 0f);
        }

        else
        {
            // Invisible and any other mode stop the timer and the animator.
            PauseStopwatch();

            if (animator.enabled)
            {
                animator.enabled = false;
            }
        }
    }
  
    /// <param name="needRoleInit">若true，只有小人初始化后播自定义动作</param>
    public void SetAnim(AnimType type, int ID, Action<AnimationClip, float> callback = null, bool needRoleInit=false)
    {
        if (needRoleInit)
        {
            // Deferred until rc.initDone turns true.
            StartCoroutine(SetAnimAfterRoleInit(type, ID, callback));
        }
        else
        {
            // Stops any earlier SetAnimAsync still running before starting the new one.
            if (setAnimCoroutine != null) StopCoroutine(setAnimCoroutine);
            setAnimCoroutine = StartCoroutine(SetAnimAsync(type, ID, callback));
        }
    }
    /// <summary>
    /// 只有小人初始化后播自定义动作
    /// </summary>
    /// <param name="type"></param>
    /// <param name="ID"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    private IEnumerator SetAnimAfterRoleInit(AnimType type,int ID,Action<AnimationClip,float> callback = null)
    {
        yield return new WaitUntil(()=> { return rc.initDone; });
        // Another SetAnim may have started while waiting, so it is stopped here too.
        if (setAnimCoroutine != null) StopCoroutine(setAnimCoroutine);
        setAnimCoroutine = StartCoroutine(SetAnimAsync(type,ID,callback));
    }
    public IEnumerator SetAnimAsync(AnimType type, int ID, Action<AnimationClip, float> callback = null)
    {
        int serial = ++setAnimSerial;
        // Any earlier custom part is destroyed first, even when the request only clears the custom
        // animation.
        if(lastCustomAnimPart != null)
        {
            lastCustomAnimPart.DestroySelf();
            lastCustomAnimPart = null;
        }
        // A negative ID ends the custom animation: it forces a return to lastAnimMode and calls
        // back with no clip and 0.
        if (ID <= -1)
        {
            lastCustomAnimationType = AnimType.END;
            yield return SetAnimatorAsync(lastAnimMode,true);
            if(callback != null)
            {
                callback(null,0f);
            }
            yield break;
        }
        PauseStopwatch();
        // Skinned meshes keep updating off screen while a custom clip plays.
        ToogleSMRUpdateOnOffScreen(true);

        // Set before loading, so a click during the load only replays the last custom clip state
        // and does not start a random action.
        animMode = RoleAnimationMode.CustomAnimtion;

        bool loadDone = false;
        GameObject newObj = null;

        RoleConfigLoader.LoadAnimClipFromLocalAB(type, ID, (GameObject obj) =>
        {
            // A load that finishes after a newer SetAnimAsync has begun is discarded.
            if (serial != setAnimSerial && obj != null)
            {
                obj.GetComponent<OneAnimPart>().DestroySelf();
                obj = null;
            }
            newObj = obj;
            loadDone = true;
        });
        yield return new WaitUntil(() => { return loadDone; });

        // 加载失败
        if (newObj == null)
        {
            DebugE.LogError("SetAnimAsync loadClip 为空");
            if (callback != null)
            {
                callback(null, 0f);
            }
            yield break;
        }
        //将新clip替换到animator
        OneAnimPart animPart = newObj.GetComponent<OneAnimPart>();
        lastCustomAnimPart = animPart;

        // The animator state and override slot are named after the enum value in lower case.
        string animType = CSharp.convertToString(type).ToLower();
       
        bool replaceDone = AniamtorE.ReplaceClip(animator, animPart.clip, animType);
        if(replaceDone)
            animator.CrossFade(animType, 0f);
        else
        {
            DebugE.LogError("SetAnimAsync ReplaceClip 失败");
            if (callback != null)
            {
                callback(null, 0f);
            }
            yield break;
        }
        // Stored only after a successful replace, so clicks replay a clip that is really in place.
        lastCustomAnimationType = type;

        role.roleCamera.ResetCameraPosAndRot();
        //Camera position rotation
        if (animPart.needSetCam)
        {
            // With neither a stand ID nor a position, the part carries no camera data, so the
            // "Full" stand is used.
            if (string.IsNullOrEmpty(animPart.camStandID) && animPart.camPosition == Vector3.zero)
            {
                animPart.camStandID = "Full";
            }
            if (string.IsNullOrEmpty(animPart.camStandID))
            {
                // Only the X rotation goes to the camera, with yaw fixed at 180; the Y rotation
                // turns role_pinker instead.
                role.roleCamera.SetCameraPosAndRot(animPart.camPosition, new Vector3(animPart.camRotation.x, 180f, 0f));
                role.roomer.role_pinker.localEulerAngles = new Vector3(0f, animPart.camRotation.y, 0f);
            }
            else
            {
                role.roleCamera.SetCameraPosAndRot(animPart.camStandID);
                // A named stand puts the role back at zero rotation.
                role.roomer.role_pinker.localEulerAngles = Vector3.zero;
            }
        }
        role.roomer.AutoResizeWall(true);

        // 完成后回调
        yield return null;
        // Called one frame later; keyFramePosition is clamped, e.g. 1.4 becomes 1 and -0.2 becomes
        // 0.
        if (callback != null)
        {
            callback(animPart.clip, Mathf.Clamp01(animPart.keyFramePosition));
        }
        //清理无引用的资源
        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// 因屏幕可视状态改变而回调
    /// </summary>
    /// <param name="visible"></param>
    protected virtual void OnVisibleChange(bool visible)
    {
       ToogleSMRUpdateOnOffScreen(visible);
    }

    /// <summary>
    /// 单击小人触发动画
    /// </summary>
    public virtual void OnClickRole()
    {
      // During a custom animation a click fades back into that clip's state over 0.15 s and does
      // not start a random action.
      if(animMode == RoleAnimationMode.CustomAnimtion)
        {
            if (animator != null && lastCustomAnimationType != AnimType.END)
            {
                //设置animator

                animator.CrossFade(CSharp.convertToString(lastCustomAnimationType).ToLower(), 0.15f);
            }
            return;
        }

        // Stops the timer so a boring clip cannot fire while the action loads.
        PauseStopwatch();

        // 随机挑选一个ID
        int[] actionIDs = rc.randomActionClipIDs;
        if (actionIDs == null || actionIDs.Length == 0)
        {
            return;
        }

        // The upper bound passed is the last valid index, e.g. 0 and 2 for three IDs.
        int randomIndex = RandomE.GetRandomBetween(0, actionIDs.Length - 1);

        //播放
        AssetsManager.GetRoleActionClipFromStreamAsset(actionIDs[randomIndex], (clip) =>
        {
            // 加载失败
            if (clip == null)
            {
                // On a failed load the timer restarts at once.
                RestartStopwatch();
                return;
            }

            //将新clip替换到animator
            string animType = "action";
            bool replaceDone = AniamtorE.ReplaceClip(animator, clip, animType);
            if (replaceDone)
            {
                animator.CrossFade(animType, 0f);
            }
 
            Resources.UnloadUnusedAssets();

            // The timer restarts only after the clip length, e.g. a 4 s clip gives the next boring
            // clip 13 s after the click at the earliest.
            RestartStopwatch(clip.length);
        });

    }

    /// <summary>
    /// 无聊动画
    /// </summary>
    protected virtual void OnBoring()
    {
        // Resetting the timer first keeps Update from calling OnBoring every frame while the clip
        // loads; if no IDs exist, the timer stays stopped.
        PauseStopwatch();

        // 随机挑选一个ID
        int[] broingClipIDs = rc.broingClipIDs;
        if (broingClipIDs == null || broingClipIDs.Length == 0)
        {
            return;
        }
        int randomIndex = RandomE.GetRandomBetween(0, broingClipIDs.Length - 1);

        //播放
        AssetsManager.GetRoleBoringClipFromStreamAsset(broingClipIDs[randomIndex], (clip) =>
        {
            // 加载失败
            if (clip == null)
            {
                RestartStopwatch();
                return;
            }

            //将新clip替换到animator
            string animType = "boring";
            bool replaceDone = AniamtorE.ReplaceClip(animator, clip, animType);
            if (replaceDone)
            {
                animator.CrossFade(animType, 0f);
            }

            //清理内存
            Resources.UnloadUnusedAssets();

            // One extra second, e.g. a 5 s clip restarts the timer after 6 s and the next boring
            // clip comes 15 s later.
            RestartStopwatch(clip.length + 1);
        });
    }

    /// <summary>
    /// 检测是否需要无聊动画
    /// </summary>
    private void Update()
    {
        // With boringTime 9 this fires past 9000 ms; a paused timer reads 0 and never fires.
        if (stopwatch.ElapsedMilliseconds > boringTime * 1000.0f)
        {
            OnBoring();
        }
    }
    /// <summary>
    /// 设置skinned children可见范围外更新开关
    /// </summary>
    /// <param name="active"></param>
    private void ToogleSMRUpdateOnOffScreen(bool active)
    {
        //Renderer兄弟
        SkinnedMeshRenderer[] smrChildren = rc.meshs_root.GetComponentsInChildren<SkinnedMeshRenderer>();
        if (smrChildren == null)
        {
            return;
        }
        for (int i = 0; i < smrChildren.Length; i++)
        {
            // Only writes when the value differs.
            if (smrChildren[i].updateWhenOffscreen != active)
            {
                smrChildren[i].updateWhenOffscreen = active;
            }
        }
    }

   
    void OnDestroy()
    {
        // Destroys the loaded custom part along with this component.
        if(lastCustomAnimPart != null)
        {
            lastCustomAnimPart.DestroySelf();
            lastCustomAnimPart = null;
        }
    }

    /// <summary>
    /// 启动无聊动画计时器
    /// </summary>
    protected void RestartStopwatch()
    {
        inStopwatching = true;
        // Zeroes and starts the idle timer in one call.
        stopwatch.Restart();
    }
    /// <summary>
    /// 启动无聊动画计时器，自定义时间后开始
    /// </summary>
    /// <param name="secs"></param>
    protected void RestartStopwatch(float secs)
    {
        // Cancels a pending delayed restart before starting a new one.
        if (restartStopwatchCoroutine != null) StopCoroutine(restartStopwatchCoroutine);
        restartStopwatchCoroutine = StartCoroutine(RestartStopwatchAsync(secs));
    }
    /// <summary>
    /// 停止无聊动画计时器
    /// </summary>
    protected void PauseStopwatch()
    {
        // Also cancels a pending delayed restart, so a clip ending after a mode switch cannot
        // revive the timer.
        if (restartStopwatchCoroutine != null) StopCoroutine(restartStopwatchCoroutine);
        restartStopwatchCoroutine = null;
        inStopwatching = false;
        stopwatch.Stop();
        // Reset zeroes the elapsed time so Update's check stays false.
        stopwatch.Reset();
    }

    private IEnumerator RestartStopwatchAsync(float secs)
    {
        // WaitForSeconds uses scaled game time, while the stopwatch it then restarts counts real
        // time.
        yield return new WaitForSeconds(secs);
        RestartStopwatch();
    }
}
