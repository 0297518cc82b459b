/*
 * Drives a live frame feed from the active camera. LiveManager is a lazily created singleton that
 * runs at most one LiveInput at a time, and each LiveInput runs its frame coroutine on a helper
 * component added to the manager's shared GameObject. Starting a feed checks the request, shows
 * the watermark panel if asked, and switches the main canvas to world space. The coroutine renders
 * the camera, captures a first-frame texture, and then commits a frame at the end of every frame.
 * Stopping disposes the input, puts the canvas back to screen-space camera, and releases the live
 * render texture and camera through CameraManager.
 */
namespace Live
{
    using BraneRex;
    using BraneRex.Date;
    using NativeConnect;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using UnityEngine;
    using UnityEngine.Rendering;
    using Debug = UnityEngine.Debug;
    using Object = UnityEngine.Object;

    public class LiveInput : IDisposable
    {
        private LiveRenderInput frameInput;
        /// <summary>
        /// An empty MonoBehaviour that only hosts coroutines. Unity stops a behaviour's coroutines
        /// when it is destroyed, so destroying it in Dispose ends OnFrame and any pending
        /// first-frame wait.
        /// </summary>
        private LiveInputAttachment frameHelper;
        /// <summary>
        /// Stays null until OnFrame reaches its capture step; GetFirstFrameTexAsync polls until it
        /// is set.
        /// </summary>
        private Texture2D firstFrameTex;
        public LiveInput(int width, int height)
        {
            var targetObj = LiveManager.Ins.getLiveGameObject();
            frameHelper = targetObj.AddComponent<LiveInputAttachment>();
            frameInput = new LiveRenderInput(width, height);
            frameHelper.StartCoroutine(OnFrame());
        }

        public void GetFirstFrameTex(Action<Texture2D> callback)
        {
            frameHelper.StartCoroutine(GetFirstFrameTexAsync(callback));
        }

        private IEnumerator GetFirstFrameTexAsync(Action<Texture2D> callback)
        {
            if (callback == null)
                yield break;
            // If OnFrame stopped early because the camera or input was null, this texture is never
            // set and the callback is never called.
            yield return new WaitUntil(() => firstFrameTex != null);
            callback(firstFrameTex);
        }

        public void Dispose()
        {
            if (frameInput != null)
            {
                frameInput.Dispose();
                frameInput = null;
            }
            Object.Destroy(frameHelper);
            frameHelper = null;
        }

        private IEnumerator OnFrame()
        {
            // A single WaitForEndOfFrame is reused for every yield, so the loop does not allocate
            // a new instruction each frame.
            WaitForEndOfFrame yielder = new WaitForEndOfFrame();
            yield return yielder;
            Camera cam = LiveManager.Ins.GetLiveCamera();
            yield return yielder;
            // The camera was looked up one end-of-frame earlier. If it or the input is null, the
            // coroutine ends here, so no first frame is captured and no frames are committed.
            if (frameInput == null || cam == null)
            {
                DebugE.LogError("Error: frameInput == null || cam == null");
                yield break;
            }
            cam.Render();
            yield return yielder;
            firstFrameTex = frameInput.GetShotcut();
            yield return yielder;
            // Any exception while enabling the watermark is swallowed, for example from a missing
            // panel or component, so the frame loop below still starts.
            try
            {
                UIManager.Ins.FindPanel("WaterMarkPanel").GetComponent<WaterMarkPanel>().EnableWaterMark(true);
            }
            catch { }
            yield return yielder;

            cam.Render();
            frameInput.Render();
            yield return new WaitForSeconds(0.1f);

            // Runs until the helper component is destroyed. The null check covers frames between
            // Dispose clearing frameInput and the coroutine actually stopping.
            while (true)
            {
                yield return yielder;
                if (frameInput != null)
                {
                    cam.Render();
                    frameInput.CommitFrame();
                }
            }
        }
        private sealed class LiveInputAttachment : MonoBehaviour
        {
        }

    }

    /// <summary>
    /// 直播管理器
    /// </summary>
    public class LiveManager
    {
        /// <summary>
        /// Created on first access of Ins, using a double-checked lock on obj.
        /// </summary>
        private static volatile LiveManager _instance;
        private static readonly object obj = new object();

        private LiveInput liveInput;
        private GameObject liveGameObj;
        private LiveManager()
        {
        }

        public static LiveManager Ins
        {
            get
            {
                if (_instance == null)
                {
                    lock (obj)
                        if (_instance == null)
                        {
                            _instance = new LiveManager();
                            _instance.Init();
                        }
                }
                return _instance;
            }
        }

        private void Init()
        {
            // The HasDelegate guard keeps the quit handler from being added more than once.
            if (!MonoListener.onMonoApplicationQuit.HasDelegate(OnMonoApplicationQuit))
                MonoListener.onMonoApplicationQuit += OnMonoApplicationQuit;
            liveGameObj = new GameObject("LiveAttachObj");
        }

        public void OnMonoApplicationQuit()
        {
            DebugE.Log("OnMonoApplicationQuit");
            UnityEngine.Object.Destroy(liveGameObj);
            StopLive();
        }

        /// <summary>
        /// In Unity a destroyed GameObject compares equal to null, so after the quit-time Destroy a
        /// new object is created on demand.
        /// </summary>
        public GameObject getLiveGameObject()
        {
            if (null == liveGameObj)
            {
                liveGameObj = new GameObject("LiveAttachObj");
            }
            return liveGameObj;
        }

        /// <summary>
        /// Time stamp from DateExpansion. StartLive refuses a call that comes less than 2 stamp
        /// units after the last start that passed the rate check, or after the last successful
        /// stop.
        /// </summary>
        private int lastLiveTime;

        public Camera GetLiveCamera()
        {
            return CameraManager.Ins.GetActiveCamera();
        }

        public void DisposeLiveCamera()
        {
            CameraManager.Ins.DisposeLiveCamera();
        }

        public RenderTexture GetLiveRT(int width, int height)
        {
            return CameraManager.Ins.GetLiveCamRT(width, height);
        }

        public void DestoryLiveRT()
        {
            CameraManager.Ins.StopLiveCamRT();
        }

        public bool IsInLive()
        {
            return liveInput != null;
        }

        public bool StartLive(NativeConnect.RecordCamData data)
        {
            if (DateExpansion.GetNowDateStamp() - lastLiveTime < 2)
            {
                DebugE.LogError("开始live的频率过快");
                return false;
            }
            // The stamp is updated before the live-state and size checks. So a call rejected for
            // being already live, or for a bad size, still restarts the window: a start at stamp
            // 100 that fails on width 0 makes a retry at 101 fail as too frequent.
            lastLiveTime = DateExpansion.GetNowDateStamp();
            if (liveInput != null)
            {
                DebugE.Log("正在直播中");
                return false;
            }
            if (data == null || data.width <= 0 || data.height <= 0)
            {
                DebugE.LogError("参数错误: 请传入宽高大于0的值");
                return false;
            }
            if (data.needWaterMark)
            {
                UIManager.Ins.ShowPanel("WaterMarkPanel").GetComponent<WaterMarkPanel>();
            }
            // The world-space canvas switch below is undone only by StopLive.
            liveInput = new LiveInput(data.width, data.height);
            UIManager.Ins.mainCanvas.mainUguiCanvas.renderMode = RenderMode.WorldSpace;
            return true;
        }

        public bool StopLive()
        {
            // The watermark panel is removed even when nothing is live.
            UIManager.Ins.RemovePanel("WaterMarkPanel");
            if (liveInput != null)
            {
                // Stopping also stamps the time, so a StartLive within 2 units of a stop is
                // refused.
                lastLiveTime = DateExpansion.GetNowDateStamp();
                liveInput.Dispose();
                liveInput = null;
                UIManager.Ins.mainCanvas.mainUguiCanvas.renderMode = RenderMode.ScreenSpaceCamera;
                CameraManager.Ins.StopLiveCamRT();
                DisposeLiveCamera();
                return true;
            }
            DebugE.Log("未在直播");
            return false;
        }

        public void GetFirstFrameTex(Action<Texture2D> callback)
        {
            if (callback == null)
                return;
            // When no feed is running, the callback gets null at once instead of waiting for a
            // frame.
            if (liveInput == null)
            {
                callback(null);
                return;
            }
            liveInput.GetFirstFrameTex(callback);
        }
    }
}
