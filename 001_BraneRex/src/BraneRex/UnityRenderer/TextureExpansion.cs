using System.IO;
using BraneRex.IO;
using UnityEngine;

namespace BraneRex.UnityRenderer
{
    /// <summary>
    /// Texture helpers: save as dir + name + ".jpg"/".png" (returning the full path), read back, and
    /// a shader pass over a texture.
    /// </summary>
    public static class TextureExpansion
    {
        public static string SaveTexture2DToJPG(this Texture2D tex, string name, string dir)
        {
            return SaveBytes2DToJpg(tex.EncodeToJPG(), name, dir);
        }

        /// <summary>
        /// A texture that is not a Texture2D (e.g. a webcam texture) is copied through a render
        /// texture first.
        /// </summary>
        public static string SaveTexture2DToPng(this Texture tex, string name, string dir)
        {
            Texture2D tex2D = tex as Texture2D;
            if (tex2D == null)
            {
                RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0);
                Graphics.Blit(tex, rt);
                tex2D = rt.RenderTexToTex2D();
                RenderTexture.ReleaseTemporary(rt);
            }
            return SaveBytes2DToPng(tex2D.EncodeToPNG(), name, dir);
        }

        public static string SaveBytes2DToPng(byte[] bytes, string name, string dir)
        {
            return SaveBytes(bytes, Path.Combine(dir, name + ".png"));
        }

        public static string SaveBytes2DToJpg(byte[] bytes, string name, string dir)
        {
            return SaveBytes(bytes, Path.Combine(dir, name + ".jpg"));
        }

        static string SaveBytes(byte[] bytes, string path)
        {
            bytes.Write(path);
            return path;
        }

        /// <summary>
        /// Decodes dir + name + ".png"; null when the file is missing.
        /// </summary>
        public static Texture2D ReadTexture2DFromPng(string name, string dir)
        {
            return ReadTexture(Path.Combine(dir, name + ".png"));
        }

        /// <summary>
        /// Decodes dir + name + ".jpg"; null when the file is missing.
        /// </summary>
        public static Texture2D ReadTexture2DFromJpg(string name, string dir)
        {
            return ReadTexture(Path.Combine(dir, name + ".jpg"));
        }

        static Texture2D ReadTexture(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            Texture2D tex = new Texture2D(2, 2);
            tex.LoadImage(File.ReadAllBytes(path));
            return tex;
        }

        /// <summary>
        /// Renders tex through a material of the named shader into a new readable texture.
        /// </summary>
        public static Texture2D CombineTexture(Texture2D tex, string shaderName)
        {
            Material mat = new Material(Shader.Find(shaderName));
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt, mat);
            Texture2D result = rt.RenderTexToTex2D();
            RenderTexture.ReleaseTemporary(rt);
            Object.Destroy(mat);
            return result;
        }
    }
}
