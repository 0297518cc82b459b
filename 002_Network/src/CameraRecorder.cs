using System.Collections;
using System.Collections.Generic;
using BraneRex.Date;
using BraneRex.IO;
using NatCorder;
using NatCorder.Clocks;
using NatCorder.Inputs;
using UnityEngine;
using UnityEngine.UI;
using BraneRex.UnityRenderer;

public class CameraRecorder : MonoBehaviour
{
    public int width { get; private set; }

    public int height { get; private set; }

    public Camera cam { get; private set; }


    private AudioSource microphoneSource;
    private Coroutine microphoneStartRoutine;

    private MP4Recorder videoRecorder;
    private IClock recordingClock;
    private CameraInput cameraInput;
    private AudioInput audioInput;

    public bool recordMicrophone { get; private set; }
    private string recordingDirectory;
    private string recordingFilename;
    private string previewFilePath = "";
    private int videoFramerate;
    private int audioSampleRate;
    private int audioChannelCount;
    private int videoBitrate;
    private int videoKeyframeInterval;
    private int maxRecordLengthSec = 60;
    public bool inRecoding { get; private set; }

    private int startTimeStamp;

    private System.Action<CameraRecordCallbackData> callback;

    private RenderTexture camRenderTex;

    public bool Init(CameraRecoderInitData initData)
    {
        cam = initData.cam;
        camRenderTex = CameraManager.Ins.CameraDeformToRT(cam, initData.width, initData.height);
        if (camRenderTex == null)
        {
            DebugE.LogError("创建deform RT失败");
            return false;
        }
        width = camRenderTex.width;
        height = camRenderTex.height;

        recordingDirectory = initData.recordingDirectory;
        recordingFilename = initData.recordingFilename;
        recordMicrophone = initData.recordMicrophone;
        videoFramerate = initData.videoFramerate;
        audioSampleRate = initData.audioSampleRate;
        audioChannelCount = initData.audioChannelCount;
        videoBitrate = initData.videoBitrate;
        videoKeyframeInterval = initData.videoKeyframeInterval;
        inRecoding = false;

        if (recordMicrophone)
        {
            microphoneSource = gameObject.AddComponent<AudioSource>();
            microphoneSource.playOnAwake = false;
        }
        return true;
    }
    /// <summary>
    /// for replay
    /// </summary>
    public void StartRecording()
    {
        //Start recording
        startTimeStamp = DateExpansion.GetNowDateStamp();
        inRecoding = true;
        recordingClock = new RealtimeClock();

        if (recordMicrophone)
        {
            StartMicrophone();
        }

        //Start recording

        videoRecorder = new MP4Recorder(
            width,
            height,
            30,
            audioSampleRate,
            audioChannelCount,
            recordingDirectory,
            recordingFilename,
            OnRecordingDone,
            videoBitrate,
            videoKeyframeInterval
        );
        if (recordMicrophone)
        {
            audioInput = new AudioInput(videoRecorder, recordingClock, microphoneSource, true);
        }
        cameraInput = new CameraInput(videoRecorder, recordingClock, camRenderTex, gameObject);
    }
    /// <summary>
    /// for live
    /// </summary>
    public void StartLive()
    {
        startTimeStamp = DateExpansion.GetNowDateStamp();
        inRecoding = true;
        recordingClock = new RealtimeClock();
        videoRecorder = new MP4Recorder(
            width,
            height,
            videoFramerate,
            audioSampleRate,
            audioChannelCount,
            OnRecordingDone,
            videoBitrate,
            videoKeyframeInterval
        );
        cameraInput = new CameraInput(videoRecorder, recordingClock, cam);
        if (recordMicrophone)
        {
            StartMicrophone();
            audioInput = new AudioInput(videoRecorder, recordingClock, microphoneSource, true);
        }
    }

    private void StartMicrophone()
    {
        microphoneSource.clip = Microphone.Start(null, true, maxRecordLengthSec, audioSampleRate);
        microphoneStartRoutine = StartCoroutine(PlayMicrophoneWhenReady());
    }

    private IEnumerator PlayMicrophoneWhenReady()
    {
        while (Microphone.GetPosition(null) <= 0)
            yield return null;
        microphoneSource.timeSamples = Microphone.GetPosition(null);
        microphoneSource.loop = true;
        microphoneSource.Play();
        microphoneStartRoutine = null;
    }

    public void StopRecording(System.Action<CameraRecordCallbackData> callback)
    {
        StartCoroutine(StopRecordingAsync(callback));
    }

    private IEnumerator StopRecordingAsync(System.Action<CameraRecordCallbackData> callback)
    {
        int cd = DateExpansion.GetNowDateStamp() - startTimeStamp;
        this.callback = callback;

        if (cd < 1)
        {
            yield return new WaitForSeconds(1.0f);
        }
        // 保存预览图
        if (recordMicrophone)
        {
            StopMicrophone();
            audioInput.Dispose();
        }
        string filename = FileExpansion.GetFileNameWithoutExtension(recordingFilename);
        if (cameraInput.firstFrameTex != null)
        {
            previewFilePath = TextureExpansion.SaveTexture2DToJPG(cameraInput.firstFrameTex, filename, recordingDirectory + "/");
            DebugE.Log("Saved preview to: " + previewFilePath);
        }
        CameraManager.Ins.CameraDeformBack();
        cameraInput.Dispose();
        videoRecorder.Dispose();
        Destroy(gameObject);
    }




    private void StopMicrophone()
    {
        if (microphoneStartRoutine != null)
        {
            StopCoroutine(microphoneStartRoutine);
            microphoneStartRoutine = null;
        }
        Microphone.End(null);
        microphoneSource.Stop();
    }
    private void OnRecordingDone(string path)
    {
        inRecoding = false;
        DebugE.Log("Saved recording to: " + path);
        if (callback != null)
        {
            callback(new CameraRecordCallbackData()
            {
                videoFilePath = path,
                previewFilePath = previewFilePath
            });
        }
    }
    private void OnReplay(string path)
    {
        DebugE.Log("Saved recording to: " + path);
        #if (UNITY_IOS && !UNITY_EDITOR) || UNITY_ANDROID
        Handheld.PlayFullScreenMovie("file://" + path);
        #else
        Handheld.PlayFullScreenMovie(path);
        #endif
    }
}
