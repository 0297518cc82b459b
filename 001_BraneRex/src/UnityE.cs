/*
 * Shared coroutine yield instructions, a debug folder path under persistent data, and helpers that
 * load a prefab from Resources and instantiate it. LoadPrefab also parents the clone and resets
 * its local position, scale and rotation. Both helpers rename the clone when a name is given.
 */
using UnityEngine;
public static class UnityE
{
    /// <summary>
    /// Shared instances let coroutines yield them without allocating a new instruction each time.
    /// </summary>
    public static readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
    public static readonly WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

    /// <summary>
    /// Computed once, when UnityE is first used, from ApplicationE's cached path.
    /// </summary>
    public static readonly string debugPath = ApplicationE.persistentDataPath + "/Debug/";
    public static GameObject LoadGameObjectPrefab(string path, string name = "")
    {
        // The path is relative to a Resources folder and given without a file extension.
        var prefab = Resources.Load<GameObject>(path);
        prefab = UnitySE.ClonePrefab(prefab, null);
        if (!string.IsNullOrEmpty(name))
        {
            prefab.name = name;
        }
        return prefab;
    }

    public static GameObject LoadPrefab(string path, Transform parent, string name = "")
    {
        var prefab = Resources.Load<GameObject>(path);
        prefab = UnitySE.ClonePrefab(prefab, parent);
        prefab.transform.localPosition = Vector3.zero;
        prefab.transform.localScale = Vector3.one;
        prefab.transform.localRotation = Quaternion.identity;
        if (!string.IsNullOrEmpty(name))
        {
            prefab.name = name;
        }
        return prefab;
    }
}
