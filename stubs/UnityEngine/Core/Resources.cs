// Stand-in for UnityEngine.Resources, AssetBundle, ScriptableObject and JsonUtility (Unity engine):
// assets are read from the stand-in's JSON files (see AssetJson.cs); JsonUtility follows Unity's
// field rules through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class ScriptableObject : Object { }

    public static class Resources
    {
        /// <summary>Folder of the Resources assets (the player sets it).</summary>
        public static string root { get; set; }
        static readonly Dictionary<string, AssetFile> files = new Dictionary<string, AssetFile>();

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path, Type type)
        {
            if (!files.TryGetValue(path, out var file))
            {
                string full = Path.Combine(root ?? "", path + ".json");
                if (!File.Exists(full)) return null;
                file = new AssetFile(File.ReadAllText(full), full);
                files[path] = file;
            }
            return file.Load(Path.GetFileName(path), type);
        }

        /// <summary>
        /// Nothing is unloaded and the operation is returned at once; Unity frees assets that are
        /// no longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }
    }

    public class AssetBundle : Object
    {
        AssetFile file;

        internal static AssetBundle FromText(string text, string path)
        {
            try { return new AssetBundle { file = new AssetFile(text, path), name = Path.GetFileName(path) }; }
            catch (Exception e)
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + path + "': " + e.Message);
                return null;
            }
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return FromText(File.ReadAllText(path), path);
        }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            // The bundle is read synchronously before the request is returned, unlike Unity, which
            // loads it in the background.
            return new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
        }

        public T LoadAsset<T>(string name) where T : Object { return (T)file.Load(name, typeof(T)); }
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            return new AssetBundleRequest { asset = LoadAsset<T>(name) };
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) file.Unload();
            destroyed = true;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    /// <summary>Bundle dependencies: {"$type": "AssetBundleManifest", "dependencies": {"a.u3d": ["b.u3d"]}}.</summary>
    public class AssetBundleManifest : Object
    {
        Dictionary<string, string[]> dependencies = new Dictionary<string, string[]>();
        public string[] GetAllDependencies(string assetBundleName)
        {
            return dependencies.TryGetValue(assetBundleName, out var d) ? d : new string[0];
        }
    }

    public static class JsonUtility
    {
        sealed class UnityFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                return new List<MemberInfo>(SerializedFields.For(objectType));
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFields(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static string ToJson(object obj) { return JsonConvert.SerializeObject(obj, settings); }
        /// <summary>
        /// Nothing here stops a type derived from Object; Unity's FromJson rejects MonoBehaviour
        /// and ScriptableObject types with an exception.
        /// </summary>
        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json, settings); }
    }
}
