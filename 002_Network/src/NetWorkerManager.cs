/*
 * Keeps one ZENDALORNetWorker and copies server settings into it from a ZENDALORServerConfig.
 * These are the network mode, the simple-mode URL and key, and the token-mode token, upload and
 * download URLs and server version.
 */
using UnityEngine;
using UnityEngine.Networking;
using BraneRex.IO;
/// <summary>
/// Plain lazily built singleton holding the avatar server settings; Init runs under the lock so zendalor
/// is never null once Ins returns.
/// </summary>
public class NetWorkerManager
{
    private NetWorkerManager() { }


    #region 根据接口返回的配置设置
    /// <summary>
    /// volatile keeps the first, unlocked read in Ins from using a stale cached reference.
    /// </summary>
    private static volatile NetWorkerManager _instance = null;
    private static readonly object obj = new object();
    private void Init()
    {
        zendalor = new ZENDALORNetWorker();
    }

    public static NetWorkerManager Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new NetWorkerManager();
                        _instance.Init();
                    }
                }
            }
            return _instance;
        }
    }

    public ZENDALORNetWorker zendalor { get; private set; }

    /// <summary>
    /// A null config is ignored and the previous settings stay. Otherwise every field is
    /// overwritten, even with null or empty values from the config.
    /// </summary>
    public void SetZENDALORConfig(ZENDALORServerConfig config)
    {
        if (config == null)
        {
            return;
        }
        zendalor.netMode = config.net_mode;
        zendalor.SimpleMode_url = config.simpleMode_url;
        zendalor.SimpleMode_key = config.simpleMode_key;

        zendalor.TokenMode_token_url = config.tokenMode_token_url;
        zendalor.TokenMode_upload_url = config.tokenMode_upload_url;
        zendalor.TokenMode_download_url = config.tokenMode_download_url;
        zendalor.TokenMode_serverVersion = config.tokenMode_serverVersion;
    }
    #endregion

}
