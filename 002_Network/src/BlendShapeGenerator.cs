/*
 * Packs blend-shape vertex offsets into a gzip stream of quantized shorts and unpacks them again,
 * and wraps a native head-bundle library that extracts expression and face-shaping offsets from a
 * head bundle and rebuilds the bundle from new weights. The generator keeps the current bundle
 * bytes in origin_bs_bytes, pins them, and exposes their address as headbundle_ptr, which the
 * blend-shape and texture reads pass to native code together with the array length. The Init
 * methods replace the bytes, re-pin them and refresh bundleInfo, proxyID and isMale. Saving
 * weights builds a new bundle locally or over the network and feeds the result back into
 * InitFromHeadBundle.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using UnityEngine;
using BraneRex;
using BraneRex.IO;
using System.Diagnostics;

internal class BlendShapeCompress
{
    /// <summary>
    /// Number of quantization steps across each axis range: a coordinate maps into 0..4096, which
    /// fits in a short.
    /// </summary>
    private static int PRECISION = 4096;

    /// <summary>
    /// Input is flat x,y,z triples for nBlendShapeCount shapes of equal vertex count, laid out
    /// shape after shape. Output is gzip of a 32-byte header (min x,y,z, step x,y,z, vertices per
    /// shape, shape count, written with BitConverter in machine byte order) followed by the shorts.
    /// </summary>
    public static byte[] CompressBlendShape(float[] aryBlendShape, int nBlendShapeCount)
    {
        // Each x is stored negated, so its bounds are taken from the negated values too, and
        // DecompressBlendShape gives back the negated x.
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float minZ = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;
        float maxZ = float.MinValue;
        int index = 0;
        while (index < aryBlendShape.Length)
        {
            float x = -aryBlendShape[index++];
            float y = aryBlendShape[index++];
            float z = aryBlendShape[index++];
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            minZ = Math.Min(minZ, z);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
            maxZ = Math.Max(maxZ, z);
        }
        float scaleX = maxX - minX;
        float scaleY = maxY - minY;
        float scaleZ = maxZ - minZ;
        int nVertexCount = aryBlendShape.Length / 3;
        // Vertices per shape. If Length/3 is not a multiple of nBlendShapeCount, the leftover
        // vertices are still quantized but are not delta-coded, and DecompressBlendShape does not
        // read them back.
        int nDataSize = nVertexCount / nBlendShapeCount;

        short[] aryShortData = new short[nVertexCount * 3];
        index = 0;
        int j = 0;
        while (j < nVertexCount * 3)
        {
            // Example: with a negated-x range of minX = -1 and maxX = 3 (scale 4), a negated x of
            // 1 gives (1+1)*4096/4 = 2048. The minimum maps to 0 and the maximum to 4096, and +0.5
            // with Floor rounds to the nearest step.
            float x = (-aryBlendShape[index++] - minX) * PRECISION / scaleX;
            float y = (aryBlendShape[index++] - minY) * PRECISION / scaleY;
            float z = (aryBlendShape[index++] - minZ) * PRECISION / scaleZ;
            aryShortData[j++] = (short)Math.Floor(x + 0.5f);
            aryShortData[j++] = (short)Math.Floor(y + 0.5f);
            aryShortData[j++] = (short)Math.Floor(z + 0.5f);
        }

        // delta
        for (int i = nBlendShapeCount - 1; i > 0; i--)
        {
            // Every shape after the first becomes its difference from shape 0, because n restarts
            // at 0 for each shape, so shape 0 stays intact for DecompressBlendShape to add back.
            // Short subtraction wraps in the default unchecked context, and the matching wrapping
            // addition restores the exact value.
            int nStep = i * nDataSize * 3;
            int k = 0;
            int n = 0;
            while (k < nDataSize)
            {
                aryShortData[nStep] -= aryShortData[n++];
                aryShortData[nStep + 1] -= aryShortData[n++];
                aryShortData[nStep + 2] -= aryShortData[n++];

                k++;
                nStep += 3;
            }
        }

        byte[] aryByteData = new byte[nVertexCount * 3 * 2];
        // Copies the shorts as raw bytes, two per value, in the machine's byte order.
        Buffer.BlockCopy(aryShortData, 0, aryByteData, 0, aryByteData.Length);
        MemoryStream ms = new MemoryStream();
        GZipStream gz = new GZipStream(ms, CompressionMode.Compress);

        gz.Write(BitConverter.GetBytes(minX), 0, 4);
        gz.Write(BitConverter.GetBytes(minY), 0, 4);
        gz.Write(BitConverter.GetBytes(minZ), 0, 4);
        // Stores the size of one step rather than the range, so decoding is a multiply and add:
        // value = short * step + min.
        gz.Write(BitConverter.GetBytes(scaleX / PRECISION), 0, 4);
        gz.Write(BitConverter.GetBytes(scaleY / PRECISION), 0, 4);
        gz.Write(BitConverter.GetBytes(scaleZ / PRECISION), 0, 4);
        gz.Write(BitConverter.GetBytes(nDataSize), 0, 4);
        gz.Write(BitConverter.GetBytes(nBlendShapeCount), 0, 4);
        gz.Write(aryByteData, 0, aryByteData.Length);
        // Closing the gzip stream flushes the final block and trailer into ms, and
        // MemoryStream.ToArray still works after the stream is closed.
        gz.Close();
        return ms.ToArray();
    }

    /// <summary>
    /// Reverses CompressBlendShape. It reads the 32-byte header, then shape count * vertices per
    /// shape * 3 shorts, adds shape 0 back into the later shapes and scales everything back to
    /// floats. Truncated data and negative or oversized header sizes throw InvalidDataException.
    /// </summary>
    public static float[] DecompressBlendShape(byte[] aryCompressData, out int nBlendShapeCount)
    {
        GZipStream gz = new GZipStream(new MemoryStream(aryCompressData), CompressionMode.Decompress);
        byte[] aryHeaderData = new byte[32];
        int nHeaderRead = 0;
        // GZipStream.Read may return fewer bytes than requested, so the header is gathered in a
        // loop until all 32 bytes arrive or the stream ends.
        while (nHeaderRead < aryHeaderData.Length)
        {
            int nRead = gz.Read(aryHeaderData, nHeaderRead, aryHeaderData.Length - nHeaderRead);
            if (nRead <= 0)
            {
                break;
            }
            nHeaderRead += nRead;
        }
        if (nHeaderRead != aryHeaderData.Length)
        {
            throw new InvalidDataException("Blend shape header is incomplete");
        }
        float fMinX = BitConverter.ToSingle(aryHeaderData, 0);
        float fMinY = BitConverter.ToSingle(aryHeaderData, 4);
        float fMinZ = BitConverter.ToSingle(aryHeaderData, 8);
        float fScaleX = BitConverter.ToSingle(aryHeaderData, 12);
        float fScaleY = BitConverter.ToSingle(aryHeaderData, 16);
        float fScaleZ = BitConverter.ToSingle(aryHeaderData, 20);
        int nDataSize = BitConverter.ToInt32(aryHeaderData, 24);
        nBlendShapeCount = BitConverter.ToInt32(aryHeaderData, 28);

        if (nDataSize < 0 || nBlendShapeCount < 0)
        {
            throw new InvalidDataException("Blend shape header has invalid sizes");
        }
        // The product is taken in long so that huge header values, such as 100000 shapes * 100000
        // vertices, cannot overflow int before the check. The byte length, two bytes per short,
        // must also fit in an int.
        long lVertexCount = (long)nBlendShapeCount * nDataSize * 3;
        if (lVertexCount * 2 > int.MaxValue)
        {
            throw new InvalidDataException("Blend shape header has invalid sizes");
        }
        int nVertexCount = (int)lVertexCount;
        int nByteLength = nVertexCount * 2;
        MemoryStream payload = new MemoryStream();
        byte[] aryBuffer = new byte[4096];
        // Reads only the expected payload length in chunks of at most 4096 bytes; any bytes after
        // it are ignored.
        while (payload.Length < nByteLength)
        {
            int nRead = gz.Read(aryBuffer, 0, (int)Math.Min(aryBuffer.Length, nByteLength - payload.Length));
            if (nRead <= 0)
            {
                break;
            }
            payload.Write(aryBuffer, 0, nRead);
        }
        if (payload.Length != nByteLength)
        {
            throw new InvalidDataException("Blend shape data is incomplete");
        }
        byte[] aryByteData = payload.ToArray();

        short[] aryShortData = new short[nVertexCount];
        Buffer.BlockCopy(aryByteData, 0, aryShortData, 0, aryByteData.Length);

        // undelta
        for (int i = 1; i < nBlendShapeCount; i++)
        {
            int n = 0;
            // Adds shape 0 back into each later shape. Shape 0 was never delta-coded, so it is
            // already in its final form when the others need it.
            int nStep = i * nDataSize * 3;
            int j = 0;
            while (j < nDataSize)
            {
                aryShortData[nStep] += aryShortData[n++];
                aryShortData[nStep + 1] += aryShortData[n++];
                aryShortData[nStep + 2] += aryShortData[n++];

                j++;
                nStep += 3;
            }
        }

        float[] aryFloatData = new float[nVertexCount];
        int index = 0;
        int j2 = 0;
        while (index < nVertexCount)
        {
            // The header steps are already range/4096, so a short of 2048 with step 4/4096 and min
            // -1 gives 2048*(4/4096) - 1 = 1.
            aryFloatData[j2++] = aryShortData[index++] * fScaleX + fMinX;
            aryFloatData[j2++] = aryShortData[index++] * fScaleY + fMinY;
            aryFloatData[j2++] = aryShortData[index++] * fScaleZ + fMinZ;
        }
        return aryFloatData;
    }
}

/// <summary>
/// 捏脸引擎模块，解析头型数据:Bundle,Bundle_Info,AutoBrow
/// </summary>
public class ElnoriaBlendShapeGenerator : BlendShapeGeneratorBase
{

    /// <summary>
    /// BUNDLE_INFO
    /// </summary>
    private BundleInfo bundleInfo;

    /// <summary>
    /// auto_brow
    /// </summary>
    private byte[] autoBrowBytes;

    /// <summary>
    /// 预存捏脸权重
    /// </summary>
    private float[] preSavedFaceupWeight;

    /// <summary>
    /// 预存头型数据
    /// </summary>
    private byte[] preSavedBundle;

    /// <summary>
    /// Set from roleData.isMale, from the isMale argument, or from gender_given == 0, depending on
    /// which Init method ran last.
    /// </summary>
    public bool isMale { get; private set; }

    /// <summary>
    /// Address of the pinned origin_bs_bytes. It is valid only while that pin is held and is
    /// replaced whenever an Init method pins new bytes.
    /// </summary>
    public IntPtr headbundle_ptr { get; private set; }

    /// <summary>
    /// Keeps the head bytes that headbundle_ptr points at pinned, until the next head or the end
    /// of this generator.
    /// </summary>
    private GCHandle pinned_head_bytes;

    /// <summary>
    /// Fixes the native layout that GetBlendShape relies on: 63 expression shapes followed by 70
    /// face-shaping shapes for each part. Feature_eyeR holds the same indices as Feature_eyeL with
    /// the last two swapped.
    /// </summary>
    public ElnoriaBlendShapeGenerator()

        : base()
    {
        loadFinished = false;

        Expression_Blendshape_Count = 63;
        Faceup_Blendshape_Count = 70;

        Pinker_Index = new int[] { 5374, 1860, 2055, 5569, 865, 856, 1646, 2307, 1688, 2008, 5160, 5821, 5202, 5522 };
        Feature_eyeL = new int[] { 381, 380, 189, 199 };
        Feature_eyeR = new int[] { 381, 380, 199, 189 };
    }

    /// <summary>
    /// Frees the pin when the generator is collected, so the head array is no longer held in place.
    /// </summary>
    ~ElnoriaBlendShapeGenerator()
    {
        if (pinned_head_bytes.IsAllocated)
        {
            pinned_head_bytes.Free();
        }
    }

    /// <summary>
    /// 直接使用bundle创建出BlendShapeGenerator的后续流程
    /// </summary>
    public void InitFromData(byte[] head_bytes, BundleInfo bundleInfo, byte[] autoBrowBytes, int proxyID, bool isMale)
    {
        // Any null argument leaves all state unchanged. Unlike the other Init methods, this one
        // takes no callback and does not call the native parser; bundleInfo is copied and
        // autoBrowBytes is kept as given.
        if (head_bytes == null || bundleInfo == null || autoBrowBytes == null)
        {
            return;
        }

        loadFinished = false;
        origin_bs_bytes = head_bytes;

        //捏脸头原始数据的内存绑定
        if (pinned_head_bytes.IsAllocated)
        {
            pinned_head_bytes.Free();
        }
        // Pinning stops the garbage collector from moving the array, so headbundle_ptr stays valid
        // for native calls. The previous pin is freed first so the old array is not held forever.
        pinned_head_bytes = GCHandle.Alloc(origin_bs_bytes, GCHandleType.Pinned);
        headbundle_ptr = pinned_head_bytes.AddrOfPinnedObject();

        this.bundleInfo = new BundleInfo(bundleInfo);
        this.autoBrowBytes = autoBrowBytes;
        this.proxyID = proxyID;
        this.isMale = isMale;
    }

    /// <summary>
    /// Reports false for a missing file or a null read. Otherwise it hands the bytes to
    /// InitFromHeadBundle, which reports the final result.
    /// </summary>
    public override void InitFromLocalHeadBundleFile(string path, Action<bool> callback = null)
    {
        if (!File.Exists(path))
        {
            DebugE.Log("[InitFromLocalHeadBundleFile]读取的headbundle文件不存在");
            if (callback != null)
            {
                callback(false);
                callback = null;
            }
            return;
        }
        byte[] data = path.ReadBytes();
        if (data == null)
        {
            DebugE.LogError("[InitFromLocalHeadBundleFile]读取的headbundle数据为空:" + path);
            if (callback != null)
            {
                callback(false);
                callback = null;
            }
            return;
        }
        InitFromHeadBundle(data,callback);
    }

    /// <summary>
    /// isMale comes from roleData rather than from gender_given. autoBrowBytes is cleared so that
    /// GetAutoBrowBytes reloads it for the new head.
    /// </summary>
    public void InitFromHeadBundle(BaseRoleData roleData, Action<bool> callback = null)
    {
        Stopwatch sw = new Stopwatch();
        if (roleData == null || roleData.headBundleBytes == null || roleData.headBundleBytes.Length == 0)
        {
            if (callback != null)
            {
                callback(false);
                callback = null;
            }
            return;
        }
        loadFinished = false;
        autoBrowBytes = null;
        origin_bs_bytes = roleData.headBundleBytes;

        //捏脸头原始数据的内存绑定
        if (pinned_head_bytes.IsAllocated)
        {
            pinned_head_bytes.Free();
        }
        pinned_head_bytes = GCHandle.Alloc(origin_bs_bytes, GCHandleType.Pinned);
        headbundle_ptr = pinned_head_bytes.AddrOfPinnedObject();

        //头型信息
        if (roleData.bundleInfo == null)
        {
            // The parsed info and proxyID are stored back into roleData, so a later call with the
            // same roleData skips native parsing.
            P2AWorker.GetBundleInfo(origin_bs_bytes, out roleData.bundleInfo);
            roleData.proxyID = P2AWorker.GetBundleInfo_proxyID(origin_bs_bytes);
        }
        bundleInfo = new BundleInfo(roleData.bundleInfo);
        proxyID = roleData.proxyID;
        isMale = roleData.isMale;
        

        if (callback != null)
        {
            callback(true);
            callback = null;
        }
        InitTimeDebuger.StopWatch_HeadbundleCreate();
    }


    /// <summary>
    /// The head bytes and pin are replaced before parsing. If parsing fails, the new bytes are
    /// already in place, bundleInfo is null and callback receives false.
    /// </summary>
    public override void InitFromHeadBundle(byte[] datas, Action<bool> callback = null)
    {
        Stopwatch sw = new Stopwatch();
        if (datas == null || datas.Length == 0)
        {
            if (callback != null)
            {
                callback(false);
                callback = null;
            }
            return;
        }
        loadFinished = false;
        autoBrowBytes = null;
        origin_bs_bytes = datas;

        //捏脸头原始数据的内存绑定
        if (pinned_head_bytes.IsAllocated)
        {
            pinned_head_bytes.Free();
        }
        pinned_head_bytes = GCHandle.Alloc(origin_bs_bytes, GCHandleType.Pinned);
        headbundle_ptr = pinned_head_bytes.AddrOfPinnedObject();

        //头型信息
        sw.Start();
        P2AWorker.GetBundleInfo(origin_bs_bytes, out bundleInfo);
        sw.Stop();
        DebugE.LogStopwatch("P2A", "P2AWorker.GetBundleInfo 时长", sw);

        if (bundleInfo == null)
        {
            DebugE.LogError("P2AWorker.GetBundleInfo错误");
            if (callback != null)
            {
                callback(false);
            }
            return;
        }

        //加载头型对应的tensor id
        try
        {
            // A failure here is only logged. proxyID keeps its previous value, -1 if it was never
            // set, and loading still reports success.
            sw.Restart();
            proxyID = P2AWorker.GetBundleInfo_proxyID(origin_bs_bytes);
            sw.Stop();
            DebugE.LogStopwatch("P2A", "P2AWorker.GetBundleInfo_proxyID 时长", sw);
            DebugE.Log("对应Tensor：" + proxyID);
        }
        catch (Exception)
        {
            DebugE.LogError("Tensor解析错误");
        }

        // A gender_given of 0 sets isMale; any other value clears it.
        isMale = bundleInfo.gender_given == 0;

        if (callback != null)
        {
            callback(true);
            callback = null;
        }
        InitTimeDebuger.StopWatch_HeadbundleCreate();
    }

    #region 获取C#格式数据

    public override bool IsMale()
    {
        return isMale;
    }

    /// <summary>
    /// 获取BUNDLE_INFO
    /// </summary>
    public BundleInfo GetBundleInfo()
    {
        return bundleInfo;
    }

    /// <summary>
    /// 获取AUTO_BROW
    /// </summary>
    public byte[] GetAutoBrowBytes()
    {
        return autoBrowBytes;
    }

    /// <summary>
    /// Passes the cached texture bytes at once when present, and passes null when there are no head
    /// bytes. Otherwise it runs the native loader as a coroutine on CustomMono.Ins over the pinned
    /// bundle and caches the result before calling back.
    /// </summary>
    public void GetAutoBrowBytes(Action<byte[]> callback)
    {
        if (autoBrowBytes != null)
        {
            if (callback != null)
            {
                callback(autoBrowBytes);
            }
            return;
        }

        if (origin_bs_bytes == null)
        {
            if (callback != null)
            {
                callback(null);
            }
            return;
        }

        CustomMono.Ins.StartCoroutine(
            P2AWorker.LoadTextureByte(
            headbundle_ptr,
            origin_bs_bytes.Length,
            delegate(byte[] _texBytes, string outputstr)
            {
                if (!string.IsNullOrEmpty(outputstr))
                {
                    DebugE.LogError("P2AWorker.LoadTextureByte Error: " + outputstr);
                    return;
                }
                autoBrowBytes = _texBytes;
                if (callback != null)
                {
                    callback(autoBrowBytes);
                }
                return;
            }
            )
        );
    }

    /// <summary>
    /// 获取表情偏移数据
    /// </summary>
    /// <param name="type">脸/牙齿/眼左/眼右</param>
    public override float[] GetExpressionBlendShapeData(BlendShapeType type)
    {
        // Returns the 63 expression shapes of the part with x negated, or null on a native error.
        return GetBlendShape(type, BSGeneratorMode.ElnoriaFacedrive);
    }

    /// <summary>
    /// 获取捏脸偏移数据
    /// </summary>
    public override float[] GetFacepupBlendShapeData(BlendShapeType type)
    {
        // Returns the 70 face-shaping shapes that follow the expression shapes in the native
        // buffer, with x negated.
        return GetBlendShape(type, BSGeneratorMode.ElnoriaFacepup);
    }

    #endregion
    #region 保存生成的bundle
    /// <summary>
    /// 更新BundleInfo和自定义的bytes用于解决进入房间后收到另一个人发送的携带BundleInfo和自定义HeadBundle的情况
    /// </summary>
    public void SaveFaceupWeightWithCustomData(float[] faceupWeight, byte[] origin_head_bytes, BundleInfo bundleInfo, Action<bool> callback = null)
    {
        // Clone gives this generator its own copy, so later changes to the caller's array do not
        // reach the bytes sent for rebuilding.
        origin_bs_bytes = (byte[])origin_head_bytes.Clone();
        this.bundleInfo = new BundleInfo(bundleInfo);

        // The network rebuild path reads gender_given from this copied bundleInfo. The rebuilt
        // bundle then goes through InitFromHeadBundle, which re-pins it and re-parses bundleInfo,
        // replacing this copy.
        BuildBundleFromFaceupWeight(faceupWeight, delegate (byte[] outputbytes)
        {
            if (outputbytes != null)
            {
                InitFromHeadBundle(outputbytes, callback);
            }
            else
            {
                if (callback != null)
                {
                    callback(false);
                }
            }
        });
    }
    
    public override void SaveFaceupWeight(float[] faceupWeight, Action<bool> callback = null)
    {
        // Same rebuild as SaveFaceupWeightWithCustomData but uses the current bytes and
        // bundleInfo. callback receives false when rebuilding fails, and otherwise the result of
        // InitFromHeadBundle.
        BuildBundleFromFaceupWeight(faceupWeight, delegate (byte[] outputbytes)
        {
            if (outputbytes != null)
            {
                InitFromHeadBundle(outputbytes, callback);
            }
            else
            {
                if (callback != null)
                {
                    callback(false);
                }
            }
        });
    }
    #endregion

    /// <summary>
    /// 获取blendshape偏移量
    /// </summary>
    /// <param name="type">身体部位</param>
    /// <param name="mode">捏脸/表情</param>
    private float[] GetBlendShape(BlendShapeType type, BSGeneratorMode mode)
    {
        Stopwatch sw = new Stopwatch();

        //获取Face-Teeth-EyeLeft-EyeRight的表情偏移量
        IntPtr mesh_bs_data;
        // The native call writes the address of its own buffer into mesh_bs_data through ref.
        mesh_bs_data = IntPtr.Zero;
        // An int-sized block into which the native call writes the total float count of all 133
        // shapes of the part.
        IntPtr mesh_bs_data_count = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));

        sw.Start();
        // PART_NAME[(int)type] picks the mesh part, so BlendShapeType values must be 0 to 3. A
        // nonzero return is looked up as an error string and gives null.
        int ret = P2AWorker.fuP2AGetBlendshapes(ref mesh_bs_data, mesh_bs_data_count, headbundle_ptr, origin_bs_bytes.Length, PART_NAME[((int)type)]);
        if (ret != 0)
        {
            DebugE.LogErrorFormat("BlendShapeType:{0} ,P2A fuP2AGetBlendshape Error:{1}", type, Marshal.PtrToStringAnsi(P2AWorker.fuP2AGetErrorString(ret)));
            Marshal.FreeHGlobal(mesh_bs_data_count);
            return null;
        }
        sw.Stop();
        DebugE.LogStopwatch("P2A", "P2AWorker.fuP2AGetBlendshapes " + type +" 时长", sw);

        float[] blendshape = null;

        int totalCountX3 = Marshal.ReadInt32(mesh_bs_data_count);
        // Per-shape vertex count. Example: a part of 1000 vertices yields 1000*3*133 = 399000
        // floats, so oneMeshCountX3 = 399000/3/133 = 1000, dataLengthX3 = 3000 floats and
        // dataLengthX4 = 12000 bytes per shape.
        int oneMeshCountX3 = totalCountX3 / 3 / (Expression_Blendshape_Count + Faceup_Blendshape_Count);

        int meshBSCount = Expression_Blendshape_Count;
        int meshBSDataLength = oneMeshCountX3 * meshBSCount * 3;//解析blendshape数据长度
        int meshBSDatapart0Length = oneMeshCountX3 * Expression_Blendshape_Count * 3;//表情部分数据长度
        int meshBSDatapart1Length = oneMeshCountX3 * Faceup_Blendshape_Count * 3;//捏脸部分数据长度

        int dataLengthX3 = oneMeshCountX3 * 3;//这部分的数据长度 坐标数组长度
        int dataLengthX4 = dataLengthX3 * 4;//float长度

        if (mode == BSGeneratorMode.ElnoriaFacedrive)
        {
            //1float 4byte
            //前63个是表情数据,捏脸数据紧随其后
            blendshape = new float[meshBSDataLength];

            // Copies the first 63 shapes one at a time, each dataLengthX3 floats long, starting at
            // byte offset i*dataLengthX4; in the example that totals 189000 floats.
            for (int i = 0; i < meshBSCount; i++)
            {
                int index = i;
                Marshal.Copy(IntPtr.Add(mesh_bs_data, index * dataLengthX4), blendshape, i * dataLengthX3, dataLengthX3);
            }
            // Negates the first value of every triple, which is the x component.
            for (int i = 0; i < blendshape.Length; i += 3)
            {
                blendshape[i] = -blendshape[i];
            }
        }
        else if (mode == BSGeneratorMode.ElnoriaFacepup)
        {
            blendshape = new float[meshBSDatapart1Length];
            //跳过表情部分数据
            Marshal.Copy(IntPtr.Add(mesh_bs_data, meshBSDatapart0Length * 4), blendshape, 0, blendshape.Length);

            for (int i = 0; i < blendshape.Length; i += 3)
            {
                blendshape[i] = -blendshape[i];
            }
        }

        Marshal.FreeHGlobal(mesh_bs_data);
        Marshal.FreeHGlobal(mesh_bs_data_count);

        return blendshape;
    }

    /// <summary>
    /// 根据捏脸权重生成新的Bundle并自动更新
    /// </summary>
    private void BuildBundleFromFaceupWeight(float[] faceupWeight, Action<byte[]> callback = null)
    {
        // faceupWeight must hold at least 70 entries. Entry 0 is skipped, and entries 1 to 69
        // become the 69 weights sent for rebuilding.
        float[] faceupWeights = new float[Faceup_Blendshape_Count - 1];//BS70 但是只用69 以为数据是0开始的 所以69 跳过第一个表情数据
        Array.Copy(faceupWeight, 1, faceupWeights, 0, Faceup_Blendshape_Count - 1);

        // Both rebuild paths report here. A non-empty error string is logged and null is passed
        // on; otherwise the rebuilt bytes go to callback.
        Action<byte[], string> handlefaceupCallback = delegate (byte[] outputbytes, string outputstr)
        {
            if (!string.IsNullOrEmpty(outputstr))
            {
                DebugE.LogError("SaveFaceupWeight Error: " + outputstr);
                if (callback != null)
                {
                    callback(null);
                }
                return;
            }

            if (callback != null)
            {
                callback(outputbytes);
            }
        };

        // The config chooses between local native processing and a network request. The network
        // path also sends gender_given from bundleInfo.
        if (GameConfig.Ins.baseConfig.faceupDataSaveMode == FaceupDataSaveMode.WithProcess)
        {
            P2AWorker.P2AProcessHeadFacePup(origin_bs_bytes, faceupWeights, handlefaceupCallback, "", "");
        }
        else
        {
            Global.Ins.mono.StartCoroutine(NetWorkerManager.Ins.zendalor.GetFacepupBundle(origin_bs_bytes, "head.bundle", bundleInfo.gender_given.ToString(), faceupWeights, handlefaceupCallback, "", ""));
        }
    }

    /// <summary>
    /// Native part names, indexed by BlendShapeType value.
    /// </summary>
    private static readonly string[] PART_NAME = new string[] { "Face", "Teeth", "EyeLeft", "EyeRight" };
}
