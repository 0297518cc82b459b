/*
 * Holds the per-avatar model setup: the skinned mesh renderers for head, lashes, eyes, teeth and
 * body, the head and eye bones, the eyelash and neck masks, and two position offsets. It also
 * holds vertex counts and blendshape index ranges for face, eyes and teeth, with feature indices
 * for the six face-shaping regions.
 */
using UnityEngine;

// 这个类定义了模型结构、脸部捏脸动作(Expressions)和脸部特征区域索引(Features)
public class AvatarInfo
{
	public Gender avatarGender;

	[Header("基础资源:")]
	public SkinnedMeshRenderer head;
	public SkinnedMeshRenderer eyelash;
	public SkinnedMeshRenderer eyeL;
	public SkinnedMeshRenderer eyeR;
	public SkinnedMeshRenderer teeth;
	public SkinnedMeshRenderer body;
	public Transform head_M_bone;
	public Transform eye_L_bone;
	public Transform eye_R_bone;
	public Texture2D eyelash_mask;

	[Header("AR模式相关:")]
	public Texture2D neck_mask;

	public Vector3 ResetPositionDelta;
	public Vector3 RotateCenterDelta;

	/// <summary>
	/// The face range 0–56 and the face-shaping range 57–126 sit next to each other, and teeth use
	/// the same split; BEGIN fields without an initializer, and all eye ranges, stay 0 unless
	/// assigned.
	/// </summary>
	[Header("模型相关数据:")]
	public int VERTSIZE_FACE = 6904;
	public int BLENDSHAPE_FACE_BEGIN;
	public int BLENDSHAPE_FACE_END = 56;
	public int BLENDSHAPE_FACEPUP_BEGIN = 57;
	public int BLENDSHAPE_FACEPUP_END = 126;

	public int BLENDSHAPE_EYEL_BEGIN;
	public int BLENDSHAPE_EYEL_END;
	public int BLENDSHAPE_EYELPUP_BEGIN;
	public int BLENDSHAPE_EYELPUP_END;

	public int BLENDSHAPE_EYER_BEGIN;
	public int BLENDSHAPE_EYER_END;
	public int BLENDSHAPE_EYERPUP_BEGIN;
	public int BLENDSHAPE_EYERPUP_END;
	//牙齿
	public int BLENDSHAPE_TEETH_BEGIN;
	public int BLENDSHAPE_TEETH_END = 56;
	public int BLENDSHAPE_TEETHPUP_BEGIN = 57;
	public int BLENDSHAPE_TEETHPUP_END = 126;

	[Space]
	public int VERTSIZE_EYEL = 482;
	[Space]
	public int VERTSIZE_EYER = 482;
	[Space]
	public int VERTSIZE_TEETH = 3032;

	//六个捏脸特征部位
	[Space]
	public int[] FEATURE_IDX;
}
