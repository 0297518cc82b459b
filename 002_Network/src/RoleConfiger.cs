/*
 * Turns backend face-analysis results and per-sex defaults into role data, and names the shader
 * slots that body parts use. FaceupBSConfig builds a fixed table from face-up options to signed
 * integer lists once, in its static constructor. RoleConfiger's static helpers map raw backend
 * labels for hair, beard and glasses to part type indices. When nothing matches they fall back to
 * the sex-specific defaults in AssetsManager's base config, and they take colors from ColorConfig.
 * InitByBundleInfo combines these helpers and writes groups of fields according to its rebuild
 * flags. The two HasRoleDataModify overloads compare two role data objects field by field through
 * reflection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using BraneRex;

public class FaceupBSConfig {
	/// <summary>
	/// Filled by the static constructor before first use; faceup_8 maps to a single value, every
	/// other option to two.
	/// </summary>
	public static Dictionary<FaceupOption, int[]> config;
	static FaceupBSConfig() {
		// Entries go into a local dictionary that is assigned to config only after all are added,
		// so config is never seen partly filled.
		Dictionary<FaceupOption, int[]> _config = new Dictionary<FaceupOption, int[]>();//脸部blendshape配置

		_config.Add(FaceupOption.faceup_0, new[] {
				-10,
				9
			});
		_config.Add(FaceupOption.faceup_1, new[] {
				-12,
				11
			});
		_config.Add(FaceupOption.faceup_2, new[] {
				-14,
				13
			});
		_config.Add(FaceupOption.faceup_3, new[] {
				-16,
				15
			});
		_config.Add(FaceupOption.faceup_4, new[] {
				-18,
				17
			});
		_config.Add(FaceupOption.faceup_5, new[] {
				-20,
				19
			});
		_config.Add(FaceupOption.faceup_6, new[] {
				-26,
				21
			});
		_config.Add(FaceupOption.faceup_7, new[] {
				-27,
				23
			});
		_config.Add(FaceupOption.faceup_8, new[] {
				22
			});
		_config.Add(FaceupOption.faceup_9, new[] {
				-24,
				25
			});
		_config.Add(FaceupOption.faceup_10, new[] {
				-29,
				28
			});
		_config.Add(FaceupOption.faceup_11, new[] {
				-31,
				30
			});
		_config.Add(FaceupOption.faceup_12, new[] {
				-33,
				32
			});
		_config.Add(FaceupOption.faceup_13, new[] {
				-34,
				35
			});
		_config.Add(FaceupOption.faceup_14, new[] {
				-36,
				37
			});
		_config.Add(FaceupOption.faceup_15, new[] {
				-39,
				38
			});
		_config.Add(FaceupOption.faceup_16, new[] {
				-45,
				42
			});
		_config.Add(FaceupOption.faceup_17, new[] {
				-44,
				43
			});
		_config.Add(FaceupOption.faceup_18, new[] {
				-47,
				46
			});
		_config.Add(FaceupOption.faceup_19, new[] {
				-49,
				48
			});
		_config.Add(FaceupOption.faceup_20, new[] {
				-51,
				50
			});
		_config.Add(FaceupOption.faceup_21, new[] {
				-53,
				52
			});
		_config.Add(FaceupOption.faceup_22, new[] {
				-55,
				54
			});
		_config.Add(FaceupOption.faceup_23, new[] {
				-57,
				56
			});
		_config.Add(FaceupOption.faceup_24, new[] {
				-59,
				58
			});
		_config.Add(FaceupOption.faceup_25, new[] {
				-61,
				60
			});
		_config.Add(FaceupOption.faceup_26, new[] {
				-63,
				62
			});
		_config.Add(FaceupOption.faceup_27, new[] {
				-65,
				64
			});
		_config.Add(FaceupOption.faceup_28, new[] {
				-67,
				66
			});
		_config.Add(FaceupOption.faceup_29, new[] {
				-69,
				68
			});
		config = _config;
	}
}

/// <summary>
/// 角色配置类
/// </summary>
public class RoleConfiger {
    public const string FileName_autoBrow = "brow_auto";
    
    /// <summary>
    /// The result depends only on isMale: it is the color of the sex's default skin-color entry in
    /// ColorConfig.
    /// </summary>
    public static float[] AdaptRealSkinColorToMixColor(float[] color, bool isMale) {
        return ColorConfig.Ins.GetColorDataByIndex(ACCPart.SkinColor, GetDefaultType(ACCPart.SkinColor, isMale)).GetColor();
    }
    /// <summary>
    /// 根据后台的嘴巴颜色值返回唇色值
    /// </summary>
    public static float[] AdaptRealLipsColorToMixColor(float[] color, bool isMale) {
        // As with skin, only isMale decides the result: the color of the default lips-color entry.
        return ColorConfig.Ins.GetColorDataByIndex(ACCPart.LipsColor, GetDefaultType(ACCPart.LipsColor, isMale)).GetColor();
    }
    /// <summary>
    /// 这里返回默认的发色，没做处理
    /// </summary>
    /// <returns>The real hair color to mix color.</returns>
    public static float[] AdaptRealHairColorToMixColor(float[] color, bool isMale) {
        return ColorConfig.Ins.GetColorDataByIndex(ACCPart.HairColor, GetDefaultType(ACCPart.HairColor, isMale)).GetColor();
    }
    /// <summary>
    /// 根据客户端的beard值转成默认的类型
    /// </summary>
    /// <returns>The male beard type.</returns>
    /// <param name="beard_label">Beard.</param>
    public static int AdaptBeardType(int beard_label, bool isMale) {
        DebugE.LogFormat("beard_label: {0},isMale: {1}", beard_label, isMale);
        int result = -1;
        // Ranges overlap and the first matching branch wins: label 5 falls in the 3 to 5 branch,
        // label 7 in the 5 to 7 branch, and label 12 in the 7 to 12 branch.
        if ((beard_label > 0) && (beard_label <= 2)) {
            result = isMale ? 4 : 0;
        } else if ((beard_label > 2) && (beard_label <= 5)) {
            result = isMale ? 5 : 0;
        } else if ((beard_label >= 5) && (beard_label <= 7)) {
            // Branches that return directly skip the final shift, so a male label of 6 yields 28
            // unchanged and a female one yields -1.
            return isMale ? 28 : -1;
        } else if ((beard_label >= 7) && (beard_label < 13)) {
            result = isMale ? 1 : 0;
        } else if ((beard_label >= 12) && (beard_label < 19)) {
            result = isMale ? 2 : 0;
        } else if ((beard_label >= 19) && (beard_label <= 37)) {
            return isMale ? 27 : -1;
        } else if (beard_label > 37) {
            // Labels above 37 give 27 for either sex.
            return 27;
        } else {
            result = 0;
        }
        // Only results from 1 to 6 get through, one lower. A result of 0 (female, or a label of 0
        // or below) ends as -1.
        if ((result >= 1) && (result <= 6)) {
            // A male label of 1 gives result 4 and returns 3; a male label of 14 gives 2 and
            // returns 1.
            return result - 1;
        }
        return -1;
    }
    /// <summary>
    /// 根据客户端的hair转成默认的类型
    /// </summary>
    /// <returns>The hair type.</returns>
    /// <param name="elnoriagID">Hair label.</param>
    public static int AdaptHairType(int elnoriagID, bool ismale) {
        // Labels with no case, such as 0, 6, 11, 14, 16 or anything above 24, fall back to the
        // sex's default hair; ismale matters only for that fallback.
        switch(elnoriagID) {
        case 1:
            return 8;
        case 2:
            return 7;
        case 3:
            return 7;
        case 4:
            return 18;
        case 5:
            return 9;
        case 7:
            return 4;
        case 8:
            return 10;
        case 9:
            return 3;
        case 10:
            return 10;
        case 12:
            return 12;
        case 13:
            return 22;
        case 15:
            return 26;
        case 17:
            return 22;
        case 18:
            return 22;
        case 19:
            return 12;
        case 20:
            return 26;
        case 21:
            return 26;
        case 22:
            return 22;
        case 23:
            return 26;
        case 24:
            return 26;
        }
        return GetDefaultType(ACCPart.Hair, ismale);
    }
    /// <summary>
    /// 根据客户端的值转成默认类型
    /// </summary>
    /// <returns>The glasses type.</returns>
    /// <param name="has_glasses">If set to <c>1</c> has glasses.</param>
    /// <param name="glasses_shape">Glasses shape.</param>
    /// <param name="glasses_thickness">Glasses thickness.</param>
    public static int AdaptGlassesType(int has_glasses, int glasses_shape, int glasses_thickness) {
        // Only a value of exactly 1 counts as having glasses; 0, 2 or a negative value all give
        // -1.
        if(has_glasses != 1) {
            return -1;
        }

        int glasses_label = -1;
        // Shape 1 picks by thickness and treats an unknown thickness like 0. Shape 0 gives label 2
        // for every thickness. Any other shape leaves the label at -1.
        if(glasses_shape == 1) {
            if(glasses_thickness == 0) {
                glasses_label = 1;
            } else if(glasses_thickness == 1) {
                glasses_label = 8;
            } else if(glasses_thickness == 2) {
                glasses_label = 11;
            } else {
                glasses_label = 1;
            }
        } else if(glasses_shape == 0) {
            if(glasses_thickness == 0) {
                glasses_label = 2;
            } else if(glasses_thickness == 1) {
                glasses_label = 2;
            } else if(glasses_thickness == 2) {
                glasses_label = 2;
            } else {
                glasses_label = 2;
            }
        }
        // Labels become type indices, and -1 or any unlisted label ends as 4. So shape 1 with
        // thickness 2 gives 7, shape 0 gives 9, and shape 5 gives 4.
        switch(glasses_label) {
        case 1:
            return 3;
        case 2:
            return 9;
        case 8:
            return 8;
        case 11:
            return 7;
        }
        return 4;
    }
	/// <summary>
	/// 判断最接近的颜色
	/// </summary>
	public static float[] GetNearestColor(OneColorConfigData[] colors, float[] color) {
		// A null input color or palette returns the input color unchanged, so the result can be
		// null.
		if(color == null) { return color; }
		if(colors == null) { return color; }
		// best starts at 1, so an entry is chosen only if its score is below 1; if no entry
		// qualifies, entry 0 is returned.
		int index = 0; float best = 1;
		for(int i = 0; i < colors.Length; ++i) {
			// Each channel of color is divided by the candidate's channel, so color needs at least
			// four values; an exact match gives ratios of 1 and a score of 0.
			float r = color[0] / colors[i].color.r;
			float g = color[1] / colors[i].color.g;
			float b = color[2] / colors[i].color.b;
			float a = color[3] / colors[i].color.a;
			// Score is how far the mean ratio lies from 1: (0.4, 0.4, 0.4, 1) against (0.5, 0.5,
			// 0.5, 1) gives a mean of 0.85 and a score of 0.15. Ratios above and below 1 cancel,
			// so 0.8 and 1.2 average to a score of 0.
			float data = Mathf.Abs((r + g + b + a) / 4f - 1);
			// The comparison is strict, so on a tie the earlier entry is kept.
			if(data < best) {
				best = data;
				index = i;
			}
		}
		return colors[index].GetColor();
	}
	/// <summary>
	/// 获取每个装备默认对应的索引值
	/// </summary>
	/// <returns>The default type.</returns>
	/// <param name="bodyType">Body type.</param>
	/// <param name="isMale">If set to <c>true</c> is male.</param>
	public static int GetDefaultType(ACCPart bodyType, bool isMale) {
        // With no base config loaded, every part gets -1.
        BasicRoleAsset config = AssetsManager.Ins.baseConfig;
        if(config == null) { return -1; }
        switch(bodyType) {
        case ACCPart.Head:
            return config.default_Head.GetID(isMale);
        case ACCPart.Hair:
            return config.default_Hair.GetID(isMale);
        case ACCPart.Brow:
            return config.default_Brow.GetID(isMale);
        case ACCPart.Lash:
            return config.default_Lash.GetID(isMale);
        case ACCPart.EyeL:
            return config.default_EyeL.GetID(isMale);
        case ACCPart.EyeR:
            return config.default_EyeR.GetID(isMale);
        case ACCPart.Lips:
            return config.default_Lips.GetID(isMale);
        case ACCPart.Beard:
            return config.default_Beard.GetID(isMale);
        case ACCPart.Tooth:
            return config.default_Tooth.GetID(isMale);
        case ACCPart.Body:
            return config.default_Body.GetID(isMale);
        case ACCPart.Sockes:
            return config.default_Sockes.GetID(isMale);
        case ACCPart.Clothes:
            return config.default_Clothes.GetID(isMale);
        case ACCPart.Glasses:
            return config.default_Glasses.GetID(isMale);
        case ACCPart.Shoes:
            return config.default_Shoes.GetID(isMale);
        case ACCPart.Earrings:
            return config.default_Earrings.GetID(isMale);
        case ACCPart.Headwear:
            return config.default_Headwear.GetID(isMale);
        case ACCPart.Pants:
            return config.default_Pants.GetID(isMale);
        case ACCPart.Necklace:
            return config.default_Necklace.GetID(isMale);
        case ACCPart.Hat:
            return config.default_Hat.GetID(isMale);
        case ACCPart.Wall:
            return config.default_Wall.GetID(isMale);
        case ACCPart.Floor:
            return config.default_Floor.GetID(isMale);
        case ACCPart.PupilColor:
            return config.default_PupilColor.GetID(isMale);
        case ACCPart.LipsColor:
            return config.default_LipsColor.GetID(isMale);
        case ACCPart.SkinColor:
            return config.default_SkinColor.GetID(isMale);
        case ACCPart.HairColor:
            return config.default_HairColor.GetID(isMale);
        case ACCPart.BrowColor:
            return config.default_BrowColor.GetID(isMale);
        case ACCPart.BeardColor:
            return config.default_BeardColor.GetID(isMale);
        case ACCPart.LashColor:
            return config.default_LashColor.GetID(isMale);
        case ACCPart.Cheek:
            return config.default_Cheek.GetID(isMale);
        case ACCPart.Eyelid:
            return config.default_Eyelid.GetID(isMale);
        case ACCPart.Spots:
            return config.default_Spots.GetID(isMale);
        case ACCPart.Mole:
            return config.default_Mole.GetID(isMale);
        case ACCPart.EyeShadow:
            return config.default_EyeShadow.GetID(isMale);
        case ACCPart.Eyeliner:
            return config.default_Eyeliner.GetID(isMale);
        }
        // Parts with no case, such as CheekColor, EyelidColor or MoleColor, get -1.
        return -1;
	}
	/// <summary>
	/// 获取每个装备对应的默认shader
	/// </summary>
	public static Shader GetDefaultShader(ACCPart bodyType) {
		// Several parts share one shader; parts not listed, such as Brow, Lash, Lips, Beard and
		// the color parts, get null.
		switch(bodyType) {
		case ACCPart.EyeL:
		case ACCPart.EyeR: return ShaderManager.Ins.Eye;
		case ACCPart.Body: return ShaderManager.Ins.Body;
		case ACCPart.Head: return ShaderManager.Ins.Head;
		case ACCPart.Hair: return ShaderManager.Ins.Hair;
		case ACCPart.Hat: return ShaderManager.Ins.Hat;
		case ACCPart.Glasses: return ShaderManager.Ins.HalfTransparent;
		case ACCPart.Wall:
		case ACCPart.Floor: return ShaderManager.Ins.MobileUnlit;
		case ACCPart.Tooth:
		case ACCPart.Sockes:
		case ACCPart.Clothes:
		case ACCPart.Shoes:
		case ACCPart.Earrings:
		case ACCPart.Headwear:
		case ACCPart.Pants:
		case ACCPart.Necklace: return ShaderManager.Ins.RoleDefault;
		}
		return null;
	}
	/// <summary>
	/// 获取默认的房间
	/// </summary>
	/// <returns>The random room.</returns>
	/// <param name="isMale">If set to <c>true</c> is male.</param>
	public static OneRoomRandomConfig GetRandomRoom(bool isMale) {
        BasicRoleAsset config = AssetsManager.Ins.baseConfig;
        // With no base config the room is default-constructed; with no random rooms configured,
        // the sex's default wall and floor are used.
        if(config == null) { return new OneRoomRandomConfig(); }
        if(config.roomRandoms == null || config.roomRandoms.Length == 0) {
            return new OneRoomRandomConfig() { wallID = config.default_Wall.GetID(isMale), floorID = config.default_Floor.GetID(isMale) };
        }
        int roomVariersCount = config.roomRandoms.Length;
        // The int overload of Random.Range excludes its upper bound, so the index stays within 0
        // to count-1.
        int random_index     = UnityEngine.Random.Range(0, roomVariersCount);
        return config.roomRandoms[random_index];
	}
	/// <summary>
	/// 获取头部需要把贴图合并上去的部位的贴图变量名
	/// </summary>
	public static string GetHeadShaderTexName(ACCPart accType) {
		// Only the head overlay parts have a texture slot; every other part returns null.
		switch(accType) {
		case ACCPart.Brow:return "_browTex";
		case ACCPart.Lash:return "_lashTex";
		case ACCPart.Beard:return "_beardTex";
		case ACCPart.Cheek:return "_cheekTex";
		case ACCPart.Eyelid:return "_eyelidTex";
		case ACCPart.Spots:return "_spotsTex";
		case ACCPart.Mole:return "_moleTex";
		case ACCPart.EyeShadow:return "_eyeShadowTex";
		case ACCPart.Eyeliner:return "_eyelinerTex";
		}
		return null;
	}
    /// <summary>
    /// 获取每个部位的头部shader中每个部位的颜色变量名
    /// 头部shader（头身鞋袜裤手镯脚链）等被合并到头部的shader统一传给头部使用，这样每个颜色的可以动态调整
    /// </summary>
    public static string GetHeadShaderColorName(ACCPart accType) {
		// A part and its color part share one property, so Lips and LipsColor both give
		// _lip_color_scale and Head and Body share _colorScale. Parts not listed get null.
		switch(accType) {
        case ACCPart.Head:
        case ACCPart.Body:         return "_colorScale";
		case ACCPart.Lips:
        case ACCPart.LipsColor:    return "_lip_color_scale";
		case ACCPart.Brow:
        case ACCPart.BrowColor:    return "_brow_color_scale";
		case ACCPart.Lash:
        case ACCPart.LashColor:    return "_lash_color_scale";
		case ACCPart.Beard:
        case ACCPart.BeardColor:   return "_beard_color_scale";
		case ACCPart.Cheek:
        case ACCPart.CheekColor:   return "_cheek_color_scale";
		case ACCPart.Eyelid:
        case ACCPart.EyelidColor:  return "_eyelid_color_scale";
		case ACCPart.Spots:
        case ACCPart.SpotsColor:   return "_spots_color_scale";
		case ACCPart.Mole:
        case ACCPart.MoleColor:    return "_mole_color_scale";
		case ACCPart.EyeShadow:
        case ACCPart.EyeShadowColor:return "_eyeShadow_color_scale";
		case ACCPart.Eyeliner:
        case ACCPart.EyelinerColor:return "_eyeliner_color_scale";
		}
		return null;
    }
    /// <summary>
    /// 根据后台数据修改角色数据
    /// </summary>
    /// <param name="_roleData">RoleData.</param>
    /// <param name="info">Info.</param>
    /// <param name="sex">If set to <c>true</c> sex.</param>
    /// <param name="rebuildRoleBundle">If set to <c>true</c> rebuild role bundle.</param>
    /// <param name="rebuildFaceupBundle">If set to <c>true</c> rebuild faceup bundle.</param>
    public static bool InitByBundleInfo(ref BaseRoleData _roleData, BundleInfo info, bool sex, int proxyID, bool rebuildRoleBundle, bool rebuildFaceupBundle,
        bool rebuildData, bool sexChange) {
        // A null info returns false before any field of the role data is touched.
        if(info == null) {
            DebugE.LogError("InitByBundleInfo错误:info为空");
            return false;
        }

        try {
            // Label-derived parts, glasses, backend colors and the brow area are rebuilt only for
            // a data or role-bundle rebuild, not for a sex change alone.
            if(rebuildData || rebuildRoleBundle) {
            	// The backend arrays are indexed directly in the lines that follow. A skin, mouth
            	// or hair color with fewer than three values, or a brow area with fewer than four,
            	// throws and is caught below as a failure.
            	_roleData.proxyID = proxyID;
				//自动配置发型
				_roleData.hair_type = AdaptHairType(info.hair_label, sex);
				//自动配置胡子
				_roleData.beard_type = sex ? AdaptBeardType(info.beard_label, sex) : -1;
				//自动配置眉型
				_roleData.brow_type = GetDefaultType(ACCPart.Brow, sex);
				//眼镜
				_roleData.has_glasses = info.has_glasses;
				_roleData.glasses_shape = info.shape_glasses;
				_roleData.glasses_thickness = info.rim_glasses;
				// The glasses type is derived from the three values just copied, so it must come
				// after them.
				_roleData.glasses_type = AdaptGlassesType(_roleData.has_glasses, _roleData.glasses_shape, _roleData.glasses_thickness);
				//后台肤色
				_roleData.auto_skin_color = new float[] { info.dst_transfer_color[0], info.dst_transfer_color[1], info.dst_transfer_color[2], 255f };
				//后台嘴巴颜色
				_roleData.auto_lips_color = new float[] { info.mouth_color[0], info.mouth_color[1], info.mouth_color[2], 255f };
				//后台发色
				_roleData.auto_hair_color = new float[] { info.hair_color[0], info.hair_color[1], info.hair_color[2], 255f };
				//后台眉毛区域
				_roleData.auto_brow_area = new float[] {info.brow_area[0], info.brow_area[1], info.brow_area[2], info.brow_area[3]};
                // The brow math below assumes a 1024 by 1024 head texture.
                _roleData.head_tex_width  = 1024;
                _roleData.head_tex_height = 1024;
                Vector2 texSize       = new Vector2(_roleData.head_tex_width, _roleData.head_tex_height);
                const float TexOffsetY = 0.0f; //png有空白

                // This converts the brow rectangle, read as x, y, width and height in pixels, to
                // UV space with y measured from the bottom. For example, area (100, 200, 300, 150)
                // gives x 100/1024 ≈ 0.098 and y (1024-200-150)/1024 ≈ 0.658.
                _roleData.auto_brow_offset = new float[] { (_roleData.auto_brow_area[0]) / texSize.x, (texSize.y - _roleData.auto_brow_area[1] - _roleData.auto_brow_area[3] - TexOffsetY) / texSize.y };
                // Scale is texture size over brow size: 1024/300 ≈ 3.41 and 1024/150 ≈ 6.83 for
                // that area. A zero width or height gives float infinity, not an exception.
                _roleData.auto_brow_scale = new float[] { texSize.x / _roleData.auto_brow_area[2], texSize.y / _roleData.auto_brow_area[3] };
            }
            // Face blend shapes are refreshed for any rebuild, but only when the backend supplied
            // them; a null face_pup keeps the old values.
            if((rebuildData || rebuildRoleBundle || rebuildFaceupBundle) && info.face_pup != null) {
                _roleData.base_face_bs = new float[info.face_pup.Length];
                // Copies into a new array, so later changes to info.face_pup do not reach the role
                // data.
                Array.Copy(info.face_pup, 0, _roleData.base_face_bs, 0, info.face_pup.Length);
            }
            // Default headwear, lashes, earrings and all default colors are reapplied on a sex
            // change as well as on either rebuild.
            if(rebuildData || sexChange || rebuildRoleBundle) {
                _roleData.headwear_type = GetDefaultType(ACCPart.Headwear, sex);
                _roleData.lash_type = GetDefaultType(ACCPart.Lash, sex);
                _roleData.earrings_type = GetDefaultType(ACCPart.Earrings, sex);

                _roleData.lash_mix_color      = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.LashColor, GetDefaultType(ACCPart.LashColor, sex)).GetColor();
                _roleData.brow_mix_color      = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.BrowColor, GetDefaultType(ACCPart.BrowColor, sex)).GetColor();
                _roleData.beard_mix_color     = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.BeardColor, GetDefaultType(ACCPart.BeardColor, sex)).GetColor();
                _roleData.eyes_mix_color      = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.PupilColor, GetDefaultType(ACCPart.PupilColor, sex)).GetColor();
                _roleData.skin_mix_color      = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.SkinColor, GetDefaultType(ACCPart.SkinColor, sex)).GetColor();
                _roleData.lips_mix_color      = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.LipsColor, GetDefaultType(ACCPart.LipsColor, sex)).GetColor();
                _roleData.hair_mix_color      = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.HairColor, GetDefaultType(ACCPart.HairColor, sex)).GetColor();

                // Each makeup color uses the type index just chosen for that part as its color
                // index, so the type must be set first.
                _roleData.cheek_type          = GetDefaultType(ACCPart.Cheek, sex);
                _roleData.cheek_mix_color     = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.CheekColor, _roleData.cheek_type).GetColor();
                _roleData.eyelid_type         = GetDefaultType(ACCPart.Eyelid, sex);
                _roleData.eyelid_mix_color    = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.EyelidColor, _roleData.eyelid_type).GetColor();
                _roleData.spots_type          = GetDefaultType(ACCPart.Spots, sex);
                _roleData.spots_mix_color     = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.SpotsColor, _roleData.spots_type).GetColor();
                _roleData.mole_type           = GetDefaultType(ACCPart.Mole, sex);
                _roleData.mole_mix_color      = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.MoleColor, _roleData.mole_type).GetColor();
                _roleData.eyeShadow_type      = GetDefaultType(ACCPart.EyeShadow, sex);
                _roleData.eyeShadow_mix_color = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.EyeShadowColor, _roleData.eyeShadow_type).GetColor();
                _roleData.eyeliner_type       = GetDefaultType(ACCPart.Eyeliner, sex);
                _roleData.eyeliner_mix_color  = ColorConfig.Ins.GetColorDataByIndex(
                    ACCPart.EyelinerColor, _roleData.eyeliner_type).GetColor();
            }
            // Clothing and the room are reset only for a data rebuild or a sex change; a
            // role-bundle rebuild alone keeps them.
            if(rebuildData || sexChange) {
                _roleData.sockes_type = GetDefaultType(ACCPart.Sockes, sex);
                _roleData.shoes_type = GetDefaultType(ACCPart.Shoes, sex);
                _roleData.earrings_type = GetDefaultType(ACCPart.Earrings, sex);
                _roleData.necklace_type = GetDefaultType(ACCPart.Necklace, sex);
                _roleData.clothes_type = GetDefaultType(ACCPart.Clothes, sex);
                _roleData.trousers_type = GetDefaultType(ACCPart.Pants, sex);

                // The room comes from GetRandomRoom, so repeated calls can give different walls
                // and floors.
                var room = GetRandomRoom(sex);
                _roleData.wall_type = room.wallID;
                _roleData.floor_type = room.floorID;
            }
        } catch(Exception e) {
            // Fields written before the exception stay written, so a false result can come with
            // partly updated role data.
            DebugE.LogError("InitByBundleInfo错误");
            DebugE.LogException(e);
            return false;
        }
        return true;
    }
    public static bool HasRoleDataModify(BaseRoleData self, BaseRoleData target) {
        // Fields with these names are never compared.
        string[] exceptList = new string[] {
            "pupil_scale", "headMesh", "toothMesh",
            "eyeLMesh", "eyeRMesh", "eyes_scale", "eyes_offset"
        };
        var result = false;
        var fieldName = "";
        // Public, non-public, instance and static fields of self's runtime type are all listed;
        // target is read through the same field objects.
        var fields = self.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | 
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
        for(var field_i = 0; field_i < fields.Length; ++field_i) {
            var exceptFlag = false;
            for(var except_i = 0; except_i < exceptList.Length; ++except_i) {
                if(fields[field_i].Name == exceptList[except_i]) {
                    exceptFlag = true;
                    break;
                }
            }
            if(exceptFlag) { continue; }
            fieldName = fields[field_i].Name;
            // A field that cannot be compared is logged and counts as unchanged, because result is
            // always still false when the loop reaches it.
            if(fields[field_i].CanCompareSame()) {
                result = !fields[field_i].CompareSame(self, target);
            } else {
                DebugE.LogError("不支持比较 " + fieldName + " 字段");
            }
            // The loop stops at the first differing field, so only that field's name is logged.
            if(result) { break; }
        }
        if(!result) {
            fieldName = "";
        } else {
            Debug.LogFormat("用户数据变化! RoleID: {0}, FieldName: {1}", self.ID, fieldName);
        }
        return result;
    }
	public static bool HasRoleDataModify(BaseRoleData self, BaseRoleData target, string checkFiledName) {
		// An empty name, an excluded name or a name with no matching field all give false.
		if(string.IsNullOrEmpty(checkFiledName)) { return false; }
		// 除了一下数据格式不匹配，就忽略，其他都直接比较
		string[] exceptList = new string[] {
			"pupil_scale", "headMesh", "toothMesh",
			"eyeLMesh", "eyeRMesh", "eyes_scale", "eyes_offset"
		};
		for(var i = 0; i < exceptList.Length; ++i) {
			if(checkFiledName == exceptList[i]) { return false; }
		}
		var fields = self.GetType().GetFields(
			System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public |
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
		);
		for(var field_i = 0; field_i < fields.Length; ++field_i) {
			// The first field with this name decides the result; a field that cannot be compared
			// is only logged, and the method then returns false.
			if(fields[field_i].Name == checkFiledName) {
				// 判断是否支持自动比较
				if(fields[field_i].CanCompareSame()) {
					return !fields[field_i].CompareSame(self, target);
				} else {
					DebugE.LogError("不支持比较 " + fields[field_i].Name + " 字段");
				}
			}
		}
		return false;
	}
}
