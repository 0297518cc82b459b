// Stand-in for NatCorder's GIF recorder (maker-modified build): frames are rendered into render
// textures it hands out, read back on commit, and written as an animated GIF (ImageSharp) on Dispose.
using System;
using System.Collections.Generic;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using UnityEngine;

namespace NatCorder
{
    /// <summary>A recorder that takes frames rendered by the caller.</summary>
    public interface IMediaRecorderOnNative
    {
        RenderTexture AcquireFrame();
        void CommitFrame(RenderTexture frame, long timestampMs, Action onDone);
    }

    /// <summary>Animated GIF of the committed frames, each shown for frameDuration seconds, looping.</summary>
    public sealed class AnimationGIFRecorder : IMediaRecorderOnNative, IDisposable
    {
        readonly int width, height;
        readonly float frameDuration;
        readonly string path;
        readonly Action<string> callback;
        readonly List<Rgba32[]> frames = new List<Rgba32[]>();

        public AnimationGIFRecorder(int width, int height, float frameDuration, string recordingDirectory, string recordingFilename, Action<string> recordingCallback)
        {
            this.width = width;
            this.height = height;
            this.frameDuration = frameDuration;
            path = Path.Combine(recordingDirectory, recordingFilename + ".gif");
            callback = recordingCallback;
        }

        public RenderTexture AcquireFrame() { return RenderTexture.GetTemporary(width, height, 24); }

        public void CommitFrame(RenderTexture frame, long timestampMs, Action onDone)
        {
            var tex = Frames.ToTexture(frame);
            RenderTexture.ReleaseTemporary(frame);
            Color32[] src = tex.GetPixels32();
            UnityEngine.Object.Destroy(tex);
            // Texture rows run bottom-up, image rows top-down.
            var px = new Rgba32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = src[(height - 1 - y) * width + x];
                    px[y * width + x] = new Rgba32(c.r, c.g, c.b, c.a);
                }
            frames.Add(px);
            onDone?.Invoke();
        }

        public void Dispose()
        {
            if (frames.Count == 0) frames.Add(new Rgba32[width * height]);
            using (var image = Image.LoadPixelData<Rgba32>(frames[0], width, height))
            {
                for (int i = 1; i < frames.Count; i++) image.Frames.AddFrame(frames[i]);
                image.Metadata.GetGifMetadata().RepeatCount = 0;
                int delay = Math.Max(1, (int)Math.Round(frameDuration * 100));
                foreach (var f in image.Frames) f.Metadata.GetGifMetadata().FrameDelay = delay;
                image.SaveAsGif(path);
            }
            frames.Clear();
            callback?.Invoke(path);
        }
    }
}
