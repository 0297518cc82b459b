// Stand-in for UnityEngine.WebCamTexture and WebCamDevice (Unity engine): one front camera whose
// frames are a still image file the player names (mid grey without one), at the requested size.
using System;
using System.IO;

namespace UnityEngine
{
    public struct WebCamDevice
    {
        internal WebCamDevice(string name, bool front) { this.name = name; isFrontFacing = front; }
        public string name { get; }
        public bool isFrontFacing { get; }
    }

    public sealed class WebCamTexture : Texture
    {
        /// <summary>Stand-in only: PNG/JPG file the camera shows (the player sets it); read on Play.</summary>
        public static string sourceImage { get; set; }
        public static WebCamDevice[] devices { get { return new[] { new WebCamDevice("Front Camera", true) }; } }

        readonly int requestedWidth, requestedHeight;

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            this.requestedWidth = requestedWidth;
            this.requestedHeight = requestedHeight;
            w = h = 16;
        }

        public bool isPlaying { get; private set; }
        public int videoRotationAngle { get { return 0; } }

        public void Play()
        {
            var img = new Texture2D(2, 2);
            bool ok = !string.IsNullOrEmpty(sourceImage) && File.Exists(sourceImage) && img.LoadImage(File.ReadAllBytes(sourceImage));
            if (!ok && !string.IsNullOrEmpty(sourceImage)) Debug.LogWarning("WebCamTexture: cannot read " + sourceImage);
            int sw = img.w, sh = img.h;
            w = requestedWidth > 0 ? requestedWidth : ok ? sw : 640;
            h = requestedHeight > 0 ? requestedHeight : ok ? sh : 480;
            data = null;
            var dst = pixels;
            var src = img.pixels;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dst[y * w + x] = ok ? src[(y * sh / h) * sw + x * sw / w] : new Color32(128, 128, 128, 255);
            isPlaying = true;
        }

        public void Stop() { isPlaying = false; }

        public Color GetPixel(int x, int y) { return Texel(x, y); }

        /// <summary>The frame, bottom row first, into colors when given (as many as fit).</summary>
        public Color32[] GetPixels32(Color32[] colors)
        {
            var p = pixels;
            if (colors == null) return (Color32[])p.Clone();
            Array.Copy(p, colors, Math.Min(p.Length, colors.Length));
            return colors;
        }
    }
}
