/*
 * Stores and reads per-role files under a folder built as ConfigDataBasePath + role + "/". It
 * handles binary-serialized objects, a fixed role.data record, raw bundle bytes, and PNG or JPG
 * images. It also builds bundle names of the form "type/type_ID.u3d" and loads textures and
 * prefabs through AssetLoad from built-in resources. The base paths must be set first, because
 * every file path is built by plain string concatenation. Every read and write catches its
 * exceptions, logs them, and returns null or default, so callers learn of failure only through
 * that return value.
 */
using System;
using BraneRex;
using UnityEngine;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Runtime.InteropServices;
using DG.Tweening;
using System.Security;
using BraneRex.UnityRenderer;
using BraneRex.IO;

public class RoleConfigLoader
{
     /// <summary>
     /// Starts empty. The getter logs an error while it is empty but still returns "", so any path
     /// built before setup lacks the base folder.
     /// </summary>
     static string _ConfigDataBasePath = "";

    public static string ConfigDataBasePath
    {
        get
        {
            if (string.IsNullOrEmpty (_ConfigDataBasePath))
            {
                DebugE.LogError("RoleConfigLoader.ConfigDataBasePath 为空!!");
            }
            return _ConfigDataBasePath;
        }
        set
        {
            // An empty or null value is logged and ignored, so the previous base path stays in
            // effect.
            if (string.IsNullOrEmpty (value))
            {
                DebugE.LogError("RoleConfigLoader.ConfigDataBasePath 不允许设置为空!!");
                return;
            }
            // Paths are concatenated directly after this value, so a trailing slash is appended;
            // "C:/data" becomes "C:/data/", and role "42" then maps to "C:/data/42/".
            if (!value.EndsWith("/"))
            {
                value += "/";
            }
            _ConfigDataBasePath = value;
        }
    }

    static string _ResourcesBasePath = "";

    public static string ResourcesBasePath
    {
        get
        {
            if (string.IsNullOrEmpty (_ResourcesBasePath))
            {
                DebugE.LogError("RoleConfigLoader.ResourcesBasePath 为空!!");
            }
            return _ResourcesBasePath;
        }
        set
        {
            if (string.IsNullOrEmpty (value))
            {
                DebugE.LogError("RoleConfigLoader.ResourcesBasePath 不允许设置为空!!");
                return;
            }
            if (!value.EndsWith("/"))
            {
                value += "/";
            }
            _ResourcesBasePath = value;
        }
    }



    /// <summary>
    /// Each argument goes through its own setter, so an empty argument is rejected without
    /// affecting the other path.
    /// </summary>
    public static void SetBasePath(string configDataPath, string resourcePath) {
        ConfigDataBasePath = configDataPath;
        ResourcesBasePath = resourcePath;
    }



    public static bool ConfigRoleDataExist(string roleID)
    {
        bool state = true;
        // Only role.data inside the role folder is checked, which is the same path that
        // GetRoleDataPath, ReadRoleData and WriteRoleData use.
        if(!File.Exists(ConfigDataBasePath+roleID+"/"+"role.data"))
        {
            state = false;
        }
        return state;
    }

    /// <summary>
    /// For fileName "skin" and role "7" this reads base + "7/skin.data". A missing file, a read
    /// error and a failed cast all return default(T), which for a value type is indistinguishable
    /// from a stored default.
    /// </summary>
    public static T ReadData<T>(string fileName, string role)
    {
        try
        {
            string path = ConfigDataBasePath + role+"/";
            if(!File.Exists(path+fileName+".data"))
            {
                return default(T);
            }
            FileStream file = new FileStream(path+fileName+".data", FileMode.Open);
            BinaryFormatter bf = new BinaryFormatter();
            // If the stored object is not a T, the cast throws; the catch below turns that into
            // default(T).
            T data = (T)bf.Deserialize(file);
            file.Close();
            return data;
        }
        catch(Exception e)
        {
            DebugE.Log("ReadData of "+fileName+" failed!");
            DebugE.LogError(e.Message+" "+e.StackTrace);
            return default(T);
        }
    }

    public static string GetRoleDataPath(string roleID)
    {
        return ConfigDataBasePath+roleID+"/role.data";
    }

    /// <summary>
    /// The returned full path is the one ReadData reads with the same fileName and role. On any
    /// exception the result is null instead.
    /// </summary>
    public static string WriteData(System.Object content, string fileName, string role)
    {
        try
        {
            string path = (ConfigDataBasePath + role + "/" + fileName) +".data";
            // This runs before the stream opens so the target location is prepared for writing.
            BraneRex.IO.FileExpansion.CheckOrCreate(path);

            // FileMode.Create truncates an existing file, so a previous value under the same name
            // is replaced, not appended to.
            FileStream file = new FileStream(path, FileMode.Create);
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(file, content);
            file.Close();
            return path;
        }
        catch(Exception e)
        {
            DebugE.LogError("WriteData of "+fileName+" failed!");
            DebugE.LogError(e.Message+" "+e.StackTrace);
            return null;
        }
    }

    /// <summary>
    /// Reads the same location as ReadData&lt;BaseRoleData&gt;("role", role). The result is null
    /// when the file is missing or cannot be deserialized as BaseRoleData.
    /// </summary>
    public static BaseRoleData ReadRoleData(string role)
    {
        try
        {
            string path = ConfigDataBasePath + role+"/role.data";
            if(!File.Exists(path))
            {
                return null;
            }
            FileStream file = new FileStream(path, FileMode.Open);
            BinaryFormatter bf = new BinaryFormatter();
            BaseRoleData data = (BaseRoleData)bf.Deserialize(file);
            file.Close();
            return data;
        }catch(Exception e)
        {
            DebugE.Log("ReadUserData of "+role+" failed!");
            DebugE.LogError(e.Message+" "+e.StackTrace);
            return null;
        }
    }

    public static string WriteRoleData(BaseRoleData data, string role)
    {
        try
        {
            // Builds the exact path ReadRoleData reads, so a write followed by a read round-trips
            // the object.
            string path = ConfigDataBasePath + role +"/" + "role" +".data";
            BraneRex.IO.FileExpansion.CheckOrCreate(path);

            FileStream file = new FileStream(path, FileMode.Create);
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(file, data);
            file.Close();
            return path;
        }
        catch(Exception e)
        {
            DebugE.LogError("WriteRoleData of "+role+" failed!");
            DebugE.LogError(e.Message+" "+e.StackTrace);
            return null;
        }
    }

    public static string WriteTmpBundle(byte[] content, string role, string fileName)
    {
        try
        {
            string path = ConfigDataBasePath + role +"/" + fileName +".bundle";
            BraneRex.IO.FileExpansion.CheckOrCreate(path);

            // Writes the raw bytes unchanged with a ".bundle" extension, overwriting any file
            // already there.
            File.WriteAllBytes(path, content);
            return path;

        }
        catch(Exception e)
        {
            DebugE.LogError("WriteBundle of "+role+" failed!");
            DebugE.LogError(e.Message+" "+e.StackTrace);
            return null;
        }
    }

    public static string WritePNG(byte[] texBytes, string fileName, string role)
    {
        try
        {
            string path = ConfigDataBasePath + role +"/";
            // The folder and file name go to TextureExpansion separately and its result is
            // returned as-is. Only an exception here becomes null.
            return TextureExpansion.SaveBytes2DToPng(texBytes, fileName, path);
        }
        catch(Exception e)
        {
            DebugE.LogError("WritePNG of "+role+" failed!");
            DebugE.LogError(e.Message+" "+e.StackTrace);
            return null;
        }
    }

    public static string WriteJPG(byte[] texBytes, string fileName, string role)
    {
        try
        {
            string path = ConfigDataBasePath + role +"/";
            return TextureExpansion.SaveBytes2DToJpg(texBytes, fileName, path);
        }
        catch(Exception e)
        {
            DebugE.LogError("WriteJPG of "+role+" failed!");
            DebugE.LogError(e.Message+" "+e.StackTrace);
            return null;
        }
    }

    public static Texture2D ReadPNG(string fileName, string role)
    {
        try
        {
            // Produces the same folder string as the concatenation used by the write methods, so
            // reads mirror writes.
            string path = string.Format("{0}{1}/", ConfigDataBasePath, role);
            return TextureExpansion.ReadTexture2DFromPng(fileName, path);
        }
        catch(Exception e)
        {
            DebugE.LogError("ReadPNG of "+role+" failed!");
            DebugE.LogError(e.Message+" "+e.StackTrace);
            return null;
        }
    }

    public static Texture2D ReadJPG(string fileName, string role)
    {
        try
        {
            string path = string.Format("{0}{1}/", ConfigDataBasePath, role);
            return TextureExpansion.ReadTexture2DFromJpg(fileName, path);
        }
        catch(Exception e)
        {
            DebugE.LogError("ReadJPG of "+role+" failed!");
            DebugE.LogError(e.Message+" "+e.StackTrace);
            return null;
        }
    }

    #region LocalAB加载

    /// <summary>
    /// 直接获取到Bundle资源路径
    /// </summary>
    public static string GetBundleName(ACCPart type, int ID)
    {
        // IDs of -1 or less mean no asset and yield null rather than a name.
        if(ID <= -1)
        {
            return null;
        }
        string accTypeName = type.convertToString().ToLower();
        // The folder and the file prefix share the lowercased type name; if the type converts to
        // "Hat", ID 3 gives "hat/hat_3.u3d".
        return string.Format("{0}/{1}_{2}.u3d", accTypeName, accTypeName, ID);
    }

    /// <summary>
    /// 直接获取到Bundle资源路径
    /// </summary>
    public static string GetBundleName(AnimType type, int ID)
    {
        if(ID <= -1)
        {
            return null;
        }
        string accTypeName = type.convertToString().ToLower();
        return string.Format("{0}/{1}_{2}.u3d", accTypeName, accTypeName, ID);
    }

	public static void LoadTexture2DFromLocalAB(ACCPart type, int ID, Action<Texture2D> callback)
	{
        // With no callback there is nobody to deliver a result to, so nothing is loaded.
        if(callback == null)
        {
            return;
        }
        // A negative ID answers the callback at once with null, without going through AssetLoad.
        if(ID <= -1)
        {
            callback(null);
            return;
        }
		AssetLoad.LoadTexture2D(GetBundleName(type, ID), AssetLoadType.BuildInResource, callback);
	}

    public static void LoadACCPartFromLocalAB(ACCPart type, int ID, Action<GameObject> callback)
    {
        if(callback == null)
        {
            return;
        }
        if(ID <= -1)
        {
            callback(null);
            return;
        }
        // The name comes from GetBundleName, so it matches the bundle layout used by the texture
        // loader for the same part and ID.
        AssetLoad.LoadPrefab(GetBundleName(type, ID), AssetLoadType.BuildInResource, callback);
    }

    public static void LoadAnimClipFromLocalAB(AnimType type, int ID, Action<GameObject> callback)
    {
        if(callback == null)
        {
            return;
        }
        if(ID <= -1)
        {
            callback(null);
            return;
        }
        string animTypeName = type.convertToString().ToLower();
        // This builds the same string as GetBundleName(AnimType, ID), so both must change together
        // if the naming scheme changes.
        AssetLoad.LoadPrefab(string.Format("{0}/{1}_{2}.u3d", animTypeName, animTypeName, ID), AssetLoadType.BuildInResource, callback);
    }
    #endregion
}
