/*
 * Stores game-wide settings: the face mode, how faceup data is saved, whether the original photo
 * is kept, a mouth value defaulting to 0.8, and a set of zendalor connection configs, one per
 * server mode.
 */
using System;
using UnityEngine;

/// <summary>
/// 多模式 zendalor 地址类型
/// </summary>
[Serializable]
public class GameConfigAsset : ScriptableObject
{
    public FaceMode faceMode;

    public FaceupDataSaveMode faceupDataSaveMode; //捏脸数据保存模式
    public bool need_origin_photo; //是否需要存原始数据

    /// <summary>
    /// Names a server mode. Each config entry below carries its own server_mode, and this asset
    /// does no lookup between them.
    /// </summary>
    public ZENDALORServerMode current_zendalor_server_mode;
    public ZENDALORServerConfig[] zendalor_server_config;

    public float mouth_flexible = 0.8f;
}

[Serializable]
public class ZENDALORServerConfig
{
    public ZENDALORServerMode server_mode;
    public ZENDALORNetMode net_mode;

    /// <summary>
    /// The simpleMode fields hold one URL and key. The tokenMode fields below hold separate token,
    /// upload and download URLs plus a server version string.
    /// </summary>
    public string simpleMode_url;
    public string simpleMode_key;

    public string tokenMode_token_url;
    public string tokenMode_upload_url;
    public string tokenMode_download_url;
    public string tokenMode_serverVersion;
}
