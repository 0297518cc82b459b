/*
 * Records an animator clip, as seen by a camera, into a GIF plus a JPG preview. StartRecordGIF or
 * StartRecording copies settings from AnimationGIFInitData, creates an AnimationGIFRecorder with
 * OnGIFSaved as its save callback, then creates an AnimationCameraInput, which starts RenderLoop
 * on this component. RenderLoop first renders a preview that OnPreview saves, then steps through
 * the clip, rendering every Nth frame and committing it with a timestamp. When the loop ends,
 * OnAnimDone disposes the input and the recorder one frame later, and OnGIFSaved reports both
 * paths.
 */
using BraneRex;
using BraneRex.IO;
using BraneRex.UnityRenderer;
using NatCorder;
using NatCorder.Clocks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// 将摄像机中的动画录制为GIF
/// </summary>
public class CameraRecordGIF : MonoBehaviour
{
    public int imageWidth = 640;
    public int imageHeight = 480;
    //gif运行时间
    public float secondsDuration = 0.1f;
    //每X帧录制一次
    public int recordEveryNthFrame = 5;
    public string recordingDirectory;
    public string recordingFilename;    //不是路径

    public Camera gifCamera;

    public Animator animator;
    public AnimationClip animClip;
    public string playStateName;


    private bool needDestoryObj = false;// 此实例是否负责销毁游戏对象

    /// <summary>预览图地址</summary>
    private string previewSavedPath;
    /// <summary>预览图保存后产生的回调</summary>
    private Action<string> previewCallback;
    /// <summary>动画录制完成后产生的回调</summary>
    private Action<string, string> recordingCallback;
    AnimationGIFRecorder gifRecorder;
    AnimationCameraInput cameraInput;

    RenderTexture gifRT;
    Stopwatch clockWatch;

    /// <summary>
    /// 挂载在新创建的游戏对象上进行逻辑控制
    /// </summary>
    /// <param name="initData"></param>
    public static CameraRecordGIF StartRecordGIF(AnimationGIFInitData initData)
    {
        // The object is named after the file name without extension. DontDestroyOnLoad keeps it
        // alive across scene loads until OnGIFSaved destroys it.
        GameObject obj = new GameObject("CameraRecordGIF Attacher " + initData.recordingFilename.GetFileNameWithoutExtension());
        DontDestroyOnLoad(obj);
        CameraRecordGIF cameraRecordGIF = obj.AddComponent<CameraRecordGIF>();
        // Marks this component as owner of its object, so OnGIFSaved destroys that object once the
        // GIF is saved.
        cameraRecordGIF.needDestoryObj = true;
        cameraRecordGIF.StartRecording(initData);
        return cameraRecordGIF;
    }

    public void StartRecording(AnimationGIFInitData initData)
    {
        // Times the whole recording; OnGIFSaved stops it and logs the elapsed milliseconds.
        this.clockWatch = new Stopwatch();
        clockWatch.Start();

        this.recordingDirectory = initData.recordingDirectory + "/";
        this.recordingFilename = initData.recordingFilename.GetFileNameWithoutExtension();

        this.imageWidth = initData.imageWidth;
        this.imageHeight = initData.imageHeight;
        this.secondsDuration = initData.secondsDuration;
        this.recordEveryNthFrame = initData.recordEveryNthFrame;
        this.gifCamera = initData.gifCamera;
        this.animator = initData.animator;
        this.animClip = initData.animClip;
        this.playStateName = initData.playStateName;
        this.previewCallback = initData.previewCallback;
        this.recordingCallback = initData.recordingCallback;


        this.recordingDirectory.CheckOrCreateFloder();

        DebugE.LogErrorFormat("[StartRecording]{0}, {1}", secondsDuration, recordEveryNthFrame);

        gifRecorder = new AnimationGIFRecorder(
            imageWidth, imageHeight, secondsDuration, recordingDirectory, recordingFilename,
            OnGIFSaved
        );

        // Creating the input starts RenderLoop at once, so every field above must already be set.
        // animClip must be non-null because the constructor reads its length and frame rate.
        this.cameraInput = new AnimationCameraInput(
            gifRecorder, gifCamera, animator, animClip, playStateName, recordEveryNthFrame, initData.shotcutKeyFramePos, this, OnPreview, OnAnimDone
            );
    }

    public void StopRecording()
    {
        // Takes the same deferred path as OnAnimDone, so disposal happens one frame later.
        StartCoroutine(StopRecordingAsync());
    }

    /// <summary>
    /// 保存预览图并发出回调
    /// </summary>
    /// <param name="preview"></param>
    private void OnPreview(Texture2D preview)
    {
        if(preview != null)
        {
            //保存预览图
            string previewName = recordingFilename.GetFileNameWithoutExtension();
            // The path is kept so it can be passed to recordingCallback together with the GIF
            // path. It stays null if no preview was saved.
            this.previewSavedPath = preview.SaveTexture2DToJPG(previewName, recordingDirectory + "/");
            DebugE.Log("Saved GIF preview to: " + previewSavedPath);

            //发出回调
            if (previewCallback != null)
                previewCallback(previewSavedPath);
        }
        else
        {
            DebugE.LogError("CameraRecordGIF 预览图为空");
        }
    }

    private void OnAnimDone()
    {
        // This runs as RenderLoop's last step. Routing through a coroutine lets RenderLoop return
        // before its input is disposed.
        StartCoroutine(StopRecordingAsync());
    }

    IEnumerator StopRecordingAsync()
    {
        // After this one-frame wait, the input is disposed before the recorder.
        yield return null;
        cameraInput.Dispose();
        gifRecorder.Dispose();
    }

    private void OnGIFSaved(string path)
    {
        this.clockWatch.Stop();
        DebugE.Log("Saved GIF to: " + path + " Used:" + clockWatch.ElapsedMilliseconds);

        //发出回调
        if (recordingCallback != null)
            recordingCallback(previewSavedPath, path);

        //动态创建的脚本游戏物体自动销毁
        if (needDestoryObj)
            Destroy(this.gameObject);
    }
}

public class AnimationGIFInitData
{
    public string recordingDirectory;
    public string recordingFilename;    //不是路径

    public int imageWidth;
    public int imageHeight;

    //gif运行时间
    public float secondsDuration;
    //每X帧录制一次
    public int recordEveryNthFrame;
    public float shotcutKeyFramePos;

    public Camera gifCamera;
    public Animator animator;
    public AnimationClip animClip;
    public string playStateName;
    /// <summary>预览图保存后产生的回调</summary>
    public Action<string> previewCallback;
    /// <summary>动画录制完成后产生的回调</summary>
    public Action<string, string> recordingCallback;

    /// <summary>
    /// Defaults: 150×150 px, 0.2 s duration, every 5th animation frame. shotcutKeyFramePos stays 0,
    /// so the preview shows the start of the state.
    /// </summary>
    public AnimationGIFInitData()
    {
        imageWidth = 150;
        imageHeight = 150;
        secondsDuration = 0.2f;
        recordEveryNthFrame = 5;
    }

    /// <summary>
    /// Only size, paths and state name come from the message; duration and frame step keep the
    /// defaults. gifCamera, animator and animClip stay null and must be assigned before
    /// StartRecording.
    /// </summary>
    public AnimationGIFInitData(NativeConnect.CreateAnimationGIFMsg msg)
    {
        imageWidth = 150;
        imageHeight = 150;
        secondsDuration = 0.2f;
        recordEveryNthFrame = 5;

        this.recordingDirectory = msg.recordingDirectory;
        this.recordingFilename = msg.recordingFilename;

        this.imageWidth = msg.width;
        this.imageHeight = msg.height;

        // The state name is the lower-case text of msg.type.
        this.playStateName = msg.type.convertToString().ToLower();
    }

    public AnimationGIFInitData(AnimationClip clip)
    {
        this.animClip = clip;

        imageWidth = 150;
        imageHeight = 150;
        secondsDuration = 0.2f;
        recordEveryNthFrame = 5;

        float length = clip.length;
        float frameInterva = (1f / clip.frameRate);
        float frameCount = Mathf.Floor(length / frameInterva);
    }
}

/// <summary>
/// A Stopwatch-based IClock. Each read and each pause or resume runs under the same lock, so calls
/// from different threads do not interleave.
/// </summary>
public class CSharpClock : IClock
{
    private Stopwatch clockWatch;

    public CSharpClock()
    {
        clockWatch = new Stopwatch();
    }

    private readonly object timeFence = new object();

    public long Timestamp
    {
        get
        {
            lock (timeFence)
            {
                var time = clockWatch.ElapsedMilliseconds;
                // The first read returns 0 and starts the stopwatch, so the clock counts from its
                // first Timestamp request, not from construction.
                if (time == 0)
                {
                    clockWatch.Start();
                }
                return time;
            }
        }
    }

    /// <summary>
    /// This is also true before the first Timestamp read, because the stopwatch has not started
    /// yet.
    /// </summary>
    public bool IsPaused { get { return !clockWatch.IsRunning; } }

    public void Pause()
    {
        lock (timeFence)
        {
            if (IsPaused)
            {
                return;
            }

            clockWatch.Stop();
        }
    }

    public void Resume()
    {
        lock (timeFence)
        {
            if (!IsPaused)
            {
                return;
            }

            // Restart zeroes the elapsed time, so after a Resume timestamps count again from 0
            // rather than continuing from the pause.
            clockWatch.Restart();
        }
    }

}

public class GIFCameraInput : IDisposable
{
    public void Dispose()
    {
    }
}

/// <summary>
/// Plays the animator through the clip frame by frame and renders the camera into frames taken from
/// mediaRecorder, first once for the preview and then for each recorded frame.
/// </summary>
public class AnimationCameraInput : IDisposable
{
    private readonly Camera cam;
    private readonly IMediaRecorderOnNative mediaRecorder;
    private readonly IClock clock;
    /// <summary>每X帧录制一次</summary>
    private int recordEveryNthFrame = 5;      
    private float shotcutKeyFramePos = 0.3f;   //KeyFrame的播放位置

    //动画的播放状态机
    private Animator animator;
    //动画的片段
    private AnimationClip animClip;
    //动画的状态机切换名
    private string playStateName;
    //动画片段播放总时间
    float animClipLength;
    //动画帧播放间隔
    float frameInterva;
    //总帧数
    int frameCount;
    //当前帧
    int frameIndex;
    //预览图
    public Texture2D firstFrameTex;
    //是否继续录制
    bool looping;
    //录制预览图完成的回调
    private Action<Texture2D> onPreview;
    //录制完成的回调
    private Action onAnimDoneCallback;

    private MonoBehaviour mono;

    private Coroutine renderLoop;
    private RenderTexture prevTarget;
    private int oldTargetFrameRate;

    public AnimationCameraInput(IMediaRecorderOnNative mediaRecorder, Camera cam,
        Animator animator, AnimationClip animClip, string playStateName,
        int recordEveryNthFrame, float shotcutKeyFramePos, MonoBehaviour mono,
        Action<Texture2D> onPreview, Action onAnimDoneCallback
        )
    {
        this.mediaRecorder = mediaRecorder;
        this.cam = cam;
        this.recordEveryNthFrame = recordEveryNthFrame;
        // The value is used as the normalized time of Animator.Play, so it is clamped: for
        // example, 1.4 becomes 1.
        this.shotcutKeyFramePos = Mathf.Clamp01(shotcutKeyFramePos);
        this.onPreview = onPreview;
        this.onAnimDoneCallback = onAnimDoneCallback;
        this.mono = mono;

        //动画播放状态机
        this.animator = animator;
        this.playStateName = playStateName;
        this.animClip = animClip;
        // Example: a 2 s clip at 30 fps gives frameInterva 1/30 s and frameCount floor(2 / (1/30))
        // = 60.
        this.animClipLength = this.animClip.length;
        //每帧间隔时间(秒)，animation在此片段的帧速率。单位：帧/秒
        this.frameInterva = 1f / this.animClip.frameRate;
        //帧总数
        this.frameCount = (int)Mathf.Floor(animClipLength / frameInterva);

        // StartCoroutine runs RenderLoop up to its first yield before the constructor returns.
        // That covers acquiring the preview frame and starting the state, but not the onPreview
        // call.
        renderLoop = mono.StartCoroutine(RenderLoop());
    }

    IEnumerator RenderLoop()
    {
        this.looping = true;

        // Frame rate and camera target are saved so that the end of the loop, or Dispose, can put
        // them back.
        oldTargetFrameRate = Application.targetFrameRate;

        this.cam.enabled = true;
        prevTarget = cam.targetTexture;

        this.animator.enabled = true;//动画可用

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Format("Start GIF RenderLoop: \nframeCount: {0}, \nplayStateName: {1}", frameCount, playStateName));
        var temp = animator.runtimeAnimatorController.animationClips;
        for (int i = 0; i < temp.Length; i++)
        {
            sb.AppendLine(i + ": " + temp[i].name);
        }
        DebugE.Log(sb.ToString());

        bool done = false;
        // The lambda captures the local done, so this single WaitUntil sees each later change made
        // by a commit callback.
        var unitDone = new WaitUntil(() => done);
        // Example, continued: with 60 frames and every 5th recorded, indexes 5, 10, … 60 are
        // captured (12 frames), and the loop ends once frameIndex reaches 61. Indexes that are not
        // captured do not yield, so they take no game frames.
        while (this.looping && this.frameIndex <= this.frameCount)
        {
            //自家摄像机的targetTexture是100*100但是输出图片却是1080*1020，原来是camera的依赖着fps!!!
            //可以编辑quality关掉vsync，或者运行时强制设置fps为其他数值
            DebugE.Log("GIF RenderLoop: " + frameIndex);


            Application.targetFrameRate = -1;

            // This preview branch does not advance frameIndex; recording starts at the next
            // iteration.
            if(firstFrameTex == null)
            {
#region 获取预览图
                var encoderFrame = this.mediaRecorder.AcquireFrame();

                // Puts the state at shotcutKeyFramePos on layer 0; the pose is rendered after the
                // end-of-frame wait.
                animator.Play(playStateName, 0, shotcutKeyFramePos);

                yield return UnityE.endOfFrame;

                cam.targetTexture = encoderFrame;
                cam.Render();

                firstFrameTex = encoderFrame.GetTexture2D();
                if(onPreview != null)
                    onPreview.Invoke(firstFrameTex);

                // After the preview, the animator is switched to the start of the state named
                // idle.
                animator.Play("idle", 0, 0);

                yield return null;//等1帧，让idle动画播起来
#endregion
            }
            else
            {
                frameIndex++;
                //指定帧数的倍数进行截图
                if(frameIndex % this.recordEveryNthFrame == 0)
                {
                    DebugE.Log("GIF Recode: " + frameIndex);

                    // Cleared before the commit so the wait below blocks until this frame's
                    // callback sets it.
                    done = false;

                    var encoderFrame = this.mediaRecorder.AcquireFrame();

                    //获取这一帧当前的时间戳
                    float stamp = GetTimestamp(frameIndex);
                    // The normalized time equals frameIndex / frameCount. For example, index 5 of
                    // 60 on a 2 s clip gives stamp 0.1667 s and normalized time 0.0833, and the
                    // frame is committed at 166 ms.
                    animator.Play(playStateName, 0, stamp / animClipLength);
                    //时间变化后要等1帧才会实际（GIF动态图播放第几秒的最终图片）展示位置姿态缩放的真实数据
                    yield return UnityE.endOfFrame;

                    cam.targetTexture = encoderFrame;
                    cam.Render();

                    //图片（通过截图）和时间戳都存储到Encoder的FrameCache队列里面
                    mediaRecorder.CommitFrame(
                        encoderFrame, (long)(stamp * 1000), 
                        () =>
                        {
                            done = true;
                        }
                        );

                    yield return null;

                    //等待编码器处理完这一帧
                    yield return unitDone;
                }
            }
        }

        // Reached only when the loop finishes on its own. Clearing renderLoop makes a later
        // Dispose skip the restore already done here.
        cam.targetTexture = prevTarget;
        Application.targetFrameRate = oldTargetFrameRate;
        renderLoop = null;
        
        if(onAnimDoneCallback != null)
        {
            onAnimDoneCallback();
        }
    }
    //返回指定帧对应的播放时间（秒）
    float GetTimestamp(int indexOfFrame)
    {
        // A linear map: index 0 gives 0 s and index frameCount gives the full clip length.
        float x = indexOfFrame;
        float y = frameCount;
        return animClipLength * (x / y);
    }

    public void Dispose()
    {
        // Only while the loop is still running. Stopping it here also means onAnimDoneCallback is
        // never called for this input.
        if (renderLoop != null)
        {
            mono.StopCoroutine(renderLoop);
            renderLoop = null;
            cam.targetTexture = prevTarget;
            Application.targetFrameRate = oldTargetFrameRate;
        }
        // Clearing looping marks RenderLoop as ended.
        this.looping = false;
        this.animator = null;
        this.animClip = null;
        this.mono = null;
    }
}
