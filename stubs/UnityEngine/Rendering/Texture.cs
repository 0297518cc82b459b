// Stand-in for UnityEngine.Texture and Texture2D (Unity engine): pixels kept in memory (row 0 at the
// bottom, as in Unity), PNG/JPG encode and decode through SixLabors.ImageSharp.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    /// <summary>
    /// Three of Unity's formats with Unity's values; mipmaps are never kept, so the mipChain
    /// argument of the constructor has no effect.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    /// <summary>
    /// Unity's Mirror and MirrorOnce modes are missing.
    /// </summary>
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        /// <summary>Pixel storage of every texture kind (width × height, bottom row first), allocated on first use.</summary>
        internal int w, h;
        internal Color32[] data;

        internal Color32[] pixels
        {
            get
            {
                if (data == null || data.Length != w * h) data = new Color32[w * h];
                return data;
            }
        }

        public int width { get { return w; } }
        public int height { get { return h; } }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// The instance ID as a pointer, not a graphics handle as in Unity.
        /// </summary>
        public IntPtr GetNativeTexturePtr() { return new IntPtr(GetInstanceID()); }

        /// <summary>The pixel at (x, y) with the wrap mode applied to coordinates outside the texture.</summary>
        internal Color32 Texel(int x, int y)
        {
            if (w == 0 || h == 0) return new Color32();
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return pixels[y * w + x];
        }
    }

    public class Texture2D : Texture, IJsonAsset
    {
        static Texture2D white;

        Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; format = textureFormat;
        }

        TextureFormat format = TextureFormat.RGBA32;

        /// <summary>A 4×4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = Store(color);
        }
        Color32 Store(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }

        /// <summary>Bilinear sample at normalised (u, v), texel centres at (i + 0.5) / size.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Texel(x0, y0), b = Texel(x0 + 1, y0), c = Texel(x0, y0 + 1), d = Texel(x0 + 1, y0 + 1);
            return Lerp(Lerp(a, b, fx), Lerp(c, d, fx), fy);
        }
        static Color Lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>
        /// Empty here: the pixels live only in memory, so there is nothing to upload, whereas
        /// Unity's Apply sends them to the GPU.
        /// </summary>
        public void Apply() { }

        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }

        /// <summary>Copies a rectangle of RenderTexture.active (the screen, black, when none) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // recalculateMipMaps is ignored in this stub.
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                int ty = destY + y, ry = sy + y;
                if (ty < 0 || ty >= h) continue;
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, rx = sx + x;
                    if (tx < 0 || tx >= w) continue;
                    Color32 c = new Color32(0, 0, 0, 255);
                    if (rt != null && rx >= 0 && ry >= 0 && rx < rt.w && ry < rt.h) c = rt.pixels[ry * rt.w + rx];
                    pixels[ty * w + tx] = Store(c);
                }
            }
        }

        /// <summary>The pixels in the format's byte layout, bottom row first.</summary>
        public byte[] GetRawTextureData()
        {
            int bpp = format == TextureFormat.RGB24 ? 3 : 4;
            var p = pixels;
            var bytes = new byte[p.Length * bpp];
            for (int i = 0, o = 0; i < p.Length; i++, o += bpp)
            {
                var c = p[i];
                if (format == TextureFormat.ARGB32) { bytes[o] = c.a; bytes[o + 1] = c.r; bytes[o + 2] = c.g; bytes[o + 3] = c.b; }
                else { bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b; if (bpp == 4) bytes[o + 3] = c.a; }
            }
            return bytes;
        }

        public void LoadRawTextureData(byte[] bytes)
        {
            int bpp = format == TextureFormat.RGB24 ? 3 : 4;
            if (bytes == null || bytes.Length < w * h * bpp) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            var p = pixels;
            for (int i = 0, o = 0; i < p.Length; i++, o += bpp)
            {
                p[i] = format == TextureFormat.ARGB32 ? new Color32(bytes[o + 1], bytes[o + 2], bytes[o + 3], bytes[o])
                    : new Color32(bytes[o], bytes[o + 1], bytes[o + 2], bpp == 4 ? bytes[o + 3] : (byte)255);
            }
        }

        Image<Rgba32> ToImage()
        {
            var img = new Image<Rgba32>(Math.Max(w, 1), Math.Max(h, 1));
            var p = pixels;
            for (int y = 0; y < h; y++)
                MemoryMarshal.Cast<Color32, Rgba32>(p.AsSpan(y * w, w)).CopyTo(img.DangerousGetPixelRowMemory(h - 1 - y).Span);
            return img;
        }

        public byte[] EncodeToPNG()
        {
            using (var img = ToImage())
            using (var ms = new MemoryStream())
            {
                img.SaveAsPng(ms);
                return ms.ToArray();
            }
        }

        public byte[] EncodeToJPG()
        {
            using (var img = ToImage())
            using (var ms = new MemoryStream())
            {
                img.SaveAsJpeg(ms, new JpegEncoder { Quality = 75 });
                return ms.ToArray();
            }
        }

        /// <summary>Decodes PNG or JPG bytes into this texture, which takes the image's size; false when they don't decode.</summary>
        public bool LoadImage(byte[] bytes)
        {
            Image<Rgba32> img;
            try { img = Image.Load<Rgba32>(bytes); }
            catch (Exception) { return false; }
            using (img)
            {
                // The format is left as it was; Unity switches it to ARGB32 for PNG and RGB24 for
                // JPG, so GetRawTextureData here keeps the old byte layout.
                w = img.Width; h = img.Height; data = null;
                var p = pixels;
                for (int y = 0; y < h; y++)
                    img.DangerousGetPixelRowMemory(h - 1 - y).Span.CopyTo(MemoryMarshal.Cast<Color32, Rgba32>(p.AsSpan(y * w, w)));
            }
            return true;
        }

        /// <summary>Placeholder: {"width": w, "height": h, "color": [r,g,b,a] (0..1, default white)}.</summary>
        void IJsonAsset.ReadJson(JObject json, AssetReader reader)
        {
            w = (int?)json["width"] ?? 4; h = (int?)json["height"] ?? 4;
            Color c = json["color"] != null ? (Color)reader.Convert(json["color"], typeof(Color)) : new Color(1f, 1f, 1f, 1f);
            Array.Fill(pixels, Store(c));
        }
    }
}
