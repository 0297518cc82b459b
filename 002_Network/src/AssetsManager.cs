/*
 * A lazily created singleton that loads and caches the male and female base role prefabs and the
 * two per-sex bundle byte arrays, and builds paths for pet and role animation asset bundles. The
 * first read of Ins also loads the BasicRoleAsset config from Resources, and the brow getters read
 * from it. The base prefabs are filled either by the InitBaseRolePrefab coroutine or on demand by
 * GetBaseRolePrefab; in both cases their shaders are rebuilt through AutoRebuildShader before use.
 * Callers receive clones of the prefabs and copies of the bundle bytes, never the cached objects.
 * GetSubAssetBundleIDs recovers numeric IDs from the ".u3d" file names that the pet path builders
 * produce.
 */
using BraneRex;
using BraneRex.AB;
using BraneRex.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// 资源管理器
/// </summary>
public class AssetsManager
{
    #region  单例
    /// <summary>
    /// Assigned only inside the lock in Ins; volatile so the unlocked first check reads the current
    /// reference.
    /// </summary>
    private static volatile AssetsManager _instance;
    public static AssetsManager Ins
    {
        get
        {
            if (_instance == null)
            {
                // Locks on the static obj field, which static initialisation sets before Ins can
                // first run.
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new AssetsManager();

                        // GetBrowOffset and GetBrowScale read baseConfig directly, so they need
                        // this load to have found the asset at assetConfigPath.
                        _instance.baseConfig = Resources.Load<BasicRoleAsset>(assetConfigPath);
                    }
                }
            }
            return _instance;
        }
    }
    private AssetsManager() { }
    #endregion

    static System.Object obj = new System.Object();

    /// <summary>
    /// 基础配置表
    /// </summary>
    public BasicRoleAsset baseConfig { get; private set; }

    #region --------初始化--------

    /// <summary>
    /// base资源读取
    /// </summary>
    /// <returns></returns>
    public IEnumerator InitBaseRolePrefab()
    {
        // Both loads are started before any waiting, so they can run side by side and finish in
        // either order.
        AssetLoad.Load<GameObject>(AssetsManager.MaleABPath, AssetLoadType.Resource, (obj) =>
        {
            _baseMalePrefab = obj;
        });
        AssetLoad.Load<GameObject>(AssetsManager.FemaleABPath, AssetLoadType.Resource, (obj) =>
        {
            _baseFemalePrefab = obj;
        });
        // Polled once per frame; if either load never delivers a non-null object, the coroutine
        // stays suspended here.
        yield return new WaitUntil(() => _baseMalePrefab != null && _baseFemalePrefab != null);

        // Needs a RoleEntity on each prefab root; only the renderers under its meshs_root are
        // adjusted.
        AutoRebuildShader(_baseMalePrefab.GetComponent<RoleEntity>().meshs_root.gameObject);
        AutoRebuildShader(_baseFemalePrefab.GetComponent<RoleEntity>().meshs_root.gameObject);
    }

    /// <summary>
    /// Throws if baseConfig was not found when Ins created the instance.
    /// </summary>
    public Vector2 GetBrowOffset() { return baseConfig.brow_offset; }
    public Vector2 GetBrowScale() { return baseConfig.brow_scale; }

    #endregion

    #region --------人体--------

    /// <summary>
    /// Cached templates from the first successful load; they are handed out only through
    /// UnitySE.ClonePrefab.
    /// </summary>
    private GameObject _baseMalePrefab;
    private GameObject _baseFemalePrefab;

    /// <summary>
    /// A Resources path, given without a file extension.
    /// </summary>
    public const string assetConfigPath = "Asset/BasicRoleAsset";

    public const string PetBaseABPath = "pet/";
    public const string PetAnimBaseABPath = "pet/anim/";
    public const string PetPrefabPath = "Prefabs/pet/";

    public const string MalePrefabPath = "Prefabs/role/base_male";
    public const string FemalePrefabPath = "Prefabs/role/base_female";

    /// <summary>
    /// Loaded with AssetLoadType.Resource by both InitBaseRolePrefab and GetBaseRolePrefab.
    /// </summary>
    public const string MaleABPath = "role/base/base_male.u3d";
    public const string FemaleABPath = "role/base/base_female.u3d";

    /// <summary>
    /// Passed to AssetLoad.LoadBytesFromStreamAsset by GetBaseElnoriaBundle.
    /// </summary>
    public const string MaleBundleStreamPath = "/U3D/Elnoria/male.bundle";
    public const string FemaleBundleStreamPath = "/U3D/Elnoria/female.bundle";

    public const string BoringClipStreamPath = "role/boring/";
    public const string ActionClipStreamPath = "role/action/";

    /// <summary>
    /// 获得角色基础预制体
    /// </summary>
    /// <returns></returns>
    public void GetBaseRolePrefab(bool isMale, Action<GameObject> callback)
    {
        // The path is chosen up front but is used only when the matching prefab is not cached yet.
        string abPath = isMale ? MaleABPath : FemaleABPath;
        if (isMale)
        {
            if (_baseMalePrefab == null)
            {
                AssetLoad.Load<GameObject>(abPath, AssetLoadType.Resource, (obj) =>
                {
                    _baseMalePrefab = obj;
                    // Shaders are rebuilt once, on the cached prefab, before the first clone is
                    // made, so later clones copy the adjusted renderers.
                    AutoRebuildShader(_baseMalePrefab.GetComponent<RoleEntity>().meshs_root.gameObject);
                    callback?.Invoke(UnitySE.ClonePrefab(_baseMalePrefab));
                });
            }
            else
            {
                // Cache hit: the callback runs at once, in the caller's own call.
                callback?.Invoke(UnitySE.ClonePrefab(_baseMalePrefab));
            }
        }
        else
        {
            if (_baseFemalePrefab == null)
            {
                AssetLoad.Load<GameObject>(abPath, AssetLoadType.Resource, (obj) =>
                {
                    _baseFemalePrefab = obj;
                    AutoRebuildShader(_baseFemalePrefab.GetComponent<RoleEntity>().meshs_root.gameObject);
                    callback?.Invoke(UnitySE.ClonePrefab(_baseFemalePrefab));
                });
            }
            else
            {
                callback?.Invoke(UnitySE.ClonePrefab(_baseFemalePrefab));
            }
        }
    }

    /// <summary>
    /// Cached raw bundle bytes; the stored arrays are never given out, only copies.
    /// </summary>
    private byte[] _maleBundleBytes;
    private byte[] _femaleBundleBytes;
    /// <summary>
    /// 获得男/女性湘心的bundle文件
    /// </summary>
    /// <param name="isMale"></param>
    /// <param name="callback"></param>
    public void GetBaseElnoriaBundle(bool isMale, Action<byte[]> callback)
    {
        // With no callback the method returns before reading or caching anything.
        if (callback == null) return;
        if (isMale)
        {
            if (_maleBundleBytes != null)
            {
                // Clone gives each caller its own array, so a caller that changes its bytes leaves
                // the cache untouched.
                callback(_maleBundleBytes.Clone() as byte[]);
                return;
            }
        }
        else
        {
            if (_femaleBundleBytes != null)
            {
                callback(_femaleBundleBytes.Clone() as byte[]);
                return;
            }
        }

        AssetLoad.LoadBytesFromStreamAsset(isMale ? MaleBundleStreamPath : FemaleBundleStreamPath, (data) =>
        {
            // A failed read is not cached, so the next call tries the read again.
            if (data == null)
            {
                DebugE.LogError("GetBaseElnoriaBundle 为空");
                callback(null);
            } 
            else
            {
                if (isMale)
                    _maleBundleBytes = data;
                else
                    _femaleBundleBytes = data;

                callback(data.Clone() as byte[]);
            }
        });
    }
    /// <summary>
    /// 获得该资源具有的id
    /// </summary>
    /// <param name="relativePath"></param>
    /// <returns></returns>
    public static int[] GetSubAssetBundleIDs(string relativePath)
    {
        // Looks under AssetBundleManager.Ins.localSDABPath plus relativePath for files ending in
        // ".u3d"; a null result from the search is returned as null.
        var files = FileExpansion.GetAllFilesBySuffix(string.Format("{0}{1}", AssetBundleManager.Ins.localSDABPath, relativePath), new string[] { ".u3d" });
        if (files == null)
            return null;

        var list = new List<int>();
        for (int i = 0; i < files.Count; i++)
        {
            try
            {
                // The ID is the second "_"-separated part of the file name, e.g. "dog_12.u3d"
                // gives "dog_12" and then 12; names with no "_" or a non-numeric second part throw
                // and are skipped by the empty catch.
                int id = int.Parse(Path.GetFileNameWithoutExtension(files[i]).Split('_')[1]);
                list.Add(id);
            }
            catch { }
        }
        return list.ToArray();
    }

    #endregion

    #region --------宠物--------

    //缓存
    private Dictionary<PetType, GameObject> petObjCaches = new Dictionary<PetType, GameObject>();

    /// <summary>
    /// 获得宠物
    /// </summary>
    public void LoadPetFromLocalAB(PetType type, int ID, Action<GameObject> callback)
    {
        if (callback == null)
            return;
        // An ID of -1 or less means none: the callback gets null at once and nothing is loaded.
        if (ID <= -1)
        {
            callback(null);
            return;
        }
        // Pet bundles are read with AssetLoadType.PersistentData, unlike the role prefabs and
        // clips, which use AssetLoadType.Resource.
        AssetLoad.LoadPrefab(GetPetABPath(type, ID), AssetLoadType.PersistentData, callback);
    }

    /// <summary>
    /// 获得动画
    /// </summary>
    public void LoadPetAnimsFromLocalAB(PetType type, int petID, PetAnimType animType, int ID, Action<GameObject> callback)
    {
        if (callback == null)
            return;
        if (ID <= -1)
        {
            callback(null);
            return;
        }

        AssetLoad.LoadPrefab(GetPetAnimABPath(type, petID, animType, ID), AssetLoadType.PersistentData, callback);
    }

    /// <summary>
    /// 获得动画ID
    /// </summary>
    public int[] GetPetAnims(PetType type, int petID, PetAnimType animType)
    {
        // Lists the animation IDs present in the folder for that pet and animation type, e.g.
        // files "idle_1.u3d" and "idle_4.u3d" give {1, 4}.
        return GetSubAssetBundleIDs(GetPetAnimABPath(type, petID, animType));
    }

    /// <summary>
    /// 获得宠物AB资源路径
    /// </summary>
    public static string GetPetABPath(PetType type)
    {
        // If type's string form is "Dog", this gives "pet/dog/"; the result is lower-cased.
        return string.Format("{0}{1}/", PetBaseABPath, CSharp.convertToString(type)).ToLower();
    }
    /// <summary>
    /// 获得宠物 指定ID AB资源路径
    /// </summary>
    public static string GetPetABPath(PetType type, int ID)
    {
        // The file name repeats the type before the ID, e.g. "pet/dog/dog_3.u3d", which is the
        // "name_id" shape GetSubAssetBundleIDs parses.
        return string.Format("{0}{1}/{1}_{2}.u3d", PetBaseABPath, CSharp.convertToString(type), ID).ToLower();
    }
    /// <summary>
    /// 获得宠物动画AB资源路径
    /// </summary>
    public static string GetPetAnimABPath(PetType type, int petID, PetAnimType animType)
    {
        // With type "Dog", petID 5 and animType "Idle" this gives "pet/anim/dog_5/idle/".
        return string.Format("{0}{1}_{2}/{3}/", PetAnimBaseABPath, CSharp.convertToString(type), petID, CSharp.convertToString(animType)).ToLower();
    }
    /// <summary>
    /// 获得宠物某个动画AB资源路径
    /// </summary>
    public static string GetPetAnimABPath(PetType type, int petID, PetAnimType animType, int animID)
    {
        // With the same values and animID 2 this gives "pet/anim/dog_5/idle/idle_2.u3d", a file
        // inside the folder built by the overload above.
        return string.Format("{0}{1}_{2}/{3}/{3}_{4}.u3d", PetAnimBaseABPath, CSharp.convertToString(type), petID, CSharp.convertToString(animType), animID).ToLower();
    }

    #endregion

    #region --------角色资源--------

    /// <summary>
    /// 从本地AB包获得休息动画
    /// </summary>
    public static void GetRoleBoringClipFromStreamAsset(int ID, Action<AnimationClip> callback)
    {
        if (callback == null) return;
        // For ID 7 the path is "role/boring/boring_7.u3d"; unlike the pet paths it is not
        // lower-cased.
        AssetLoad.Load<AnimationClip>(string.Format("{0}boring_{1}.u3d", BoringClipStreamPath, ID), AssetLoadType.Resource, callback);
    }
    /// <summary>
    /// 从本地AB包获得交互动画
    /// </summary>
    public static void GetRoleActionClipFromStreamAsset(int ID, Action<AnimationClip> callback)
    {
        if (callback == null) return;
        // Same shape as the idle clips, e.g. "role/action/action_7.u3d".
        AssetLoad.Load<AnimationClip>(string.Format("{0}action_{1}.u3d", ActionClipStreamPath, ID), AssetLoadType.Resource, callback);
    }

    /// <summary>
    /// 获得角色动画存放位置
    /// </summary>
    public static string GetRoleAnimABPath(AnimType type)
    {
        // Only the lower-cased type name and a slash, with no base folder in front.
        return string.Format("{0}/", CSharp.convertToString(type)).ToLower();
    }

    #endregion

    #region shader

    /// <summary>
    /// 重新设置模型Shader
    /// </summary>
    /// <param name="obj"></param>
    void AutoRebuildShader(GameObject obj)
    {
        // Passing true also collects renderers on inactive children.
        Renderer[] skinMeshs = obj.transform.GetComponentsInChildren<Renderer>(true);
        if (skinMeshs == null)
            return;

        for (int i = 0; i < skinMeshs.Length; i++)
        {
            Renderer item = skinMeshs[i];
            // A fresh list for each renderer, holding only that renderer's non-null materials.
            List<Material> newMaterial = new List<Material>();
            if (item.sharedMaterials != null)
            {
                for (int j = 0; j < item.sharedMaterials.Length; j++)
                {
                    // Missing material slots are logged and left out, so the renderer ends up with
                    // fewer materials.
                    if (item.sharedMaterials[j] == null)
                    {
                        DebugE.LogError("材质丢失：" + item.name + "的第" + j + "个材质");
                        continue;
                    }
                    // The shader is replaced by ShaderManager's match for the same shader name, on
                    // the Material object itself, so every user of that material sees the change.
                    item.sharedMaterials[j].shader = ShaderManager.Ins.Find(item.sharedMaterials[j].shader.name);
                    newMaterial.Add(item.sharedMaterials[j]);
                }
            }
            // Writes back the filtered materials, which removes any null slots from the renderer.
            item.materials = newMaterial.ToArray();
        }
    }

    #endregion
}
