using System.Collections.Generic;
using UnityEngine;

namespace BraneRex.UnityRenderer
{
    /// <summary>
    /// Render texture read-back and merging of skinned meshes.
    /// </summary>
    public static class RendererExpansion
    {
        /// <summary>
        /// Reads the render texture into a new Texture2D; RenderTexture.active is restored.
        /// </summary>
        public static Texture2D RenderTexToTex2D(this RenderTexture rt)
        {
            RenderTexture lastActive = RenderTexture.active;
            Texture2D tex = rt.GetTexture2D();
            RenderTexture.active = lastActive;
            return tex;
        }

        /// <summary>
        /// Merges the skinned meshes into one SkinnedMeshRenderer on go (one sub-mesh and material
        /// per source). Bones are taken from bones by name, else the source's own bone is kept; the
        /// source renderers are disabled.
        /// </summary>
        public static void CombineSkinMeshRenderer(GameObject go, SkinnedMeshRenderer[] smrs, Transform[] bones)
        {
            Dictionary<string, Transform> boneByName = new Dictionary<string, Transform>();
            foreach (Transform bone in bones)
            {
                boneByName[bone.name] = bone;
            }
            List<CombineInstance> combines = new List<CombineInstance>();
            List<Material> materials = new List<Material>();
            List<Transform> newBones = new List<Transform>();
            List<Matrix4x4> bindposes = new List<Matrix4x4>();
            List<BoneWeight> weights = new List<BoneWeight>();
            foreach (SkinnedMeshRenderer smr in smrs)
            {
                int offset = newBones.Count;
                foreach (BoneWeight w in smr.sharedMesh.boneWeights)
                {
                    BoneWeight bw = w;
                    bw.boneIndex0 += offset;
                    bw.boneIndex1 += offset;
                    bw.boneIndex2 += offset;
                    bw.boneIndex3 += offset;
                    weights.Add(bw);
                }
                foreach (Transform bone in smr.bones)
                {
                    newBones.Add(boneByName.TryGetValue(bone.name, out Transform found) ? found : bone);
                }
                bindposes.AddRange(smr.sharedMesh.bindposes);
                combines.Add(new CombineInstance { mesh = smr.sharedMesh, transform = Matrix4x4.identity });
                materials.Add(smr.sharedMaterial);
                smr.enabled = false;
            }
            Mesh mesh = new Mesh();
            mesh.name = go.name + "_combined";
            mesh.CombineMeshes(combines.ToArray(), false, false);
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bindposes.ToArray();
            SkinnedMeshRenderer target = go.GetComponent<SkinnedMeshRenderer>();
            if (target == null)
            {
                target = go.AddComponent<SkinnedMeshRenderer>();
            }
            target.sharedMesh = mesh;
            target.bones = newBones.ToArray();
            target.sharedMaterials = materials.ToArray();
            target.enabled = true;
        }
    }
}
