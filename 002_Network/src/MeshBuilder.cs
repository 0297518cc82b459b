/*
 * Builds avatar meshes from native blendshape and deformation data. LoadBlendShapes pins the head
 * byte bundle and starts one coroutine per part (face, left eye, right eye, teeth). Each coroutine
 * fetches that part's frames through P2AWorker, turns the first frame of a range into base
 * vertices and the rest into Unity blendshape deltas, and reports to a shared counter. Before
 * that, the face is split by UV masks with MeshDivision, and extra seam vertices are mapped back
 * to training vertices with CalculateModelVMap. Face, eyelash and teeth are then merged into the
 * head renderer, while HairDeform and HairDeformWithBlendShape push hair vertices through the
 * native deformer; X is negated every time data crosses between native arrays and Unity meshes.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using UnityEngine;
using BraneRex;

using CustomThread = BraneRex.CustomThread;

/// <summary>
/// Singleton whose only instance state is the mono component; everything else moves through
/// parameters, locals and the meshes handed in.
/// </summary>
public class MeshBuilder
{
    /// <summary>
    /// Object names passed to the native blendshape query to choose which part of the head bundle
    /// to read; STR_FACE also turns on the feature-point step in the split loader.
    /// </summary>
    private const string STR_FACE = "Face";
    private const string STR_EYEL = "EyeLeft";
    private const string STR_EYER = "EyeRight";
    private const string STR_TEETH = "Teeth";
    private const float MINDEVIATION = 1e-05f;
    private const float vert_scale_x = -1f;
    private const float vert_scale_y = 1f;
    private const float vert_scale_z = 1f;

    /// <summary>
    /// Component attached on first access of Ins; it hosts the four part coroutines that
    /// LoadBlendShapes runs side by side.
    /// </summary>
    private MeshBuilderMono mono;
    private static volatile MeshBuilder _instance = null;
    private static readonly object obj = new object();
    private MeshBuilder() { }
    /// <summary>
    /// Double-checked locking: the volatile field is tested outside the lock and again inside it,
    /// so only the first caller that takes the lock creates the instance and attaches
    /// MeshBuilderMono to the GameObject of Global.Ins.mono.
    /// </summary>
    public static MeshBuilder Ins {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new MeshBuilder();
                        _instance.mono = Global.Ins.mono.gameObject.AddComponent<MeshBuilderMono>();
                    }
                }
            }
            return _instance;
        }
    }

    #region BlendShapes
    /// <summary>
    /// Finishes after all four part loaders have reported through finishedcallback. The mode picks
    /// the Facepup or the regular begin/end frame range for each part, and only FacedriveAR passes
    /// the neck mask, so only that mode drops neck vertices from the face. The callback is invoked
    /// by any loader that fails and by the face loader with feature positions, so it can run more
    /// than once.
    /// </summary>
    public IEnumerator LoadBlendShapes(
        byte[] headbytes, AvatarInfo avatarInfo, LoadBlendShapeMode mode,
        Action<Vector3[], string> callback = null)
    {
        if (avatarInfo == null)
        {
            DebugE.LogError("avatarInfo is null");
            callback?.Invoke(null, "avatarInfo is null");
            yield break;
        }
        if (headbytes == null || headbytes.Length == 0)
        {
            DebugE.LogError("headbytes is null");
            callback?.Invoke(null, "headbytes is null");
            yield break;
        }

        //把返回byte数组结果的C函数改了下，改成指针传递，不再复制数组。
        GCHandle handle = GCHandle.Alloc(headbytes, GCHandleType.Pinned);
        // The one pinned address is shared by every native query of the four loaders, so the
        // handle has to stay allocated until all of them are done; it is released only after the
        // counter reaches four.
        IntPtr headbundle_ptr = handle.AddrOfPinnedObject();

        Mesh face = new Mesh();
        Mesh eyelash = new Mesh();
        // MeshFilter.mesh yields the filter's own mesh instance, so the edits below leave the
        // shared asset alone; the edited meshes are assigned back to the renderers at the end.
        Mesh eyeL = avatarInfo.eyeL.GetComponent<MeshFilter>().mesh;
        Mesh eyeR = avatarInfo.eyeR.GetComponent<MeshFilter>().mesh;
        Mesh teeth = avatarInfo.teeth.GetComponent<MeshFilter>().mesh;

        // Counts finished loaders whether they succeed or fail. Each return path of both
        // LoadBlendShape overloads invokes finishedcallback once, and that is what lets the wait
        // loop end.
        int readyMark = 0;
        Action<bool> finishedcallback = (bool isfinished) => { readyMark++; };
        // The head mesh is split into face (dst1) and eyelash (dst2), and both halves receive
        // blendshapes from the Face object of the bundle.
        mono.StartCoroutine(LoadBlendShape(avatarInfo.head.GetComponent<MeshFilter>().mesh, face, eyelash,
            STR_FACE,
            (mode == LoadBlendShapeMode.Facepup) ? avatarInfo.BLENDSHAPE_FACEPUP_BEGIN : avatarInfo.BLENDSHAPE_FACE_BEGIN,
            (mode == LoadBlendShapeMode.Facepup) ? avatarInfo.BLENDSHAPE_FACEPUP_END : avatarInfo.BLENDSHAPE_FACE_END,
            avatarInfo.VERTSIZE_FACE, headbundle_ptr, headbytes.Length,
            avatarInfo.eyelash_mask,
            mode == LoadBlendShapeMode.FacedriveAR ? avatarInfo.neck_mask : null,
            avatarInfo.FEATURE_IDX, callback, finishedcallback));
        mono.StartCoroutine(LoadBlendShape(eyeL, STR_EYEL,
            (mode == LoadBlendShapeMode.Facepup) ? avatarInfo.BLENDSHAPE_EYELPUP_BEGIN : avatarInfo.BLENDSHAPE_EYEL_BEGIN,
            (mode == LoadBlendShapeMode.Facepup) ? avatarInfo.BLENDSHAPE_EYELPUP_END : avatarInfo.BLENDSHAPE_EYEL_END,
            avatarInfo.VERTSIZE_EYEL, headbundle_ptr, headbytes.Length, callback, finishedcallback));
        mono.StartCoroutine(LoadBlendShape(eyeR, STR_EYER,
            (mode == LoadBlendShapeMode.Facepup) ? avatarInfo.BLENDSHAPE_EYERPUP_BEGIN : avatarInfo.BLENDSHAPE_EYER_BEGIN,
            (mode == LoadBlendShapeMode.Facepup) ? avatarInfo.BLENDSHAPE_EYERPUP_END : avatarInfo.BLENDSHAPE_EYER_END,
            avatarInfo.VERTSIZE_EYER, headbundle_ptr, headbytes.Length, callback, finishedcallback));
        mono.StartCoroutine(LoadBlendShape(teeth, STR_TEETH,
            (mode == LoadBlendShapeMode.Facepup) ? avatarInfo.BLENDSHAPE_TEETHPUP_BEGIN : avatarInfo.BLENDSHAPE_TEETH_BEGIN,
            (mode == LoadBlendShapeMode.Facepup) ? avatarInfo.BLENDSHAPE_TEETHPUP_END : avatarInfo.BLENDSHAPE_TEETH_END,
            avatarInfo.VERTSIZE_TEETH, headbundle_ptr, headbytes.Length, callback, finishedcallback));
        while (readyMark < 4) yield return Util._endOfFrame;
        // Reached only after all four finish signals, checked once per frame; releasing the pin
        // earlier would let a native read run on an array the GC may move.
        handle.Free();

        //再把三个skinnedmeshrenderer合并成一个输出
        Mesh[] meshes = { face, eyelash, teeth };
        // Order must match meshes: smrs[i] supplies the bones and material for meshes[i], and the
        // merged result replaces the head renderer's mesh.
        SkinnedMeshRenderer[] smrs = { avatarInfo.head, avatarInfo.eyelash, avatarInfo.teeth };
        CombineMeshesWithBlendShape(smrs, meshes, avatarInfo.head);

        //网格赋值回来，隐藏牙齿和眼睫毛
        avatarInfo.eyeL.sharedMesh = eyeL;
        avatarInfo.eyeR.sharedMesh = eyeR;
        avatarInfo.teeth.sharedMesh = teeth;
        // Teeth and eyelash are now part of the combined head mesh, so their own renderers are
        // hidden to avoid drawing them twice.
        avatarInfo.teeth.gameObject.SetActive(false);
        avatarInfo.eyelash.gameObject.SetActive(false);

        yield return null;
    }

    /// <summary>
    /// 加载一个不区分左右的mesh的blendshapes
    /// back用于显示头&脸
    /// </summary>
    /// <param name="meshsrc">原始网格</param>
    /// <param name="meshdst1">分割后的第一份，如back中的脸</param>
    /// <param name="meshdst2">分割后的第二份，如back中间的牙齿</param>
    /// <param name="objname">反射到C++的字符串</param>
    /// <param name="blendshape_begin">起始下标</param>
    /// <param name="blendshape_end">终止下标</param>
    /// <param name="vsize">原始头像顶点数</param>
    /// <param name="features">关键点在顶点中的下标</param>
    /// <param name="headbundle_ptr">原始C++中的obj指针</param>
    /// <param name="headbundle_bytes_Length">原始C++中的obj字节长度</param>
    /// <returns></returns>
    private IEnumerator LoadBlendShape(Mesh meshsrc, Mesh meshdst1, Mesh meshdst2,//网格部分
        string objname, int blendshape_begin, int blendshape_end, int vsize,//motionfit部分
        IntPtr headbundle_ptr, int headbundle_bytes_Length, Texture2D eyelash_mask, Texture2D neck_mask = null,//lash
        int[] FEATURE_IDX = null, Action<Vector3[], string> callback = null, Action<bool> finishedcallback = null)//外部操作
    {
        // A division result of 0 means the vertex-count check or the seam-vertex mapping failed.
        // On success, vertsmap_1 and vertsmap_2 hold, for each vertex of dst1 and dst2, the
        // training-vertex index used to read fpa.
        List<int> vertsmap_1, vertsmap_2;
        if (MeshDivision(meshsrc, meshdst1, meshdst2, vsize, out vertsmap_1, out vertsmap_2, eyelash_mask, neck_mask) == 0)
        {
            DebugE.LogError("MeshDivision Failed!");
            callback?.Invoke(null, "MeshDivision Failed!");
            finishedcallback?.Invoke(false);
            yield break;
        }

        int fullSize = 0;
        float[] fpa = null;
        // The native query runs inside this lambda; fullSize and fpa are written there and read
        // after the yield. On success fpa holds consecutive frames of vsize*3 floats.
        yield return CustomThread.Asyncer.RunAsyncCoroutine(() =>
        {
            // Small unmanaged cells for the native call. length_ptr receives the float count, and
            // that many floats are then copied from result_blendshape_ptr.
            IntPtr result_blendshape_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(float)));
            IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Int32)));

            int fuP2AGetBlendshapesResult = P2AWorker.fuP2AGetBlendshapes(ref result_blendshape_ptr, length_ptr,
                headbundle_ptr, headbundle_bytes_Length, objname);
            if (fuP2AGetBlendshapesResult != 0)
            {
                DebugE.LogFormat("objname:{0} ,P2A fuP2AGetBlendshape Error:{1}", objname,
                Marshal.PtrToStringAnsi(P2AWorker.fuP2AGetErrorString(fuP2AGetBlendshapesResult)));
                // On failure no result is written, so fpa stays null.
                Marshal.FreeHGlobal(result_blendshape_ptr);
                Marshal.FreeHGlobal(length_ptr);
                return;
            }

            fullSize = Marshal.ReadInt32(length_ptr);
            fpa = new float[fullSize];
            Marshal.Copy(result_blendshape_ptr, fpa, 0, fpa.Length);
            Marshal.FreeHGlobal(result_blendshape_ptr);
            Marshal.FreeHGlobal(length_ptr);
        });

        // The float count must be a whole number of frames. Example: vsize 1000 gives arrSize
        // 3000. A fullSize of 153000 gives bsnum 51 and passes. A fullSize of 153001 also gives
        // bsnum 51, but 51*3000 differs from it, so the load is rejected.
        int arrSize = vsize * 3;
        int bsnum = fullSize / arrSize;
        if (fpa == null || bsnum * arrSize != fullSize)
        {
            DebugE.LogErrorFormat("数据校验失败！objname:{0}, fullSize is not arrSize * N! bsnum:{1},arrSize:{2},fullSize:{3}", objname, bsnum, arrSize, fullSize);
            callback?.Invoke(null, "数据校验失败！ fullSize is not arrSize * N!");
            finishedcallback?.Invoke(false);
            yield break;
        }

        // Both halves of the split read the same frames; each half's vertsmap tells it which
        // training vertex every one of its vertices comes from.
        yield return _LoadBlendShape(meshdst1, vertsmap_1, fpa,
            blendshape_begin, blendshape_end, arrSize);
        yield return _LoadBlendShape(meshdst2, vertsmap_2, fpa,
            blendshape_begin, blendshape_end, arrSize);

        //获取FEATURE_IDX对应的向量
        if (objname == STR_FACE)
        {
            // Feature positions come from the face half's base pose, which _LoadBlendShape
            // restores after building its shapes. For each feature index, the first face vertex
            // whose training index matches is used. A feature whose training vertex went only to
            // the eyelash half, or was dropped by the neck mask, stays at Vector3.zero.
            if(callback != null)
            {
                Vector3[] FEATURES = new Vector3[FEATURE_IDX.Length];
                Vector3[] msvert = meshdst1.vertices;
                for (int i = 0; i < FEATURE_IDX.Length; i++)
                {
                    int fidx = FEATURE_IDX[i];
                    // Linear search over the face half's map, repeated for each feature, so the
                    // cost is the feature count times the face vertex count.
                    for(int j=0;j<vertsmap_1.Count; j++)
                    {
                        if(vertsmap_1[j] == fidx)
                        {
                            FEATURES[i] = msvert[j];
                            break;
                        }
                    }
                }
                callback(FEATURES, null);
            }

        }

        finishedcallback?.Invoke(true);
    }
    /// <summary>
    /// Requires ms.vertexCount to equal vertsmap.Count, which MeshDivision ensures by adding one
    /// map entry per kept vertex. Frame blendshape_begin becomes the base pose, and frames begin+1
    /// through end each become one blendshape named after its frame index. For begin 0 and end 46
    /// that gives bs1 to bs46.
    /// </summary>
    private IEnumerator _LoadBlendShape(Mesh ms, List<int> vertsmap, float[] fpa,
        int blendshape_begin, int blendshape_end,
        int arrSize)
    {
        int msvcount = ms.vertexCount;
        int bsindex = blendshape_begin;
        Vector3[] msvert = new Vector3[msvcount];

        int arrIndexOffset = bsindex * arrSize;
        for (int i = 0; i < msvcount; i++)
        {
            // Frame offset plus three floats per training vertex. Example: frame 2, arrSize 3000
            // and training index 5 read floats 6015 to 6017, with X negated.
            int arrIndex = arrIndexOffset + vertsmap[i] * 3;
            msvert[i].x = fpa[arrIndex + 0] * -1;
            msvert[i].y = fpa[arrIndex + 1] * 1;
            msvert[i].z = fpa[arrIndex + 2] * 1;
        }
        ms.vertices = msvert;
        // The base pose's normals and tangents are computed here and saved below, because every
        // shape's normal and tangent deltas are measured against them.
        ms.RecalculateNormals();
        ms.RecalculateTangents();

        // Cleared before adding, so a repeated load does not append shapes after the ones already
        // on the mesh.
        ms.ClearBlendShapes();
        bsindex += 1;
        if (bsindex <= blendshape_end)
        {
            //基变形
            List<Vector3> ms_basenormals = new List<Vector3>();
            ms.GetNormals(ms_basenormals);

            List<Vector4> ms_basetangents = new List<Vector4>();
            ms.GetTangents(ms_basetangents);

            Vector3[] newmsvert = new Vector3[msvcount];

            Vector3[] deltaVertices = new Vector3[msvcount];
            Vector3[] deltaNormals = new Vector3[msvcount];
            Vector3[] deltaTangents = new Vector3[msvcount];

            for (; bsindex <= blendshape_end; bsindex++)
            {
                arrIndexOffset = bsindex * arrSize;
                for (int i = 0; i < msvcount; i++)
                {
                    int arrIndex = arrIndexOffset + vertsmap[i] * 3;
                    newmsvert[i].x = fpa[arrIndex + 0] * -1;
                    newmsvert[i].y = fpa[arrIndex + 1] * 1;
                    newmsvert[i].z = fpa[arrIndex + 2] * 1;
                }

                // Each frame is put on the mesh only so Unity can recompute its normals and
                // tangents; the mesh is reset to the base pose after the loop.
                ms.vertices = newmsvert;
                ms.RecalculateNormals();
                ms.RecalculateTangents();

                Vector3[] newRecalNormals = ms.normals;
                Vector4[] newRecalTangents = ms.tangents;

                for (int i = 0; i < msvcount; i++)
                {
                    //记录变形信息
                    deltaVertices[i] = newmsvert[i] - msvert[i];
                    deltaNormals[i] = newRecalNormals[i] - ms_basenormals[i];
                    // The Vector4 difference converts implicitly to Vector3, dropping w, because
                    // blendshape tangent deltas carry no w.
                    deltaTangents[i] = newRecalTangents[i] - ms_basetangents[i];
                }

                // One frame per shape at weight 1.0. Its deltas are relative to the base pose, so
                // applying this shape alone, fully, gives the native frame.
                ms.AddBlendShapeFrame("bs" + bsindex, 1.0f, deltaVertices, deltaNormals, deltaTangents);
            }

            // Without this reset the mesh would keep the last frame's vertices, normals and
            // tangents as its rest pose.
            ms.vertices = msvert;
            ms.normals = ms_basenormals.ToArray();
            ms.tangents = ms_basetangents.ToArray();
        }
        yield return null;
    }
    /// <summary>
    /// Used for the eyes and teeth, which are not split. The first vsize vertices are taken as the
    /// training vertices in order. Any extra vertex must lie within 1e-5 of one of them on each
    /// axis, and it then reads that vertex's slot, so duplicated seam vertices move together.
    /// </summary>
    private IEnumerator LoadBlendShape(Mesh ms, string objname,
        int blendshape_begin, int blendshape_end, int vsize, IntPtr headbundle_ptr, int headbundle_bytes_Length,
        Action<Vector3[], string> callback = null, Action<bool> finishedcallback = null)
    {
        int msvcount = ms.vertexCount;
        // Rejects a mesh with fewer vertices than the training count. When the counts are equal,
        // CalculateModelVMap returns a null map, but the extra-vertex loops then run zero times.
        if (vsize > msvcount)
        {
            DebugE.LogErrorFormat("{0} mesh顶点过少！vsize={1},msvcount={2}", objname, vsize, msvcount);
            finishedcallback?.Invoke(false);
            yield break;
        }
        //基础顶点
        Vector3[] msvert = ms.vertices;


        //依network中反射得到的解析结果（即载入obj时得到的Blendshapes）
        //设置网格在opengl中对应下标为blendshape_begin的Blendshape

        int fullSize = 0;
        // fpa stays null when the native query fails, and the check after the yield treats that as
        // a failed load.
        float[] fpa = null;
        yield return CustomThread.Asyncer.RunAsyncCoroutine(() =>
        {
            IntPtr result_blendshape_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(float)));
            IntPtr length_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Int32)));

            int fuP2AGetBlendshapesResult = P2AWorker.fuP2AGetBlendshapes(ref result_blendshape_ptr, length_ptr,
                headbundle_ptr, headbundle_bytes_Length, objname);
            if (fuP2AGetBlendshapesResult != 0)
            {
                DebugE.LogFormat("objname:{0} ,P2A fuP2AGetBlendshape Error:{1}", objname,
                Marshal.PtrToStringAnsi(P2AWorker.fuP2AGetErrorString(fuP2AGetBlendshapesResult)));
                // On failure no result is written, so fpa stays null.
                Marshal.FreeHGlobal(result_blendshape_ptr);
                Marshal.FreeHGlobal(length_ptr);
                return;
            }

            fullSize = Marshal.ReadInt32(length_ptr);
            fpa = new float[fullSize];
            Marshal.Copy(result_blendshape_ptr, fpa, 0, fpa.Length);
            Marshal.FreeHGlobal(result_blendshape_ptr);
            Marshal.FreeHGlobal(length_ptr);
        }
        );

        int arrSize = vsize * 3;
        int bsnum = fullSize / arrSize;
        // Working copy of the begin index that is advanced through the shape frames;
        // blendshape_begin keeps the caller's value.
        int fix_blendshape_begin = blendshape_begin;
        if (fpa == null || bsnum * arrSize != fullSize)
        {
            DebugE.LogErrorFormat("数据校验失败！objname:{0}, fullSize is not arrSize * N! bsnum:{1},arrSize:{2},fullSize:{3}", objname, bsnum, arrSize, fullSize);
            callback?.Invoke(null, "数据校验失败！ fullSize is not arrSize * N!");
            finishedcallback?.Invoke(false);
            yield break;
        }

        // newmsvert is the native base pose. It becomes the mesh's rest pose and the reference for
        // every shape's vertex delta.
        int msindex = fix_blendshape_begin;
        Vector3[] newmsvert = new Vector3[msvcount];
        int arrIndexOffset = msindex * arrSize;
        for (int i = 0; i < vsize; i++)
        {
            int arrIndex = arrIndexOffset + i * 3;
            newmsvert[i].x = fpa[arrIndex + 0] * -1;
            newmsvert[i].y = fpa[arrIndex + 1] * 1;
            newmsvert[i].z = fpa[arrIndex + 2] * 1;
        }

        //这个是针对head（含干扰顶点下标的）
        int[] vmap;
        //找到对应的额外计算结果
        if (CalculateModelVMap(msvert, vsize, out vmap) == 0)
        {
            // Reached only when every extra vertex matched a training vertex. If some vertex has
            // no match, the method exits before the mesh is modified.
            for (int i = vsize; i < msvcount; i++)
            {
                // Example: with vsize 1000, vertex 1003 reads the slot of vmap[3], the training
                // vertex found at the same position.
                int arrIndex = arrIndexOffset + vmap[i - vsize] * 3;
                newmsvert[i].x = fpa[arrIndex + 0] * -1;
                newmsvert[i].y = fpa[arrIndex + 1] * 1;
                newmsvert[i].z = fpa[arrIndex + 2] * 1;
            }
        }
        else
        {
            DebugE.LogError("额外顶点计算错误");
            callback?.Invoke(null, "额外顶点计算错误");
            finishedcallback?.Invoke(false);
            yield break;
        }
        ms.vertices = newmsvert;
        ms.RecalculateNormals();
        ms.RecalculateTangents();

        // The base frame is consumed, so shapes start at the next frame index.
        fix_blendshape_begin += 1;

        // Cleared before adding, so a repeated load does not stack shapes on the old ones.
        ms.ClearBlendShapes();
        if (fix_blendshape_begin <= blendshape_end)
        {
            //基变形
            List<Vector3> ms_basenormals = new List<Vector3>();
            ms.GetNormals(ms_basenormals);

            List<Vector4> ms_basetangents = new List<Vector4>();
            ms.GetTangents(ms_basetangents);

            Vector3[] deltaVertices = new Vector3[msvcount];
            Vector3[] deltaNormals = new Vector3[msvcount];
            Vector3[] deltaTangents = new Vector3[msvcount];


            Vector3[] newnewmsvert = new Vector3[msvcount];
            // Each pass poses the whole mesh (training vertices plus mapped extras) at one frame,
            // recomputes normals and tangents, and stores the difference from the base as one
            // shape.
            for (; fix_blendshape_begin <= blendshape_end; fix_blendshape_begin++)
            {
                arrIndexOffset = fix_blendshape_begin * arrSize;
                for (int i = 0; i < vsize; i++)
                {
                    int arrIndex = arrIndexOffset + i * 3;
                    newnewmsvert[i].x = fpa[arrIndex + 0] * -1;
                    newnewmsvert[i].y = fpa[arrIndex + 1] * 1;
                    newnewmsvert[i].z = fpa[arrIndex + 2] * 1;
                }

                for (int i = vsize; i < msvcount; i++)
                {
                    int arrIndex = arrIndexOffset + vmap[i - vsize] * 3;
                    newnewmsvert[i].x = fpa[arrIndex + 0] * -1;
                    newnewmsvert[i].y = fpa[arrIndex + 1] * 1;
                    newnewmsvert[i].z = fpa[arrIndex + 2] * 1;
                }
                ms.vertices = newnewmsvert;
                ms.RecalculateNormals();
                ms.RecalculateTangents();

                Vector3[] newRecalNormals = ms.normals;
                Vector4[] newRecalTangents = ms.tangents;

                // Vertex deltas are taken against newmsvert, the native base pose, and not against
                // the mesh's original positions.
                for (int i = 0; i < msvcount; i++)
                {
                    //记录变形信息
                    deltaVertices[i] = newnewmsvert[i] - newmsvert[i];
                    deltaNormals[i] = newRecalNormals[i] - ms_basenormals[i];
                    deltaTangents[i] = newRecalTangents[i] - ms_basetangents[i];
                }

                ms.AddBlendShapeFrame("bs" + fix_blendshape_begin, 1.0f, deltaVertices, deltaNormals, deltaTangents);
            }

            // Resets the rest pose, because the loop left the last shape's vertices and normals on
            // the mesh.
            ms.vertices = newmsvert;
            ms.normals = ms_basenormals.ToArray();
            ms.tangents = ms_basetangents.ToArray();
        }
        finishedcallback?.Invoke(true);
    }
    #endregion

    #region Utils
    //计算给定训练基础顶点计算后生成的额外顶点（head）
    public int CalculateModelVMap(Vector3[] origin, int g, out int[] map)
    {
        // Returns 0 on success and 1 when a vertex past index g has no match. map[i-g] is the
        // first vertex among the first g that lies within 0.00001 of vertex i on every axis. When
        // origin has g or fewer vertices there is nothing to map, so map is null and 0 is
        // returned. The search costs (n-g)*g comparisons in the worst case.
        if (origin.Length <= g)
        {
            map = null;
            return 0;
        }
        else
            map = new int[origin.Length - g];

        for (int i = g; i < origin.Length; i++)
        {
            for (int j = 0; j <= g - 1; j++)
            {
                if (Mathf.Abs(origin[i].x - origin[j].x) < 0.00001f &&
                    Mathf.Abs(origin[i].y - origin[j].y) < 0.00001f &&
                    Mathf.Abs(origin[i].z - origin[j].z) < 0.00001f)
                {
                    map[i - g] = j; break;
                }

                // Reached on the last candidate after its position test failed, so this is the
                // no-match exit; the remaining vertices are not examined.
                if (j == g - 1)
                {
                    //没有找到最近点
                    DebugE.LogError(string.Format("没有找到点origin[{0}]({1},{2},{3})的最近点", i, origin[i].x, origin[i].y, origin[i].z));
                    return 1;
                }
            }
        }
        return 0;
    }
    /// <summary>
    /// Splits src by sampling masks at each vertex's UV. Red below 0.5 in the eyelash mask puts the
    /// vertex in dst2; otherwise red below 0.5 in the neck mask drops it; otherwise it goes to
    /// dst1. Returns 1 on success, and 0 when vsize exceeds the vertex count or a seam vertex has
    /// no match.
    /// </summary>
    private int MeshDivision(
        Mesh src, Mesh dst1, Mesh dst2, int vsize,
        out List<int> vertsmap_1, out List<int> vertsmap_2,
        Texture2D eyelashmask, Texture2D neckmask = null)
    {
        vertsmap_1 = new List<int>();
        vertsmap_2 = new List<int>();

        int srcvcount = src.vertexCount;
        if (vsize > srcvcount)
        {
            DebugE.LogErrorFormat("{0} scrmesh顶点过少！vsize={1},srcvcount={2}", src.name, vsize, srcvcount);
            return 0;
        }

        //原始顶点（face eyel eyer teeth，每个顶点的内容为世界空间点位置）
        Vector3[] srcvert = src.vertices;
        //原始面片
        Vector2[] srcuvs = src.uv;
        //这是头发眼睫毛之类，原始面片数据一定只有三角面片
        int[] srctriangles = src.triangles;
        //对于有两个皮肤矩阵的顶点，BoneWeight记录了两个矩阵信息
        BoneWeight[] srcboneWeight = src.boneWeights;

        if (srcvert.Length != srcuvs.Length)
        {
            DebugE.Log("srcvert.Length != srcuvs.Length????????????????????");
        }

        //假设，顶点不够分，那么需要说明顶点在训练obj中对应的下标
        //两个表都是按照训练obj中的顺序记录的
        //一般会有，m1 > m2 ,因为经过plus增加到m1 = N个点

        List<Vector3> newSrcVerts_1 = new List<Vector3>();
        List<Vector2> newSrcUvs_1 = new List<Vector2>();
        List<int> newSrcTriangles_1 = new List<int>();
        List<BoneWeight> newSrcBoneWeight_1 = new List<BoneWeight>();

        List<Vector3> newSrcVerts_2 = new List<Vector3>();
        List<Vector2> newSrcUvs_2 = new List<Vector2>();
        List<int> newSrcTriangles_2 = new List<int>();
        List<BoneWeight> newSrcBoneWeight_2 = new List<BoneWeight>();

        // maintains maps each source vertex to its index inside its target mesh, and area_flags
        // records the target: 1 for dst1, 2 for dst2, 3 for dropped. Example: if source vertices
        // 0, 2 and 5 go to dst1, they get indices 0, 1 and 2 there.
        int[] maintains = new int[srcvcount];
        int[] area_flags = new int[srcvcount];

        int srcboneWeightsize = srcboneWeight.Length;

        int[] vmap;
        if (CalculateModelVMap(srcvert, vsize, out vmap) != 0) return 0;
        for (int i = 0; i < srcvcount; i++)
        {
            Vector2 uv = srcuvs[i];
            Color guassianblur_sampling_val = eyelashmask.GetPixelBilinear(uv.x, uv.y);
            // The eyelash mask is tested first, so a vertex marked by both masks goes to dst2 and
            // is not dropped.
            if (guassianblur_sampling_val.r < 0.5f)
            {
                maintains[i] = newSrcVerts_2.Count;
                area_flags[i] = 2;
                newSrcVerts_2.Add(srcvert[i]);
                newSrcUvs_2.Add(srcuvs[i]);
                // A vertex past the end of boneWeights adds no weight, so a target's weights line
                // up with its vertices only when src has one weight per vertex.
                if (i < srcboneWeightsize)
                    newSrcBoneWeight_2.Add(srcboneWeight[i]);
                // Training index: the vertex itself for the first vsize vertices, and the seam
                // map's entry for the rest.
                if (i < vsize)
                    vertsmap_2.Add(i);
                else
                    vertsmap_2.Add(vmap[i - vsize]);
            }
            else if (neckmask && neckmask.GetPixelBilinear(uv.x, uv.y).r < 0.5f)
            {
                //需要滤掉这些点
                maintains[i] = 0;
                area_flags[i] = 3;
            }
            else
            {
                maintains[i] = newSrcVerts_1.Count;
                area_flags[i] = 1;
                newSrcVerts_1.Add(srcvert[i]);
                newSrcUvs_1.Add(srcuvs[i]);
                if (i < srcboneWeightsize)
                    newSrcBoneWeight_1.Add(srcboneWeight[i]);
                if (i < vsize)
                    vertsmap_1.Add(i);
                else
                    vertsmap_1.Add(vmap[i - vsize]);
            }
        }

        //根据面片之间是否包含差异顶点来分配给不同group中的size
        for (int i = 0; i < srctriangles.Length / 3; i++)
        {
            // A triangle is kept only when all three corners went to the same mesh, and its
            // indices are rewritten through maintains. Any other triangle, including one with a
            // dropped corner, is added to neither mesh.
            int sti0 = srctriangles[i * 3];
            int sti1 = srctriangles[i * 3 + 1];
            int sti2 = srctriangles[i * 3 + 2];
            int flag0 = area_flags[sti0];
            int flag1 = area_flags[sti1];
            int flag2 = area_flags[sti2];
            if (flag0 == 1 && flag1 == 1 && flag2 == 1)
            {
                newSrcTriangles_1.Add(maintains[sti0]);
                newSrcTriangles_1.Add(maintains[sti1]);
                newSrcTriangles_1.Add(maintains[sti2]);
            }
            else if (flag0 == 2 && flag1 == 2 && flag2 == 2)
            {
                newSrcTriangles_2.Add(maintains[sti0]);
                newSrcTriangles_2.Add(maintains[sti1]);
                newSrcTriangles_2.Add(maintains[sti2]);
            }
            else if (flag0 == 3 && flag1 == 3)//全部归为3，三角面片丢弃
            {
            }
        }

        //NOTE:赋值不要错了
        dst1.vertices = newSrcVerts_1.ToArray();
        dst1.uv = newSrcUvs_1.ToArray();
        dst1.triangles = newSrcTriangles_1.ToArray();
        dst1.boneWeights = newSrcBoneWeight_1.ToArray();
        // Both halves take the source bindposes, because their bone weights keep the source bone
        // indices.
        dst1.bindposes = src.bindposes;

        dst2.vertices = newSrcVerts_2.ToArray();
        dst2.uv = newSrcUvs_2.ToArray();
        dst2.triangles = newSrcTriangles_2.ToArray();
        dst2.boneWeights = newSrcBoneWeight_2.ToArray();
        dst2.bindposes = src.bindposes;
        return 1;
    }
    /// <summary>
    /// Merges several skinned meshes into one on dst. It unions the bones, remaps bone weights to
    /// that union, combines the geometry with one submesh per source, and rebuilds blendshapes by
    /// concatenating shape k of every source. Any failed check returns early and leaves dst
    /// untouched.
    /// </summary>
    private void CombineMeshesWithBlendShape(SkinnedMeshRenderer[] smrs, Mesh[] meshes, SkinnedMeshRenderer dst)
    {
        if (smrs.Length == 0 || meshes.Length == 0 || smrs.Length != meshes.Length)
        {
            return;
        }

        //------------------分别准备合并到一起需要用到的参数-------------------
        List<CombineInstance> lstcombine = new List<CombineInstance>();
        List<Material> lstmaterial = new List<Material>();
        List<BoneWeight> lstboneWeight = new List<BoneWeight>();
        List<Matrix4x4> lstbindposes = new List<Matrix4x4>();
        List<Transform> lstbones = new List<Transform>();

        // Maps bone name to its index in lstbones; weight remapping looks bones up by name.
        Hashtable ht = new Hashtable();

        //检查顶点数目和混合变形系数、混合变形帧数
        int nbsnum = 0;
        for (int i = 0; i < smrs.Length; i++)
        {
            CombineInstance ci = new CombineInstance();
            ci.mesh = meshes[i];
            // Every source must have the same blendshape count, because shape k of the result is
            // built from shape k of each source. Shapes are matched by position, not by name.
            if (nbsnum != ci.mesh.blendShapeCount && nbsnum != 0)
            {
                DebugE.LogError("blendShapeCount MUST BE SAME");
                return;
            }
            nbsnum = ci.mesh.blendShapeCount;

            lstcombine.Add(ci);
            lstmaterial.Add(smrs[i].sharedMaterial);

            //先集中记录骨架信息
            Transform[] bones = smrs[i].bones;
            for (int j = 0; j < bones.Length; j++)
            {
                bool containSame = false;
                // Bones are deduplicated by reference, and a bone's bindpose comes from the first
                // mesh that brought it. This assumes meshes[i].bindposes lines up index for index
                // with smrs[i].bones.
                for (int k = 0; k < lstbones.Count; k++)
                {
                    if (bones[j] == lstbones[k])
                    {
                        containSame = true;
                        break;
                    }
                }
                if (!containSame)
                {
                    lstbones.Add(bones[j]);
                    ht.Add(bones[j].name, lstbones.Count - 1);
                    lstbindposes.Add(meshes[i].bindposes[j]);
                }
            }

            //再给顶点重新命名骨骼序列
            BoneWeight[] bw = meshes[i].boneWeights;
            for (int j = 0; j < bw.Length; j++)
            {
                BoneWeight _bw = bw[j];
                // Index in this renderer's bones, then bone name, then index in the merged list.
                // Example: if the face added bones A and B and the teeth renderer lists B, C, a
                // teeth weight index of 0 (B) becomes 1 and index 1 (C) becomes 2.
                _bw.boneIndex0 = (int)ht[bones[bw[j].boneIndex0].name];
                _bw.boneIndex1 = (int)ht[bones[bw[j].boneIndex1].name];
                _bw.boneIndex2 = (int)ht[bones[bw[j].boneIndex2].name];
                _bw.boneIndex3 = (int)ht[bones[bw[j].boneIndex3].name];
                lstboneWeight.Add(_bw);
            }
        }

        //------------------把几个东西合并起来-------------------
        Mesh mesh = new Mesh();
        mesh.name = "Combined";
        // mergeSubMeshes false keeps one submesh per source, so lstmaterial lines up with them;
        // useMatrices false keeps vertices in their own mesh space. Vertices are appended in
        // source order, which the offset copy below relies on.
        mesh.CombineMeshes(lstcombine.ToArray(), false, false);
        // Any shapes carried over by the combine are removed, because they are rebuilt from the
        // sources below.
        mesh.ClearBlendShapes();
        mesh.boneWeights = lstboneWeight.ToArray();
        mesh.bindposes = lstbindposes.ToArray();

        int msvcount = mesh.vertexCount;
        Vector3[] cbmsvert = new Vector3[msvcount];
        Vector3[] cbmsnor = new Vector3[msvcount];
        Vector3[] cbmstan = new Vector3[msvcount];

        //------------------对合并后的blendshape信息进行计算-------------------
        // 这里是机械性地对每一个三角剖分使用对应的blendshape变换
        Vector3[][] rawmsvert = new Vector3[lstcombine.Count][];
        Vector3[][] rawmsnor = new Vector3[lstcombine.Count][];
        Vector3[][] rawmstan = new Vector3[lstcombine.Count][];
        // Example: 4000 face, 300 eyelash and 500 teeth vertices give offsets 0, 4000 and 4300 and
        // a total of 4800, which must equal the combined vertex count.
        int vsum = 0;
        for (int i = 0; i < lstcombine.Count; i++)
        {
            int _vsum = lstcombine[i].mesh.vertexCount;
            vsum += _vsum;
            rawmsvert[i] = new Vector3[_vsum];
            rawmsnor[i] = new Vector3[_vsum];
            rawmstan[i] = new Vector3[_vsum];
        }

        if (vsum != msvcount)
        {
            DebugE.LogError("sumvnum!= msvcount????????");
            return;
        }

        //以第一帧为起始
        for (int bsi = 1; bsi <= nbsnum; bsi++)
        {
            // The shapes are named bs1 to bsN while source shape bsi-1 is read, and only the first
            // frame of each source shape is used.
            int _vcount = 0;
            //先把所有的raw变形依次读取，注意转换为combined后的下标
            for (int i = 0; i < lstcombine.Count; i++)
            {
                //这里的bsi要减去1
                lstcombine[i].mesh.GetBlendShapeFrameVertices(bsi - 1, 0,
                    rawmsvert[i],
                    rawmsnor[i],
                    rawmstan[i]);
                int _othervnum = lstcombine[i].mesh.vertexCount;
                // Each source's frame is copied at its running offset, so the combined arrays
                // follow the same vertex order as the combined mesh.
                System.Array.Copy(rawmsvert[i], 0, cbmsvert, _vcount, _othervnum);
                System.Array.Copy(rawmsnor[i], 0, cbmsnor, _vcount, _othervnum);
                System.Array.Copy(rawmstan[i], 0, cbmstan, _vcount, _othervnum);
                _vcount += _othervnum;
            }

            if (vsum != _vcount)
            {
                DebugE.LogError("sumvnum!= index????????");
                return;
            }

            mesh.AddBlendShapeFrame("bs" + bsi, 1.0f,
                cbmsvert,
                cbmsnor,
                cbmstan);
        }

        // The mesh, materials and bones are assigned together at the end, so dst changes only
        // after every check has passed.
        dst.sharedMesh = mesh;
        dst.sharedMaterials = lstmaterial.ToArray();
        dst.bones = lstbones.ToArray();
    }
    #endregion

    #region Medel
    /// <summary>
    /// 主Unity线程执行，Unity线程允许C#这边申请的marshal空间，C回调函数执行后返回实际byte长度
    /// 申请的空间在回调函数返回后由C#回收
    /// </summary>
    public IEnumerator HairDeform(byte[] headbytes, SkinnedMeshRenderer hair, Action<string> callback = null)
    {
        // Replaces the hair renderer's mesh with a deformed copy. Positions are X-negated and
        // passed to the native deformer together with the pinned head bundle; the results are read
        // back with X negated again. Normals and tangents are then recomputed and any blendshapes
        // on the copy are removed. The original shared mesh is not edited.
        if (headbytes == null || headbytes.Length == 0)
        {
            DebugE.LogError("headbytes is null");
            callback?.Invoke("headbytes is null");
            yield break;
        }

        Mesh mesh = UnityEngine.Object.Instantiate(hair.sharedMesh);
        Vector3[] rawverts = mesh.vertices;
        int vertNum = mesh.vertexCount;

        Vector3[] verts_origin = new Vector3[vertNum];

        Vector3[] verts_new = new Vector3[vertNum];
        string deformError = null;

        // The lambda works only on arrays and native memory. The Mesh is read before it and
        // written after it, so every Unity mesh call stays on the coroutine side.
        yield return CustomThread.Asyncer.RunAsyncCoroutine(
        () =>
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Both pins and the output cell are released on the error exit and on the success exit
            // inside the lambda.
            GCHandle handle = GCHandle.Alloc(headbytes, GCHandleType.Pinned);
            IntPtr headbundle_ptr = handle.AddrOfPinnedObject();

            IntPtr result_vertices_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(float)));
            for (int i = 0; i < vertNum; i++)
            {
                verts_origin[i].x = rawverts[i].x / -1;
                verts_origin[i].y = rawverts[i].y / 1;
                verts_origin[i].z = rawverts[i].z / 1;
            }
            GCHandle h_verts_origin = GCHandle.Alloc(verts_origin, GCHandleType.Pinned);
            IntPtr pin_verts_origin_ptr = h_verts_origin.AddrOfPinnedObject();

            // The deformer is given vertNum*3 floats, and exactly that many are copied back from
            // result_vertices_ptr.
            int fuP2AProcessDeformVerticesReuslt = P2AWorker.fuP2AProcessDeformVertices(ref result_vertices_ptr,
                headbundle_ptr, headbytes.Length, pin_verts_origin_ptr, vertNum * 3);
            if (fuP2AProcessDeformVerticesReuslt != 0)
            {
                deformError = Marshal.PtrToStringAnsi(P2AWorker.fuP2AGetErrorString(fuP2AProcessDeformVerticesReuslt));
                DebugE.LogErrorFormat("From verts. P2A fuP2AProcessDeformVertices Error:{0}", deformError);
                h_verts_origin.Free();
                Marshal.FreeHGlobal(result_vertices_ptr);
                handle.Free();
                return;
            }
            //Destroy
            h_verts_origin.Free();

            float[] result_vertices = new float[vertNum * 3];
            Marshal.Copy(result_vertices_ptr, result_vertices, 0, result_vertices.Length);

            sw.Stop();
            DebugE.LogStopwatch("P2A", "P2AWorker.fuP2AProcessDeformVertices 时长", sw);

            for (int i = 0; i < vertNum; i++)
            {
                verts_new[i].x = result_vertices[i * 3 + 0] * -1;
                verts_new[i].y = result_vertices[i * 3 + 1] * 1;
                verts_new[i].z = result_vertices[i * 3 + 2] * 1;
            }
            Marshal.FreeHGlobal(result_vertices_ptr);
            handle.Free();

        }
        );
        // A failed deformation leaves the hair as it was and reports the native error.
        if (deformError != null)
        {
            UnityEngine.Object.Destroy(mesh);
            callback?.Invoke(deformError);
            yield break;
        }

        mesh.vertices = verts_new;
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();

        // The vertices, normals and tangents are written again after the blendshapes are cleared,
        // so the copy ends with the deformed pose, its recomputed normals and no shapes.
        Vector3[] ms_basenormals = mesh.normals;
        Vector4[] ms_basetangents = mesh.tangents;
        mesh.ClearBlendShapes();

        mesh.vertices = verts_new;
        mesh.normals = ms_basenormals;
        mesh.tangents = ms_basetangents;

        hair.sharedMesh = mesh;
        yield return UnityE.endOfFrame;

        callback?.Invoke("");
    }
    /// <summary>
    /// Like HairDeform but keeps blendshapes. Each shape's first frame is turned into a full pose
    /// (base plus delta), that pose is deformed by the same native call, and the new delta is the
    /// deformed pose minus the deformed base. Unlike HairDeform, the native calls run directly in
    /// this coroutine and not through the async runner.
    /// </summary>
    public IEnumerator HairDeformWithBlendShape(byte[] headbytes, SkinnedMeshRenderer hair, Action<string> callback = null)
    {
        if (headbytes == null || headbytes.Length == 0)
        {
            DebugE.LogError("headbytes is null");
            callback?.Invoke("headbytes is null");
            yield break;
        }

        //复制一份原始mesh，提取其内容，建立基础变形原始顶点
        Mesh mesh = hair.sharedMesh.MeshCopy();
        Vector3[] rawverts = mesh.vertices;
        int vertNum = mesh.vertexCount;
        // Only frame 0 of each shape is read, so a multi-frame shape comes back as a single frame
        // at weight 1.
        int blendShapeCount = mesh.blendShapeCount;


        //用于填充到底层
        Vector3[] verts_origin = new Vector3[vertNum];
        // MUST：注意这个堆栈变量指针在下面的GCHandle.Alloc中使用过，如果pin指针之后被回收，会因为指针指向错误内容而崩溃！！
        //至于verts_origin的创建，使用到的指针在下面使用完毕
        Vector3[] verts_new = new Vector3[vertNum];
        // One slot per existing shape: its old vertex delta, its new normal and tangent deltas,
        // and its full posed positions in native space.
        List<Vector3[]> new_deltaVerticesFrames = new List<Vector3[]>();
        List<Vector3[]> new_deltaNormalsFrames = new List<Vector3[]>();
        List<Vector3[]> new_deltaTangentsFrames = new List<Vector3[]>();
        List<Vector3[]> new_newnewmsverts = new List<Vector3[]>();

        //先把已有的deltaVertices读出来
        for (int i = 0; i < blendShapeCount; i++)
        {
            Vector3[] newframes = new Vector3[vertNum];
            mesh.GetBlendShapeFrameVertices(i, 0, newframes, null, null);
            new_deltaVerticesFrames.Add(newframes);
            new_deltaNormalsFrames.Add(new Vector3[vertNum]);
            new_deltaTangentsFrames.Add(new Vector3[vertNum]);
            new_newnewmsverts.Add(new Vector3[vertNum]);
        }
        GCHandle handle = GCHandle.Alloc(headbytes, GCHandleType.Pinned);
        IntPtr headbundle_ptr = handle.AddrOfPinnedObject();

        IntPtr result_vertices_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(float)));

        //把原始顶点先算出来（使用上面的pin指针）
        for (int i = 0; i < vertNum; i++)
        {
            //write to verts_origin from verts_new
            verts_origin[i].x = rawverts[i].x / -1;
            verts_origin[i].y = rawverts[i].y / 1;
            verts_origin[i].z = rawverts[i].z / 1;
            //write to new_newnewmsverts from new_deltaVerticesFrames(old) + verts_origin
            for (int j = 0; j < blendShapeCount; j++)
            {
                // Example: a vertex at x 0.2 with a shape delta of x 0.05 gives a posed x of -0.25
                // in native space.
                new_newnewmsverts[j][i].x = (rawverts[i].x + new_deltaVerticesFrames[j][i].x) / -1;
                new_newnewmsverts[j][i].y = (rawverts[i].y + new_deltaVerticesFrames[j][i].y) / 1;
                new_newnewmsverts[j][i].z = (rawverts[i].z + new_deltaVerticesFrames[j][i].z) / 1;
            }
        }
        // Pinned only for the base deformation call and freed right after it on both paths.
        GCHandle h_srcverts = GCHandle.Alloc(verts_origin, GCHandleType.Pinned);
        IntPtr pin_srcverts_ptr = h_srcverts.AddrOfPinnedObject();

        int fuP2AProcessDeformVerticesReuslt = P2AWorker.fuP2AProcessDeformVertices(ref result_vertices_ptr,
            headbundle_ptr, headbytes.Length, pin_srcverts_ptr, vertNum * 3);
        if (fuP2AProcessDeformVerticesReuslt != 0)
        {
            string deformError = Marshal.PtrToStringAnsi(P2AWorker.fuP2AGetErrorString(fuP2AProcessDeformVerticesReuslt));
            DebugE.LogErrorFormat("From verts. P2A fuP2AProcessDeformVertices Error:{0}", deformError);
            // The hair is left as it was.
            h_srcverts.Free();
            Marshal.FreeHGlobal(result_vertices_ptr);
            handle.Free();
            UnityEngine.Object.Destroy(mesh);
            callback?.Invoke(deformError);
            yield break;
        }
        //Destroy
        h_srcverts.Free();

        float[] result_vertices = new float[vertNum * 3];
        Marshal.Copy(result_vertices_ptr, result_vertices, 0, result_vertices.Length);
        for (int i = 0; i < vertNum; i++)
        {
            verts_new[i].x = result_vertices[i * 3 + 0] * -1;
            verts_new[i].y = result_vertices[i * 3 + 1] * 1;
            verts_new[i].z = result_vertices[i * 3 + 2] * 1;
        }

        // The deformed base's normals and tangents are the reference for every shape's normal and
        // tangent deltas.
        mesh.vertices = verts_new;
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();

        Vector3[] ms_basenormals = mesh.normals;
        Vector4[] ms_basetangents = mesh.tangents;

        // Reused buffer for each deformed shape pose; the mesh is posed with it only to recompute
        // normals and tangents.
        Vector3[] tmp_verts_origin = new Vector3[vertNum];
        for (int i = 0; i < blendShapeCount; i++)
        {
            GCHandle h_srcverts_2 = GCHandle.Alloc(new_newnewmsverts[i], GCHandleType.Pinned);
            IntPtr pin_srcverts_ptr_2 = h_srcverts_2.AddrOfPinnedObject();


            int fuP2AProcessDeformVerticesReuslt_2 = P2AWorker.fuP2AProcessDeformVertices(ref result_vertices_ptr,
                headbundle_ptr, headbytes.Length, pin_srcverts_ptr_2, vertNum * 3);
            //Destroy
            h_srcverts_2.Free();
            // On failure the shape keeps its original vertex delta, and its normal and tangent
            // deltas stay zero as allocated.
            if (fuP2AProcessDeformVerticesReuslt_2 != 0)
            {
                DebugE.LogErrorFormat("From blendShape {0}. P2A fuP2AProcessDeformVertices Error:{1}", i,
                     Marshal.PtrToStringAnsi(P2AWorker.fuP2AGetErrorString(fuP2AProcessDeformVerticesReuslt_2)));
                // This shape keeps the delta it had before.
                continue;
            }

            float[] result_vertices_2 = new float[vertNum * 3];
            Marshal.Copy(result_vertices_ptr, result_vertices_2, 0, result_vertices_2.Length);
            for (int j = 0; j < vertNum; j++)
            {
                tmp_verts_origin[j].x = result_vertices_2[j * 3 + 0] * -1;
                tmp_verts_origin[j].y = result_vertices_2[j * 3 + 1] * 1;
                tmp_verts_origin[j].z = result_vertices_2[j * 3 + 2] * 1;
            }

            mesh.vertices = tmp_verts_origin;
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();

            Vector3[] newRecalNormals = mesh.normals;
            Vector4[] newRecalTangents = mesh.tangents;

            for (int j = 0; j < vertNum; j++)
            {
                //记录变形信息
                new_deltaVerticesFrames[i][j] = tmp_verts_origin[j] - verts_new[j];
                new_deltaNormalsFrames[i][j] = newRecalNormals[j] - ms_basenormals[j];
                new_deltaTangentsFrames[i][j] = newRecalTangents[j] - ms_basetangents[j];
            }
        }

        // The output cell and the bundle pin stay allocated across every shape call and are
        // released once here.
        Marshal.FreeHGlobal(result_vertices_ptr);
        handle.Free();

        // Shapes are re-added in their original order, named bs0 upward, on top of the deformed
        // base and its normals.
        mesh.ClearBlendShapes();

        mesh.vertices = verts_new;
        mesh.normals = ms_basenormals;
        mesh.tangents = ms_basetangents;

        for (int i = 0; i < new_deltaVerticesFrames.Count; i++)
        {
            mesh.AddBlendShapeFrame("bs" + i, 1.0f, new_deltaVerticesFrames[i], new_deltaNormalsFrames[i],
                new_deltaTangentsFrames[i]);
        }

        hair.sharedMesh = mesh;
        yield return UnityE.endOfFrame;

        DebugE.LogError("subMeshCount" + mesh.subMeshCount);
        callback?.Invoke("");
    }
    #endregion

    #region Lash
    //out:vertsmap_1 记录的是unity face顶点下标与你的basemesh之间的关系
    public int LashMeshDivision(
    Mesh src, Mesh dst1, Mesh dst2, int vsize,
    Texture2D eyelashmask,
    out List<int> vertsmap_1, out List<int> vertsmap_2)
    {
        // Same split as MeshDivision but without a neck mask, so every vertex lands in dst1 or
        // dst2 and only triangles spanning both are dropped. Returns 1 on success, and 0 when
        // vsize exceeds the vertex count or a seam vertex has no match.
        vertsmap_1 = new List<int>();
        vertsmap_2 = new List<int>();

        int srcvcount = src.vertexCount;
        if (vsize > srcvcount)
        {
            DebugE.LogErrorFormat("{0} scrmesh顶点过少！vsize={1},srcvcount={2}", src.name, vsize, srcvcount);
            return 0;
        }

        //原始顶点（face eyel eyer teeth，每个顶点的内容为世界空间点位置）
        Vector3[] srcvert = src.vertices;
        //原始面片
        Vector2[] srcuvs = src.uv;
        //这是头发眼睫毛之类，原始面片数据一定只有三角面片
        int[] srctriangles = src.triangles;
        //对于有两个皮肤矩阵的顶点，BoneWeight记录了两个矩阵信息
        BoneWeight[] srcboneWeight = src.boneWeights;

        if (srcvert.Length != srcuvs.Length)
        {
            DebugE.Log("srcvert.Length != srcuvs.Length????????????????????");
        }

        //假设，顶点不够分，那么需要说明顶点在训练obj中对应的下标
        //两个表都是按照训练obj中的顺序记录的
        //一般会有，m1 > m2 ,因为经过plus增加到m1 = N个点

        List<Vector3> newSrcVerts_1 = new List<Vector3>();
        List<Vector2> newSrcUvs_1 = new List<Vector2>();
        List<int> newSrcTriangles_1 = new List<int>();
        List<BoneWeight> newSrcBoneWeight_1 = new List<BoneWeight>();

        List<Vector3> newSrcVerts_2 = new List<Vector3>();
        List<Vector2> newSrcUvs_2 = new List<Vector2>();
        List<int> newSrcTriangles_2 = new List<int>();
        List<BoneWeight> newSrcBoneWeight_2 = new List<BoneWeight>();

        int[] maintains = new int[srcvcount];
        int[] area_flags = new int[srcvcount];

        int srcboneWeightsize = srcboneWeight.Length;

        int[] vmap;
        if (CalculateModelVMap(srcvert, vsize, out vmap) != 0) return 0;
        for (int i = 0; i < srcvcount; i++)
        {
            Vector2 uv = srcuvs[i];
            Color guassianblur_sampling_val = eyelashmask.GetPixelBilinear(uv.x, uv.y);
            // Red below 0.5 sends the vertex to dst2, and anything else goes to dst1.
            if (guassianblur_sampling_val.r < 0.5f)
            {
                maintains[i] = newSrcVerts_2.Count;
                area_flags[i] = 2;
                newSrcVerts_2.Add(srcvert[i]);
                newSrcUvs_2.Add(srcuvs[i]);
                if (i < srcboneWeightsize)
                    newSrcBoneWeight_2.Add(srcboneWeight[i]);
                if (i < vsize)
                    vertsmap_2.Add(i);
                else
                    vertsmap_2.Add(vmap[i - vsize]);
            }
            else
            {
                maintains[i] = newSrcVerts_1.Count;
                area_flags[i] = 1;
                newSrcVerts_1.Add(srcvert[i]);
                newSrcUvs_1.Add(srcuvs[i]);
                if (i < srcboneWeightsize)
                    newSrcBoneWeight_1.Add(srcboneWeight[i]);
                if (i < vsize)
                    vertsmap_1.Add(i);
                else
                    vertsmap_1.Add(vmap[i - vsize]);
            }
        }

        //根据面片之间是否包含差异顶点来分配给不同group中的size
        for (int i = 0; i < srctriangles.Length / 3; i++)
        {
            int sti0 = srctriangles[i * 3];
            int sti1 = srctriangles[i * 3 + 1];
            int sti2 = srctriangles[i * 3 + 2];
            int flag0 = area_flags[sti0];
            int flag1 = area_flags[sti1];
            int flag2 = area_flags[sti2];
            if (flag0 == 1 && flag1 == 1 && flag2 == 1)
            {
                newSrcTriangles_1.Add(maintains[sti0]);
                newSrcTriangles_1.Add(maintains[sti1]);
                newSrcTriangles_1.Add(maintains[sti2]);
            }
            else if (flag0 == 2 && flag1 == 2 && flag2 == 2)
            {
                newSrcTriangles_2.Add(maintains[sti0]);
                newSrcTriangles_2.Add(maintains[sti1]);
                newSrcTriangles_2.Add(maintains[sti2]);
            }
            else if (flag0 == 3 && flag1 == 3)//全部归为3，三角面片丢弃
            {
            }
        }

        //NOTE:赋值不要错了
        dst1.vertices = newSrcVerts_1.ToArray();
        dst1.uv = newSrcUvs_1.ToArray();
        dst1.triangles = newSrcTriangles_1.ToArray();
        dst1.boneWeights = newSrcBoneWeight_1.ToArray();
        dst1.bindposes = src.bindposes;

        dst2.vertices = newSrcVerts_2.ToArray();
        dst2.uv = newSrcUvs_2.ToArray();
        dst2.triangles = newSrcTriangles_2.ToArray();
        dst2.boneWeights = newSrcBoneWeight_2.ToArray();
        dst2.bindposes = src.bindposes;
        return 1;
    }
    /// <summary>
    /// Public counterpart of _LoadBlendShape with the same steps. ms.vertexCount must equal
    /// vertsmap.Count, as a mesh produced by LashMeshDivision satisfies, and fpa must hold frames
    /// up to blendshape_end at arrSize floats each.
    /// </summary>
    public IEnumerator LoadBlendShapeForHeadAndLash(Mesh ms, List<int> vertsmap, float[] fpa,
        int blendshape_begin, int blendshape_end,
        int arrSize)
    {
        int msvcount = ms.vertexCount;
        int bsindex = blendshape_begin;
        Vector3[] msvert = new Vector3[msvcount];

        int arrIndexOffset = bsindex * arrSize;
        for (int i = 0; i < msvcount; i++)
        {
            int arrIndex = arrIndexOffset + vertsmap[i] * 3;
            msvert[i].x = fpa[arrIndex + 0] * -1;
            msvert[i].y = fpa[arrIndex + 1] * 1;
            msvert[i].z = fpa[arrIndex + 2] * 1;
        }
        ms.vertices = msvert;
        ms.RecalculateNormals();
        ms.RecalculateTangents();

        ms.ClearBlendShapes();
        bsindex += 1;
        if (bsindex <= blendshape_end)
        {
            //基变形
            List<Vector3> ms_basenormals = new List<Vector3>();
            ms.GetNormals(ms_basenormals);

            List<Vector4> ms_basetangents = new List<Vector4>();
            ms.GetTangents(ms_basetangents);

            Vector3[] newmsvert = new Vector3[msvcount];

            Vector3[] deltaVertices = new Vector3[msvcount];
            Vector3[] deltaNormals = new Vector3[msvcount];
            Vector3[] deltaTangents = new Vector3[msvcount];

            for (; bsindex <= blendshape_end; bsindex++)
            {
                arrIndexOffset = bsindex * arrSize;
                for (int i = 0; i < msvcount; i++)
                {
                    int arrIndex = arrIndexOffset + vertsmap[i] * 3;
                    newmsvert[i].x = fpa[arrIndex + 0] * -1;
                    newmsvert[i].y = fpa[arrIndex + 1] * 1;
                    newmsvert[i].z = fpa[arrIndex + 2] * 1;
                }
                ms.vertices = newmsvert;
                ms.RecalculateNormals();
                ms.RecalculateTangents();

                Vector3[] newRecalNormals = ms.normals;
                Vector4[] newRecalTangents = ms.tangents;

                for (int i = 0; i < msvcount; i++)
                {
                    //记录变形信息
                    deltaVertices[i] = newmsvert[i] - msvert[i];
                    deltaNormals[i] = newRecalNormals[i] - ms_basenormals[i];
                    deltaTangents[i] = newRecalTangents[i] - ms_basetangents[i];
                }

                ms.AddBlendShapeFrame("bs" + bsindex, 1.0f, deltaVertices, deltaNormals, deltaTangents);
            }

            // Resets the rest pose to the base frame, because the shape loop left the last frame
            // on the mesh.
            ms.vertices = msvert;
            ms.normals = ms_basenormals.ToArray();
            ms.tangents = ms_basetangents.ToArray();
        }
        yield return null;
    }
    #endregion
}
