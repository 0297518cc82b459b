/*
 * Stores a list of named camera poses, each with a position, a rotation vector and flags for which
 * parts are needed.
 */
using UnityEngine;


/// <summary>
/// 相机位置配置 存储Asset
/// </summary>
[System.Serializable]
public class CameraStandConfigAsset : ScriptableObject
{
    public OneCameraStandConfig[] camStands;
}

/// <summary>
/// 一个相机位置
/// </summary>
[System.Serializable]
public class OneCameraStandConfig
{
    public string name;
    public Vector3 position;
    public Vector3 rotation;

    /// <summary>
    /// Both flags default to true, so a new entry asks for position and rotation unless one is
    /// cleared.
    /// </summary>
    public bool needPostion = true;
    public bool needRotation = true;
}
