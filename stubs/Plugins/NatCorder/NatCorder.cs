// Stand-in for NatCorder (maker-modified build): MP4 recorder, clocks, camera/audio inputs and the
// render dispatcher the project calls. Inputs commit at the end of every frame; the recorder streams
// the frames (and silent samples, when audio is given) to Debian's ffmpeg through FFMpegCore pipes.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FFMpegCore;
using FFMpegCore.Pipes;
using NatCorder.Clocks;
using UnityEngine;

namespace NatCorder
{
    /// <summary>Encodes committed frames (and samples, when audio is given) into an MP4 as they come, through
    /// FFMpegCore and ffmpeg; frames go to slots of the frame rate by timestamp. Dispose finishes the file, then calls back.</summary>
    public sealed class MP4Recorder : IDisposable
    {
        readonly int width, height, framerate;
        internal readonly int sampleRate, channelCount;
        readonly string path;
        readonly Action<string> callback;
        readonly BlockingCollection<Chunk> video = new BlockingCollection<Chunk>(), audio = new BlockingCollection<Chunk>();
        readonly Texture2D readback;
        readonly Task encoding;
        long nextSlot;

        public MP4Recorder(int width, int height, int framerate, int sampleRate, int channelCount,
            Action<string> recordingCallback, int bitrate, int keyframeInterval)
            : this(width, height, framerate, sampleRate, channelCount, Application.persistentDataPath,
                "recording_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".mp4", recordingCallback, bitrate, keyframeInterval) { }

        public MP4Recorder(int width, int height, int framerate, int sampleRate, int channelCount,
            string recordingDirectory, string recordingFilename, Action<string> recordingCallback, int bitrate, int keyframeInterval)
        {
            this.width = width;
            this.height = height;
            this.framerate = framerate;
            this.sampleRate = sampleRate;
            this.channelCount = channelCount;
            path = Path.Combine(recordingDirectory ?? "", recordingFilename);
            callback = recordingCallback;
            readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
            bool withAudio = sampleRate > 0 && channelCount > 0;
            // Frames arrive bottom row first (vflip); the keyframe interval is in seconds.
            string output = $"-vf vflip -c:v libx264 -preset veryfast -pix_fmt yuv420p -b:v {bitrate} -g {Math.Max(1, keyframeInterval * framerate)}"
                + (withAudio ? " -c:a aac" : "");
            encoding = Task.Run(() =>
            {
                var input = FFMpegArguments.FromPipeInput(new RawVideoPipeSource(video.GetConsumingEnumerable()) { FrameRate = framerate });
                if (withAudio) input = input.AddPipeInput(new RawAudioPipeSource(audio.GetConsumingEnumerable(), sampleRate, channelCount) { Format = "f32le" });
                input.OutputToFile(path, true, o => o.WithCustomArgument(output)).ProcessSynchronously();
            });
        }

        internal RenderTexture AcquireFrame() { return RenderTexture.GetTemporary(width, height, 24); }

        /// <summary>Copies the frame's pixels into every slot up to its timestamp's (none when its slot is filled already).</summary>
        internal void CommitFrame(RenderTexture frame, long timestamp)
        {
            long slot = (long)(timestamp * (double)framerate / 1e9);
            if (slot >= nextSlot)
            {
                var chunk = new Chunk(Frames.ToTexture(frame, readback).GetRawTextureData(), width, height);
                for (; nextSlot <= slot; nextSlot++) video.Add(chunk);
            }
            RenderTexture.ReleaseTemporary(frame);
        }

        /// <summary>Interleaved samples (channelCount per sample frame).</summary>
        internal void CommitSamples(float[] samples, long timestamp)
        {
            var bytes = new byte[samples.Length * sizeof(float)];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            audio.Add(new Chunk(bytes));
        }

        public void Dispose()
        {
            video.CompleteAdding();
            audio.CompleteAdding();
            try { encoding.Wait(); }
            catch (AggregateException e) { UnityEngine.Debug.LogError("MP4Recorder: " + e.InnerException.Message); }
            callback?.Invoke(path);
        }
    }

    /// <summary>Raw bytes piped to ffmpeg: one RGBA frame (bottom row first) or a run of f32le samples.</summary>
    sealed class Chunk : IVideoFrame, IAudioSample
    {
        readonly byte[] bytes;
        internal Chunk(byte[] bytes, int width = 0, int height = 0) { this.bytes = bytes; Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public string PixelFormat { get { return "rgba"; } }
        public void Serialize(Stream stream) { stream.Write(bytes, 0, bytes.Length); }
        public Task SerializeAsync(Stream stream, CancellationToken token) { return stream.WriteAsync(bytes, 0, bytes.Length, token); }
    }

    /// <summary>Copies a render texture into a readable Texture2D (a new one unless given).</summary>
    static class Frames
    {
        internal static Texture2D ToTexture(RenderTexture rt, Texture2D tex = null)
        {
            tex = tex ?? new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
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

    /// <summary>Audio of a source (the microphone's): while it plays, commits the samples due by the clock at the
    /// recorder's rate at the end of every frame. The stand-in's audio is silent, so they are zeros; mute changes nothing.</summary>
    public sealed class AudioInput : IDisposable
    {
        readonly MP4Recorder recorder;
        readonly IClock clock;
        readonly AudioSource source;
        readonly InputAttachment attachment;
        long committed;

        public AudioInput(MP4Recorder recorder, IClock clock, AudioSource audioSource, bool mute)
        {
            this.recorder = recorder;
            this.clock = clock;
            source = audioSource;
            attachment = audioSource.gameObject.AddComponent<InputAttachment>();
            attachment.onFrame = OnFrame;
        }

        void OnFrame()
        {
            if (!source || !source.isPlaying) return;
            long timestamp = clock.Timestamp, due = (long)(timestamp * (double)recorder.sampleRate / 1e9);
            if (due <= committed) return;
            recorder.CommitSamples(new float[(due - committed) * recorder.channelCount], timestamp);
            committed = due;
        }

        public void Dispose()
        {
            attachment.onFrame = null;
            UnityEngine.Object.Destroy(attachment);
        }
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
