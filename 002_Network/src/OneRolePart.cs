/*
 * Represents one swappable body part of a role: its renderer, meshes, materials, bone names,
 * exclusions and optional dynamic-bone physics. Init ties the part to its RolePresenter and
 * subscribes to the presenter's hide and show events. This makes dynamic bones switch off before
 * the role is hidden and back on after it reappears. The Set methods push shader properties to the
 * renderer's materials, AsyncDeformSMR reshapes hair meshes from presenter data, and ResetDeformed
 * restores them from meshCopy. Dispose undoes the subscriptions and destroys the dynamic-bone
 * objects and the part itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Diagnostics;

[Serializable]
public class OneRolePart : MonoBehaviour
{
    public RolePresenter rolePresenter { get; private set; }
    public BodyPart partType;
    public int partID;
    public Renderer partRenderer;
    public Mesh mesh;
    /// <summary>
    /// Source of the vertices, normals and triangles that ResetDeformed copies back onto the
    /// renderer's current mesh.
    /// </summary>
    public Mesh meshCopy;
    public Material[] materials;
    public string rootBone_name;
    public string[] bones_name;
    public BodyPart[] exclusParts;
    public OneExclusedPart[] rejectParts;
    public DynamicBonePart dynamicBone;
    [Header("透贴贴图")]
    public Texture transMask;
    /// <summary>
    /// Set once a hair deformation has started and cleared by ResetDeformed; while it is set,
    /// AsyncDeformSMR refuses to run again.
    /// </summary>
    public bool deformed { get; private set; }
    /// <summary>
    /// Lazily cached name for the part type. An empty cache counts as not yet computed, so an empty
    /// conversion result is recomputed on every read.
    /// </summary>
    public string partName
    {
        get
        {
            if (string.IsNullOrEmpty(_partName))
            {
                _partName = BodyPartConvert.ToString(partType);
            }
            return _partName;
        }
    }
    private string _partName = "";

    /// <summary>
    /// Dynamic bones start disabled, and the HasDelegate checks keep repeated Init calls from
    /// subscribing the same handler twice. The delayed enable starts here only if the role is
    /// already visible; otherwise the presenter's show event enables physics later.
    /// </summary>
    public void Init(RolePresenter rolePresenter)
    {
        this.rolePresenter = rolePresenter;
        if (dynamicBone != null && dynamicBone.boneRoot != null)
        {
            dynamicBone.boneRoot.enabled = false;
        }
        if (!DelegateE.HasDelegate<DelegateE.VoidDelegate>(rolePresenter.onBeforeDisactive, OnBeforeDisactive))
        {
            rolePresenter.onBeforeDisactive += OnBeforeDisactive;
        }
        if (!DelegateE.HasDelegate<DelegateE.BoolDelegate>(rolePresenter.onDelayAfterActiveOrDisactive, OnDelayAfterActiveOrDisactive))
        {
            rolePresenter.onDelayAfterActiveOrDisactive += OnDelayAfterActiveOrDisactive;
        }
        if (rolePresenter.isVisible)
        {
            StartCoroutine(ActiveDynamicBoneDaly());
        }
    }

    /// <summary>
    /// Writes to every material instance of the renderer. Unity's Renderer.materials hands out
    /// per-renderer copies, so shared material assets stay unchanged. The texture, vector, offset
    /// and scale setters below follow the same pattern.
    /// </summary>
    public void SetColor(string name, Color color)
    {
        if (partRenderer == null) { return; }
        if (partRenderer.materials == null) { return; }
        for (int i = 0; i < partRenderer.materials.Length; i++)
        {
            partRenderer.materials[i].SetColor(name, color);
        }
    }

    public void SetTexture(string name, Texture tex)
    {
        if (partRenderer == null) { return; }
        if (partRenderer.materials == null) { return; }
        for (int i = 0; i < partRenderer.materials.Length; i++)
        {
            partRenderer.materials[i].SetTexture(name, tex);
        }
    }

    public void SetVector(string name, Vector4 value)
    {
        if (partRenderer == null) { return; }
        if (partRenderer.materials == null) { return; }
        for (int i = 0; i < partRenderer.materials.Length; i++)
        {
            partRenderer.materials[i].SetVector(name, value);
        }
    }

    /// <summary>
    /// Reads only the first material; the setters write the same value to all materials, so the
    /// first one reflects them.
    /// </summary>
    public Vector4 GetVector(string name)
    {
        if (partRenderer == null) { return Vector4.zero; }
        if (partRenderer.materials == null) { return Vector4.zero; }
        return partRenderer.materials[0].GetVector(name);
    }

    public void SetTextureOffset(string name, Vector2 data)
    {
        if (partRenderer == null) { return; }
        if (partRenderer.materials == null) { return; }
        for (int i = 0; i < partRenderer.materials.Length; i++)
        {
            partRenderer.materials[i].SetTextureOffset(name, data);
        }
    }

    public void SetTextureScale(string name, Vector2 data)
    {
        if (partRenderer == null) { return; }
        if (partRenderer.materials == null) { return; }
        for (int i = 0; i < partRenderer.materials.Length; i++)
        {
            partRenderer.materials[i].SetTextureScale(name, data);
        }
    }

    /// <summary>
    /// Overwrites the geometry of the renderer's current shared mesh with clones of meshCopy's
    /// arrays, undoing a hair deformation. Without meshCopy nothing happens and deformed keeps its
    /// value.
    /// </summary>
    public void ResetDeformed()
    {
        if (meshCopy == null) { return; }
        deformed = false;
        SkinnedMeshRenderer renderer = partRenderer as SkinnedMeshRenderer;
        Mesh copy = renderer.sharedMesh;
        copy.vertices = (Vector3[])meshCopy.vertices.Clone();
        copy.normals = (Vector3[])meshCopy.normals.Clone();
        copy.triangles = (int[])meshCopy.triangles.Clone();
        renderer.sharedMesh = copy;
    }

    /// <summary>
    /// Non-hair parts report success without doing any work. For hair, the callback gets false when
    /// there is no renderer, no presenter, a renderer that is not skinned, or a deformation already
    /// started.
    /// </summary>
    public void AsyncDeformSMR(Action<bool> callback = null)
    {
        if (partType != BodyPart.Hair)
        {
            if (callback != null)
            {
                callback(true);
            }
            return;
        }
        if (partRenderer == null || deformed || rolePresenter == null || (partRenderer is SkinnedMeshRenderer) == false)
        {
            if (callback != null)
            {
                callback(false);
            }
            return;
        }
        // Marked before the coroutine starts, so a second call during the asynchronous deform is
        // rejected instead of deforming twice.
        deformed = true;
        SkinnedMeshRenderer smr = partRenderer as SkinnedMeshRenderer;
        var watch = new Stopwatch();
        watch.Start();
        // The presenter's generator supplies the source bytes, and the elapsed time is logged when
        // the coroutine reports back.
        byte[] originBytes = rolePresenter.bsGenerator.GetOriginBytes();
        StartCoroutine(MeshBuilder.Ins.HairDeform(originBytes, smr, (result) =>
        {
            watch.Stop();
            DebugE.LogStopwatch("P2A", "Hair Deform 时长", watch);
            // HairDeform reports success with a null or empty string and failure with an error
            // message.
            if (!string.IsNullOrEmpty(result))
            {
                DebugE.LogError("AsyncDeformSMR " + smr.name + " 错误: " + result);
                if (callback != null)
                {
                    callback(false);
                }
            }
            else
            {
                if (callback != null)
                {
                    callback(true);
                }
            }
        }));
    }

    /// <summary>
    /// Driven by the presenter's fake-bone update event. It steps the dynamic bone by hand, but
    /// only while that component is enabled.
    /// </summary>
    void onFakeBoneUpdate()
    {
        if (dynamicBone == null || dynamicBone.boneRoot == null || dynamicBone.boneRoot.enabled == false) { return; }
        dynamicBone.boneRoot.ManualLateUpdate();
    }

    void OnBeforeDisactive()
    {
        EnableDynamic(false);
    }

    /// <summary>
    /// Only the show case acts, because hiding is already handled by OnBeforeDisactive before the
    /// role goes inactive.
    /// </summary>
    void OnDelayAfterActiveOrDisactive(bool visiable)
    {
        if (visiable)
        {
            EnableDynamic(true);
        }
    }

    /// <summary>
    /// Enabling switches the dynamic bone to manual late update and subscribes to the presenter's
    /// tick once. Disabling only unsubscribes and leaves the manual flag set.
    /// </summary>
    void RigistDynamicBoneMenuUpdate(bool enable)
    {
        if (dynamicBone == null || dynamicBone.boneRoot == null || rolePresenter == null) { return; }
        if (enable)
        {
            dynamicBone.boneRoot.enableManualLateUpdate = true;
            if (rolePresenter != null && !DelegateE.HasDelegate(rolePresenter.onFakeBoneUpdate, onFakeBoneUpdate))
            {
                rolePresenter.onFakeBoneUpdate += onFakeBoneUpdate;
            }
        }
        else
        {
            if (rolePresenter != null)
            {
                rolePresenter.onFakeBoneUpdate -= onFakeBoneUpdate;
            }
        }
    }

    void EnableDynamic(bool enable)
    {
        if (dynamicBone != null && dynamicBone.boneRoot != null)
        {
            dynamicBone.boneRoot.enabled = enable;
        }
    }

    /// <summary>
    /// Waits until the presenter has finished initializing, then one more second. It then enables
    /// physics only if the role is still visible at that moment.
    /// </summary>
    IEnumerator ActiveDynamicBoneDaly()
    {
        yield return new WaitUntil(() => { return rolePresenter != null && rolePresenter.initDone; });
        yield return new WaitForSeconds(1);
        if (dynamicBone != null && dynamicBone.boneRoot != null && rolePresenter != null)
        {
            dynamicBone.boneRoot.enabled = rolePresenter.isVisible;
        }
    }

    /// <summary>
    /// Unsubscribes the delayed show handler and the fake-bone tick, destroys the dynamic-bone root
    /// object and each collider component, and finally destroys the part's own GameObject.
    /// </summary>
    public void Dispose()
    {
        if (rolePresenter != null)
        {
            rolePresenter.onDelayAfterActiveOrDisactive -= OnDelayAfterActiveOrDisactive;
        }
        if (dynamicBone != null)
        {
            RigistDynamicBoneMenuUpdate(false);

            if (dynamicBone.boneRoot != null && dynamicBone.boneRoot.m_Root != null)
            {
                Destroy(dynamicBone.boneRoot.m_Root.gameObject);
            }
            if (dynamicBone.colliders != null)
            {
                for (int i = 0; i < dynamicBone.colliders.Length; i++)
                {
                    if (dynamicBone.colliders[i].collider != null)
                    {
                        Destroy(dynamicBone.colliders[i].collider);
                    }
                }
            }
        }
        Destroy(gameObject);
    }
}
