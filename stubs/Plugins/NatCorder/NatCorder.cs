// Stand-in for NatCorder (maker-modified build): MP4 recorder, clocks, camera/audio inputs and the
// render dispatcher the project calls. Inputs grab a frame at the end of every frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NatCorder.Clocks;
using UnityEngine;

namespace NatCorder
{
    /// <summary>Records committed frames into an MP4 file; the callback gets the file path on Dispose.</summary>
    public sealed class MP4Recorder : IDisposable
    {
        readonly int width, height;
        readonly string path;
        readonly Action<string> callback;
        readonly List<long> timestamps = new List<long>();

        public MP4Recorder(int width, int height, int framerate, int sampleRate, int channelCount,
            Action<string> recordingCallback, int bitrate, int keyframeInterval)
            : this(width, height, framerate, sampleRate, channelCount, Application.persistentDataPath,
                "recording_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".mp4", recordingCallback, bitrate, keyframeInterval) { }

        public MP4Recorder(int width, int height, int framerate, int sampleRate, int channelCount,
            string recordingDirectory, string recordingFilename, Action<string> recordingCallback, int bitrate, int keyframeInterval)
        {
            this.width = width;
            this.height = height;
            path = Path.Combine(recordingDirectory ?? "", recordingFilename);
            callback = recordingCallback;
        }

        internal RenderTexture AcquireFrame() { return RenderTexture.GetTemporary(width, height, 24); }

        internal void CommitFrame(RenderTexture frame, long timestamp)
        {
            // TODO(recording issue): hand the frame's pixels to the FFMpegCore encoder; for now only
            // the timestamps are kept and no file is written.
            timestamps.Add(timestamp);
            RenderTexture.ReleaseTemporary(frame);
        }

        public void Dispose()
        {
            // TODO(recording issue): finish the MP4 (FFMpegCore with Debian's ffmpeg) before the callback.
            callback?.Invoke(path);
        }
    }

    /// <summary>Copies a render texture into a new readable Texture2D.</summary>
    static class Frames
    {
        internal static Texture2D ToTexture(RenderTexture rt)
        {
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            return tex;
        }
    }

    /// <summary>Hidden component that runs an input's end-of-frame grab.</summary>
    sealed class InputAttachment : MonoBehaviour
    {
        internal Action onFrame;
        IEnumerator Start()
        {
            var end = new WaitForEndOfFrame();
            while (true)
            {
                yield return end;
                onFrame?.Invoke();
            }
        }
    }
}

namespace NatCorder.Clocks
{
    public interface IClock
    {
        long Timestamp { get; }
    }

    /// <summary>Wall clock in nanoseconds since the clock was made.</summary>
    public sealed class RealtimeClock : IClock
    {
        readonly Stopwatch watch = Stopwatch.StartNew();
        public long Timestamp { get { return (long)(watch.ElapsedTicks * (1e9 / Stopwatch.Frequency)); } }
    }
}

namespace NatCorder.Inputs
{
    /// <summary>Commits a frame to the recorder at the end of every frame: the camera rendered into
    /// it, or (maker's form) a copy of a render texture the camera already draws into.</summary>
    public sealed class CameraInput : IDisposable
    {
        readonly MP4Recorder recorder;
        readonly IClock clock;
        readonly Camera camera;
        readonly RenderTexture source;
        readonly InputAttachment attachment;

        /// <summary>The first recorded frame (a preview picture).</summary>
        public Texture2D firstFrameTex;

        public CameraInput(MP4Recorder recorder, IClock clock, Camera camera)
            : this(recorder, clock, camera, null, camera.gameObject) { }

        public CameraInput(MP4Recorder recorder, IClock clock, RenderTexture renderTexture, GameObject attachTo)
            : this(recorder, clock, null, renderTexture, attachTo) { }

        CameraInput(MP4Recorder recorder, IClock clock, Camera camera, RenderTexture source, GameObject attachTo)
        {
            this.recorder = recorder;
            this.clock = clock;
            this.camera = camera;
            this.source = source;
            attachment = attachTo.AddComponent<InputAttachment>();
            attachment.onFrame = OnFrame;
        }

        void OnFrame()
        {
            if (camera == null && source == null) return;
            var frame = recorder.AcquireFrame();
            if (camera != null)
            {
                var prev = camera.targetTexture;
                camera.targetTexture = frame;
                camera.Render();
                camera.targetTexture = prev;
            }
            else Graphics.Blit(source, frame);
            if (firstFrameTex == null) firstFrameTex = Frames.ToTexture(frame);
            recorder.CommitFrame(frame, clock.Timestamp);
        }

        public void Dispose()
        {
            attachment.onFrame = null;
            UnityEngine.Object.Destroy(attachment);
        }
    }

    /// <summary>Microphone input. Plain: the stand-in's audio is silent, so no samples are committed.</summary>
    public sealed class AudioInput : IDisposable
    {
        public AudioInput(MP4Recorder recorder, IClock clock, AudioSource audioSource, bool mute) { }
        public void Dispose() { }
    }
}

namespace NatCorder.Dispatch
{
    /// <summary>Runs work "on the render thread": here at once, on the calling thread.</summary>
    public sealed class RenderDispatcher : IDisposable
    {
        public void Dispatch(Action workload) { workload(); }
        public void Dispose() { }
    }
}
