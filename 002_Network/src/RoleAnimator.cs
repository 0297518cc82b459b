/*
 * Drives a role's Animator between preset display modes, loaded custom clips and segmented TPT
 * clips, and plays idle "boring" clips when the role has been left alone. InitData must run first:
 * Update does nothing until it has, and the other methods use rolePresenter directly. Preset modes
 * load an override controller by mode name. Custom, TPT, click and boring clips are each swapped
 * into a named state and cross-faded. The idle timer is the stopwatch together with the
 * inStopwatching flag: pausing clears both, and a delayed restart waits out the playing clip
 * before counting starts again.
 */
using BraneRex;
using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// 主要负责处理动画
/// </summary>
public class RoleAnimator : MonoBehaviour {
    private RolePresenter rolePresenter;
    /// <summary>
    /// 无操作计时器
    /// </summary>
    private Stopwatch stopwatch = new Stopwatch();
    /// <summary>
    /// 计时器免打扰开关
    /// </summary>
    private bool inStopwatching = false;
    /// <summary>
    /// 上一次自定义动画
    /// </summary>
    private AnimType lastCustomAnimationType = AnimType.END;
    /// <summary>
    /// 记录上一次记录动画模式
    /// </summary>
    public RoleAnimationMode lastRecordeAnimMode { get; private set; } = RoleAnimationMode.Normal;
    /// <summary>
    /// 上一个自定义动画包
    /// </summary>
    private OneAnimPart lastCustomAnimPart = null;
    /// <summary>
    /// 播放Clip的ID
    /// </summary>
    private int idIndex = 0;
    /// <summary>
    /// 正在执行的自定义动画协程
    /// </summary>
    private Coroutine customAnimCoroutine = null;

    public void InitData(RolePresenter rolePresenter) {
        // A second call returns here, so the first presenter stays bound for the life of this
        // component.
        if (this.rolePresenter != null) {//防止重复初始化
            return;
        }
        this.rolePresenter = rolePresenter;
        // Starting in Invisible means a later switch to Normal differs from the current mode, so
        // the repeat-switch check in SwitchAnimationModeAsync does not skip it.
        rolePresenter.animMode = RoleAnimationMode.Invisible;//先将动画模式置为不可见
        this.lastRecordeAnimMode = RoleAnimationMode.Normal;
        // The check keeps OnVisibleChange from being subscribed twice, which would make it run
        // twice per visibility event.
        if (!DelegateE.HasDelegate<DelegateE.BoolDelegate>(rolePresenter.onVisibleChange, OnVisibleChange)) {
            rolePresenter.onVisibleChange += OnVisibleChange;
        }
    }
    /// <summary>
    /// 回归动画
    /// </summary>
    public void SwitchAnimationMode() {
        // Clearing the type stops OnClickRole from replaying a custom state after the switch back.
        lastCustomAnimationType = AnimType.END;
        StartCoroutine(SwitchAnimationModeAsync(lastRecordeAnimMode));
    }
    public void SwitchAnimationMode(RoleAnimationMode mode, bool force = false) {
        StartCoroutine(SwitchAnimationModeAsync(mode, force));
    }
    /// <summary>
    /// 切换演示动画模式
    /// </summary>
    /// <param name="force">强制将 lastRecordeAnimMode 置为 RoleAnimationMode.END</param>
    public IEnumerator SwitchAnimationModeAsync(RoleAnimationMode mode, bool force = false) {
        // These two modes are only ever set internally; CustomAnimtion is entered through the
        // custom-clip paths.
        if (mode == RoleAnimationMode.CustomAnimtion || mode == RoleAnimationMode.END) {
            DebugE.LogError("SwitchAnimationModeAsync 参数错误：mode");
            yield break;
        }
        // force only matters when mode is Invisible, because any other mode overwrites the value
        // on the next step. With force=true and mode=Invisible, lastRecordeAnimMode ends as END;
        // with mode=Normal it ends as Normal.
        if (force) {
            lastRecordeAnimMode = RoleAnimationMode.END;
        }
        if (mode != RoleAnimationMode.Invisible) {
            lastRecordeAnimMode = mode;
        }
        // The recorded mode is updated before this early exit, so it still tracks requests for the
        // mode that is already active.
        if (rolePresenter.animMode == mode) {//防止重复切换
            yield break;
        }
        // 演示停止，重置相机位置
        PauseStopwatch();
        // The camera and walls are only reset when leaving a custom animation, which may have
        // moved them.
        if (rolePresenter.animMode == RoleAnimationMode.CustomAnimtion || rolePresenter.animMode == RoleAnimationMode.END) {
            rolePresenter.roleCamera.ResetCameraPosAndRot();
            rolePresenter.roomer.AutoResizeWall(true);
        }
        //动画切换动画
        rolePresenter.animMode = mode;
        string name = mode.convertToString();
        rolePresenter.animator.enabled = true;
        // IK starts off for every mode; only Facetrack turns it back on below.
        rolePresenter.fullBodyBipedIK.enabled = false;
        // Nulling first forces the Animator to rebind even if the same controller is returned.
        rolePresenter.animator.runtimeAnimatorController = null;
        //加载动作动画
        rolePresenter.animator.runtimeAnimatorController = AnimationClipConfig.Ins.GetOverrideController(name);
        //重新开启animotor,否则某些机型上会设置不成功
        rolePresenter.animator.enabled = false;
        rolePresenter.animator.enabled = true;
        // The cross-fade must come before disabling, because CrossFade is skipped while the
        // animator is disabled.
        if (mode == RoleAnimationMode.Invisible) {
            CrossFade("idle");
            rolePresenter.animator.enabled = false;
        }

        if (mode == RoleAnimationMode.Normal) {
            CrossFade("idle");
            // Only Normal starts the idle timer, so boring clips play only in this mode.
            RestartStopwatch();
        }
        else if (mode == RoleAnimationMode.Faceup) {
            CrossFade("idle");
            // Waiting until the end of the frame lets the idle pose be applied before the animator
            // is frozen.
            yield return UnityE.endOfFrame;
            rolePresenter.animator.enabled = false;
        }
        else if (mode == RoleAnimationMode.Facetrack) {
            rolePresenter.fullBodyBipedIK.enabled = true;
            CrossFade("idle");
        }
    }
    /// <summary>
    /// 自定义的动画模式
    /// </summary>
    public void SwitchCustomAnimationMode(AnimType type, int ID, Action<AnimationClip, float> callback = null) {
        // Stopping the running load keeps one custom switch in flight; the newest request wins.
        if (customAnimCoroutine != null) {
            StopCoroutine(customAnimCoroutine);
        }
        customAnimCoroutine = StartCoroutine(SwitchCustomAnimationModeAsync(type, ID, callback));

    }
    private IEnumerator SwitchCustomAnimationModeAsync(AnimType type, int ID, Action<AnimationClip, float> callback = null) {
        // The previous part is destroyed before any check, so even a rejected request clears it.
        if (lastCustomAnimPart != null) {
            lastCustomAnimPart.DestroySelf();
            lastCustomAnimPart = null;
        }
        if (type != AnimType.Emotion && type != AnimType.Action && type != AnimType.Pose) {
            DebugE.LogError("SwitchCustomAnimationModeAsync 仅支持Emotion、Pose、Action");
            if (callback != null) {
                callback(null, 0);
            }
            yield break;
        }
        // A negative ID means go back to the recorded mode. Because animMode is CustomAnimtion
        // here, the switch is not skipped and the camera is reset.
        if (ID <= -1) {
            lastCustomAnimationType = AnimType.END;
            yield return SwitchAnimationModeAsync(lastRecordeAnimMode, true);
            if (callback != null) {
                callback(null, 0);
            }
            yield break;
        }
        PauseStopwatch();
        // Skinned meshes keep updating off screen so the clip plays even when the role is not
        // being rendered.
        ToogleSMRUpdateOnOffScreen(true);
        rolePresenter.animMode = RoleAnimationMode.CustomAnimtion;
        //加载动作动画
        bool loadDone = false;
        GameObject newObj = null;
        // The loader reports through a callback; WaitUntil polls the flag once per frame until it
        // arrives.
        RoleConfigLoader.LoadAnimClipFromLocalAB(type, ID, (obj) => {
            newObj = obj;
            loadDone = true;
        });
        yield return new WaitUntil(() => { return loadDone; });
        if (newObj == null) {
            DebugE.LogError("SetAnimAsync loadClip 为空");
            if (callback != null) {
                callback(null, 0);
            }
            yield break;
        }
        OneAnimPart animPart = newObj.GetComponent<OneAnimPart>();
        // This is stored before the null check; on failure it is null, so nothing is left to
        // destroy.
        lastCustomAnimPart = animPart;
        if (animPart == null) {
            DebugE.LogError("SetAnimAsync load OneAnimPart 为空,素材有误");
            if (callback != null) {
                callback(null, 0);
            }
            yield break;
        }
        animPart.PlaySoundEffect();
        // The state is named after the type in lower case, for example Emotion gives "emotion",
        // and it must match a state in the current controller.
        string name = type.convertToString().ToLower();
        if (AniamtorE.ReplaceClip(rolePresenter.animator, animPart.clip, name)) {
            CrossFade(name);
        }
        else {
            DebugE.LogError("SetAnimAsync ReplaceClip 失败");
            if (callback != null) {
                callback(null, 0);
            }
            yield break;
        }
        // Set only after a successful swap, so OnClickRole replays only a state that really holds
        // this clip.
        lastCustomAnimationType = type;
        if (animPart.propsData != null && animPart.propsData.datas != null) {
            for (int i = 0; i < animPart.propsData.datas.Length; i++) {
                // Entries with tptIndex -1 belong to plain custom clips; the others are left for
                // the TPT path.
                if (animPart.propsData.datas[i].tptIndex != -1) {
                    continue;
                }
                string targetBoneName = animPart.propsData.datas[i].targetBoneName;
                Transform boneObj = null;
                // A prop whose bone name is not in the map is attached to bones_root instead.
                if (!rolePresenter.bonesMap.ContainsKey(targetBoneName)) {
                    boneObj = rolePresenter.bones_root;
                }
                else {
                    boneObj = rolePresenter.bonesMap[targetBoneName];
                }
                UnitySE.SetParentForce(animPart.propsData.datas[i].propsRoot.gameObject, boneObj);
                if (animPart.propsData.datas[i].animator != null) {
                    animPart.propsData.datas[i].animator.CrossFade(animPart.propsData.datas[i].animName, 0.0f);
                }
            }
        }
        //重置相机位置和朝向
        rolePresenter.roleCamera.ResetCameraPosAndRot();
        rolePresenter.inputHandle.Reset();
        if (animPart.needSetCam) {
            // With no stand ID and a zero position, the part falls back to the "Full" stand. The
            // part's own field is overwritten.
            if (string.IsNullOrEmpty(animPart.camStandID) && animPart.camPosition == Vector3.zero) {
                animPart.camStandID = "Full";
            }
            if (string.IsNullOrEmpty(animPart.camStandID)) {
                // A free camera position keeps a fixed 180° yaw and takes only pitch from
                // camRotation.x. The role turns by camRotation.y through role_pinker instead.
                rolePresenter.roleCamera.SetCameraPosAndRot(animPart.camPosition, new Vector3(animPart.camRotation.x, 180f, 0f));
                rolePresenter.roomer.role_pinker.localEulerAngles = new Vector3(0, animPart.camRotation.y, 0);
            }
            else {
                rolePresenter.roleCamera.SetCameraPosAndRot(animPart.camStandID);
                rolePresenter.roomer.role_pinker.localEulerAngles = Vector3.zero;
            }
        }
        rolePresenter.roomer.AutoResizeWall(true);
        // The callback waits one frame so the cross-fade has started before the caller reads the
        // clip.
        yield return null;
        if (callback != null) {
            // A keyframe position such as 1.4 is clamped to 1, and -0.2 to 0.
            callback(animPart.clip, Mathf.Clamp01(animPart.keyFramePosition));
        }
        //释放缓存
        Resources.UnloadUnusedAssets();
    }

    public void SwitchCustomTPTAnimMode(OneAnimPart animPart, int tptIndex, Action<bool> callback) {
        StopCoroutine("ApplyCustomAnimForTPT");
        StartCoroutine(ApplyCustomAnimForTPT(animPart, tptIndex, callback));
    }

    /// <summary>
    /// tptIndex indexes tptAnimData.datas directly, so the caller must pass a valid segment index.
    /// callback gets true after one frame on success and false on a wrong type or a failed swap.
    /// </summary>
    private IEnumerator ApplyCustomAnimForTPT(OneAnimPart animPart, int tptIndex, Action<bool> callback) {
        var animType = animPart.animType;
        if (animType != AnimType.TPT) {
            DebugE.LogError("ApplyCustomAnimForTPT 仅支持TPT");
            if (callback != null) {
                callback.Invoke(false);
            }
            yield break;
        }
        PauseStopwatch();
        ToogleSMRUpdateOnOffScreen(true);
        rolePresenter.animMode = RoleAnimationMode.CustomAnimtion;
        // 加载动作动画
        var TPTData = animPart.tptAnimData.datas[tptIndex];
        // Every segment reuses the "emotion" state, so segments replace each other in the same
        // state.
        var animName = AnimType.Emotion.convertToString().ToLower();  // TPT 都用 Emotion 的动作逻辑
        if (AniamtorE.ReplaceClip(rolePresenter.animator, TPTData.clip, animName)) {
            CrossFade(animName);
        } else {
            DebugE.LogError("SetAnimAsync ReplaceClip 失败");
            if (callback != null) {
                callback.Invoke(false);
            }
            yield break;
        }
        lastCustomAnimationType = animType;
        // 设置镜头表演的位移和旋转
        rolePresenter.transform.localEulerAngles = TPTData.localRotation;
        rolePresenter.transform.localPosition = TPTData.localPostion;
        // 加载道具动画
        if (animPart.propsData != null && animPart.propsData.datas != null) {
            foreach (var data in animPart.propsData.datas) {
                // Only props tagged with this segment's index are attached.
                if (data.tptIndex != tptIndex) {
                    continue;
                }
                string targetBoneName = data.targetBoneName;
                Transform boneObj = null;
                if (!rolePresenter.bonesMap.ContainsKey(targetBoneName)) {
                    boneObj = rolePresenter.bones_root;
                } else {
                    boneObj = rolePresenter.bonesMap[targetBoneName];
                }
                UnitySE.SetParentForce(data.propsRoot.gameObject, boneObj);
                if (data.animator != null) {
                    data.animator.CrossFade(data.animName, 0.0f);
                }
            }
        }
        // 重置相机位置和朝向
        if (tptIndex == 0) {
            rolePresenter.roleCamera.ResetCameraPosAndRot();
            if (animPart.needSetCam) {
                if (string.IsNullOrEmpty(animPart.camStandID) && animPart.camPosition == Vector3.zero) {
                    animPart.camStandID = "Full";
                }
                if (string.IsNullOrEmpty(animPart.camStandID)) {
                    rolePresenter.roleCamera.SetCameraPosAndRot(animPart.camPosition, new Vector3(animPart.camRotation.x, 180f, 0f));
                } else {
                    rolePresenter.roleCamera.SetCameraPosAndRot(animPart.camStandID);
                }
            }
            rolePresenter.roomer.AutoResizeWall(true);
        }
        yield return null;
        if (callback != null) {
            callback(true);
        }
        //释放缓存
        Resources.UnloadUnusedAssets();
    }

    protected virtual void OnVisibleChange(bool visible) {
        // Off-screen updates follow visibility. Becoming visible does not restart the timer; only
        // the mode and clip paths do that.
        ToogleSMRUpdateOnOffScreen(visible);
        //开关计时器
        if (!visible) {
            PauseStopwatch();
        }
    }
    /// <summary>
    /// 点击时续播动画
    /// </summary>
    public virtual void OnClickRole() {
        if (rolePresenter.animMode == RoleAnimationMode.CustomAnimtion) {//自定义动画直接续播
            if (rolePresenter.animator != null && lastCustomAnimationType != AnimType.END) {
                // A 0.15 s blend replays the last custom state from the start.
                CrossFade(lastCustomAnimationType.convertToString().ToLower(), 0.15f);
            }
        }
        else {
            // Pausing keeps a boring clip from firing while the click clip is loading or playing.
            PauseStopwatch();//避免打断正在播放的Action动画
            var ids = rolePresenter.randomActionClipIDs;
            if (ids == null || ids.Length == 0) {
                return;
            }

            // The index picked here is used directly on ids.
            var randomID = RandomE.GetRandomBetween(0, ids.Length);
            AssetsManager.GetRoleActionClipFromStreamAsset(ids[randomID], (clip) => {
                if (clip == null) {
                    RestartStopwatch();
                    return;
                }
                string name = "action";
                if (AniamtorE.ReplaceClip(rolePresenter.animator, clip, name)) {
                    CrossFade(name);
                }
                Resources.UnloadUnusedAssets();
                // The timer restarts only after the clip length, so the click clip plays through
                // before the idle countdown begins again.
                RestartStopwatch(clip.length);//重启计时器
            });

        }
    }
    /// <summary>
    /// 播放随机Boring动画
    /// </summary>
    protected virtual void OnBoring() {
        PauseStopwatch();//避免打断正在播放的Boring动画
        // Wraps the cycle: with three IDs, idIndex 3 goes back to 0.
        if (idIndex > rolePresenter.broingClipIDs.Length - 1) {
            idIndex = 0;
        }
        AssetsManager.GetRoleBoringClipFromStreamAsset(rolePresenter.broingClipIDs[idIndex], (clip) => {
            if (clip == null) {
                RestartStopwatch();
                return;
            }
            string name = "boring";
            float delay = clip.length;
            if (AniamtorE.ReplaceClip(rolePresenter.animator, clip, name)) {
                CrossFade(name);
            }
            Resources.UnloadUnusedAssets();
            // For a 4 s clip and boringTime 10, the countdown starts about 5 s after loading, so
            // the next boring clip comes around 15 s later.
            RestartStopwatch(delay + 1);//boring动画弥漫,额外增加1秒钟,避免状态切换闪烁
            // The index advances only after a clip loads, so a failed load retries the same ID.
            idIndex++;
        });
    }
    private void CrossFade(string name, float time = 0) {
        // A disabled animator ignores requests, for example in Invisible or a frozen Faceup pose.
        if (rolePresenter.animator.enabled) {
            rolePresenter.animator.CrossFade(name, time);
		}
    }
    /// <summary>
    /// 屏幕外时会停止动画更新,需要开启才能播放动画
    /// </summary>
    private void ToogleSMRUpdateOnOffScreen(bool active) {
        SkinnedMeshRenderer[] smrs = rolePresenter.meshs_root.GetComponentsInChildren<SkinnedMeshRenderer>();
        if (smrs == null) {
            return;
        }
        for (int i = 0; i < smrs.Length; i++) {
            // Only mismatched renderers are written.
            if (smrs[i].updateWhenOffscreen != active) {
                smrs[i].updateWhenOffscreen = active;
            }
        }
    }
    private void Update() {
        if (rolePresenter == null) {
            return;
        }
        if (!rolePresenter.isVisible) {
            return;
        }
        // While a delayed restart is pending, the flag is true but the stopwatch is stopped at
        // zero, so no boring clip can fire.
        if (!inStopwatching) {
            return;
        }
        if (!rolePresenter.inputHandle.activeClick) {
            return;
        }
        // boringTime is in seconds; for example, 30 is compared as 30000 ms.
        if (stopwatch.ElapsedMilliseconds > rolePresenter.boringTime * 1000) {
            OnBoring();
        }
    }
    /// <summary>
    /// 重启计时器
    /// </summary>
    protected void RestartStopwatch() {
        inStopwatching = true;
        stopwatch.Restart();
    }
    protected void RestartStopwatch(float secs) {
        StopCoroutine("RestartStopwatchAsync");
        // The stopwatch stays at zero until the delay ends, because the last pause reset it.
        inStopwatching = true;
        StartCoroutine(RestartStopwatchAsync(secs));
    }
    /// <summary>
    /// 暂停计时器
    /// </summary>
    protected void PauseStopwatch() {
        StopCoroutine("RestartStopwatchAsync");
        inStopwatching = false;
        stopwatch.Stop();
        // Reset clears the elapsed time, so a later Restart counts from zero.
        stopwatch.Reset();
    }
    private IEnumerator RestartStopwatchAsync(float secs) {
        yield return new WaitForSeconds(secs);
        // A pause during the wait clears the flag, and this check then drops the pending restart.
        if (inStopwatching) {//若动作被打断,则不再重启,避免重启到其他的动作后重启,导致打断
            RestartStopwatch();
        }
    }
}
