/*
 * Declares the asset source choices and a P/Invoke binding to the Windows common dialog function
 * GetOpenFileName in Comdlg32.dll.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Networking;

namespace BraneRex.IO
{
    /// <summary>
    /// 文件加载方式（开发阶段选ResourceLoad或LocalFile，其他情况选StreamAssetFile）
    /// </summary>
    public enum AssetLoadType
    {
        ResourceLoad,
        LocalFile,
        LocalAB,
        LocalABAsync,
        StreamAssetFile,
        StreamAssetAB,
        Http,
        Resource,
        BuildInResource,
        PersistentData
    }

    public class OpenFileDialog
    {



        /// <summary>
        /// [In, Out] copies the native call's writes back into the argument, and SetLastError lets
        /// Marshal.GetLastWin32Error read the failure code.
        /// </summary>
        [DllImport("Comdlg32.dll", SetLastError = true, ThrowOnUnmappableChar = true, CharSet = CharSet.Auto)]
        public static extern bool GetOpenFileName([In, Out] OpenFileDlg ofd);
    }
}
