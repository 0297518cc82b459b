/*
 * Wraps the native p2a_client library for Unity. A MonoBehaviour singleton loads two data bundles
 * from StreamingAssets into the library, and static helpers pass head bundle bytes to native
 * calls, returning results through callbacks or out parameters. The native-calling helpers share
 * one pattern. They pin the managed input with GCHandle, allocate small placeholder buffers and
 * pass the output pointer by ref. A nonzero status is turned into text with fuP2AGetErrorString;
 * otherwise the reported size is read, the output is copied into a managed array and the buffers
 * are freed. The static helpers never check m_plugin_inited themselves; callers learn that loading
 * has finished through onInitDone.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using BraneRex.CustomThread;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

/// <summary>
/// Keeps one registered component in instance and drives the bundle-loading coroutine; everything
/// else is static and usable without an instance.
/// </summary>
public class P2AWorker : MonoBehaviour
{
    /// <summary>
    /// Set by the first component whose Init runs while loading has not yet finished; later
    /// components compare themselves against it.
    /// </summary>
    public static P2AWorker instance = null;
    /// <summary>
    /// Becomes true only after both bundle downloads returned data and both fuP2ASetData calls ran.
    /// It is static, so once set, every later Init call on any component does nothing.
    /// </summary>
    public static bool m_plugin_inited = false;
    /// <summary>
    /// Raised with true at the end of loading. This code never raises it with false: when a
    /// download yields no data, the coroutine stops before reaching it.
    /// </summary>
    public static DelegateE.BoolDelegate onInitDone;
    #region
    /// <summary>
    /// Native entry points, all Cdecl. This class treats an int return of 0 as success and passes
    /// any other value to fuP2AGetErrorString. Outputs come back through a ref IntPtr plus a
    /// pointer to an int that receives the output size in bytes.
    /// </summary>
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2ASetData(IntPtr data, int data_size);
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AProcessHead(ref IntPtr final_bundle, IntPtr final_bundle_size, IntPtr server_bundle, int server_bundle_size, int compress_level);
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AProcessHeadVertexOnly(ref IntPtr final_bundle, IntPtr final_bundle_size, IntPtr server_bundle, int server_bundle_size, int compress_level);
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AProcessHeadFacePup(ref IntPtr out_final_bundle, IntPtr out_final_bundle_size, IntPtr final_bundle, int final_bundle_size, IntPtr coeffi, int coeffi_cnt, float target_skin_color_index, int compress_level);
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AProcessDeform(ref IntPtr out_item_bundle, IntPtr out_item_bundle_size, IntPtr final_bundle, int final_bundle_size, IntPtr item_bundle, int item_bundle_size, int compress_level);
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AProcessDeformWithServerBundle(ref IntPtr out_item_bundle, IntPtr out_item_bundle_size, IntPtr server_bundle, int server_bundle_size, IntPtr item_bundle, int item_bundle_size, int compress_level);
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AProcessDeformVertices(ref IntPtr out_vertices, IntPtr bundle, int bundle_size, IntPtr vertices, int float_cnt);
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2ARefineBundleExtract(ref IntPtr out_zip, IntPtr out_zip_size, IntPtr in_zip, int in_zip_size);
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2ARefineBundleProcess(ref IntPtr out_zip, IntPtr out_zip_size, IntPtr in_zip, int in_zip_size, int compress_level);

    /// <summary>
    /// name selects the bundle entry to read, such as iris_scale or id_match_facewarehouse below;
    /// the result is raw bytes whose layout depends on the entry.
    /// </summary>
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AGetInfo(ref IntPtr outdata, IntPtr outdata_size, IntPtr bundle, int bundle_size, [MarshalAs(UnmanagedType.LPStr)]string name);
    
    /// <summary>
    /// Returns a pointer to an ANSI string that callers read with Marshal.PtrToStringAnsi and never
    /// free.
    /// </summary>
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr fuP2AGetErrorString(int err_code);
    
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr fuP2AGetVersion();
    
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AGetBlendshapes(ref IntPtr out_vert, IntPtr out_vert_count, IntPtr final_bundle, int final_bundle_size, [MarshalAs(UnmanagedType.LPStr)] string dc_name);
    
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AGetBlendshape(ref IntPtr out_vert, IntPtr out_vert_count, int bs_idx, IntPtr final_bundle, int final_bundle_size, [MarshalAs(UnmanagedType.LPStr)] string dc_name);
    
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AGetFaceTexture(ref IntPtr outdata, IntPtr outdata_size, IntPtr final_bundle, int final_bundle_size);
    [DllImport("p2a_client", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuP2AGetInfoJson(ref IntPtr outdata, IntPtr outdata_size, IntPtr bundle, int bundle_size);
    #endregion
    
    public void Init()
    {
        // Because the flag is static, a call made after any component finished loading returns at
        // once.
        if (!m_plugin_inited)
        {
            if (instance == null)
            {
                instance = this;
            }
            else if (instance != this)
            {
                Destroy(gameObject);
            }
            
            // Keeps the GameObject alive across scene loads so the coroutine started next is not
            // stopped by a scene change.
            DontDestroyOnLoad(gameObject);
            // Loading spans several frames; completion is signalled through onInitDone, not by
            // Init returning.
            StartCoroutine(StartInit());
        }
    }

    /// <summary>
    /// P2A
    /// </summary>
    /// <returns></returns>
    IEnumerator StartInit()
    {
        if (!m_plugin_inited)
        {
            //load core data
            Stopwatch watch_core = new Stopwatch();
            watch_core.Start();
            // UnityWebRequest is used because StreamingAssets is not a plain file path on every
            // platform.
            string basePath = ApplicationE.streamingAssetsPath + "/U3D/Elnoria/";
            UnityWebRequest req_p2a_client_core = UnityWebRequest.Get(string.Format("{0}{1}",basePath,"p2a_client_core.bundle"));
            yield return req_p2a_client_core.SendWebRequest();
            byte[] p2a_client_core_bytes = req_p2a_client_core.downloadHandler.data;
            // When the download produced no data the coroutine stops here. m_plugin_inited stays
            // false and onInitDone is not raised, so a later Init can start loading again.
            if (p2a_client_core_bytes == null)
            {
                DebugE.LogError("p2a_client_core.bundle文件不存在或为空");
                yield break;
            }
            // Shared status code, written inside both lambdas below.
            int info = 0;
            // The native call is handed to Asyncer.RunAsyncCoroutine, and this coroutine yields on
            // its result before the stopwatch stops.
            yield return Asyncer.RunAsyncCoroutine(() =>
            {
                // Pinning stops the GC from moving the array while the library reads it; the
                // address is valid only until Free two lines later.
                GCHandle data_handle = GCHandle.Alloc(p2a_client_core_bytes, GCHandleType.Pinned);
                IntPtr p2a_client_core_ptr = data_handle.AddrOfPinnedObject();

                info = fuP2ASetData(p2a_client_core_ptr, p2a_client_core_bytes.Length);
                data_handle.Free();
                // Drops the captured reference once fuP2ASetData has returned, so the array can be
                // collected.
                p2a_client_core_bytes = null;
                // A nonzero status is only logged; loading still moves on to the second bundle.
                if (info != 0)
                {
                    DebugE.LogError("P2A fuP2ASetData Core Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info)));
                }
            });
            watch_core.Stop();
            DebugE.LogStopwatch("P2A Core 加载时长",watch_core);
            
            //load q data
            Stopwatch watch_q = new Stopwatch();
            watch_q.Start();
            UnityWebRequest req_p2a_client_q = UnityWebRequest.Get(string.Format("{0}{1}",basePath,"p2a_client_q.bundle"));
            yield return req_p2a_client_q.SendWebRequest();
            byte[] p2a_client_q_bytes = req_p2a_client_q.downloadHandler.data;
            if (p2a_client_q_bytes == null)
            {
                DebugE.LogError("p2a_client_q.bundle文件不存在或为空");
                yield break;
            }    
            // Starts only after the core bundle's call has completed, because each yield finishes
            // before the next step runs.
            yield return Asyncer.RunAsyncCoroutine(() =>
            {
                GCHandle data_handle = GCHandle.Alloc(p2a_client_q_bytes, GCHandleType.Pinned);
                IntPtr p2a_client_q_ptr = data_handle.AddrOfPinnedObject();
                info = fuP2ASetData(p2a_client_q_ptr, p2a_client_q_bytes.Length);
                data_handle.Free();
        
                if (info != 0)
                {
                    DebugE.LogError("P2A fuP2ASetData Q Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info)));
                }
            });
            watch_q.Stop();
            DebugE.LogStopwatch("P2A Q 加载时长",watch_q);
            
            // Set even when a fuP2ASetData call returned an error, since those errors were only
            // logged.
            m_plugin_inited = true;
            if (onInitDone != null)
            {
                onInitDone(true);
            }
        }
    }

    #region GetBundleInfo

    /// <summary>
    /// T picks which typed overload runs. Only int, float and string are accepted; any other T logs
    /// and returns without calling the callback.
    /// </summary>
    [System.Obsolete("请用 GetBundleInfo(byte[] headbundlebytes, out BundleInfo bundleinfo)")]
    public static void GetBundleInfo<T>(byte[] headbytes, string name, System.Action<T[], string> callback)
    {
        System.Type type = typeof(T);
        if ((type != typeof(int)) && (type != typeof(float)) && (type != typeof(string)))
        {
            DebugE.LogError("GetBundleInfo error !!! not support type " + type);
            return;
        }
        // Null or empty input is reported through the callback with a null result and never
        // reaches native code.
        if ((headbytes == null) || (headbytes.Length == 0))
        {
            DebugE.LogError("headbytes is null");
            if (callback != null)
            {
                callback(null, "headbytes is null");
            }
            return;
        }
        GCHandle target_template_data_handle = GCHandle.Alloc(headbytes, GCHandleType.Pinned);
        IntPtr headbundle_ptr = target_template_data_handle.AddrOfPinnedObject();
        if(type == typeof(int))
        {
            int[] data;
            GetBundleInfo(headbundle_ptr, headbytes.Length, name, out data);
            if (callback != null)
            {
                // With T equal to int, the as cast turns the int[] into T[]. A failed native read
                // passes null data but still an empty error text.
                callback(data as T[], "");
            }
        }
        else if(type == typeof(float))
        {
            float[] data;
            GetBundleInfo(headbundle_ptr, headbytes.Length, name, out data);
            if (callback != null)
            {
                callback(data as T[], "");
            }
        }
        else if(type == typeof(string))
        {
            string data;
            GetBundleInfo(headbundle_ptr, headbytes.Length, name, out data);
            if (callback != null)
            {
                // A string result is wrapped as a one-element array, so "abc" becomes { "abc" }; a
                // failed read passes null.
                callback(data == null ? null : new string[] { data } as T[], "");
            }
        }
        // The array stays pinned while the callback runs and is released only afterwards.
        target_template_data_handle.Free();
    }

    [System.Obsolete("请用 GetBundleInfo(byte[] headbundlebytes, out BundleInfo bundleinfo)")]
    public static void GetBundleInfo(IntPtr headbundle_ptr, int headbundle_bytes_Length, string name, out float[] data, int length = -1)
    {
        // Placeholder for the ref output pointer; the copy below reads from whatever address
        // data_ptr holds after the call.
        IntPtr data_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(float)));
        IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
        int info = fuP2AGetInfo(ref data_ptr, length_ptr, headbundle_ptr, headbundle_bytes_Length, name);
        if (info != 0)
        {
            DebugE.Log("P2A fuP2AGetInfo " + name + " Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info)));
            Marshal.FreeHGlobal(data_ptr);
            Marshal.FreeHGlobal(length_ptr);
            data = null;
            return;
        }
        // For example, a reported size of 12 bytes gives 12 / 4 = 3 floats. Passing length 2
        // copies only the first 2 values, whatever size was reported.
        int data_bytes_Length = length == -1 ? Marshal.ReadInt32(length_ptr) / sizeof(float) : length;
        data = new float[data_bytes_Length];
        Marshal.Copy(data_ptr, data, 0, data.Length);
        Marshal.FreeHGlobal(data_ptr);
        Marshal.FreeHGlobal(length_ptr);
    }

    /// <summary>
    /// Same steps as the float overload with 4-byte ints, so a reported 8 bytes yields 2 values.
    /// </summary>
    [System.Obsolete("请用 GetBundleInfo(byte[] headbundlebytes, out BundleInfo bundleinfo)")]
    public static void GetBundleInfo(IntPtr headbundle_ptr, int headbundle_bytes_Length, string name, out int[] data, int length = -1)
    {
        IntPtr data_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
        IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
        int info = fuP2AGetInfo(ref data_ptr, length_ptr, headbundle_ptr, headbundle_bytes_Length, name);
        if (info != 0)
        {
            DebugE.Log("P2A fuP2AGetInfo " + name + " Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info)));
            Marshal.FreeHGlobal(data_ptr);
            Marshal.FreeHGlobal(length_ptr);
            data = null;
            return;
        }
        int data_bytes_Length = length == -1 ? Marshal.ReadInt32(length_ptr) / sizeof(int) : length;
        data = new int[data_bytes_Length];
        Marshal.Copy(data_ptr, data, 0, data.Length);
        Marshal.FreeHGlobal(data_ptr);
        Marshal.FreeHGlobal(length_ptr);
    }

    /// <summary>
    /// Reads the entry as raw bytes and decodes every reported byte with Encoding.Default.
    /// </summary>
    [System.Obsolete("请用 GetBundleInfo(byte[] headbundlebytes, out BundleInfo bundleinfo)")]
    public static void GetBundleInfo(IntPtr headbundle_ptr, int headbundle_bytes_Length, string name, out string data)
    {
        IntPtr data_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)));
        IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
        int info = fuP2AGetInfo(ref data_ptr, length_ptr, headbundle_ptr, headbundle_bytes_Length, name);
        if (info != 0)
        {
            DebugE.Log("P2A fuP2AGetInfo " + name + " Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info)));
            Marshal.FreeHGlobal(data_ptr);
            Marshal.FreeHGlobal(length_ptr);
            data = null;
            return;
        }
        // The byte count comes straight from length_ptr; the array holds exactly the reported
        // size.
        byte[] bytes_data = new byte[Marshal.ReadInt32(length_ptr)];
        Marshal.Copy(data_ptr, bytes_data, 0, bytes_data.Length);
        Marshal.FreeHGlobal(data_ptr);
        Marshal.FreeHGlobal(length_ptr);
        data = Encoding.Default.GetString(bytes_data);
    }

    /// <summary>
    /// 通过头 bundle 获取信息
    /// </summary>
    /// <param name="headbundlebytes"></param>
    /// <param name="bundleinfo"></param>
    public static void GetBundleInfo(byte[] headbundlebytes, out BundleInfo bundleinfo)
    {
        // Only null is rejected here. An empty array is still pinned and sent to fuP2AGetInfoJson,
        // whose status code then decides the outcome.
        if (headbundlebytes == null)
        {
            DebugE.LogError($@"GetBundleInfo Error:headbundlebytes 为空");
            bundleinfo = null;
            return;
        }
        GCHandle headbundle_handle = GCHandle.Alloc(headbundlebytes, GCHandleType.Pinned);
        IntPtr headbundlebytes_ptr = headbundle_handle.AddrOfPinnedObject();
        int headbundle_bytes_Length = headbundlebytes.Length;
        IntPtr data_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)));
        IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));

        // The library returns the bundle description as JSON text and writes its byte size to
        // length_ptr.
        int info = fuP2AGetInfoJson(ref data_ptr, length_ptr, headbundlebytes_ptr, headbundlebytes.Length);
        if (info != 0)
        {
            DebugE.Log("P2A fuP2AGetInfoJson Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info)));
            headbundle_handle.Free();
            bundleinfo = null;
            return;
        }
        byte[] bytes_data = new byte[Marshal.ReadInt32(length_ptr)];
        Marshal.Copy(data_ptr, bytes_data, 0, bytes_data.Length);
        Marshal.FreeHGlobal(data_ptr);
        Marshal.FreeHGlobal(length_ptr);
        headbundle_handle.Free();
        // The JSON is decoded with Encoding.Default and mapped by JsonUtility onto BundleInfo's
        // serializable fields; keys with no matching field are ignored.
        string json_data = Encoding.Default.GetString(bytes_data);
        bundleinfo = JsonUtility.FromJson<BundleInfo>(json_data);
    }

    /// <summary>
    /// Fills only iris_scale on a BundleInfo the caller already created, passed by ref. On a native
    /// error the value falls back to 1; otherwise the first 4 bytes are read as a float, so the
    /// bytes of 1.5f give 1.5.
    /// </summary>
    private static void GetBundleInfo_iris(byte[] headbundlebytes, ref BundleInfo bundleinfo)
    {
        int headbundle_bytes_Length = headbundlebytes.Length;
        GCHandle headbundle_handle = GCHandle.Alloc(headbundlebytes, GCHandleType.Pinned);
        IntPtr headbundle_ptr = headbundle_handle.AddrOfPinnedObject();

        IntPtr data_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)));
        IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
        int info = fuP2AGetInfo(ref data_ptr, length_ptr, headbundle_ptr, headbundlebytes.Length, "iris_scale");
        if (info != 0)
        {
            DebugE.Log("P2A fuP2AGetInfo Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info)));
            Marshal.FreeHGlobal(data_ptr);
            Marshal.FreeHGlobal(length_ptr);
            headbundle_handle.Free();
            bundleinfo.iris_scale = 1;
            return;
        }
        byte[] bytes_data = new byte[Marshal.ReadInt32(length_ptr)];
        Marshal.Copy(data_ptr, bytes_data, 0, bytes_data.Length);
        Marshal.FreeHGlobal(data_ptr);
        Marshal.FreeHGlobal(length_ptr);
        headbundle_handle.Free();

        bundleinfo.iris_scale = System.BitConverter.ToSingle(bytes_data,0);
    }

    /// <summary>
    /// Returns the int in the first 4 bytes of the id_match_facewarehouse entry, or -2 when the
    /// native read fails. A null array throws at Length before anything is pinned.
    /// </summary>
    public static int GetBundleInfo_proxyID(byte[] headbundlebytes)
    {
        int headbundle_bytes_Length = headbundlebytes.Length;
        GCHandle headbundle_handle = GCHandle.Alloc(headbundlebytes, GCHandleType.Pinned);
        IntPtr headbundle_ptr = headbundle_handle.AddrOfPinnedObject();

        IntPtr data_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)));
        IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
        int info = fuP2AGetInfo(ref data_ptr, length_ptr, headbundle_ptr, headbundlebytes.Length, "id_match_facewarehouse");
        if (info != 0)
        {
            DebugE.Log("P2A fuP2AGetInfo Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info)));
            Marshal.FreeHGlobal(data_ptr);
            Marshal.FreeHGlobal(length_ptr);
            headbundle_handle.Free();
            return -2;
        }
        byte[] bytes_data = new byte[Marshal.ReadInt32(length_ptr)];
        Marshal.Copy(data_ptr, bytes_data, 0, bytes_data.Length);
        Marshal.FreeHGlobal(data_ptr);
        Marshal.FreeHGlobal(length_ptr);
        headbundle_handle.Free();

        return System.BitConverter.ToInt32(bytes_data, 0);        
    }

    #endregion


    #region Texture
    /// <summary>
    /// The bytes stay pinned for the whole run of the pointer overload, across frames. The handle
    /// is freed only after that overload has finished and called the callback.
    /// </summary>
    public static IEnumerator LoadTexture(byte[] headbytes, System.Action<Texture2D, string> callback)
    {
        if ((headbytes == null) || (headbytes.Length == 0))
        {
            DebugE.LogError("headbytes is null");
            if (callback != null)
            {
                callback(null, "headbytes is null");
            }
            yield break;
        }
        GCHandle headbundle_handle = GCHandle.Alloc(headbytes, GCHandleType.Pinned);
        IntPtr headbundle_ptr = headbundle_handle.AddrOfPinnedObject();
        yield return P2AWorker.LoadTexture(headbundle_ptr, headbytes.Length, callback);
        headbundle_handle.Free();
    }

    /// <summary>
    /// The face texture's encoded image bytes are extracted in the Asyncer call, and the Texture2D
    /// is built afterwards in this coroutine. error keeps the native message so the callback can
    /// report it.
    /// </summary>
    public static IEnumerator LoadTexture(IntPtr headbundle_ptr, int headbundle_bytes_Length, System.Action<Texture2D, string> callback)
    {
        byte[] bytes_data = null;
        string error = "";
        yield return Asyncer.RunAsyncCoroutine(() =>
        {
            // Placeholder buffers for the ref output pointer and the size; they are freed on both
            // the error and the success path inside the lambda.
            IntPtr texture_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)));
            IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
            int info = fuP2AGetFaceTexture(ref texture_ptr, length_ptr, headbundle_ptr, headbundle_bytes_Length);
            if (info != 0)
            {
                error = "P2A fuP2AGetFaceTexture Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info));
                DebugE.Log(error);
                Marshal.FreeHGlobal(texture_ptr);
                Marshal.FreeHGlobal(length_ptr);
                return;
            }
            int texture_bytes_Length = Marshal.ReadInt32(length_ptr);
            bytes_data = new byte[texture_bytes_Length];
            Marshal.Copy(texture_ptr, bytes_data, 0, bytes_data.Length);
            Marshal.FreeHGlobal(texture_ptr);
            Marshal.FreeHGlobal(length_ptr);
        });
        // bytes_data stays null only when fuP2AGetFaceTexture failed, so this is the error branch.
        if (bytes_data == null)
        {
            if (callback != null)
            {
                callback(null, error);
            }
            yield break;
        }
        // 512x256 is only the starting size; LoadImage replaces it with the decoded image's own
        // dimensions and format.
        Texture2D datTex = new Texture2D(512, 256);
        // Clamp stops samples at the texture edges from wrapping around to the opposite side.
        datTex.wrapMode = TextureWrapMode.Clamp;
        datTex.LoadImage(bytes_data);
        if (callback != null)
        {
            callback(datTex, "");
        }
    }

    /// <summary>
    /// 通过头 bundle 获取脸部贴图数据
    /// </summary>
    /// <param name="headbundle_ptr"></param>
    /// <param name="headbundle_bytes_Length"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    public static IEnumerator LoadTextureByte(IntPtr headbundle_ptr, int headbundle_bytes_Length, System.Action<byte[], string> callback)
    {
        // Same native extraction as LoadTexture, but the raw bytes go to the callback. The
        // callback always runs: with the bytes and an empty error on success, or null and the
        // message on failure.
        byte[] bytes_data = null;
        string error = "";
        yield return Asyncer.RunAsyncCoroutine(() =>
        {
            IntPtr texture_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)));
            IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
            int info = fuP2AGetFaceTexture(ref texture_ptr, length_ptr, headbundle_ptr, headbundle_bytes_Length);
            if (info != 0)
            {
                error = "P2A fuP2AGetFaceTexture Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info));
                DebugE.Log(error);
                Marshal.FreeHGlobal(texture_ptr);
                Marshal.FreeHGlobal(length_ptr);
                return;
            }
            int texture_bytes_Length = Marshal.ReadInt32(length_ptr);
            bytes_data = new byte[texture_bytes_Length];
            Marshal.Copy(texture_ptr, bytes_data, 0, bytes_data.Length);
            Marshal.FreeHGlobal(texture_ptr);
            Marshal.FreeHGlobal(length_ptr);
        });
        if (callback != null)
        {
            callback(bytes_data, error);
        }
    }
    
    #endregion

    #region 头自定义微调

    ///<summary>
    ///头上传微调
    ///</summary>
    ///<param name ="serverbundle_fullname">上传后的头图（type 2）</param>
    public static IEnumerator P2AProcessHead(string serverbundle_fullname, System.Action<byte[], string> callback = null, string savebundle_path = "", string savebundle_name = "")
    {
        // serverbundle_fullname is whatever WWW can load. The downloaded bytes go to the byte[]
        // overload, whose callback is invoked from inside the Asyncer call.
        WWW serverbundle_data = new WWW(serverbundle_fullname);
        yield return serverbundle_data;
        byte[] data = serverbundle_data.bytes;

        yield return Asyncer.RunAsyncCoroutine(() =>
        {
            P2AProcessHead(data, callback, savebundle_path, savebundle_name);
        });
    }
    ///<summary>
    ///头上传微调
    ///</summary>
    ///<param name ="serverbytes">上传后的头图（type 2）</param>
    public static void P2AProcessHead(byte[] serverbytes, System.Action<byte[], string> callback = null, string savebundle_path = "", string savebundle_name = "")
    {
        // Empty input is reported through the callback and never reaches the library.
        if ((serverbytes == null) || (serverbytes.Length == 0))
        {
            DebugE.LogError("serverbytes is null");
            if (callback != null)
            {
                callback(null, "serverbytes is null");
            }
            return;
        }
        GCHandle target_template_data_handle = GCHandle.Alloc(serverbytes, GCHandleType.Pinned);
        IntPtr serverbytes_ptr = target_template_data_handle.AddrOfPinnedObject();
        IntPtr final_bundle_data_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)));
        IntPtr final_bundle_length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
        // Uses the vertex-only native variant with compress level 0; on success the final bundle
        // size is read from final_bundle_length_ptr.
        int info2 = fuP2AProcessHeadVertexOnly(ref final_bundle_data_ptr, final_bundle_length_ptr, serverbytes_ptr, serverbytes.Length, 0);
        if (info2 != 0)
        {
            string error = "P2A fuP2AProcessHeadVertexOnly Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info2));
            DebugE.Log(error);
            Marshal.FreeHGlobal(final_bundle_data_ptr);
            Marshal.FreeHGlobal(final_bundle_length_ptr);
            target_template_data_handle.Free();
            if (callback != null)
            {
                callback(null, error);
            }
            return;
        }
        // The native output is copied into a managed array before the unmanaged buffers are freed,
        // so the callback gets data that outlives them.
        byte[] final_bundle_bytes = new byte[Marshal.ReadInt32(final_bundle_length_ptr)];
        Marshal.Copy(final_bundle_data_ptr, final_bundle_bytes, 0, final_bundle_bytes.Length);
        Marshal.FreeHGlobal(final_bundle_data_ptr);
        Marshal.FreeHGlobal(final_bundle_length_ptr);
        target_template_data_handle.Free();
        // The result is written to disk only when both path and name are non-empty; the callback
        // receives the bytes either way.
        if((!string.IsNullOrEmpty(savebundle_path)) && (!string.IsNullOrEmpty(savebundle_name)))
        {
            Util.SaveBytesFile(final_bundle_bytes, savebundle_path, savebundle_name);
        }
        if (callback != null)
        {
            callback(final_bundle_bytes, "");
        }
    }
    ///<summary>
    ///头捏脸
    ///</summary>
    ///<param name ="headbundle_fullname">上传后的头图（type 2）</param>
    ///<param name ="coeffi">脸型数值</param>
    public static IEnumerator P2AProcessHeadFacePup(string headbundle_fullname, float[] coeffi, System.Action<byte[], string> callback = null, string savebundle_path = "", string savebundle_name = "")
    {
        // Same flow as the P2AProcessHead coroutine: download first, then run the byte[] overload
        // through Asyncer.
        WWW headbundle_data = new WWW(headbundle_fullname);
        yield return headbundle_data;
        byte[] data = headbundle_data.bytes;

        yield return Asyncer.RunAsyncCoroutine(() =>
        {
            P2AProcessHeadFacePup(data, coeffi, callback, savebundle_path, savebundle_name);
        });
    }
    ///<summary>
    ///头捏脸
    ///</summary>
    ///<param name ="headbytes">上传后的头图（type 2）</param>
    ///<param name ="coeffi">脸型数值</param>
    public static void P2AProcessHeadFacePup(byte[] headbytes, float[] coeffi, System.Action<byte[], string> callback = null, string savebundle_path = "", string savebundle_name = "")
    {
        // The head bundle and the coefficients must both be non-empty. coeffi.Length is passed as
        // the coefficient count, so 10 floats give a count of 10.
        if ((headbytes == null) || (headbytes.Length == 0) || (coeffi == null) || (coeffi.Length == 0))
        {
            DebugE.LogError("headbytes or coeffi is null");
            if (callback != null)
            {
                callback(null, "headbytes or coeffi is null");
            }
            return;
        }
        GCHandle headbundle_handle = GCHandle.Alloc(headbytes, GCHandleType.Pinned);
        IntPtr headbundle_ptr = headbundle_handle.AddrOfPinnedObject();
        // The coefficients are pinned too, because the library reads them by pointer alongside the
        // bundle.
        GCHandle coeffi_handle = GCHandle.Alloc(coeffi, GCHandleType.Pinned);
        IntPtr coeffi_ptr = coeffi_handle.AddrOfPinnedObject();
        IntPtr out_bundle_data_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)));
        IntPtr out_bundle_length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));

        // Passed into the float target_skin_color_index parameter, where -1 becomes -1f.
        int skin_color_index = -1;  //默认值-1
        // Starts at -1 so that, if the native call throws, the check below still takes the error
        // path, using the exception message.
        int info = -1;
        string error = null;
        // Managed exceptions from the call, such as a missing library or entry point, become a
        // callback error instead of escaping the method.
        try
        {
            info = fuP2AProcessHeadFacePup(ref out_bundle_data_ptr, out_bundle_length_ptr, headbundle_ptr, headbytes.Length, coeffi_ptr, coeffi.Length, skin_color_index, 0);
        }
        catch(System.Exception ex)
        {
            DebugE.LogError(ex.Message+"\n"+ex.StackTrace);
            error = ex.Message;
        }
        if (info != 0)
        {
            // error is already set when an exception was caught, so the native message is looked
            // up only for a real status code.
            if (error == null)
            {
                error = "P2A fuP2AProcessHeadFacePup Error:" + Marshal.PtrToStringAnsi(fuP2AGetErrorString(info));
                DebugE.Log(error);
            }
            // The unmanaged buffers and both pins are released before the callback, so none of
            // them stay alive if the callback throws.
            Marshal.FreeHGlobal(out_bundle_data_ptr);
            Marshal.FreeHGlobal(out_bundle_length_ptr);
            headbundle_handle.Free();
            coeffi_handle.Free();
            if (callback != null)
            {
                callback(null, error);
            }
            return;
        }
        byte[] out_bundle_bytes = new byte[Marshal.ReadInt32(out_bundle_length_ptr)];
        Marshal.Copy(out_bundle_data_ptr, out_bundle_bytes, 0, out_bundle_bytes.Length);
        Marshal.FreeHGlobal(out_bundle_data_ptr);
        Marshal.FreeHGlobal(out_bundle_length_ptr);
        headbundle_handle.Free();
        coeffi_handle.Free();
        // Saved only when both path and name are non-empty; the callback receives the bytes in
        // every success case.
        if ((!string.IsNullOrEmpty(savebundle_path)) && (!string.IsNullOrEmpty(savebundle_name)))
        {
            Util.SaveBytesFile(out_bundle_bytes, savebundle_path, savebundle_name);
        }
        if (callback != null)
        {
            callback(out_bundle_bytes, "");
        }
    }

    #endregion

}
