// Stand-in for UnityEngine.RenderTexture, RenderTextureDescriptor and their enums (Unity engine):
// a render target is a Color32 buffer in memory; temporary targets come from a pool.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's formats, with Unity's values; here the format only matters for matching
    /// pooled temporaries.
    /// </summary>
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    /// <summary>
    /// Unity's Linear value (1) is missing here.
    /// </summary>
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
        }
        internal int width, height, depthBufferBits;
        internal RenderTextureFormat colorFormat;
        public bool sRGB { get; set; }
        public int msaaSamples { get; set; }
    }

    public class RenderTexture : Texture, IJsonAsset
    {
        static readonly List<RenderTexture> freeTemporaries = new List<RenderTexture>();

        /// <summary>The target ReadPixels reads from and Graphics.Blit draws into.</summary>
        public static RenderTexture active { get; set; }

        RenderTexture() { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height; this.depth = depth; this.format = format;
        }

        int depth;
        RenderTextureFormat format;
        public int antiAliasing { get; set; } = 1;

        /// <summary>Frees the pixels; the buffer comes back (cleared) on next use.</summary>
        public void Release() { data = null; }

        public static RenderTexture GetTemporary(int width, int height) { return GetTemporary(width, height, 0); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1);
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        }
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            // desc.sRGB is ignored here, unlike Unity.
            return GetTemporary(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat, RenderTextureReadWrite.Default, desc.msaaSamples);
        }

        /// <summary>A released temporary of the same size and format is reused (its pixels are left as they were).</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            lock (freeTemporaries)
            {
                var rt = freeTemporaries.Find(t => t && t.w == width && t.h == height && t.depth == depthBuffer && t.format == format && t.antiAliasing == antiAliasing);
                if (rt != null) { freeTemporaries.Remove(rt); return rt; }
            }
            // The readWrite argument is ignored, unlike Unity, where it picks sRGB or linear; a
            // reused temporary matches on size, depth, format and antiAliasing only.
            return new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing, name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!temp) return;
            lock (freeTemporaries) if (!freeTemporaries.Contains(temp)) freeTemporaries.Add(temp);
        }

        internal override void DestroyNow()
        {
            if (active == this) active = null;
            data = null;
            base.DestroyNow();
        }

        /// <summary>Placeholder: {"width": w, "height": h, "depth": 24}.</summary>
        void IJsonAsset.ReadJson(JObject json, AssetReader reader)
        {
            w = (int?)json["width"] ?? 256; h = (int?)json["height"] ?? 256; depth = (int?)json["depth"] ?? 24;
        }
    }
}
