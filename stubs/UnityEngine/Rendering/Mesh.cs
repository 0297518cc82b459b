// Stand-in for UnityEngine.Mesh, BoneWeight, CombineInstance, MeshTopology and Rendering.IndexFormat (Unity engine):
// vertex arrays, sub-meshes, blend shapes and the normal/tangent recalculation the project computes with.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Empty in this stub; Unity's IndexFormat has UInt16 and UInt32, so the indexFormat property
    /// below can only hold the default value 0.
    /// </summary>
    public enum IndexFormat { }
}

namespace UnityEngine
{
    /// <summary>
    /// Only the four bone indices; Unity's BoneWeight also carries weight0 to weight3, which this
    /// stub lacks.
    /// </summary>
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    /// <summary>
    /// Triangles is the only topology here; Unity also defines Quads, Lines, LineStrip and Points.
    /// </summary>
    public enum MeshTopology { Triangles = 0 }

    /// <summary>
    /// Unity's CombineInstance also has subMeshIndex and lightmap fields; this stub has only the
    /// mesh and its matrix.
    /// </summary>
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object, IJsonAsset
    {
        /// <summary>One frame of a blend shape; null deltas are zero.</summary>
        [Serializable]
        sealed class Frame { internal float weight; internal Vector3[] dv, dn, dt; }
        [Serializable]
        sealed class Shape { internal string name; internal List<Frame> frames = new List<Frame>(); }

        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Vector2[][] uvs = new Vector2[8][];
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        List<Shape> shapes = new List<Shape>();

        public Mesh() { }

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return verts.Length; } }

        /// <summary>A new vertex count resizes the other channels and drops the blend shapes.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set
            {
                value = value ?? new Vector3[0];
                foreach (var sm in subMeshes)
                    foreach (int i in sm)
                        if (i >= value.Length) { Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array."); return; }
                if (value.Length != verts.Length)
                {
                    Resize(ref norms, value.Length); Resize(ref tans, value.Length); Resize(ref cols, value.Length); Resize(ref weights, value.Length);
                    for (int i = 0; i < uvs.Length; i++) if (uvs[i] != null) Resize(ref uvs[i], value.Length);
                    shapes.Clear();
                }
                verts = (Vector3[])value.Clone();
            }
        }
        static void Resize<T>(ref T[] a, int n) { if (a.Length > 0) Array.Resize(ref a, n); }

        /// <summary>Vertex attributes must be empty or as long as the vertices (else Unity's error, unchanged).</summary>
        T[] Channel<T>(T[] value, string what)
        {
            value = value ?? new T[0];
            if (value.Length != 0 && value.Length != verts.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            return (T[])value.Clone();
        }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = Channel(value, "normals") ?? norms; } }
        public Vector4[] tangents { get { return (Vector4[])tans.Clone(); } set { tans = Channel(value, "tangents") ?? tans; } }
        public Color[] colors { get { return (Color[])cols.Clone(); } set { cols = Channel(value, "colors") ?? cols; } }
        public Color32[] colors32
        {
            get { return Array.ConvertAll(cols, c => (Color32)c); }
            set { cols = Channel(value == null ? null : Array.ConvertAll(value, c => (Color)c), "colors") ?? cols; }
        }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])weights.Clone(); } set { weights = Channel(value, "boneWeights") ?? weights; } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])binds.Clone(); } set { binds = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); } }

        Vector2[] GetUV(int ch) { return uvs[ch] == null ? new Vector2[0] : (Vector2[])uvs[ch].Clone(); }
        void SetUV(int ch, Vector2[] v) { var a = Channel(v, ch == 0 ? "uv" : "uv" + (ch + 1)); if (a != null) uvs[ch] = a; }
        public Vector2[] uv { get { return GetUV(0); } set { SetUV(0, value); } }
        public Vector2[] uv2 { get { return GetUV(1); } set { SetUV(1, value); } }
        public Vector2[] uv3 { get { return GetUV(2); } set { SetUV(2, value); } }
        public Vector2[] uv4 { get { return GetUV(3); } set { SetUV(3, value); } }
        public Vector2[] uv5 { get { return GetUV(4); } set { SetUV(4, value); } }
        public Vector2[] uv6 { get { return GetUV(5); } set { SetUV(5, value); } }
        public Vector2[] uv7 { get { return GetUV(6); } set { SetUV(6, value); } }
        public Vector2[] uv8 { get { return GetUV(7); } set { SetUV(7, value); } }

        public void GetNormals(List<Vector3> list) { list.Clear(); list.AddRange(norms); }
        public void GetTangents(List<Vector4> list) { list.Clear(); list.AddRange(tans); }

        /// <summary>All sub-meshes' triangles; setting makes one sub-mesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var sm in subMeshes) all.AddRange(sm);
                return all.ToArray();
            }
            set
            {
                value = value ?? new int[0];
                if (!ValidIndices(value)) return;
                subMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }
        bool ValidIndices(int[] t)
        {
            if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t)
                if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return false; }
            return true;
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                value = Math.Max(value, 0);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public int[] GetIndices(int submesh) { return (int[])subMeshes[submesh].Clone(); }
        /// <summary>
        /// Always Triangles in this stub, whatever SetIndices was given.
        /// </summary>
        public MeshTopology GetTopology(int submesh) { return MeshTopology.Triangles; }
        /// <summary>
        /// The topology argument is ignored and every sub-mesh is stored as triangles, so the index
        /// count must be a multiple of three; Unity keeps the topology and accepts lines, points
        /// and quads.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            indices = indices ?? new int[0];
            if (!ValidIndices(indices)) return;
            subMeshes[submesh] = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var t in subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var fn = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += fn; n[t[i + 1]] += fn; n[t[i + 2]] += fn;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>Per-triangle UV tangents, orthogonalised against the normal; w is the handedness.</summary>
        public void RecalculateTangents()
        {
            int count = verts.Length;
            var tu = new Vector3[count];
            var tv = new Vector3[count];
            var uv0 = uvs[0] ?? new Vector2[count];
            foreach (var t in subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    float s1 = uv0[b].x - uv0[a].x, s2 = uv0[c].x - uv0[a].x, t1 = uv0[b].y - uv0[a].y, t2 = uv0[c].y - uv0[a].y;
                    float d = s1 * t2 - s2 * t1;
                    if (Math.Abs(d) < 1e-12f) continue;
                    float r = 1f / d;
                    Vector3 sdir = (e1 * t2 - e2 * t1) * r, tdir = (e2 * s1 - e1 * s2) * r;
                    tu[a] += sdir; tu[b] += sdir; tu[c] += sdir;
                    tv[a] += tdir; tv[b] += tdir; tv[c] += tdir;
                }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < norms.Length ? norms[i] : Vector3.zero;
                Vector3 t = (tu[i] - n * Vector3.Dot(n, tu[i])).normalized;
                if (t == Vector3.zero) t = Vector3.right;
                float w = Vector3.Dot(Vector3.Cross(n, t), tv[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tans = result;
        }

        /// <summary>Appends the meshes (vertices, normals, tangents, uv and the first sub-mesh of each). Blend shapes are not carried.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            // Unity's CombineMeshes also merges colours and every UV channel; this stub keeps only
            // vertices, normals, tangents and uv, and clears colours, bone weights and uv2 to uv8.
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var u = new List<Vector2>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            bool anyN = false, anyT = false, anyU = false;
            foreach (var ci in combine) { anyN |= ci.mesh.norms.Length > 0; anyT |= ci.mesh.tans.Length > 0; anyU |= ci.mesh.uvs[0] != null; }
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                int offset = v.Count;
                var mat = ci.transform;
                for (int i = 0; i < m.verts.Length; i++)
                {
                    v.Add(useMatrices ? mat.MultiplyPoint3x4(m.verts[i]) : m.verts[i]);
                    if (anyN) n.Add(i < m.norms.Length ? (useMatrices ? mat.MultiplyVector(m.norms[i]).normalized : m.norms[i]) : Vector3.zero);
                    // Tangents are copied without the matrix, whereas Unity transforms them with
                    // it like the normals.
                    if (anyT) t.Add(i < m.tans.Length ? m.tans[i] : Vector4.zero);
                    if (anyU) u.Add(m.uvs[0] != null ? m.uvs[0][i] : Vector2.zero);
                }
                // Always sub-mesh 0 of each mesh; Unity takes the sub-mesh named by each
                // instance's subMeshIndex.
                var idx = Array.ConvertAll(m.subMeshes[0], i => i + offset);
                if (mergeSubMeshes) merged.AddRange(idx); else subs.Add(idx);
            }
            shapes.Clear();
            verts = v.ToArray(); norms = n.ToArray(); tans = t.ToArray();
            uvs = new Vector2[8][]; if (anyU) uvs[0] = u.ToArray();
            cols = new Color[0]; weights = new BoneWeight[0];
            subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : subs;
            if (subMeshes.Count == 0) subMeshes.Add(new int[0]);
            RecalculateBounds();
        }

        public int blendShapeCount { get { return shapes.Count; } }

        public void ClearBlendShapes() { shapes.Clear(); }

        /// <summary>A new name adds a shape; an existing name adds a frame to it (weights must rise).</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int n = verts.Length;
            if (deltaVertices == null || deltaVertices.Length != n || deltaNormals != null && deltaNormals.Length != n || deltaTangents != null && deltaTangents.Length != n)
            {
                Debug.LogError("Mesh.AddBlendShapeFrame: the delta arrays must be as long as the vertices (" + n + ").");
                return;
            }
            var shape = shapes.Find(s => s.name == shapeName);
            if (shape == null) shapes.Add(shape = new Shape { name = shapeName });
            else if (frameWeight <= shape.frames[shape.frames.Count - 1].weight)
            {
                Debug.LogError("Mesh.AddBlendShapeFrame: frame weights must be increasing (" + shapeName + ").");
                return;
            }
            shape.frames.Add(new Frame
            {
                weight = frameWeight, dv = (Vector3[])deltaVertices.Clone(),
                dn = (Vector3[])deltaNormals?.Clone(), dt = (Vector3[])deltaTangents?.Clone()
            });
        }

        /// <summary>Copies a frame's deltas into the given arrays (null arrays are skipped).</summary>
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (shapeIndex < 0 || shapeIndex >= shapes.Count || frameIndex < 0 || frameIndex >= shapes[shapeIndex].frames.Count)
                throw new ArgumentException("GetBlendShapeFrameVertices: index out of range.");
            var f = shapes[shapeIndex].frames[frameIndex];
            Fill(f.dv, deltaVertices); Fill(f.dn, deltaNormals); Fill(f.dt, deltaTangents);
        }
        void Fill(Vector3[] src, Vector3[] dst)
        {
            if (dst == null) return;
            if (dst.Length < verts.Length) throw new ArgumentException("GetBlendShapeFrameVertices: the array is shorter than the vertices.");
            if (src == null) Array.Clear(dst, 0, verts.Length); else Array.Copy(src, dst, verts.Length);
        }

        /// <summary>Placeholder: {"vertexCount": n, "vertices": [[x,y,z],..] (optional), "center"/"radius": [x,y,z] (of the generated
        /// ellipsoid, default 0 and 0.1), "blendShapes": ["name",..] (zero deltas), "bones": n (identity bindposes, every vertex on bone 0)}.</summary>
        void IJsonAsset.ReadJson(JObject json, AssetReader reader)
        {
            int n = (int?)json["vertexCount"] ?? 0;
            var c = json["center"] != null ? (Vector3)reader.Convert(json["center"], typeof(Vector3)) : Vector3.zero;
            Vector3[] v;
            if (json["vertices"] is JArray given)
            {
                v = new Vector3[given.Count];
                for (int i = 0; i < v.Length; i++) v[i] = (Vector3)reader.Convert(given[i], typeof(Vector3));
            }
            else
            {
                // Fibonacci points on an ellipsoid, deterministic for a given count.
                var rad = json["radius"] != null ? (Vector3)reader.Convert(json["radius"], typeof(Vector3)) : Vector3.one * 0.1f;
                v = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    float y = 1f - 2f * (i + 0.5f) / n, r = (float)Math.Sqrt(1f - y * y), th = i * 2.3999632f;
                    v[i] = c + Vector3.Scale(new Vector3((float)Math.Cos(th) * r, y, (float)Math.Sin(th) * r), rad);
                }
            }
            verts = v;
            var u = new Vector2[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                var d = (v[i] - c).normalized;
                u[i] = new Vector2((float)(Math.Atan2(d.z, d.x) / (2 * Math.PI)) + 0.5f, d.y * 0.5f + 0.5f);
            }
            uvs[0] = u;
            var tri = new List<int>();
            for (int i = 0; i + 2 < v.Length; i++) tri.AddRange(i % 2 == 0 ? new[] { i, i + 1, i + 2 } : new[] { i + 1, i, i + 2 });
            subMeshes = new List<int[]> { tri.ToArray() };
            RecalculateBounds();
            RecalculateNormals();
            RecalculateTangents();
            int bones = (int?)json["bones"] ?? 0;
            if (bones > 0)
            {
                binds = new Matrix4x4[bones];
                for (int i = 0; i < bones; i++) binds[i] = Matrix4x4.identity;
                weights = new BoneWeight[v.Length];
            }
            if (json["blendShapes"] is JArray names)
                foreach (var nm in names) AddBlendShapeFrame((string)nm, 100f, new Vector3[v.Length], null, null);
        }
    }
}
