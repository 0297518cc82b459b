using System;

/// <summary>
/// 捏脸各种数据基类
/// </summary>
public abstract class BlendShapeGeneratorBase : IBSGenerator
{
    /// <summary>
    /// head_bundle的byte[]
    /// </summary>
    protected byte[] origin_bs_bytes; 

    #region P2A捏脸属性

    /// <summary>
    /// 该头对应的表情数据
    /// </summary>
    public int[] ExpressionBSMap { get; protected set; }
    /// <summary>
    /// 该头对应的捏脸数据
    /// </summary>
    public int[] FaceupBSMap { get; protected set; }
    /// <summary>
    /// 该头对应的镜像表情数据
    /// </summary>
    public int[] MirrorExpressionBSMap { get; protected set; }
    /// <summary>
    /// 表情数量长度
    /// </summary>
    public int Expression_Blendshape_Count { get; protected set; }
    /// <summary>
    /// 捏脸数量长度
    /// </summary>
    public int Faceup_Blendshape_Count { get; protected set; }
    /// <summary>
    /// 对应Tensor
    /// </summary>
    public int proxyID { get; protected set; }
    /// <summary>
    /// 粉点位置
    /// </summary>
    public int[] Pinker_Index { get; protected set; }
    /// <summary>
    /// 左眼特征点
    /// </summary>
    public int[] Feature_eyeL { get; protected set; }
    /// <summary>
    /// 右眼特征点
    /// </summary>
    public int[] Feature_eyeR { get; protected set; }

    #endregion

    /// <summary>
    /// 捏脸是否初始化完成
    /// </summary>
    public bool loadFinished { get; protected set; }

    /// <summary>
    /// Starts unloaded; proxyID stays -1 until a subclass reads a tensor id from a head bundle, so
    /// -1 means no id was resolved.
    /// </summary>
    public BlendShapeGeneratorBase()
    {
        loadFinished = false;
        proxyID = -1;
    }

    /// <summary>
    /// 获取原始的头bundle数据
    /// </summary>
    public byte[] GetOriginBytes()
    {
        // Returns the stored array itself, not a copy, so a caller that writes to it changes the
        // head data every later native call reads.
        return origin_bs_bytes;
    }

    /// <summary>
    /// 获取原始头数据的大小
    /// </summary>
    public int GetOriginBytesLength()
    {
        // Before any Init call the bytes are null, and the length is reported as 0 rather than
        // throwing.
        if (origin_bs_bytes != null)
        {
            return origin_bs_bytes.Length;
        }
        return 0;
    }

    /// <summary>
    /// 从headbundle文件读取并初始化
    /// </summary>
    public abstract void InitFromLocalHeadBundleFile(string path, Action<bool> callback = null);

    /// <summary>
    /// 从byte初始化
    /// </summary>
    public abstract void InitFromHeadBundle(byte[] data, Action<bool> callback = null);

    /// <summary>
    /// 当前捏脸数据对应的模型是否为男性
    /// </summary>
    public abstract bool IsMale();

    /// <summary>
    /// 保存相关型捏脸
    /// </summary>
    public abstract void SaveFaceupWeight(float[] faceupWeight, Action<bool> callback = null);

    /// <summary>
    /// 获取表情偏移数据
    /// </summary>
    /// <param name="type">脸/牙齿/眼左/眼右</param>
    public abstract float[] GetExpressionBlendShapeData(BlendShapeType type);

    /// <summary>
    /// 获取捏脸偏移数据
    /// </summary>
    public abstract float[] GetFacepupBlendShapeData(BlendShapeType type);
}

/// <summary>
/// Has no members and no subclasses here; it only reserves a base type for faceup data.
/// </summary>
public abstract class FaceupDataBase
{
    protected FaceupDataBase() { }
}

public class OneFaceupData
{
    public OneFaceupData()
    {
    }
}
