// Stand-in for UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter (Unity engine):
// materials with Unity's instancing on access of .material(s), meshes, bones and blend-shape weights.
// Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        /// <summary>Materials this renderer instanced; .material(s) copies every other one first.</summary>
        [NonSerialized] readonly List<Material> instances = new List<Material>();

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = (Material[])(value ?? new Material[0]).Clone(); } }
        public Material sharedMaterial { get { return mats.Length > 0 ? mats[0] : null; } }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++) mats[i] = Instance(mats[i]);
                return (Material[])mats.Clone();
            }
            set { sharedMaterials = value; }
        }
        public Material material { get { return mats.Length > 0 ? mats[0] = Instance(mats[0]) : null; } }

        Material Instance(Material m)
        {
            if (!m || instances.Contains(m)) return m;
            var copy = Instantiate(m);
            copy.name = m.name + " (Instance)";
            instances.Add(copy);
            return copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh mesh;
        float[] weights = new float[0];

        public Mesh sharedMesh { get { return mesh; } set { mesh = value; } }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        /// <summary>One weight per blend shape of the current mesh (kept when the mesh changes, sized to its count).</summary>
        float[] Weights()
        {
            int n = mesh ? mesh.blendShapeCount : 0;
            if (weights.Length != n) Array.Resize(ref weights, n);
            return weights;
        }
        public float GetBlendShapeWeight(int index)
        {
            var w = Weights();
            return index >= 0 && index < w.Length ? w[index] : 0f;
        }
        public void SetBlendShapeWeight(int index, float value)
        {
            var w = Weights();
            if (index >= 0 && index < w.Length) w[index] = value;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh sharedMesh;
        [NonSerialized] Mesh instance;

        /// <summary>Like Unity: the first access copies the shared mesh into this filter's own instance.</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh && sharedMesh != instance)
                {
                    instance = Instantiate(sharedMesh);
                    instance.name = sharedMesh.name + " Instance";
                    sharedMesh = instance;
                }
                return sharedMesh;
            }
        }
    }
}
