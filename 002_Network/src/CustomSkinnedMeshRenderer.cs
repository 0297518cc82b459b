/*
 * Saves a SkinnedMeshRenderer as serializable data and rebuilds it against a given bone hierarchy.
 * DepartSMR records the mesh, the shared materials with their shader names, and the bones by name.
 * BuildSMR replaces any renderer on the object, reassigns shaders with Shader.Find, and resolves
 * the root and the bones by name among boneRoot and its descendants. Because bones are matched by
 * name, any hierarchy with the same names can serve as boneRoot.
 */
using System.Collections.Generic;
using UnityEngine;

public class CustomSkinnedMeshRenderer : MonoBehaviour
{
    public Mesh mesh;
    public Material[] materials;
    public string[] shaderNames;
    public string boneRootName;
    public string[] boneNames;

    public SkinnedMeshRenderer skinnedMeshRenderer;

    public void DepartSMR()
    {
        var smr = this.gameObject.GetComponent<SkinnedMeshRenderer>();
        if (smr == null)
        {
            DebugE.LogError("CustomSkinnedMeshRenderer DepartSMR 为空!");
            return;
        }

        this.mesh = smr.sharedMesh;
        this.materials = smr.sharedMaterials;
        if (this.materials != null)
        {
            this.shaderNames = new string[this.materials.Length];
            for (int i = 0; i < this.shaderNames.Length; i++)
            {
                // An empty name stands for a missing material slot, which keeps shaderNames
                // index-aligned with materials.
                this.shaderNames[i] = this.materials[i] != null ? this.materials[i].shader.name : string.Empty;
            }
        }

        if (smr.rootBone != null)
        {
            this.boneRootName = smr.rootBone.name;
        }

        if (smr.bones != null)
        {
            this.boneNames = new string[smr.bones.Length];
            for (int i = 0; i < smr.bones.Length; i++)
            {
                this.boneNames[i] = smr.bones[i].name;
            }
        }
    }

    public SkinnedMeshRenderer BuildSMR(Transform boneRoot)
    {
        if (boneRoot == null)
        {
            DebugE.LogError("BuildSMR boneRoot 为空!");
            return null;
        }

        SkinnedMeshRenderer _smr = this.gameObject.GetComponent<SkinnedMeshRenderer>();
        if (_smr != null)
        {
            GameObject.DestroyImmediate(_smr);
        }
        _smr = this.gameObject.AddComponent<SkinnedMeshRenderer>();
        this.skinnedMeshRenderer = _smr;
        // The renderer stays disabled while it is assembled. On the mismatch return below it is
        // handed back disabled, with no mesh, materials or bones.
        _smr.enabled = false;

        List<Material> _materials = new List<Material>();
        if (this.materials == null || this.shaderNames == null
            || this.materials.Length != this.shaderNames.Length)
        {
            DebugE.LogError("shaderNames 和 materials 为空或不匹配!!");
            return _smr;
        }

        for (int j = 0; j < this.materials.Length; j++)
        {
            Shader _shader = null;
            // Shader.Find returns null when no shader of that name is available.
            _shader = Shader.Find(this.shaderNames[j]);

            if (null == this.materials[j])
            {
                DebugE.LogError("材质丢失：" + _smr.name + "的第" + j + "个材质");
                // An empty slot gets a new material with the recorded shader, and that material
                // also replaces the entry in materials.
                this.materials[j] = new Material(_shader);
            }
            else
            {
                this.materials[j].shader = _shader;
            }
            _materials.Add(this.materials[j]);
        }

        //骨骼
        List<Transform> transforms = new List<Transform>();
        transforms.Add(boneRoot);
        transforms.AddRange(UnitySE.GetAllChilds(boneRoot));
        Dictionary<string, Transform> transformDic = new Dictionary<string, Transform>();
        for (int i = 0; i < transforms.Count; i++)
        {
            // For duplicate names the first transform is kept. boneRoot is listed first, so it
            // wins over a descendant with the same name.
            if (!transformDic.ContainsKey(transforms[i].name))
            {
                transformDic.Add(transforms[i].name, transforms[i]);
            }
        }

        // boneRootName, when set, must name boneRoot or one of its descendants, otherwise the indexer throws
        // KeyNotFoundException.
        _smr.rootBone = boneRootName != null ? transformDic[boneRootName] : null;
        _smr.materials = _materials.ToArray();
        _smr.sharedMesh = this.mesh;

        if (boneNames != null)
        {
            List<Transform> boneList = new List<Transform>();
            for (int i = 0; i < boneNames.Length; i++)
            {
                var ss = boneNames[i];
                if (transformDic.ContainsKey(ss))
                {
                    boneList.Add(transformDic[ss]);
                }
                else
                {
                    // Missing names are kept as null entries, so later bones keep their index.
                    boneList.Add(null);
                    DebugE.LogErrorFormat("CustomSkinnedMeshRenderer组装有误:找不到骨骼：{0}", ss);
                }
            }
            _smr.bones = boneList.ToArray();
        }

        // The renderer is enabled only after the mesh, materials and bones are assigned.
        _smr.enabled = true;



        return _smr;
    }
}
