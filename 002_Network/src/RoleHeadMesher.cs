/*
 * Builds runtime blend shapes for four character parts (head, teeth, left eye, right eye) from
 * flat float arrays of per-frame vertex positions. A build first runs a seam pass: it finds
 * positions shared by two or more of these parts, sums their normals and tangents, and gives each
 * part a fresh mesh copy that uses those sums. The per-part loaders reuse the same seam table so
 * joins shade alike in every frame. Each loader writes the base frame into a mesh copy, adds one
 * blend-shape frame per further frame and swaps the copy in. When all four parts succeed,
 * accessory bones and pupil scale are adjusted from feature points taken before and after the
 * build, and separately, slider weights in -1..1 are mapped to and from stored blend-shape values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BraneRex;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class RoleHeadMesher : MonoBehaviour
{
    /// <summary>
    /// Starts as END, so a first request for any other mode builds; it holds the requested mode
    /// while that build runs.
    /// </summary>
    public BSGeneratorMode lastMode { get; private set; } = BSGeneratorMode.END;
    public delegate void BoolDelegate(bool data);
    public delegate void VoidDelegate();
    /// <summary>
    /// One-shot listener: BuildBlendShape calls it with loadFinished when a build ends and then
    /// clears it, so it must be set again for each build.
    /// </summary>
    public BoolDelegate onLoadFinished;
    /// <summary>
    /// Per-part mesh data keyed by GameObject name; the four built parts are stored with a null
    /// value.
    /// </summary>
    private Dictionary<string, Vertexs> m_listMeshTriangles = new Dictionary<string, Vertexs>();
    /// <summary>
    /// Seam table mapping a position hash to the summed normal and tangent of the parts that have a
    /// vertex in that cell; only cells reached by two or more parts are kept.
    /// </summary>
    private Dictionary<ulong, EdgePos> m_aryEdgeInfo = new Dictionary<ulong, EdgePos>();

    /// <summary>
    /// Cell size of the position hash: each coordinate is divided by it and truncated, so 0.0123
    /// falls in cell 12.
    /// </summary>
    private const float MIN_FACE_LENGTH = 0.001f;

    private RolePresenter rolePresenter;
    /// <summary>
    /// The origin pair holds head and left-eye feature points read from the part meshes before a
    /// build; the update pair holds the same indices read from the built base frame, and
    /// FeatureAdapt compares the two.
    /// </summary>
    private Vector3[] origin_feature_pos;
    private Vector3[] origin_feature_pos_eyes;
    private Vector3[] update_feature_pos;
    private Vector3[] update_feature_pos_eyes;
    /// <summary>
    /// True only after all four parts were built and FeatureAdapt ran; cleared at the start of
    /// every build.
    /// </summary>
    public bool loadFinished { get; protected set; }
    /// <summary>
    /// Binds the presenter once; later calls are ignored even with another presenter. It must run
    /// before GeneratorHeadMeshAsync, since every build step reads the presenter.
    /// </summary>
    public void InitData(RolePresenter rolePresenter)
    {
        if (this.rolePresenter != null)
        {
            return;
        }
        this.rolePresenter = rolePresenter;
    }

    //生成BlendShapeAvatar
    public IEnumerator GeneratorHeadMeshAsync(BSGeneratorMode mode, System.Action<bool> callback = null, bool force = false)
    {
        DebugE.LogError("GeneratorHeadMeshAsync: " + force);
        // A repeat request for the mode already built reports success at once without rebuilding;
        // force skips this check.
        if (lastMode == mode && !force)
        {
            callback?.Invoke(true);
            yield break;
        }
        lastMode = mode;
        // Both tables are replaced rather than reused because BuildEdgeInfo and ApplyEdgeInfo fill
        // them with Dictionary.Add, which would throw on keys a previous build left behind.
        m_listMeshTriangles = new Dictionary<string, Vertexs>();
        m_aryEdgeInfo = new Dictionary<ulong, EdgePos>();
        // The data set follows the presenter's current mode: facepup arrays with the facepup frame
        // count, otherwise expression arrays with the expression count.
        if (rolePresenter.mode == BSGeneratorMode.ElnoriaFacepup)
        {
            float[] aryFaceData = rolePresenter.bsGenerator.GetFacepupBlendShapeData(BlendShapeType.Face);
            float[] aryToothData = rolePresenter.bsGenerator.GetFacepupBlendShapeData(BlendShapeType.Tooth);
            float[] aryEyeLData = rolePresenter.bsGenerator.GetFacepupBlendShapeData(BlendShapeType.EyeL);
            float[] aryEyeRData = rolePresenter.bsGenerator.GetFacepupBlendShapeData(BlendShapeType.EyeR);
            yield return StartCoroutine(InitThisAvatarAsync(rolePresenter.bsGenerator.Faceup_Blendshape_Count, aryFaceData, aryToothData, aryEyeLData, aryEyeRData, callback));
        }
        else
        {
            float[] aryFaceData = rolePresenter.bsGenerator.GetExpressionBlendShapeData(BlendShapeType.Face);
            float[] aryToothData = rolePresenter.bsGenerator.GetExpressionBlendShapeData(BlendShapeType.Tooth);
            float[] aryEyeLData = rolePresenter.bsGenerator.GetExpressionBlendShapeData(BlendShapeType.EyeL);
            float[] aryEyeRData = rolePresenter.bsGenerator.GetExpressionBlendShapeData(BlendShapeType.EyeR);
            yield return StartCoroutine(InitThisAvatarAsync(rolePresenter.bsGenerator.Expression_Blendshape_Count, aryFaceData, aryToothData, aryEyeLData, aryEyeRData, callback));
        }
        // A failed build keeps no mode, so the next request for it builds again.
        if (!loadFinished)
        {
            lastMode = BSGeneratorMode.END;
        }
    }

    //生成形象资源
    IEnumerator InitThisAvatarAsync(int nCount, float[] aryFaceData, float[] aryToothData, float[] aryEyeLData, float[] aryEyeRData, System.Action<bool> callback = null)
    {
        // Cleared first so that any early exit below leaves the build marked as failed.
        loadFinished = false;
        SkinnedMeshRenderer[] listSkinnedMeshRenderer = new SkinnedMeshRenderer[] { rolePresenter.head_smr, rolePresenter.eyeL_smr, rolePresenter.eyeR_smr, rolePresenter.tooth_smr };
        // The seam table is built from all four parts before any of them is rewritten, because
        // ApplyEdgeInfo replaces each renderer's mesh.
        BuildEdgeInfo(listSkinnedMeshRenderer);
        for (int i = 0; i < listSkinnedMeshRenderer.Length; i++)
        {
            // Each part gets a new mesh copy carrying the summed seam normals and tangents; this
            // happens even when a check below then fails.
            ApplyEdgeInfo(listSkinnedMeshRenderer[i]);
        }

        // A missing array ends the build with callback(false); onLoadFinished is not called on
        // this path and keeps its listener.
        if (aryFaceData == null)
        {
            DebugE.LogError("aryFaceData 为空！");
            callback?.Invoke(false);
            yield break;
        }

        if (aryToothData == null)
        {
            DebugE.LogError("aryToothData 为空！");
            callback?.Invoke(false);
            yield break;
        }

        if (aryEyeLData == null)
        {
            DebugE.LogError("aryEyeLData 为空！");
            callback?.Invoke(false);
            yield break;
        }

        if (aryEyeRData == null)
        {
            DebugE.LogError("aryEyeRData 为空！");
            callback?.Invoke(false);
            yield break;
        }

        yield return StartCoroutine(BuildBlendShape(nCount, aryFaceData, aryToothData, aryEyeLData, aryEyeRData, callback));
    }

    //应用面部捏脸数据
    public void ApplyFaceupOptionOfBS(FaceupOption option, float weight)
    {
        // Each option lists one or two blend-shape indices; a negative entry means that index runs
        // the other way, and its absolute value is the index.
        int[] data = RoleEntity.bs_option_data[option];
        if (data == null)
        {
            return;
        }
        // The slider weight is kept in -1..1.
        weight = Mathf.Clamp(weight, -1, 1);
        // With one index, the weight maps linearly onto 0..1 with weight 0 at 0.5: weight 0.4
        // gives 0.7, or 0.3 for a negative entry.
        if (data.Length == 1)
        {
            int index = 0;
            float value = 0;
            index = Mathf.Abs(data[0]);
            if (data[0] >= 0)
            {
                value = weight / 2 + 0.5F;
            }
            else
            {
                value = 0.5F - weight / 2;
            }

            rolePresenter.runtimeRoleData.base_face_bs[index] = value;
            rolePresenter.roleRender.UpdateExpression(index, value);
        }
        else if (data.Length == 2)
        {
            // With two indices the range is split. Positive weights drive the second index while
            // the first is held at its end value (1, or 0 for a negative entry); negative weights
            // drive the first while the second rests at 0 (or 1). Weight -0.25 with both entries
            // positive gives 0.75 and 0.
            int index1 = Mathf.Abs(data[0]);
            int index2 = Mathf.Abs(data[1]);

            float value1 = 0;
            float value2 = 0;
            if (weight >= 0)
            {
                if (data[0] >= 0)
                {
                    value1 = 1;
                }
                else
                {
                    value1 = 0;
                }
                if (data[1] >= 0)
                {
                    value2 = weight;
                }
                else
                {
                    value2 = 1 - weight;
                }
            }
            else
            {
                if (data[1] >= 0)
                {
                    value2 = 0;
                }
                else
                {
                    value2 = 1;
                }
                if (data[0] >= 0)
                {
                    value1 = 1 + weight;
                }
                else
                {
                    value1 = -weight;
                }
            }
            // These stored values are what GetBSWeightByFaceupOption reads back, and
            // UpdateExpression shows them on the model.
            rolePresenter.runtimeRoleData.base_face_bs[index1] = value1;
            rolePresenter.runtimeRoleData.base_face_bs[index2] = value2;

            rolePresenter.roleRender.UpdateExpression(index1, value1);
            rolePresenter.roleRender.UpdateExpression(index2, value2);
        }

    }

    /// <summary>
    /// Inverse of ApplyFaceupOptionOfBS, rebuilding the slider weight from stored values. An
    /// unknown option logs and returns 0, as does an entry list whose length is neither one nor
    /// two.
    /// </summary>
    public float GetBSWeightByFaceupOption(FaceupOption option)
    {
        if (!RoleEntity.bs_option_data.ContainsKey(option))
        {
            DebugE.LogError("GetBSWeightByFaceupOption的option错误: " + option);
            return 0;
        }
        int[] data = RoleEntity.bs_option_data[option];
        if (data.Length == 1)
        {
            // A stored 0.7 gives 0.4 for a positive entry and -0.4 for a negative one.
            float value = rolePresenter.runtimeRoleData.base_face_bs[Mathf.Abs(data[0])];

            if (data[0] >= 0)
            {
                return value * 2 - 1;
            }
            else
            {
                return (1 - value) * 2 - 1;
            }

        }
        else if (data.Length == 2)
        {
            float value1 = rolePresenter.runtimeRoleData.base_face_bs[Mathf.Abs(data[0])];
            float value2 = rolePresenter.runtimeRoleData.base_face_bs[Mathf.Abs(data[1])];

            // If the first index has moved off its rest value (1 for a positive entry, 0 for a
            // negative one), the weight was negative and is read from it, so 0.75 gives -0.25;
            // otherwise it is read from the second index.
            if (((data[0] > 0 && value1 != 1) || (data[0] < 0 && value1 != 0)))
            {
                if (data[0] >= 0)
                {
                    return value1 - 1;
                }
                else
                {
                    return -value1;
                }

            }
            else
            {
                if (data[1] >= 0)
                {
                    return value2;
                }
                else
                {
                    return 1 - value2;
                }
            }
        }
        return 0;
    }

    void ResetAndRotateAround(Transform t, Quaternion rot)
    {
        t.localRotation = Quaternion.identity;
        Quaternion rot_orign = t.rotation;
        t.rotation *= Quaternion.Inverse(rot_orign) * rot * rot_orign;
    }

    IEnumerator BuildBlendShape(int nCount, float[] aryFaceData, float[] aryToothData, float[] aryEyeLData, float[] aryEyeRData, Action<bool> callback)
    {
        // Starts one loader per part. Each callback counts itself in and clears done on failure,
        // so one failed part fails the whole build.
        int doneCount = 0;
        bool done = true;
        StartCoroutine(LoadBlendShape(aryFaceData, nCount, HeadBlendShapeType.head, rolePresenter.head_smr, (suc) =>
        {
            if (!suc)
            {
                done = false;
            }
            doneCount++;
        }));
        StartCoroutine(LoadBlendShape(aryToothData, nCount, HeadBlendShapeType.tooth, rolePresenter.tooth_smr, (suc) =>
        {
            if (!suc)
            {
                done = false;
            }
            doneCount++;
        }));
        StartCoroutine(LoadBlendShape(aryEyeLData, nCount, HeadBlendShapeType.eyeL, rolePresenter.eyeL_smr, (suc) =>
        {
            if (!suc)
            {
                done = false;
            }
            doneCount++;
        }));
        StartCoroutine(LoadBlendShape(aryEyeRData, nCount, HeadBlendShapeType.eyeR, rolePresenter.eyeR_smr, (suc) =>
        {
            if (!suc)
            {
                done = false;
            }
            doneCount++;
        }));
        // The wait ends only once all four callbacks have counted themselves in.
        yield return new WaitUntil(() => { return doneCount == 4; });
        if (!done)
        {
            DebugE.LogError("建立人脸失败");
            loadFinished = false;
        }
        else
        {
            // FeatureAdapt needs feature points from both the head and the left eye, so it runs
            // only after every part has loaded.
            FeatureAdapt();
            loadFinished = true;
        }
        // The caller's callback fires before the one-shot listener.
        callback?.Invoke(done);
        if (onLoadFinished != null)
        {
            onLoadFinished(loadFinished);
            onLoadFinished = null;
        }

    }

    /// <summary>
    ///  生成BlendShape
    /// </summary>
    /// <param name="aryData"></param>
    /// <param name="nCount"></param>
    IEnumerator LoadBlendShape(float[] aryData, int nCount, HeadBlendShapeType bsType, SkinnedMeshRenderer skinnedMeshRender, Action<bool> callback)
    {
        // Every return path below calls callback exactly once, which BuildBlendShape's counter
        // relies on.
        string name = bsType.convertToString();//部位名字
        if (skinnedMeshRender == null)
        {
            DebugE.LogError(string.Format("加载{0} blendshape时,skinnedMeshRender 为空", name));
            callback(false);
            yield break;
        }
        //隐藏mesh来避免生成蒙皮时发生卡顿，后续显示出来
        skinnedMeshRender.enabled = false;

        //取得缩放过的模型特征点
        if (bsType == HeadBlendShapeType.head)
        {
            // Feature points are read from the mesh still on the renderer, before this build's
            // shape is written.
            origin_feature_pos = AvatarBuilder.GetFeaturePosition(skinnedMeshRender.sharedMesh, rolePresenter.bsGenerator.Pinker_Index);
        }
        else if (bsType == HeadBlendShapeType.eyeL)
        {
            origin_feature_pos_eyes = AvatarBuilder.GetFeaturePosition(skinnedMeshRender.sharedMesh, rolePresenter.bsGenerator.Feature_eyeL);
        }

        //获取模型的拷贝
        Mesh mesh = Instantiate(skinnedMeshRender.sharedMesh);
        // A part with its own meshCopy supplies the starting vertices, normals and triangles
        // instead of the renderer's mesh.
        OneRolePart part = skinnedMeshRender.GetComponent<OneRolePart>();
        if (part != null && part.meshCopy != null)
        {
            mesh.vertices = (Vector3[])part.meshCopy.vertices.Clone();
            mesh.normals = (Vector3[])part.meshCopy.normals.Clone();
            mesh.triangles = (int[])part.meshCopy.triangles.Clone();
        }

        Vector3[] vNormal;
        Vector4[] vTangent;
        Vector3[] aryNewVertexPos = mesh.vertices;
        // aryData holds nCount frames back to back, three floats per original vertex; frame 0 is
        // the base shape. For example, nCount 3 and 1000 original vertices give 9000 floats. An
        // nCount of 0 throws here.
        int nOrgVertexCount = aryData.Length / 3 / nCount;
        // Mesh vertex i reads data vertex mapNew2Org[i]; the map is null when the mesh has fewer
        // vertices than the data, which fails this part.
        int[] mapNew2Org = CalculateModelVMap(aryNewVertexPos, nOrgVertexCount);
        if (mapNew2Org == null)
        {
            skinnedMeshRender.enabled = true;
            DebugE.LogError("mapNew2Org 为空:" + name);
            callback(false);
            yield break;
        }
        // Blend shapes carried over by the copy are dropped, so only the frames added below
        // remain.
        mesh.ClearBlendShapes();
        List<EdgePos> listUpdateEdge = new List<EdgePos>();
        List<int> listIndex = new List<int>();
        float[] aryTempData = aryData;
        int nVertex = mesh.vertexCount;
        //根据BlendShapeData,构建脸部模型MorphData:fir
        for (int i = 0; i < nVertex; i++)
        {
            int pos = mapNew2Org[i] * 3;
            aryNewVertexPos[i].x = aryTempData[pos];
            aryNewVertexPos[i].y = aryTempData[pos + 1];
            aryNewVertexPos[i].z = aryTempData[pos + 2];

            Vector3 pos_hash = aryNewVertexPos[i];
            // Each coordinate is truncated to 0.001 cells, masked to 21 bits and packed with x in
            // bits 0-20, y in 21-41 and z in 42-62; the formula must match BuildEdgeInfo's exactly
            // or no seam vertex is found.
            ulong x_hash = ((uint)(pos_hash.x / MIN_FACE_LENGTH)) & 0x1FFFFF;
            ulong y_hash = ((uint)(pos_hash.y / MIN_FACE_LENGTH)) & 0x1FFFFF;
            ulong z_hash = ((uint)(pos_hash.z / MIN_FACE_LENGTH)) & 0x1FFFFF;
            ulong hash = x_hash | ((y_hash) << 21) | (z_hash << 42);

            // Seam membership is fixed here from base-frame positions and reused for every later
            // frame.
            if (m_aryEdgeInfo.TryGetValue(hash, out EdgePos value))
            {
                listIndex.Add(i);
                listUpdateEdge.Add(value);
            }
        }
        mesh.vertices = aryNewVertexPos;
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        vNormal = mesh.normals;
        vTangent = mesh.tangents;

        for (int i = 0; i < listUpdateEdge.Count; i++)
        {
            // Seam vertices take the summed seam normal and tangent instead of the recalculated
            // ones, so neighbouring parts shade alike along the join.
            vNormal[listIndex[i]] = listUpdateEdge[i].m_vNormal;
            vTangent[listIndex[i]] = listUpdateEdge[i].m_vTangent;
        }

        Vector3[] aryBlendshapeVertex = new Vector3[nVertex];
        Vector3[] aryBlendshapeVertexOffset = new Vector3[nVertex];
        Vector3[] aryBlendshapeNormalOffset = new Vector3[nVertex];
        Vector3[] aryBlendshapeTangentOffset = new Vector3[nVertex];


        // Frames start at 1 because frame 0 is the base shape written above; with nCount 1 no
        // blend shape is added.
        for (int i = 1; i < nCount; i++)
        {
            // 综合考虑不同表情，得到顶点position
            int nStart = i * nOrgVertexCount * 3;
            for (int j = 0; j < nVertex; j++)
            {
                int pos = nStart + mapNew2Org[j] * 3;
                aryBlendshapeVertex[j].x = aryTempData[pos];
                aryBlendshapeVertex[j].y = aryTempData[pos + 1];
                aryBlendshapeVertex[j].z = aryTempData[pos + 2];
            }
            mesh.vertices = aryBlendshapeVertex;
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            Vector3[] aryNewVertexNormal = mesh.normals;
            Vector4[] aryNewVertexTangent = mesh.tangents;
            for (int j = 0; j < listUpdateEdge.Count; j++)
            {
                // The same base seam normals are written into every frame, so seam vertices get
                // zero normal and tangent deltas and keep their base shading.
                aryNewVertexNormal[listIndex[j]] = listUpdateEdge[j].m_vNormal;
                aryNewVertexTangent[listIndex[j]] = listUpdateEdge[j].m_vTangent;
            }
            //计算顶点偏移
            for (int j = 0; j < nVertex; j++)
            {
                // Deltas are taken against the base frame and added as one frame at weight 100,
                // named from the part name and frame index; the tangent delta loses w when
                // converted to Vector3.
                aryBlendshapeVertexOffset[j] = aryBlendshapeVertex[j] - aryNewVertexPos[j];
                aryBlendshapeNormalOffset[j] = aryNewVertexNormal[j] - vNormal[j];
                aryBlendshapeTangentOffset[j] = aryNewVertexTangent[j] - vTangent[j];
            }
            // 增加Blendshape frame
            mesh.AddBlendShapeFrame(string.Format("{0}bs.bs{1}", name, i), 100f, aryBlendshapeVertexOffset, aryBlendshapeNormalOffset, aryBlendshapeTangentOffset);
        }
        // The mesh still holds the last frame's positions and recalculated normals, so the base
        // shape and seam-adjusted normals and tangents are written back.
        mesh.vertices = aryNewVertexPos;
        mesh.normals = vNormal;
        mesh.tangents = vTangent;

        if (bsType == HeadBlendShapeType.head)
        {
            update_feature_pos = new Vector3[rolePresenter.bsGenerator.Pinker_Index.Length];
            for (int i = 0; i < update_feature_pos.Length; i++)
            {
                // The post-build feature points use the same indices on the new base positions.
                update_feature_pos[i] = aryNewVertexPos[rolePresenter.bsGenerator.Pinker_Index[i]];
            }
        }
        else if (bsType == HeadBlendShapeType.eyeL)
        {
            update_feature_pos_eyes = new Vector3[rolePresenter.bsGenerator.Feature_eyeL.Length];
            for (int i = 0; i < update_feature_pos_eyes.Length; i++)
            {
                update_feature_pos_eyes[i] = aryNewVertexPos[rolePresenter.bsGenerator.Feature_eyeL[i]];
            }
        }

        // The mesh replaced here is the seam pass's copy made for this build.
        Destroy(skinnedMeshRender.sharedMesh);
        skinnedMeshRender.sharedMesh = mesh;

        //将隐藏的部位显示出来
        skinnedMeshRender.enabled = true;

        callback(true);
        yield break;
    }

    /// <summary>
    /// The sentinel -1 means FeatureAdapt has not run yet; once it is set, later builds skip the
    /// adjustment for the life of this component.
    /// </summary>
    float scale_of_feature_pos = -1;
    float scale_of_feature_pos_eyes = -1;

    void FeatureAdapt()
    {
        // Only the head point sets are checked here. Head points 0, 1, 3, 6 and 8 and eye points 2
        // and 3 are read.
        if (origin_feature_pos == null || update_feature_pos == null)
        {
            return;
        }
        if (scale_of_feature_pos != -1)
        {
            return;
        }
        // Ratio of the span between head points 0 and 1 after the build to the span before; 1.1
        // means that span grew by a tenth.
        float origin_dis = Vector3.Distance(origin_feature_pos[0], origin_feature_pos[1]);
        float update_dis = Vector3.Distance(update_feature_pos[0], update_feature_pos[1]);
        scale_of_feature_pos = update_dis / origin_dis;
        float linear_distance;
        float angular_displacement;
        float value;
        // Bones move only when the ratio is not exactly 1. Translate works in each bone's local
        // space, and the x component is negated for the mirrored side.
        if (scale_of_feature_pos != 1)
        {
            Vector3 dis = update_feature_pos[0] - origin_feature_pos[0];
            rolePresenter.earrings_L_bone.Translate(dis);
            dis.x *= -1;
            rolePresenter.earrings_R_bone.Translate(dis);

            //移动眼镜
            dis = update_feature_pos[1] - origin_feature_pos[1];
            rolePresenter.glasses_R_bone.Translate(dis);
            dis.x *= -1;
            rolePresenter.glasses_L_bone.Translate(dis);

            // The centre glasses bone follows point 3 with its x movement removed, and is scaled
            // by the same ratio.
            dis = update_feature_pos[3] - origin_feature_pos[3];
            dis.x = 0;
            rolePresenter.glasses_z_bone.Translate(dis);
            Vector3 boneScale = rolePresenter.glasses_z_bone.localScale;
            rolePresenter.glasses_z_bone.localScale = boneScale * scale_of_feature_pos;
        }

        float sqrMagnitude_feature_eyes = (update_feature_pos_eyes[3] - update_feature_pos_eyes[2]).sqrMagnitude;
        float sqrMagnitude_feature = (update_feature_pos[8] - update_feature_pos[6]).sqrMagnitude;

        float origin_sqrMagnitude_feature_eyes = (origin_feature_pos_eyes[3] - origin_feature_pos_eyes[2]).sqrMagnitude;
        float origin_sqrMagnitude_feature = (origin_feature_pos[8] - origin_feature_pos[6]).sqrMagnitude;

        // Pupil scale compares the squared eye span (eye points 2 to 3), taken relative to the
        // squared head span (points 6 to 8), after and before the build, then multiplies by 1.6.
        // An unchanged relative span gives 1.6; one that grew by a tenth gives a squared ratio of
        // 1.21 and a scale of 1.936.
        linear_distance = sqrMagnitude_feature_eyes / sqrMagnitude_feature;
        angular_displacement = origin_sqrMagnitude_feature_eyes / origin_sqrMagnitude_feature;
        value = 1.6f;
        float scale = linear_distance / angular_displacement * value;
        // The same scale goes to the role data, the suit and the synced presenter value.
        rolePresenter.runtimeRoleData.SetPupilScale(scale);
        rolePresenter.suituper.SetEyeScale(scale);
        rolePresenter.SyncSetPupilScale(scale);
    }

    /// <summary>
    /// 创建对应顶点之间的Index对应关系
    /// </summary>
    /// <param name="nOrgVertexCount"></param>
    /// <returns></returns>
    int[] CalculateModelVMap(Vector3[] aryNewVertex, int nOrgVertexCount)
    {
        // Returns null when the mesh has fewer vertices than the data. The first nOrgVertexCount
        // mesh vertices map to themselves, so they must follow the data's vertex order.
        if (aryNewVertex.Length < nOrgVertexCount)
        {
            return null;
        }

        int nNewVertexCount = aryNewVertex.Length;

        int[] aryVertexMap = new int[aryNewVertex.Length];

        // 先复制之前的顶点与新顶点之间的对应关系
        for (int i = 0; i < nOrgVertexCount; i++)
        {
            aryVertexMap[i] = i;
        }

        // Each extra vertex maps to the first original vertex within 0.001 on every axis, costing
        // extra times original comparisons; one with no match keeps the default entry 0.
        for (int i = nOrgVertexCount; i < nNewVertexCount; i++)
        {
            Vector3 vNewVertex = aryNewVertex[i];
            for (int j = 0; j < nOrgVertexCount; j++)
            {
                if (Mathf.Abs(vNewVertex.x - aryNewVertex[j].x) < 0.001f &&
                    Mathf.Abs(vNewVertex.y - aryNewVertex[j].y) < 0.001f &&
                    Mathf.Abs(vNewVertex.z - aryNewVertex[j].z) < 0.001f)
                {
                    aryVertexMap[i] = j;
                    break;
                }
            }
        }

        return aryVertexMap;
    }


    void BuildEdgeInfo(SkinnedMeshRenderer[] listSkinMeshRenderer)
    {
        // For each hash cell, this holds the running normal and tangent sums plus the meshes that
        // have contributed to them.
        Dictionary<ulong, KeyValuePair<EdgePos, List<Mesh>>> mapTempEdgeInfo = new Dictionary<ulong, KeyValuePair<EdgePos, List<Mesh>>>();
        foreach (var renderer in listSkinMeshRenderer)
        {
            Mesh mesh = renderer.sharedMesh;
            if (mesh == null)
            {
                continue;
            }
            Vector3[] aryVertices = renderer.sharedMesh.vertices;
            Vector3[] aryNormals = renderer.sharedMesh.normals;
            Vector4[] aryTangents = renderer.sharedMesh.tangents;
            for (int i = 0; i < aryVertices.Length; i++)
            {
                Vector3 pos_hash = aryVertices[i];
                ulong x_hash = ((uint)(pos_hash.x / MIN_FACE_LENGTH)) & 0x1FFFFF;
                ulong y_hash = ((uint)(pos_hash.y / MIN_FACE_LENGTH)) & 0x1FFFFF;
                ulong z_hash = ((uint)(pos_hash.z / MIN_FACE_LENGTH)) & 0x1FFFFF;
                ulong hash = x_hash | ((y_hash) << 21) | (z_hash << 42);
                // The first vertex in a cell seeds its sums. A vertex from another mesh adds to
                // them, while further vertices from a mesh already listed are ignored, so each
                // part counts once per cell. EdgePos is a class, so editing pos updates the stored
                // entry without reinserting the pair.
                if (!mapTempEdgeInfo.TryGetValue(hash, out KeyValuePair<EdgePos, List<Mesh>> value))
                {
                    EdgePos pos = new EdgePos();
                    List<Mesh> list = new List<Mesh>();
                    list.Add(renderer.sharedMesh);
                    pos.m_vNormal = aryNormals[i];
                    pos.m_vTangent = aryTangents[i];
                    value = new KeyValuePair<EdgePos, List<Mesh>>(pos, list);
                    mapTempEdgeInfo.Add(hash, value);
                }
                else if (value.Value.IndexOf(mesh) < 0)
                {
                    //相加法还可以
                    EdgePos pos = value.Key;

                    // The sums are stored as they are, without renormalising.
                    pos.m_vNormal = pos.m_vNormal + aryNormals[i];
                    pos.m_vTangent = pos.m_vTangent + aryTangents[i];

                    value.Value.Add(mesh);
                }
            }
        }

        foreach (var pair in mapTempEdgeInfo)
        {
            // Only cells shared by two or more meshes are seams.
            if (pair.Value.Value.Count != 1)
            {
                m_aryEdgeInfo.Add(pair.Key, pair.Value.Key);
            }
        }
    }


    /// <summary>
    /// Gives the renderer a new mesh built from the old mesh's arrays, with seam normals and
    /// tangents swapped in; the old mesh itself is left unchanged.
    /// </summary>
    void ApplyEdgeInfo(SkinnedMeshRenderer skinnedMeshRenderer)
    {
        Mesh mesh = skinnedMeshRenderer.sharedMesh;
        if (mesh == null)
        {
            return;
        }
        Vector3[] aryVertices = mesh.vertices;
        Vector3[] aryNormals = mesh.normals;
        Vector4[] aryTangents = mesh.tangents;
        int nVertex = mesh.vertexCount;
        for (int i = 0; i < nVertex; i++)
        {
            Vector3 pos_hash = aryVertices[i];
            ulong x_hash = ((uint)(pos_hash.x / MIN_FACE_LENGTH)) & 0x1FFFFF;
            ulong y_hash = ((uint)(pos_hash.y / MIN_FACE_LENGTH)) & 0x1FFFFF;
            ulong z_hash = ((uint)(pos_hash.z / MIN_FACE_LENGTH)) & 0x1FFFFF;
            ulong hash = x_hash | ((y_hash) << 21) | (z_hash << 42);

            if (m_aryEdgeInfo.TryGetValue(hash, out EdgePos value))
            {
                aryNormals[i] = value.m_vNormal;
                aryTangents[i] = value.m_vTangent;
            }
        }
        BoneWeight[] aryBoneWeight = mesh.boneWeights;
        int[] aryIndex = mesh.triangles;
        Vector2[] aryUV = mesh.uv;

        Mesh newMesh = new Mesh();
        //从Unity2017.3开始提供此方法以支持大于65535个顶点mesh
        newMesh.indexFormat = mesh.indexFormat;
        newMesh.vertices = aryVertices;
        newMesh.normals = aryNormals;
        newMesh.tangents = aryTangents;
        newMesh.boneWeights = aryBoneWeight;
        newMesh.triangles = aryIndex;
        newMesh.uv = aryUV;
        newMesh.bindposes = mesh.bindposes;
        // Bounds are copied so culling matches the source mesh.
        newMesh.bounds = mesh.bounds;

        skinnedMeshRenderer.sharedMesh = newMesh;


        if (m_listMeshTriangles == null)
        {
            return;
        }

        //将除了脸部以外的所有部件数偶缩减成Vertexs类型，用于后续粒子生成
        string name = skinnedMeshRenderer.gameObject.name;

        // The four built parts are recorded with no data. Any other renderer's arrays are stored
        // under its name, with Remove first so a repeated name replaces the entry instead of
        // making Add throw.
        if (name == rolePresenter.head_smr.name || name == rolePresenter.tooth_smr.name || name == rolePresenter.eyeL_smr.name || name == rolePresenter.eyeR_smr.name)
        {
            m_listMeshTriangles.Add(name, null);
        }
        else
        {
            m_listMeshTriangles.Remove(name);
            Vertexs vertex = new Vertexs();
            vertex.m_vPosition = aryVertices;
            vertex.m_vNormal = aryNormals;
            vertex.m_vTangent = aryTangents;
            vertex.m_vUV = aryUV;
            vertex.m_vBoneWeight = aryBoneWeight;
            vertex.m_aryIndex = aryIndex;
            vertex.m_aryVertexMap = new int[aryVertices.Length];
            m_listMeshTriangles.Add(name, vertex);
        }
    }


    private static readonly Vector3[] ROTATE_WEIGHT = new Vector3[]/*绕坐标轴旋转的角度加权，平滑效果*/
    {
        new Vector3( 0.5f,0.4f,0.7f),
        new Vector3( 0.3f,0.4f,0.3f),
        new Vector3( 0.2f,0.1f,0.2f),
        new Vector3( 0.1f,0.1f,0.3f),
    };

    /// <summary>
    /// Summed normal and tangent for one seam cell; it is a reference type so BuildEdgeInfo can add
    /// into it in place.
    /// </summary>
    private class EdgePos
    {
        public Vector3 m_vNormal;
        public Vector4 m_vTangent;
    }

    /// <summary>
    /// Arrays taken from one part's mesh other than the four built parts; m_aryVertexMap starts as
    /// all zeros.
    /// </summary>
    private class Vertexs
    {
        public int[] m_aryIndex;
        public int[] m_aryVertexMap;
        public Vector3[] m_vPosition;
        public Vector3[] m_vNormal;
        public Vector4[] m_vTangent;
        public Vector2[] m_vUV;
        public BoneWeight[] m_vBoneWeight;
    }
}
