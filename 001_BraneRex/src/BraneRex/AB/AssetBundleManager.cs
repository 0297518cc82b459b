/*
 * Loads AssetBundles from a local folder, a StreamingAssets path or a URL, keeps each live bundle
 * in a shared dictionary and returns assets from it. Dependencies come from a manifest read lazily
 * out of a platform-named main bundle under the local folder, and each is loaded into the same
 * dictionary and reference-counted. UnloadBundle lowers a count and, at zero, hands the bundle to
 * a first-in-first-out cache. The load methods check that cache, when the name is not already
 * live, before reading a file again. The path properties, normally set through SetConfig, have to
 * be set before the first local load, because both local loads and the manifest path read them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace BraneRex.AB
{
    public class AssetBundleManager
    {

        #region 内部变量

        /// <summary>
        /// volatile makes the write in Ins visible to threads that read the field outside the lock.
        /// </summary>
        private static volatile AssetBundleManager _instance;

        /// <summary>
        /// Stays null when the main bundle is missing or unreadable, so each later read of manifest
        /// tries the load again.
        /// </summary>
        AssetBundleManifest _manifest;
        #endregion


        #region 外部调用
        private AssetBundleManager()
        {
        }

        public static AssetBundleManager Ins
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner one, under
                // the lock, stops two threads that both passed the outer check from each creating
                // an instance.
                if (_instance == null)
                {
                    lock (obj)//锁机制
                    {
                        if (_instance == null)
                        {
                            _instance = new AssetBundleManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private string _localSDABPath = "";
        public string localSDABPath
        {
            get
            {
                // An empty path is only logged and still returned, so paths are then built from
                // the bundle name alone.
                if (string.IsNullOrEmpty(_localSDABPath))
                {
                    DebugE.LogError("AssetBundleManager.localSDABPath is NULL !!");
                }
                return _localSDABPath;
            }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                // The trailing slash lets bundle names be appended directly: "ab" becomes "ab/",
                // and null or empty becomes "/".
                if (!value.EndsWith("/"))
                {
                    value += "/";
                }
                _localSDABPath = value;
            }
        }

        private string _streamAssetABPath = "";

        public string streamAssetABPath
        {
            get
            {
                if (string.IsNullOrEmpty(_streamAssetABPath))
                {
                    DebugE.LogError("AssetBundleManager.streamAssetABPath is NULL !!");
                }
                return _streamAssetABPath;
            }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                if (!value.EndsWith("/"))
                {
                    value += "/";
                }
                _streamAssetABPath = value;
            }
        }

        /// <summary>
        /// Keyed by bundle name, or by the full URL for LoadAsyncFromHttp. refCount starts at 1
        /// when a bundle is read from file and goes up by one each time another load lists it as a
        /// dependency.
        /// </summary>
        public Dictionary<string, AssetBundleData> bundles = new Dictionary<string, AssetBundleData>();
        /// <summary>
        /// Released bundles that are still loaded, with the oldest at index 0. CacheBundle keeps
        /// the list at no more than cacheSize entries.
        /// </summary>
        public List<AssetBundleData> cache_bundles = new List<AssetBundleData>();

        /// <summary>
        /// With the default of 6, caching a seventh released bundle evicts the oldest one.
        /// </summary>
        int cacheSize = 6;

        /// <summary>
        /// 主包名字
        /// </summary>
        string mainBundlePath
        {
            get
            {
                // The main bundle file is named after the build platform. For example, with
                // localSDABPath "ab/" on Android or in the Windows editor it is "ab/Android"; on
                // iPhone or in the macOS editor it is "ab/iOS"; otherwise it is
                // "ab/AssetBundleManifest".
                if (ApplicationE.platform == RuntimePlatform.Android || ApplicationE.platform == RuntimePlatform.WindowsEditor)
                {
                    return localSDABPath + "Android";
                }
                else if (ApplicationE.platform == RuntimePlatform.IPhonePlayer || ApplicationE.platform == RuntimePlatform.OSXEditor)
                {
                    return localSDABPath + "iOS";
                }
                return localSDABPath + "AssetBundleManifest";
            }
        }

        /// <summary>
        /// AB替身
        /// </summary>
        AssetBundleManifest manifest
        {
            get
            {
                if (_manifest == null)
                {
                    _manifest = LoadAssetBundleManifest();
                }
                return _manifest;
            }
        }

        public void SetConfig(string localSDABPath, string streamAssetABPath, int cacheSize)
        {
            this.cacheSize = cacheSize;
            // The setters add a trailing slash when it is missing.
            this.localSDABPath = localSDABPath;
            this.streamAssetABPath = streamAssetABPath;
        }

        /// <summary>
        /// Checks live bundles first, then the cache. Only on a miss does it load every dependency,
        /// raising their counts, and then read the bundle from localSDABPath with refCount 1. A hit
        /// in bundles returns the asset without changing refCount. Returns null when the file is
        /// missing or cannot be read.
        /// </summary>
        public T Load<T>(string bundleName, string objName) where T : UnityEngine.Object
        {
            string fullPath = localSDABPath + bundleName;
            AssetBundle bundle;
            if (bundles.ContainsKey(bundleName))
            {
                if (bundles[bundleName].bundle != null)
                {
                    return bundles[bundleName].bundle.LoadAsset<T>(objName);
                }
                else
                {
                    // An entry whose bundle is null is dropped, so the file is read again below
                    // under the same name.
                    bundles.Remove(bundleName);
                }
            }
            else
            {
                //从缓存加载
                var data = TryLoadFromCache(bundleName, true);
                // Dependencies are not loaded again here, because caching a bundle keeps the
                // references it holds on them; those references are released only when the cache
                // evicts it.
                if (data != null)
                {
                    bundles.Add(bundleName, data);
                    return data.bundle.LoadAsset<T>(objName);
                }
            }
            //加载依赖项目
            if (manifest != null)
            {
                // GetAllDependencies returns direct and indirect dependencies, so each bundle in
                // the whole chain gets one more reference.
                string[] dependence = manifest.GetAllDependencies(bundleName);
                for (int i = 0; i < dependence.Length; i++)
                {
                    LoadDependenceBundle(dependence[i]);
                }
            }

            //判断文件是否存在
            if (!File.Exists(fullPath))
            {
                Debug.LogError("文件缺失：" + fullPath);
                return null;
            }
            bundle = AssetBundle.LoadFromFile(fullPath);
            if (bundle == null)
            {
                Debug.LogError("加载Bundle为空:" + fullPath);
                return null;
            }
            bundles.Add(bundleName, new AssetBundleData()
            {
                name = bundleName,
                refCount = 1,
                bundle = bundle
            });
            return bundle.LoadAsset<T>(objName);
        }

        readonly static object obj = new object();

        /// <summary>
        /// Coroutine form of Load, to be run through StartCoroutine; the result arrives through
        /// callback, as null when the bundle cannot be read. Dependencies are still loaded
        /// synchronously, and only the bundle and the asset load asynchronously.
        /// </summary>
        public IEnumerator LoadAsync<T>(string bundleName, string objName, Action<T> callback) where T : UnityEngine.Object
        {
            string fullPath = localSDABPath + bundleName;
            AssetBundle bundle;
            if (bundles.ContainsKey(bundleName))
            {
                if (bundles[bundleName].bundle != null)
                {
                    var tmpasset = bundles[bundleName].bundle.LoadAsset<T>(objName);
                    callback.Invoke(tmpasset);
                    yield break;
                }
                else
                {
                    bundles.Remove(bundleName);
                }
            }
            else
            {
                //从缓存加载
                var data = TryLoadFromCache(bundleName, true);
                if (data != null)
                {
                    bundles.Add(bundleName, data);
                    var tmpasset = data.bundle.LoadAsset<T>(objName);
                    callback.Invoke(tmpasset);
                    yield break;
                }
            }
            //加载依赖项目

            #region 加载依赖项目
            if (manifest != null)
            {
                string[] dependence = manifest.GetAllDependencies(bundleName);
                for (int i = 0; i < dependence.Length; i++)
                {
                    LoadDependenceBundle(dependence[i]);
                }
            }
            #endregion
            // No File.Exists check comes first; a missing file shows up as a null assetBundle,
            // which is handled below.
            AssetBundleCreateRequest bundleLoadRequest = AssetBundle.LoadFromFileAsync(fullPath);
            yield return bundleLoadRequest;

            bundle = bundleLoadRequest.assetBundle;
            if (bundles.ContainsKey(bundleName) && bundles[bundleName].bundle != null)
            {
                // Another caller registered this name while the file load was pending; its bundle is used.
                if (bundle != null && bundle != bundles[bundleName].bundle)
                {
                    // Unload(false) drops only the duplicate object and leaves the registered
                    // bundle untouched.
                    bundle.Unload(false);
                }
                bundle = bundles[bundleName].bundle;
            }
            else
            {
                if (bundle == null)
                {
                    Debug.LogError("加载Bundle为空");
                    callback.Invoke(null);
                    yield break;
                }
                // The indexer is used rather than Add, so a stale entry with a null bundle is
                // overwritten instead of throwing on the duplicate key.
                bundles[bundleName] = new AssetBundleData()
                {
                    name = bundleName,
                    refCount = 1,
                    bundle = bundle
                };
            }
            AssetBundleRequest req = bundle.LoadAssetAsync<T>(objName);
            yield return req;
            callback.Invoke(req.asset as T);
        }

        /// <summary>
        /// 从StreamingAsset加载
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="bundleName"></param>
        /// <param name="objName"></param>
        /// <param name="callback"></param>
        public void LoadAsyncFromStreamAsset<T>(string bundleName, string objName, Action<T> callback) where T : UnityEngine.Object
        {
            // Runs synchronously: the callback fires before the method returns. No dependencies
            // are loaded and no existence check runs. A null callback returns before anything is
            // loaded.
            if (callback == null)
            {
                return;
            }
            if (bundles.ContainsKey(bundleName))
            {
                if (bundles[bundleName].bundle != null)
                {
                    var asset = bundles[bundleName].bundle.LoadAsset<T>(objName);
                    callback.Invoke(asset);
                    return;
                }
                else
                {
                    bundles.Remove(bundleName);
                }
            }
            else
            {
                //从缓存加载
                var data = TryLoadFromCache(bundleName, true);
                if (data != null)
                {
                    bundles.Add(bundleName, data);
                    var asset = data.bundle.LoadAsset<T>(objName);
                    callback.Invoke(asset);
                    return;
                }
            }
            string fullPath = streamAssetABPath + bundleName;
            var bundle = AssetBundle.LoadFromFile(fullPath);
            if (bundle == null)
            {
                Debug.LogError("加载Bundle为空");
                callback.Invoke(null);
                return;
            }
            bundles.Add(bundleName, new AssetBundleData()
            {
                name = bundleName,
                refCount = 1,
                bundle = bundle
            });
            T t = bundle.LoadAsset<T>(objName);
            callback.Invoke(t);
        }

        /// <summary>
        /// 从http加载
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="url"></param>
        /// <param name="objName"></param>
        /// <param name="callback"></param>
        public void LoadAsyncFromHttp<T>(string url, string objName, Action<T> callback) where T : UnityEngine.Object
        {
            if (callback == null)
            {
                return;
            }
            // The URL itself is the key in both bundles and cache_bundles. Live and cached hits
            // call back at once.
            if (bundles.ContainsKey(url))
            {
                if (bundles[url].bundle != null)
                {
                    var asset = bundles[url].bundle.LoadAsset<T>(objName);
                    callback.Invoke(asset);
                    return;
                }
                else
                {
                    bundles.Remove(url);
                }
            }
            else
            {
                //从缓存加载
                var data = TryLoadFromCache(url, true);
                if (data != null)
                {
                    bundles.Add(url, data);
                    var asset = data.bundle.LoadAsset<T>(objName);
                    callback.Invoke(asset);
                    return;
                }
            }
            // On a miss the download runs as a coroutine on CustomMono.Ins, so the callback comes
            // in a later frame.
            CustomMono.Ins.StartCoroutine(LoadAsyncFromStreamAssetCroutine(url, objName, callback));
        }


        /// <summary>
        /// 卸载Bundle
        /// </summary>
        /// <param name="bundleName">资源名字</param>
        public void UnloadBundle(string bundleName, bool force = false)
        {
            // Unknown names are ignored. Example: a bundle loaded once and then listed as a
            // dependency by one other load has refCount 2. The first release leaves 1 and returns;
            // the second reaches 0 and caches it.
            if (bundles.ContainsKey(bundleName))
            {
                if (bundles[bundleName].bundle == null)
                {
                    bundles.Remove(bundleName);
                    return;
                }
                // A normal release lowers the count and moves the bundle to the cache once the
                // count reaches zero. A forced release also unloads loaded assets.
                if (!force)
                {
                    bundles[bundleName].refCount--;
                    if (bundles[bundleName].refCount > 0)
                    {
                        return;
                    }
                    CacheBundle(bundles[bundleName]);
                }
                else
                {
                    bundles[bundleName].UnloadForce();
                    // A forced release ignores refCount and skips the cache, so it gives back the
                    // dependency references at once.
                    UnloadDependenceBundles(bundleName);
                }
                // After a normal release the bundle leaves bundles but stays loaded in
                // cache_bundles.
                bundles.Remove(bundleName);
            }
        }


        /// <summary>
        /// The manifest asset inside the main bundle is named "AssetBundleManifest". Returns null
        /// when the file is missing or unreadable.
        /// </summary>
        AssetBundleManifest LoadAssetBundleManifest()
        {
            if (!File.Exists(mainBundlePath))
            {
                Debug.Log("AB基础bundle不存在：" + mainBundlePath);
                return null;
            }
            AssetBundle bundle = AssetBundle.LoadFromFile(mainBundlePath);
            if (bundle == null)
            {
                Debug.LogError("AB基础bundle读取错误：" + mainBundlePath);
                return null;
            }
            return bundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest");
        }

        /// <summary>
        /// 加载依赖包
        /// </summary>
        /// <param name="bundleName">包名字</param>
        void LoadDependenceBundle(string bundleName)
        {
            // A bundle that is already live only gains one reference; nothing is read from disk.
            if (bundles.ContainsKey(bundleName))
            {
                bundles[bundleName].refCount++;
                return;
            }
            string fullPath = localSDABPath + bundleName;
            if (!File.Exists(fullPath))
            {
                Debug.LogError("文件缺失：" + fullPath);
                return;
            }
            AssetBundle bundle = AssetBundle.LoadFromFile(fullPath);
            if (bundle == null)
            {
                Debug.LogError("加载Bundle为空:" + fullPath);
                return;
            }
            bundles.Add(bundleName, new AssetBundleData()
            {
                name = bundleName,
                refCount = 1,
                bundle = bundle
            });
        }

        /// <summary>
        /// Same steps as LoadDependenceBundle, but the file is read with LoadFromFileAsync, so the
        /// bundle is registered only after the request completes.
        /// </summary>
        IEnumerator LoadDependenceBundleAsync(string bundleName)
        {
            if (bundles.ContainsKey(bundleName))
            {
                bundles[bundleName].refCount++;
            }
            else
            {
                string fullPath = localSDABPath + bundleName;
                if (!File.Exists(fullPath))
                {
                    Debug.LogError("文件缺失：" + fullPath);
                    yield break;
                }
                AssetBundleCreateRequest bundleLoadRequest = AssetBundle.LoadFromFileAsync(fullPath);

                yield return bundleLoadRequest;

                AssetBundle bundle = bundleLoadRequest.assetBundle;
                if (bundle == null)
                {
                    Debug.LogError("加载Bundle为空:" + fullPath);
                    yield break;
                }
                bundles.Add(bundleName, new AssetBundleData()
                {
                    name = bundleName,
                    refCount = 1,
                    bundle = bundle
                });
            }
        }

        /// <summary>
        /// 缓存Bundle
        /// </summary>
        /// <param name="bundleData"></param>
        void CacheBundle(AssetBundleData bundleData)
        {
            if (bundleData == null)
            {
                return;
            }
            if (bundleData.bundle == null)
            {
                bundleData.UnloadForce();
                return;
            }
            cache_bundles.Add(bundleData);
            // Eviction is first in, first out. With cacheSize 6, adding the seventh bundle unloads
            // index 0 with Unload(false), so assets already taken from it stay alive, and then
            // releases one reference on each of its dependencies.
            if (cache_bundles.Count > cacheSize)
            {
                // The name is read before RemoveAt, because removal shifts the next bundle into
                // index 0.
                string oldest = cache_bundles[0].name;
                cache_bundles[0].Unload();
                cache_bundles.RemoveAt(0);
                UnloadDependenceBundles(oldest);
            }
        }

        /// <summary>
        /// 释放依赖包: once a bundle is unloaded, each dependency gives back the reference that the
        /// bundle took when it was read from file.
        /// </summary>
        void UnloadDependenceBundles(string bundleName)
        {
            if (manifest == null)
            {
                return;
            }
            string[] dependence = manifest.GetAllDependencies(bundleName);
            for (int i = 0; i < dependence.Length; i++)
            {
                // A normal release: each dependency loses one count and moves to the cache if the
                // count reaches zero, which can in turn evict and release further bundles.
                UnloadBundle(dependence[i]);
            }
        }

        /// <summary>
        /// 尝试从缓存中取出
        /// </summary>
        /// <param name="bundleName"></param>
        AssetBundleData TryLoadFromCache(string bundleName, bool needRemove = false)
        {
            AssetBundleData a = null;
            // The scan runs from newest to oldest and drops entries whose bundle is null. If only
            // such entries match, null is returned.
            for (int i = cache_bundles.Count - 1; i >= 0; i--)
            {
                if (cache_bundles[i].name == bundleName)
                {
                    a = cache_bundles[i];
                    if (a.bundle == null)
                    {
                        cache_bundles.RemoveAt(i);
                    }
                    else
                    {
                        // With needRemove set, the entry leaves the cache because the caller puts
                        // it back into bundles; the default false only peeks.
                        if (needRemove)
                        {
                            cache_bundles.RemoveAt(i);
                        }
                        return a;
                    }
                }
            }
            return null;
        }

        private IEnumerator LoadAsyncFromStreamAssetCroutine<T>(string url, string objName, Action<T> callback) where T : UnityEngine.Object
        {
            if (callback == null)
            {
                yield break;
            }

            var req = UnityWebRequestAssetBundle.GetAssetBundle(url);
            yield return req.SendWebRequest();
            // A non-empty error covers both network failures and HTTP error responses, and
            // callback receives null.
            if (!string.IsNullOrEmpty(req.error))
            {
                Debug.LogError($"LoadFromStreamAssetCroutine: {req.error}\n{url}");
                callback.Invoke(null);
                yield break;
            }
            AssetBundle bundle = null;

            // GetAssetBundle creates a DownloadHandlerAssetBundle, so this cast matches the
            // request built above.
            DownloadHandlerAssetBundle abHandler = (DownloadHandlerAssetBundle)req.downloadHandler;
            bundle = abHandler.assetBundle;
            if (bundle == null)
            {
                Debug.LogError("加载Bundle为空");
                callback.Invoke(null);
                yield break;
            }
            bundles.Add(url, new AssetBundleData()
            {
                name = url,
                refCount = 1,
                bundle = bundle
            });
            // URL bundles get refCount 1 and no dependency handling; the manifest is not consulted
            // for them.
            T t = bundle.LoadAsset<T>(objName);
            callback.Invoke(t);
        }
        #endregion
    }
}
