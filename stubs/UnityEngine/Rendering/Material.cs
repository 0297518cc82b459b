// Stand-in for UnityEngine.Material and Shader (Unity engine): a shader by name and the material
// properties the project sets and reads (colours and vectors share one slot, as in Unity).
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        /// <summary>The one shader object of that name.</summary>
        public static Shader Find(string name)
        {
            lock (byName)
            {
                if (!byName.TryGetValue(name, out var s) || !s) byName[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object, IJsonAsset
    {
        struct Prop { internal string name; internal Vector4 value; internal Texture texture; }
        List<Prop> props = new List<Prop>();

        Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Shader shader { get; set; }

        int Index(string n) { return props.FindIndex(p => p.name == n); }
        void Set(string n, Vector4 v, Texture t)
        {
            int i = Index(n);
            var p = new Prop { name = n, value = v, texture = t };
            if (i < 0) props.Add(p); else props[i] = p;
        }
        Vector4 Get(string n, Vector4 fallback) { int i = Index(n); return i < 0 ? fallback : props[i].value; }

        public void SetColor(string name, Color value) { Set(name, value, null); }
        public void SetVector(string name, Vector4 value) { Set(name, value, null); }
        public Vector4 GetVector(string name) { return Get(name, Vector4.zero); }
        public void SetTexture(string name, Texture value) { Set(name, Vector4.zero, value); }

        /// <summary>Scale and offset live in the "&lt;name&gt;_ST" vector (scale xy, offset zw).</summary>
        public void SetTextureScale(string name, Vector2 value)
        {
            var st = Get(name + "_ST", new Vector4(1f, 1f, 0f, 0f));
            Set(name + "_ST", new Vector4(value.x, value.y, st.z, st.w), null);
        }
        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = Get(name + "_ST", new Vector4(1f, 1f, 0f, 0f));
            Set(name + "_ST", new Vector4(st.x, st.y, value.x, value.y), null);
        }

        /// <summary>Placeholder: {"shader": "Standard", "color": [r,g,b,a] (_Color), "mainTexture": texture (_MainTex)}.</summary>
        void IJsonAsset.ReadJson(JObject json, AssetReader reader)
        {
            shader = Shader.Find((string)json["shader"] ?? "Standard");
            if (json["name"] == null) name = shader.name;
            if (json["color"] != null) SetColor("_Color", (Color)reader.Convert(json["color"], typeof(Color)));
            if (json["mainTexture"] != null) SetTexture("_MainTex", (Texture)reader.Convert(json["mainTexture"], typeof(Texture)));
        }
    }
}
