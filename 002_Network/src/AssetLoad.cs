using System;
using System.Collections;
using System.IO;
using BraneRex;
using BraneRex.AB;
using BraneRex.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Loads assets from bundles through AssetBundleManager, keyed by their relative path, so that
/// UnloadBundle(relPath) releases them. Resource reads the bundles shipped in StreamingAssets
/// (streamAssetABPath); BuildInResource and PersistentData read the local resource folder
/// (localSDABPath). A bundle's asset is named like its file without extension. The callback gets
/// null when the bundle or the asset is missing.
/// </summary>
public static class AssetLoad
{
    public static void Load<T>(string relPath, AssetLoadType loadType, Action<T> callback) where T : UnityEngine.Object
    {
        T asset = null;
        string assetName = Path.GetFileNameWithoutExtension(relPath);
        if (loadType == AssetLoadType.Resource)
        {
            AssetBundleManager.Ins.LoadAsyncFromStreamAsset<T>(relPath, assetName, (t) => asset = t);
        }
        else
        {
            asset = AssetBundleManager.Ins.Load<T>(relPath, assetName);
        }
        callback(asset);
    }

    public static void LoadPrefab(string relPath, AssetLoadType loadType, Action<GameObject> callback)
    {
        Load(relPath, loadType, callback);
    }

    public static void LoadTexture2D(string relPath, AssetLoadType loadType, Action<Texture2D> callback)
    {
        Load(relPath, loadType, callback);
    }

    /// <summary>
    /// Reads streamingAssetsPath + path with a web request (works inside the Android package).
    /// </summary>
    public static void LoadBytesFromStreamAsset(string path, Action<byte[]> callback)
    {
        CustomMono.Ins.StartCoroutine(LoadBytes(ApplicationE.streamingAssetsPath + path, callback));
    }

    static IEnumerator LoadBytes(string url, Action<byte[]> callback)
    {
        UnityWebRequest req = UnityWebRequest.Get(url);
        yield return req.SendWebRequest();
        callback(string.IsNullOrEmpty(req.error) ? req.downloadHandler.data : null);
    }
}
