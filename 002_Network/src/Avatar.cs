/*
 * Builds a face avatar at runtime from flat per-frame vertex arrays. InitThisAvatarAsync first
 * averages normals and tangents at positions shared by the head, eye and tooth meshes and swaps in
 * new meshes carrying those values. BuildBlendShape then runs LoadBlendShape for each part: frame
 * 0 of the data becomes the base pose, and each later frame becomes one blend shape frame, while
 * seam vertices keep the averaged normal and tangent in every frame. Once all four parts have
 * reported, FeatureAdapt moves accessory bones and sets a pupil scale from landmark distances.
 * ApplyFaceupOptionOfBS and GetBSWeightByFaceupOption convert between one signed coefficient per
 * option and the render controller's expression weights through bs_option_data.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

/// <summary>
/// 数字人合并的接口
/// </summary>
public interface IAvatarGenerater
{
    /// <summary>
    /// 分片加载结果
    /// </summary>
    bool loadFinished { get;}

    
}

/// <summary>
/// 数字人生成器基类
/// </summary>
public abstract class AvatarGeneraterBase : IAvatarGenerater
{
    #region data
    /// <summary>
    /// 分片加载完成的回调
    /// </summary>
    public DelegateE.BoolDelegate onLoadFinished;

    /// <summary>
    /// role 控制器
    /// </summary>
    protected RoleController roleController;
    /// <summary>
    /// 分片加载结果
    /// </summary>
    public bool loadFinished { get; protected set; } = false;

    /// <summary>
    /// blend shape 生成器
    /// </summary>
    protected BlendShapeGeneratorBase bsGenerator => roleController.bsGenerator;

    /// <summary>
    /// 配置数据
    /// </summary>
    protected BaseRoleData configData => roleController.runtimeRoleData;

    /// <summary>
    /// 渲染控制器
    /// </summary>
    protected RoleRenderBase renderController => roleController.renderController;
    #endregion


    #region method
    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="rc"></param>
    public void InitRoleController(RoleController rc)
    {
        // Every derived accessor (bsGenerator, configData, renderController, m_mapBones) reads
        // through this field, so it must be set before any other member is used.
        roleController = rc;
    }
    #endregion

    /// <summary>
    /// 应用面捕系数到指定的BS上
    /// </summary>
    /// <param name="option"></param>
    /// <param name="weight"></param>
    public abstract void ApplyFaceupOptionOfBS(FaceupOption option,float weight);

    /// <summary>
    /// 获取权重的值
    /// </summary>
    public abstract float GetBSWeightByFaceupOption(FaceupOption option);
}

/// <summary>
/// 数字人生成器
/// </summary>
public class Avatar:AvatarGeneraterBase
{
    #region data
    /// <summary>
    /// bs 面捕数据
    /// </summary>
    public static readonly Dictionary<FaceupOption, int[]> bs_option_data = new Dictionary<FaceupOption, int[]>
    {
        {FaceupOption.faceup_0,new []{-2,1}},
        {FaceupOption.faceup_1,new []{-4,3}},
        {FaceupOption.faceup_2,new []{-6,5}},
        {FaceupOption.faceup_3,new []{-7,8}},
        {FaceupOption.faceup_4,new []{-10,9}},
        {FaceupOption.faceup_5,new []{-12,11}},
        {FaceupOption.faceup_6,new []{-14,13}},
        {FaceupOption.faceup_7,new []{-16,15}},
        {FaceupOption.faceup_8,new []{-18,17}},
        {FaceupOption.faceup_9,new []{-20,19}},
        {FaceupOption.faceup_10,new []{-26,21}},
        {FaceupOption.faceup_11,new []{22}},
        {FaceupOption.faceup_12,new []{-27,23}},
        {FaceupOption.faceup_13,new []{-24,25}},
        {FaceupOption.faceup_14,new []{-29,28}},
        {FaceupOption.faceup_15,new []{-31,30}},
        {FaceupOption.faceup_16,new []{-33,32}},
        {FaceupOption.faceup_17,new []{-34,35}},
        {FaceupOption.faceup_18,new []{-36,37}},
        {FaceupOption.faceup_19,new []{-39,38}},
        {FaceupOption.faceup_20,new []{-41,40}},
        {FaceupOption.faceup_21,new []{-45,42}},
        {FaceupOption.faceup_22,new []{-44,43}},
        {FaceupOption.faceup_23,new []{-47,46}},
        {FaceupOption.faceup_24,new []{-49,48}},
        {FaceupOption.faceup_25,new []{-51,50}},
        {FaceupOption.faceup_26,new []{-53,52}},
        {FaceupOption.faceup_27,new []{-55,54}},
        {FaceupOption.faceup_28,new []{-57,56}},
        {FaceupOption.faceup_29,new []{-59,58}},
        {FaceupOption.faceup_30,new []{-61,60}},
        {FaceupOption.faceup_31,new []{-63,62}},
        {FaceupOption.faceup_32,new []{-65,64}},
        {FaceupOption.faceup_33,new []{-67,66}},
        {FaceupOption.faceup_34,new []{-69,68}},
    };

    /// <summary>
    /// 眼睛方向
    /// </summary>
    private Quaternion m_eyeRotation = Quaternion.identity;

    /// <summary>
    /// Local Euler angles of each m_nodeRotate entry, captured in InitThisAvatarAsync and
    /// index-matched to it.
    /// </summary>
    public Vector3[] m_orgNodeRotate;
    /// <summary>
    /// 缩放系数
    /// </summary>
    private float scale_of_feature_pos = -1;
    /// <summary>
    /// Both scale fields use -1 to mean not yet computed. FeatureAdapt sets scale_of_feature_pos
    /// once and skips every later call while it differs from -1.
    /// </summary>
    private float scale_of_feature_pos_eyes = -1;

    /// <summary>
    /// smr 列表
    /// </summary>
    public List<SkinnedMeshRenderer> m_listSkinRenderMesh = new List<SkinnedMeshRenderer>();
    /// <summary>
    /// 三角形
    /// </summary>
    private Dictionary<string, Vertexs> m_listMeshTriangles = new Dictionary<string, Vertexs>();
    /// <summary>
    /// 边的信息
    /// </summary>
    private Dictionary<ulong, EdgePos> m_aryEdgeInfo = new Dictionary<ulong, EdgePos>();

    /// <summary>
    /// 最小的偏差
    /// </summary>
    private const float MINDEVIATION = 0.001f;

    /// <summary>
    /// 根骨骼名字
    /// </summary>
    private const string ROOT_BONE = "Root_M";
    /// <summary>
    /// 骨骼名字
    /// </summary>
    private const string BONE_earrings_L = "earrings_L";
    /// <summary>
    /// These are looked up in m_mapBones by FeatureAdapt. Each _L/_R pair receives the same offset
    /// with X negated for the second bone.
    /// </summary>
    private const string BONE_earrings_R = "earrings_R";
    private const string BONE_glasses_R = "glasses_R";
    private const string BONE_glasses_L = "glasses_L";
    private const string BONE_glasses_z = "glasses_Z";

    /// <summary>
    /// LoadBlendShape compares its name argument against these part names to decide which landmark
    /// set to capture. ApplyEdgeInfo compares GameObject names against them.
    /// </summary>
    private const string BODY_NAME = "body";
    private const string HEAD_NAME = "head";
    private const string TOOTH_NAME = "tooth";
    private const string EYEL_NAME = "eyeL";
    private const string EYER_NAME = "eyeR";

    private const string BASE_MESH = "base";

    private const string PREFAB_MALE = "Prefabs/male/";
    private const string PREFAB_FEMALE = "Prefabs/female/";
    private const string TEXTURE_MALE = "Texture/male/";
    private const string TEXTURE_FEMALE = "Texture/female/";


    /// <summary>
    /// This lookup belongs to the role controller. FeatureAdapt indexes it directly, so each
    /// accessory bone name it uses must be present.
    /// </summary>
    private Dictionary<string, Transform> m_mapBones
    {
        get { return roleController.bonesMap; }
    }

    //须保证 m_nodeRoat 和  ROTATE_WEIGHT 对应
    public GameObject[] m_nodeRotate;
    /// <summary>
    /// 头部旋转，这个是独属于数字人
    /// </summary>
    private static readonly Vector3 ROTATE_LIMIT = new Vector3(45, 30, 45);

    /// <summary>
    /// 部分骨骼的权重
    /// </summary>
    private static readonly Vector3[] ROTATE_WEIGHT = new Vector3[] {
        new Vector3(0.5f, 0.4f, 0.7f),
        new Vector3(0.3f, 0.4f, 0.3f),
        new Vector3(0.2f, 0.1f, 0.2f),
        new Vector3(0.1f, 0.1f, 0.3f),
    };

    /// <summary>
    /// 面部表情相关数据
    /// </summary>
    private Vector3[] origin_feature_pos, origin_feature_pos_eyes;
    /// <summary>
    /// The origin_* arrays are sampled from the mesh before the data overwrites it, and the
    /// update_* arrays from frame 0 afterwards. FeatureAdapt compares the two, index by index.
    /// </summary>
    private Vector3[] update_feature_pos, update_feature_pos_eyes;
    #endregion


    #region method
    /// <summary>
    /// 初始化这个角色
    /// </summary>
    public IEnumerator InitThisAvatarAsync(bool bMale, int nCount, float[] aryFaceData, float[] aryToothData, float[] aryEyeLData, float[] aryEyeRData, Action<bool> callback = null)
    {
        // Reset here so the flag only becomes true when BuildBlendShape finishes with every part
        // built.
        loadFinished = false;

        // Parts whose sharedMesh is null are skipped by both BuildEdgeInfo and ApplyEdgeInfo.
        SkinnedMeshRenderer[] listSkinMeshRenderer = new SkinnedMeshRenderer[] {
            roleController.head_smr,
            roleController.eyeL_smr,
            roleController.eyeR_smr,
            roleController.tooth_smr };

        // All four meshes must be scanned before any is replaced, because a position only counts
        // as a seam once it is seen in two or more distinct meshes.
        BuildEdgeInfo(listSkinMeshRenderer);

        for (int i = 0; i != listSkinMeshRenderer.Length; ++i)
        {
            // Replaces each sharedMesh with a new Mesh carrying the seam normals, so the later
            // vertex and blend shape edits in LoadBlendShape act on these new objects.
            ApplyEdgeInfo(listSkinMeshRenderer[i]);
        }

        ///源码中脖子部分绑定为旋转，为了让挤压的动画更加合理，现在将它绑定为动画
        m_nodeRotate = new GameObject[ROTATE_WEIGHT.Length];
        m_orgNodeRotate = new Vector3[ROTATE_WEIGHT.Length];
        // GameObject.Find searches the scene by name and returns an active match. If none exists,
        // the loop breaks at once and both arrays keep their null or zero entries.
        GameObject goNodeRotate = GameObject.Find("NeckPart2_M");
        for (int i = 0; i != ROTATE_WEIGHT.Length; ++i)
        {
            if (goNodeRotate == null)
            {
                break;
            }
            // Entry 0 is the neck node itself and each later entry is the previous one's parent,
            // so ROTATE_WEIGHT[i] lines up with the i-th node up the chain.
            m_nodeRotate[i] = goNodeRotate;
            m_orgNodeRotate[i] = goNodeRotate.transform.localEulerAngles;
            // The parent is taken after every entry, including the last, so this needs four
            // ancestors above NeckPart2_M.
            goNodeRotate = goNodeRotate.transform.parent.gameObject;
        }


        //这边的数据 可以理解为就是一种实时动态数据修正，本质还是通过数据修正来调整脸型或者眼睛的
        if (aryFaceData == null)
        {
            // These checks run after the meshes were already swapped by ApplyEdgeInfo, so on a
            // null input the seam-adjusted copies stay in place, callback gets false and
            // loadFinished stays false.
            DebugE.LogError("aryFaceData 为空！");
            if (callback != null)
            {
                callback(false);
            }
            yield break;
        }
        if (aryToothData == null)
        {
            DebugE.LogError("aryToothData 为空！");
            if (callback != null)
            {
                callback(false);
            }
            yield break;
        }

        if (aryEyeLData == null)
        {
            DebugE.LogError("aryEyeLData 为空！");
            if (callback != null)
            {
                callback(false);
            }
            yield break;
        }

        if (aryEyeRData == null)
        {
            DebugE.LogError("aryEyeRData 为空！");
            if (callback != null)
            {
                callback(false);
            }
            yield break;
        }

        // Running on the role controller ties the build to that MonoBehaviour. This coroutine
        // resumes only after BuildBlendShape has invoked its callbacks.
        yield return roleController.StartCoroutine(BuildBlendShape(nCount, aryFaceData, aryToothData, aryEyeLData, aryEyeRData, callback));

    }

    /// <summary>
    /// 应用面捕系数到指定的BS上
    /// </summary>
    /// <param name="option"></param>
    /// <param name="weight"></param>
    public override void ApplyFaceupOptionOfBS(FaceupOption option, float weight)
    {
        //首先读取到option对应的权重数据列表
        int[] arr_weight_index = bs_option_data[option];
        if (arr_weight_index == null)
        {
            return;
        }
      

        //限制到最大-1到1的区间
        weight = Mathf.Clamp(weight, -1, 1);

        //如果只有一位数据，那么需要将0-1拉到0-2，而-1-0拉到0-1
        if (arr_weight_index.Length == 1)
        {
            // A single index maps the whole -1..1 range onto one weight. A non-negative index
            // takes weight/2+0.5, so -1→0, 0→0.5 and 1→1. A negative index uses its absolute value
            // with the mirrored 0.5-weight/2.
            if (arr_weight_index[0] >= 0)
            {
                renderController.UpdateExpression(arr_weight_index[0], weight / 2 + 0.5f);
            }
            else
            {
                renderController.UpdateExpression(-arr_weight_index[0], 0.5f - weight / 2);
            }
        }//左右对换的数据
        else if (arr_weight_index.Length == 2)
        {
            // For weight ≥ 0 the first shape is held at its rest value (1 for a positive index, 0
            // for a negative one) and the second takes the weight. For example, faceup_0 {-2,1}
            // with 0.6 sets expression 2 to 0 and expression 1 to 0.6.
            if (weight >= 0)
            {
                if (arr_weight_index[0] >= 0)
                {
                    renderController.UpdateExpression(arr_weight_index[0], 1);
                }
                else
                {
                    renderController.UpdateExpression(-arr_weight_index[0], 0);
                }

                if (arr_weight_index[1] >= 0)
                {
                    renderController.UpdateExpression(arr_weight_index[1], weight);
                }
                else
                {
                    renderController.UpdateExpression(-arr_weight_index[1], 1 - weight);
                }

            }
            else
            {
                // For weight < 0 the roles swap: the second shape goes to its rest value and the
                // first carries the magnitude. For example, faceup_0 with -0.6 sets expression 1
                // to 0 and expression 2 to -(-0.6) = 0.6.
                if (arr_weight_index[1] >= 0)
                {
                    renderController.UpdateExpression(arr_weight_index[1], 0);
                }
                else
                {
                    renderController.UpdateExpression(-arr_weight_index[1], 1);
                }

                if (arr_weight_index[0] >= 0)
                {
                    renderController.UpdateExpression(arr_weight_index[0],1 + weight);
                }
                else
                {
                    renderController.UpdateExpression(-arr_weight_index[0], - weight);
                }
            }
        }

    }

    /// <summary>
    /// 获取权重的值
    /// 这是一个很粗略的估计值
    /// </summary>
    public override float GetBSWeightByFaceupOption(FaceupOption option)
    {
        // Unknown options log an error and read as 0 rather than reaching the dictionary indexer.
        if (!bs_option_data.ContainsKey(option))
        {
            DebugE.LogError("GetBSWeightByFaceupOption的option错误: " + option);
            return 0;
        }

        int[] idx_arr = bs_option_data[option];

        if (idx_arr.Length == 1)
        {
            // This inverts the single-index mapping. A stored 0.75 on a positive index gives
            // 0.75*2-1 = 0.5; on a negative index it gives (1-0.75)*2-1 = -0.5.
            float value_this = renderController.blendShapeWeight[Mathf.Abs(idx_arr[0])];

            //需要将0-1重新拉伸到到-1-1
            if (idx_arr[0] >= 0)
            {
                return value_this * 2 - 1;
            }
            else
            {
                return (1 - value_this) * 2 - 1;
            }
        }
        else if (idx_arr.Length == 2)
        {
            var value_0 = renderController.blendShapeWeight[Mathf.Abs(idx_arr[0])];
            var value_1 = renderController.blendShapeWeight[Mathf.Abs(idx_arr[1])];

            // This picks the active half. If the first shape is away from its rest value, the
            // coefficient is negative and is read from that shape; otherwise it is read from the
            // second. If blendShapeWeight holds the applied values, faceup_0 after -0.6 gives
            // -0.6, and after 0.6 gives 0.6.
            if (idx_arr[0] > 0 && value_0 != 1 || idx_arr[0] < 0 && value_0 != 0)
            {
                if (idx_arr[0] >= 0)
                {
                    return value_0 - 1;
                }
                else
                {
                    return -value_0;
                }
            }
            else
            {
                if (idx_arr[1] >= 0)
                {
                    return value_1;
                }
                else
                {
                    return 1 - value_1;
                }
            }
        }
        // Entries of any other length read as 0.
        return 0;
    }

    /// <summary>
    /// 以t为中心点，旋转rot每次旋转都不讲相应的骨骼旋转的值叠加，而是直接转到对应的地方
    /// </summary>
    /// <param name="t"></param>
    /// <param name="rot"></param>
    private void ResetAndRotateAround(Transform t, Quaternion rot)
    {
        // Clearing the local rotation first makes the result absolute rather than stacked on the
        // previous pose; afterwards currentRot equals the parent's world rotation R.
        t.localRotation = Quaternion.identity;
        Quaternion currentRot = t.rotation;

        // The result is R·R⁻¹·rot·R = rot·R, so rot is applied about world axes on top of the
        // parent's pose, the same on every call.
        t.rotation *= Quaternion.Inverse(currentRot) * rot * currentRot;
    }

    /// <summary>
    /// 渲染人物的 blend shape
    /// </summary>
    /// <param name="nCount"></param>
    /// <param name="aryFaceData"></param>
    /// <param name="aryToothData"></param>
    /// <param name="aryEyeLData"></param>
    /// <param name="aryEyeRData"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    private IEnumerator BuildBlendShape(int nCount, float[] aryFaceData, float[] aryToothData, float[] aryEyeLData, float[] aryEyeRData, Action<bool> callback)
    {
        int doneCount = 0;
        bool done = true;
        // The four loads start without waiting on each other. Each callback increments doneCount,
        // and any false clears done, so one failed part marks the whole build as failed.
        roleController.StartCoroutine(LoadBlendShape(aryFaceData, nCount, HEAD_NAME, roleController.head_smr, (suc) => { if (!suc) { done = false;} ++doneCount; }));
        roleController.StartCoroutine(LoadBlendShape(aryToothData, nCount, TOOTH_NAME, roleController.tooth_smr, (suc) => { if (!suc) {done = false; } ++doneCount; }));
        roleController.StartCoroutine(LoadBlendShape(aryEyeLData, nCount, EYEL_NAME, roleController.eyeL_smr, (suc) => { if (!suc) {done = false; } ++doneCount; }));
        roleController.StartCoroutine(LoadBlendShape(aryEyeRData, nCount, EYER_NAME, roleController.eyeR_smr, (suc) => { if (!suc) {done = false; } ++doneCount; }));

        // This resumes only after all four parts have reported. It relies on every LoadBlendShape
        // path invoking its callback exactly once.
        yield return new WaitUntil(() => { return doneCount == 4; });

        if (!done)
        {
            DebugE.LogError("建立人脸失败");
            loadFinished = false;
        }
        else
        {
            // FeatureAdapt runs only when all parts succeeded, because it reads landmark arrays
            // filled by the head and left-eye loads.
            FeatureAdapt();
            loadFinished = true;
        }

        if (callback != null)
        {
            callback(done);
        }

        if(onLoadFinished != null)
        {
            // onLoadFinished fires once and is then cleared, so handlers added for one build do
            // not fire on a later one. The callback parameter, by contrast, belongs to this call
            // alone.
            onLoadFinished(loadFinished);
            onLoadFinished = null;
        }
    }

    /// <summary>
    /// 利用blendshape加载一个模型
    /// </summary>
    /// <param name="aryData">数据</param>
    /// <param name="nCount">帧数</param>
    /// <param name="name">名字</param>
    /// <param name="skinnedMeshRender">模型文件</param>
    /// <returns></returns>
    private IEnumerator LoadBlendShape(float[] aryData, int nCount, string name, SkinnedMeshRenderer skinnedMeshRender, Action<bool> callback)
    {
        if (skinnedMeshRender == null)
        {
            DebugE.LogError("加载" + name + " blendshape时,skinnedMeshRender 为空");
            callback(false);
            yield break;
        }
        // The renderer is hidden while its mesh is rebuilt and shown again at the end; the
        // mapping-failure path re-enables it before returning.
        skinnedMeshRender.enabled = false;
        // The part is added before the mapping check, so the list also holds parts whose build
        // fails below. A repeated call appends it again.
        m_listSkinRenderMesh.Add(skinnedMeshRender);

        if (name == HEAD_NAME)
        {
            // Landmarks are sampled before the data overwrites the vertices; they are the
            // reference that FeatureAdapt measures change against.
            origin_feature_pos = AvatarBuilder.GetFeaturePosition(skinnedMeshRender.sharedMesh, bsGenerator.Pinker_Index);
        }
        else if (name == EYEL_NAME)
        {
            origin_feature_pos_eyes = AvatarBuilder.GetFeaturePosition(skinnedMeshRender.sharedMesh, bsGenerator.Feature_eyeL);
        }

        OneRolePart mono = skinnedMeshRender.GetComponent<OneRolePart>();
        if (mono != null)
        {
            // If the part keeps a meshCopy, its vertices, normals and triangles are written onto
            // the current mesh first, so the build starts from that copy's geometry.
            if (mono.meshCopy != null)
            {
                skinnedMeshRender.sharedMesh.vertices = mono.meshCopy.vertices;
                skinnedMeshRender.sharedMesh.normals = mono.meshCopy.normals;
                skinnedMeshRender.sharedMesh.triangles = mono.meshCopy.triangles;
            }
        }

        Mesh newMesh = skinnedMeshRender.sharedMesh;
        Vector3[] aryOldVertices = newMesh.vertices;
        // aryData holds nCount frames of xyz triples, frame after frame. With 3000 floats and
        // nCount 2 there are 3000/3/2 = 500 source vertices per frame, and integer division drops
        // any remainder.
        int nOrgVertexCount = aryData.Length / 3 / nCount;
        // The mesh may have more vertices than the data. CalculateModelVMap maps each extra vertex
        // to a source vertex at the same position, so one data vertex can drive several mesh
        // vertices.
        int[] mapNew2Org = CalculateModelVMap(aryOldVertices, nOrgVertexCount);

        if (mapNew2Org == null)
        {
            skinnedMeshRender.enabled = true;
            DebugE.LogError("mapNew2Org 为空:" + name);
            callback(false);
            yield break;
        }

        // Old blend shapes are removed so that only the frames added below remain.
        newMesh.ClearBlendShapes();

        List<EdgePos> listAddEdgeInfo = new List<EdgePos>();
        List<int> mapAddInfoIndex = new List<int>();

        for (int i = 0, nCountI = newMesh.vertexCount; i != nCountI; ++i)
        {
            // Frame 0 of the data becomes the mesh's base pose.
            int orgIdx = mapNew2Org[i] * 3;
            aryOldVertices[i].x = aryData[orgIdx + 0];
            aryOldVertices[i].y = aryData[orgIdx + 1];
            aryOldVertices[i].z = aryData[orgIdx + 2];

            Vector3 v = aryOldVertices[i];

            // The position is quantised to 0.001 units and 21 bits per axis are packed into one
            // 64-bit key, matching BuildEdgeInfo. For example, x = 0.0123 gives (uint)12.3 = 12.
            ulong idX = (((uint)(v.x / MINDEVIATION)) & 0x1FFFFF);
            ulong idY = (((uint)(v.y / MINDEVIATION)) & 0x1FFFFF) << 21;
            ulong idZ = (((uint)(v.z / MINDEVIATION)) & 0x1FFFFF) << 42;
            ulong key = idX | idY | idZ;
            EdgePos pair;

            // Vertices whose frame-0 position hits a seam key are recorded, so every frame can
            // force their normal and tangent to the shared seam values.
            if (m_aryEdgeInfo.TryGetValue(key, out pair))
            {
                mapAddInfoIndex.Add(i);
                listAddEdgeInfo.Add(pair);
            }
        }

        newMesh.vertices = aryOldVertices;
        // Normals and tangents are recomputed for the base pose; the loop below then overwrites
        // seam vertices with the stored values so neighbouring parts agree.
        newMesh.RecalculateNormals();
        newMesh.RecalculateTangents();

        Vector3[] aryOldNoraml = newMesh.normals;
        Vector4[] aryOldTangent = newMesh.tangents;

        for (int i = 0; i != listAddEdgeInfo.Count; ++i)
        {
            aryOldNoraml[mapAddInfoIndex[i]] = listAddEdgeInfo[i].m_vNormal;
            aryOldTangent[mapAddInfoIndex[i]] = listAddEdgeInfo[i].m_vTangent;
        }

        Vector3[] newNormal2 = new Vector3[newMesh.vertexCount];
        Vector3[] newTangent2 = new Vector3[newMesh.vertexCount];
        Vector3[] newBitangent = new Vector3[newMesh.vertexCount];
        Vector3[] newVertices2 = new Vector3[newMesh.vertexCount];

        // Frame 0 is the base, so frames 1 to nCount-1 each add one blend shape frame. With nCount
        // 1, no blend shapes are created.
        for (int i = 1; i < nCount; ++i)
        {
            // With 500 source vertices, frame 2 starts at 2*500*3 = 3000 in aryData.
            int idxOffset = i * nOrgVertexCount * 3;
            for (int j = 0, nCountJ = newMesh.vertexCount; j != nCountJ; ++j)
            {
                int orgIdx = idxOffset + mapNew2Org[j] * 3;
                newVertices2[j].x = aryData[orgIdx];
                newVertices2[j].y = aryData[orgIdx + 1];
                newVertices2[j].z = aryData[orgIdx + 2];
            }
            newMesh.vertices = newVertices2;
            // Each frame's normals are recalculated, then the same seam overrides are applied
            // before taking the difference.
            newMesh.RecalculateNormals();
            newMesh.RecalculateTangents();
            Vector3[] newNormal1 = newMesh.normals;
            Vector4[] newTangent1 = newMesh.tangents;

            for (int j = 0; j != listAddEdgeInfo.Count; ++j)
            {
                newNormal1[mapAddInfoIndex[j]] = listAddEdgeInfo[j].m_vNormal;
                newTangent1[mapAddInfoIndex[j]] = listAddEdgeInfo[j].m_vTangent;
            }

            for (int j = 0, nCountJ = newMesh.vertexCount; j != nCountJ; ++j)
            {
                // Blend shape frames store differences from the base pose, so newBitangent here
                // receives position deltas.
                newBitangent[j] = newVertices2[j] - aryOldVertices[j];
                newNormal2[j] = newNormal1[j] - aryOldNoraml[j];
                // Subtracting the Vector4 tangents and storing the result in a Vector3 drops the w
                // component.
                newTangent2[j] = newTangent1[j] - aryOldTangent[j];
            }

            // Frames are named from the part name and frame index, with full effect at weight 100.
            // For example, the head's first added frame is "headbs.bs1".
            newMesh.AddBlendShapeFrame(string.Format("{0}bs.bs{1}", name, i), 100.0f, newBitangent, newNormal2, newTangent2);
        }

        // The mesh still holds the last frame's vertices and recomputed normals, so the base pose
        // and seam-adjusted normals and tangents are written back.
        newMesh.vertices = aryOldVertices;
        newMesh.normals = aryOldNoraml;
        newMesh.tangents = aryOldTangent;

        if (name == HEAD_NAME)
        {
            // These landmarks use the same Pinker_Index vertices as origin_feature_pos, taken from
            // the new base pose, so the two arrays pair up index by index.
            update_feature_pos = new Vector3[bsGenerator.Pinker_Index.Length];
            for (int i = 0; i != update_feature_pos.Length; ++i)
            {
                update_feature_pos[i] = aryOldVertices[bsGenerator.Pinker_Index[i]];
            }
        }
        else if (name == EYEL_NAME)
        {
            update_feature_pos_eyes = new Vector3[bsGenerator.Feature_eyeL.Length];
            for (int i = 0; i != update_feature_pos_eyes.Length; ++i)
            {
                update_feature_pos_eyes[i] = aryOldVertices[bsGenerator.Feature_eyeL[i]];
            }
        }
        skinnedMeshRender.sharedMesh = newMesh;
        skinnedMeshRender.enabled = true;

        // Only this path reports true; every failure path above returns right after reporting
        // false.
        callback(true);
    }


    /// <summary>
    /// 五官位置匹配
    /// </summary>
    private void FeatureAdapt()
    {
        // Both head landmark sets are needed; without them nothing is moved or scaled.
        if (origin_feature_pos == null || update_feature_pos == null)
        {
            return;
        }
        // Runs at most once per instance, because a computed ratio is never -1.
        if (scale_of_feature_pos != -1)
        {
            return;
        }

        float ori = Vector3.Distance(origin_feature_pos[0], origin_feature_pos[1]);
        float cur = Vector3.Distance(update_feature_pos[0], update_feature_pos[1]);

        // The scale is the ratio of the distance between head landmarks 0 and 1 after the data to
        // the same distance before it. For example, 0.12 before and 0.132 after gives 1.1.
        scale_of_feature_pos = cur / ori;

        // If the distance is unchanged, no bones move, but the pupil scale below is still set.
        if (scale_of_feature_pos != 1)
        {
            var trans_dis = update_feature_pos[0] - origin_feature_pos[0];
            // The earrings follow the shift of landmark 0 and the glasses follow landmark 1, with
            // the partner bone's X mirrored. Transform.Translate uses the bone's local axes by
            // default.
            m_mapBones[BONE_earrings_L].Translate(trans_dis);
            trans_dis.x *= -1;
            m_mapBones[BONE_earrings_R].Translate(trans_dis);
            trans_dis = update_feature_pos[1] - origin_feature_pos[1];
            m_mapBones[BONE_glasses_R].Translate(trans_dis);
            trans_dis.x *= -1;
            m_mapBones[BONE_glasses_L].Translate(trans_dis);

            trans_dis = update_feature_pos[3] - origin_feature_pos[3];
            // glasses_Z follows landmark 3 with no sideways shift, and its current local scale is
            // multiplied by the same ratio.
            trans_dis.x = 0;
            m_mapBones[BONE_glasses_z].Translate(trans_dis);
            var scale = m_mapBones[BONE_glasses_z].localScale;
            m_mapBones[BONE_glasses_z].localScale = scale * scale_of_feature_pos;
        }

        // Pupil spacing is the squared distance between eye landmarks 2 and 3 divided by the
        // squared distance between head landmarks 6 and 8, which measures it relative to face
        // width. The eye arrays come from the left-eye load.
        var pupil_dis_new = (update_feature_pos_eyes[3] - update_feature_pos_eyes[2]).sqrMagnitude / (update_feature_pos[8] - update_feature_pos[6]).sqrMagnitude;
        var pupil_dis_org = (origin_feature_pos_eyes[3] - origin_feature_pos_eyes[2]).sqrMagnitude / (origin_feature_pos[8] - origin_feature_pos[6]).sqrMagnitude;

        float drector_magnification = 1.6f;//经验系数
        // The ratio of new to original squared spacing is multiplied by the fixed 1.6; a ratio of
        // 1.0 gives 1.6.
        var result = (pupil_dis_new / pupil_dis_org) * drector_magnification;

        configData.SetPupilScale(result);

        // The role's data is set from configData.pupil_scale as stored after the call, not from
        // result directly.
        roleController.role.roleData.SetPupilScale(configData.pupil_scale);
    }

    /// <summary>
    /// 寻找
    /// </summary>
    private SkinnedMeshRenderer FindSMR(string name)
    {
        // Linear search by GameObject name over the parts registered by LoadBlendShape; it returns
        // the first match or null.
        for (int i = 0; i != m_listSkinRenderMesh.Count; ++i)
        {
            if (m_listSkinRenderMesh[i].name == name)
            {
                return m_listSkinRenderMesh[i];
            }
        }
        return null;
    }

    /// <summary>
    /// 计算权重顶点的顶点对应表
    /// </summary>
    /// <param name="aryNewVertex"></param>
    /// <param name="nOrgVertexCount"></param>
    /// <returns></returns>
    private int[] CalculateModelVMap(Vector3[] aryNewVertex, int nOrgVertexCount)
    {
        // A mesh with fewer vertices than one data frame yields null, which LoadBlendShape treats
        // as failure.
        if (aryNewVertex.Length < nOrgVertexCount)
        {
            return null;
        }
        int nCount = aryNewVertex.Length;
        int[] mapNew2Org = new int[aryNewVertex.Length];

        //旧顶点映射表
        for (int i = 0; i != nOrgVertexCount; ++i)
        {
            // The first nOrgVertexCount mesh vertices are taken to be the source vertices, in the
            // same order.
            mapNew2Org[i] = i;
        }
        //新顶点映射表
        for (int i = nOrgVertexCount; i != nCount; ++i)
        {
            Vector3 vP = aryNewVertex[i];
            // Each extra vertex is matched to the first source vertex within 0.001 on every axis,
            // at a cost of extras × source comparisons. An extra with no match keeps the default 0
            // and so maps to source vertex 0.
            for (int idxNewOld = 0; idxNewOld != nOrgVertexCount; ++idxNewOld)
            {
                Vector3 vT = aryNewVertex[idxNewOld];
                if (Mathf.Abs(vP.x - vT.x) < MINDEVIATION &&
                    Mathf.Abs(vP.y - vT.y) < MINDEVIATION &&
                    Mathf.Abs(vP.z - vT.z) < MINDEVIATION)
                {
                    mapNew2Org[i] = idxNewOld;
                    break;
                }
            }
        }
        return mapNew2Org;
    }

    /// <summary>
    /// 计算边缘数据
    /// </summary>
    /// <param name="listSkinMeshRenderer"></param>
    private void BuildEdgeInfo(SkinnedMeshRenderer[] listSkinMeshRenderer)
    {
        // Each entry, keyed by quantised position, holds the summed normal and tangent and the
        // list of distinct meshes that contributed.
        Dictionary<ulong, KeyValuePair<EdgePos, List<Mesh>>> tempAryEdgeInfo = new Dictionary<ulong, KeyValuePair<EdgePos, List<Mesh>>>();
        {
            for (int i = 0; i != listSkinMeshRenderer.Length; ++i)
            {
                SkinnedMeshRenderer skinnedMeshRenderer = listSkinMeshRenderer[i];
                Mesh mesh = skinnedMeshRenderer.sharedMesh;

                if (mesh == null)
                {
                    continue;
                }

                Vector3[] aryVertex = skinnedMeshRenderer.sharedMesh.vertices;
                Vector3[] aryNormal = skinnedMeshRenderer.sharedMesh.normals;
                Vector4[] aryTangent = skinnedMeshRenderer.sharedMesh.tangents;

                for (int k = 0; k != aryVertex.Length; ++k)
                {
                    Vector3 v = aryVertex[k];
                    ulong idX = (((uint)(v.x / MINDEVIATION)) & 0x1FFFFF);
                    ulong idY = (((uint)(v.y / MINDEVIATION)) & 0x1FFFFF) << 21;
                    ulong idZ = (((uint)(v.z / MINDEVIATION)) & 0x1FFFFF) << 42;
                    ulong key = idX | idY | idZ;
                    KeyValuePair<EdgePos, List<Mesh>> pair;
                    // The first sighting of a position creates an entry seeded with that vertex's
                    // normal and tangent.
                    if (!tempAryEdgeInfo.TryGetValue(key, out pair))
                    {
                        EdgePos edgePos = new EdgePos();

                        List<Mesh> sbmList = new List<Mesh>();

                        sbmList.Add(skinnedMeshRenderer.sharedMesh);
                        edgePos.m_vNormal = aryNormal[k];
                        edgePos.m_vTangent = aryTangent[k];
                        pair = new KeyValuePair<EdgePos, List<Mesh>>(edgePos, sbmList);
                        tempAryEdgeInfo.Add(key, pair);
                    }
                    else
                    {
                        // Only the first vertex from each mesh at a key adds in, so duplicates
                        // inside one mesh are not counted twice. EdgePos is a class, so += updates
                        // the stored entry in place.
                        if (pair.Value.IndexOf(mesh) < 0)
                        {
                            EdgePos edgePos = pair.Key;
                            // Sums are stored without normalising; two meshes each contributing
                            // (0,1,0) leave (0,2,0).
                            edgePos.m_vNormal += aryNormal[k];
                            edgePos.m_vTangent += aryTangent[k];
                            pair.Value.Add(mesh);
                        }
                    }
                }
            }
        }

        // Clearing first means a rebuild drops seams from an earlier call.
        m_aryEdgeInfo.Clear();
        foreach (var kv in tempAryEdgeInfo)
        {
            // Only positions seen in at least two distinct meshes are kept; these are the seams.
            if (kv.Value.Value.Count != 1)
            {
                m_aryEdgeInfo.Add(kv.Key, kv.Value.Key);
            }
        }
    }


    /// <summary>
    /// 应用到模型上
    /// </summary>
    /// <param name="skinnedMeshRenderer"></param>
    private void ApplyEdgeInfo(SkinnedMeshRenderer skinnedMeshRenderer)
    {
        Mesh curMesh = skinnedMeshRenderer.sharedMesh;
        if (curMesh == null)
        {
            return;
        }
        Vector3[] aryVertex = curMesh.vertices;
        Vector3[] aryNormal = curMesh.normals;
        Vector4[] aryTangent = curMesh.tangents;
        {
            int nVertexCount = curMesh.vertexCount;
            for (int k = 0; k != nVertexCount; ++k)
            {
                Vector3 v = aryVertex[k];
                ulong idX = (((uint)(v.x / MINDEVIATION)) & 0x1FFFFF);
                ulong idY = (((uint)(v.y / MINDEVIATION)) & 0x1FFFFF) << 21;
                ulong idZ = (((uint)(v.z / MINDEVIATION)) & 0x1FFFFF) << 42;
                ulong key = idX | idY | idZ;
                EdgePos pPair;
                if (m_aryEdgeInfo.TryGetValue(key, out pPair))
                {
                    // Seam vertices receive the summed normal and tangent from BuildEdgeInfo.
                    aryNormal[k] = pPair.m_vNormal;
                    aryTangent[k] = pPair.m_vTangent;
                }
            }
        }
        BoneWeight[] boneWeights = curMesh.boneWeights;
        int[] triangles = curMesh.triangles;
        Vector2[] uv = curMesh.uv;
        // A fresh Mesh is built from the arrays instead of editing curMesh. Only the channels
        // listed here, plus bindposes and bounds, are copied, so blend shapes and extra UV sets of
        // curMesh are not carried over.
        Mesh newMesh = new Mesh();
        newMesh.indexFormat = curMesh.indexFormat;
        newMesh.vertices = aryVertex;
        newMesh.normals = aryNormal;
        newMesh.tangents = aryTangent;
        newMesh.boneWeights = boneWeights;
        newMesh.triangles = triangles;
        newMesh.uv = uv;

        newMesh.bindposes = curMesh.bindposes;
        newMesh.bounds = curMesh.bounds;

        skinnedMeshRenderer.sharedMesh = newMesh;

        if (m_listMeshTriangles == null)
        {
            return;
        }

        string name = skinnedMeshRenderer.gameObject.name;
        if (name == HEAD_NAME || name == TOOTH_NAME
            || name == EYEL_NAME || name == EYER_NAME)
        {
            // The four built parts are recorded only by name with null data. A repeated name
            // overwrites the earlier entry.
            m_listMeshTriangles[name] = null;
            return;
        }
        else
        {
            // Other names drop any earlier entry first, so the Add below never meets a duplicate
            // key.
            m_listMeshTriangles.Remove(name);
        }
        Vertexs vertexs = new Vertexs();
        vertexs.m_vPosition = aryVertex;
        vertexs.m_vNormal = aryNormal;
        vertexs.m_vTangent = aryTangent;
        vertexs.m_vUV = uv;
        vertexs.m_vBoneWeight = boneWeights;
        vertexs.m_aryIndex = triangles;
        // The map gets one zero-filled slot per vertex.
        vertexs.m_aryVertexMap = new int[aryVertex.Length];
        m_listMeshTriangles.Add(name, vertexs);
    }

    #endregion

    #region InnerClass
    /// <summary>
    /// 头点的部分数据
    /// </summary>
    private class EdgePos
    {
        /// <summary>
        /// Summed normal and tangent for one seam position, shared by reference between the
        /// temporary and final dictionaries.
        /// </summary>
        public Vector3 m_vNormal;
        public Vector4 m_vTangent;
    }

    /// <summary>
    /// 顶点数据
    /// </summary>
    private class Vertexs
    {
        /// <summary>
        /// Holds the arrays ApplyEdgeInfo assigned to the new mesh, stored under the GameObject
        /// name in m_listMeshTriangles.
        /// </summary>
        public int[] m_aryIndex;
        public int[] m_aryVertexMap;
        public Vector3[] m_vPosition;
        public Vector3[] m_vNormal;
        public Vector4[] m_vTangent;
        public Vector2[] m_vUV;
        public BoneWeight[] m_vBoneWeight;
    }


    #endregion

}
