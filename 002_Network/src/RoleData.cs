/*
 * Holds the serializable appearance record for one character, a mesh snapshot type and a small
 * per-role cache entry. BaseRoleData stores colours as float arrays, style choices as int item
 * types and two raw byte blobs. Its methods derive the eye scale and offset from one pupil value,
 * and run brow image bytes through the "Custom/Edge" texture pass. SerializableACCMesh copies
 * vertex data from a skinned renderer into serializable arrays. OneRoleCache pairs a role ID and
 * generator mode, fixed at construction, with the controller and init data attached later.
 */
using UnityEngine;
using System;
using BraneRex.UnityRenderer;
using Newtonsoft.Json;


/// <summary>
/// Per-character appearance record; gender is stored as an int and also exposed through isMale.
/// </summary>
[Serializable]
public class BaseRoleData
{
    public string ID;
    public int gender;
    public float[] auto_skin_color;
    public float[] base_skin_color;

    public float[] skin_mix_color;
    public int head_tex_height;
    public int head_tex_width;
    //头发颜色
    public float[] hair_mix_color;
    public float[] auto_hair_color;
    public float[] base_hair_color;
    public float[] beard_mix_color;

    public float[] auto_brow_area;
    public float[] auto_brow_offset;
    public float[] auto_brow_scale;
    public float[] brow_mix_color;
    public float[] auto_lips_color;
    public float[] base_lips_color;
    public float[] lips_mix_color;
    
    public int lash_type;
    public float[] lash_mix_color;

    // 瞳孔大小
    public float pupil_scale;
    public float[] eyes_offset;
    public float[] eyes_scale;
    public float[] base_eyes_color;
    public float[] eyes_mix_color;
    
    public int clothes_type;
    public int has_glasses;
    public int glasses_shape;
    public int glasses_thickness;
    
    public float[] base_face_bs;
    
    public int wall_type;
    public int floor_type;

    public float[] cheek_mix_color;
    public float[] eyelid_mix_color;
    public float[] spots_mix_color;
    public float[] mole_mix_color;
    public float[] eyeShadow_mix_color;
    public float[] eyeliner_mix_color;

    public PetData[] pets;

    /// <summary>
    /// Reads true only when gender is exactly 1; setting false writes 0, so any other stored gender
    /// value also reads as false.
    /// </summary>
    public bool isMale
    {
        get
        {
            return gender == 1;
        }
        set
        {
            gender = value ? 1 : 0;
        }
    }

    // *************** item types ***************
    public int hair_type = 1; // hair is essential.
    public int beard_type = -1;
    public int brow_type = -1;

    public int sockes_type = -1; // 袜子
    public int glasses_type = -1;
    public int shoes_type = -1;
    public int earrings_type = -1;
    public int headwear_type = -1;
    public int trousers_type = -1;
    public int necklace_type = -1;

    public int cheek_type = -1;
    public int eyelid_type = -1;
    public int spots_type = -1;
    public int mole_type = -1;
    public int eyeShadow_type = -1;
    public int eyeliner_type = -1;
    // *************** End ***************

    // *************** for editor use only ***************

    public int proxyID; // proxy id is used as a container to append additional item ids of the editor.
    public byte[] headBundleBytes;

    public BundleInfo bundleInfo;

    /// <summary>
    /// Scales the eye texture about its centre: eyes_scale is 1/s and eyes_offset is (s-1)/(2s), so
    /// the point 0.5 maps to 0.5*(1/s)+(s-1)/(2s) = 0.5 for any s.
    /// </summary>
    public void SetPupilScale(float scale)
    {
        // Zero is replaced by 1 so the divisions below never divide by zero; 1 gives scale 1 and
        // offset 0, the identity.
        if (scale == 0) scale = 1;
        pupil_scale = scale;

        // Worked example: s = 2 gives eyes_scale {0.5, 0.5} and eyes_offset {0.25, 0.25}; both
        // axes always get the same value.
        eyes_scale = new float[] { 1.0f / scale, 1.0f / scale };
        eyes_offset = new float[] { (scale - 1.0f) / 2.0f / scale, (scale - 1.0f) / 2.0f / scale };
    }

    // 为了实现眉毛提升需求
    public byte[] autoBrowTexBytes;

    /// <summary>
    /// 修改自动眉毛后直接创建一个眉毛mask，使之在使用时无需做任何修改
    /// </summary>
    /// <param name="texBytes"></param>
    /// <returns></returns>
    public byte[] SetAutoBrow(byte[] texBytes)
    {
        // Null input returns null and leaves any previously stored autoBrowTexBytes untouched.
        if(texBytes == null)
        {
            return null;
        }
        // The 1x1 size is only a placeholder; Texture2D.LoadImage resizes the texture to the
        // decoded image.
        var sourceTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        sourceTex.LoadImage(texBytes);
        sourceTex.Apply();

        sourceTex = TextureExpansion.CombineTexture(sourceTex, "Custom/Edge");

        // The edge-processed result is stored and the same array is returned to the caller.
        autoBrowTexBytes = sourceTex.EncodeToPNG();
        return autoBrowTexBytes;
    }

    /// <summary>
    /// Applies the edge pass to the stored bytes, which every writer takes unprocessed from the
    /// blend-shape generator (SetAutoBrow has no caller).
    /// </summary>
    public Texture2D GetAutoBrow()
    {
        // Each call decodes the stored bytes again and returns a new Texture2D; returns null when
        // nothing has been stored.
        if (autoBrowTexBytes == null)
        {
            return null;
        }
        var sourceTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        sourceTex.LoadImage(autoBrowTexBytes);
        sourceTex.Apply();

        return TextureExpansion.CombineTexture(sourceTex, "Custom/Edge");

    }
}

/// <summary>
/// 可序列化的取色器mesh
/// </summary>
[Serializable]
public class SerializableACCMesh: SerializableMesh
{
    public ACCPart type;
    public int ID;

    /// <summary>
    /// Fills vertices, normals and tangents from the renderer's sharedMesh, the mesh asset rather
    /// than a baked skinned pose; a null renderer leaves the existing arrays unchanged.
    /// </summary>
    public void CopyFromSharedMesh(SkinnedMeshRenderer meshRenderer)
    {
        if (meshRenderer == null)
        {
            return;
        }

        // Vertices are sized by vertexCount, while normals and tangents are sized by their own
        // array lengths, so those two end up empty when the mesh has none.
        vertices = new SerializableVector3[meshRenderer.sharedMesh.vertexCount];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new SerializableVector3(meshRenderer.sharedMesh.vertices[i]);
        }
            
        normals = new SerializableVector3[meshRenderer.sharedMesh.normals.Length];
        for (int i = 0; i < normals.Length; i++)
        {
            normals[i] = new SerializableVector3(meshRenderer.sharedMesh.normals[i]);
        }


        tangents = new SerializableVector4[meshRenderer.sharedMesh.tangents.Length];
        for (int i = 0; i < tangents.Length; i++)
        {
            tangents[i] = new SerializableVector4(meshRenderer.sharedMesh.tangents[i]);
        }
    }
}

 /// <summary>
 /// Cache entry for one role: roleID and mode are set once by the constructor and have private
 /// setters, while roleController and initData are public fields filled in afterwards.
 /// </summary>
 public class OneRoleCache
{
    /// <summary>
    /// 角色唯一标识符，服务端传过来的角色ID，用于是你ID都能找到对应的角色
    /// </summary>
    public string roleID { get; private set; }

    /// <summary>
    /// 角色的状态  形象 or 跳舞
    /// </summary>
    public BSGeneratorMode mode { get; private set; }


    /// <summary>
    /// 角色控制器，提供角色的，skinmesh显示，动画时间，动画状态变化，报错角色生成依赖的资源，以便随时加载使用
    /// </summary>
    public RoleController roleController;

    public InitRoleData initData;

    public OneRoleCache(string roleID, BSGeneratorMode mode)
    {
        this.roleID = roleID;
        this.mode = mode;
    }
}
