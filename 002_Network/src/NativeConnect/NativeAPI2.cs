/*
 * Defines the JSON message shapes exchanged with the native side. Each request type extends
 * NativeMassage and each reply extends NativeMassageBack, so every message carries a funcID and
 * replies also carry success and errorMsg. Enum members are marked with StringEnumConverter, so
 * Newtonsoft reads and writes them as member names rather than numbers. Most requests identify a
 * role by roleID plus a BSGeneratorMode. RecordCamData is the type LiveManager.StartLive reads for
 * its size and watermark flag, and StartTPTMsgE pulls a numeric ID out of a file name.
 */
using BraneRex;
using Live;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NativeConnect {
    //生成玩家
    public class GenerateRoleData : NativeMassage {
        /// <summary>
        /// Request to build a role: the boolean flags choose which bundles are rebuilt and what is
        /// reset, and the portrait size applies when needPortrait is set.
        /// </summary>
        public string roleID { get; set; }
        /// <summary>
        /// With StringEnumConverter this value travels as the enum member's name; a string the enum
        /// does not define makes deserialization throw.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        public bool isMale { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public FaceTrackerType trackerType { get; set; }
        public bool needPortrait { get; set; }
        public int portraitWidth { get; set; }
        public int portraitHeight { get; set; }
        public bool rebuildRoleBundle { get; set; }
        public bool rebuildFaceupBundle { get; set; }
        public bool resetAll { get; set; }
        public bool isPreload { get; set; }
        public string bundlePath { get; set; }
        public bool waitForFullInit { get; set; }
        public bool resetRoleState { get; set; }
    }

    /// <summary>
    /// Reply for role generation. Besides the base success and errorMsg, it returns a portrait path
    /// and a proxy ID.
    /// </summary>
    public class GenerateRoleDataBack : NativeMassageBack {
        public string portraitPath { get; set; }
        public int proxyID { get; set; }
    }
    //接口
    public class GenerateHeadPortraitData : NativeMassage {
        /// <summary>
        /// Portrait-only request: it names the role and mode and gives the portrait size without
        /// the role-building flags.
        /// </summary>
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        public int portraitWidth { get; set; }
        public int portraitHeight { get; set; }
    }
    /// <summary>
    /// Has the same two fields as GenerateRoleDataBack, but as its own type, so each reply is typed
    /// by its request.
    /// </summary>
    public class GenerateHeadPortraitDataBack : NativeMassageBack {
        public string portraitPath { get; set; }
        public int proxyID { get; set; }
    }
    //动作
    public class ApplyPetMsg : NativeMassage {
        /// <summary>
        /// Pet request carrying a role and a relative path as a plain string; it has no enum
        /// members, so nothing here goes through StringEnumConverter.
        /// </summary>
        public string roleID { get; set; }
        public string relativePath { get; set; }
    }

    public class ActionData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public NativeAction action;
    }
    //动画
    public class ApplyAnimationMsg : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public AnimType type { get; set; }
        /// <summary>
        /// Together with type, this ID selects the animation; the matching reply returns a float
        /// animTime.
        /// </summary>
        public int ID { get; set; }
    }

    public class ApplyAnimationMsgBack : NativeMassageBack {
        public float animTime { get; set; }
    }

    //录制
    public class RecordCamData : NativeMassage {
        /// <summary>
        /// StartLive rejects the request when this or height is zero or negative, and also when the
        /// whole object is null.
        /// </summary>
        public int width { get; set; }
        public int height { get; set; }
        public bool recordMicrophone { get; set; }
        public string recordingDirectory { get; set; }
        public string recordingFilename { get; set; }
        public int videoFramerate { get; set; }
        public int audioSampleRate { get; set; }
        public int audioChannelCount { get; set; }
        public int videoBitrate { get; set; }
        public int videoKeyframeInterval { get; set; }
        /// <summary>
        /// When true, StartLive shows the watermark panel before creating the live input, and the
        /// LiveInput frame coroutine later turns the mark on.
        /// </summary>
        public bool needWaterMark { get; set; }
    }
    public class RecordCamDataBack : NativeMassageBack {
    }

    /// <summary>
    /// Derives from NativeMassageBack, so besides funcID it also carries success and errorMsg.
    /// </summary>
    public class StopRecordCamData : NativeMassageBack {
    }

    public class StopRecordCamDataBack : NativeMassageBack {
        /// <summary>
        /// Reply for stopping a recording: the paths of the finished mp4 and of its preview.
        /// </summary>
        public string mp4Path { get; set; }
        public string previewPath { get; set; }
    }

    //创建动图
    public class CreateAnimationGIFMsg : NativeMassage {
        /// <summary>
        /// GIF request combining an animation choice (type and ID) with an output directory, file
        /// name and frame size.
        /// </summary>
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public AnimType type { get; set; }
        public int ID { get; set; }
        public string recordingDirectory { get; set; }
        public string recordingFilename { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        /// <summary>
        /// Flag sent alongside the GIF request about whether the role is shown.
        /// </summary>
        public bool roleIsShow { get; set; }
    }

    public class CreateAnimationGIFMsgBack : NativeMassageBack {
        public string previewPath { get; set; }
        public string gifPath { get; set; }
    }
    //执行命令
    public class ToogleCamPoseData : NativeMassage {
        public string roleID { get; set; }
        public string poseName { get; set; }
    }
    //开启关闭人脸捕捉
    public class ToogleFaceTrackData : NativeMassage {
        /// <summary>
        /// Enum sent by name, as elsewhere; the booleans below are separate switches, one per
        /// tracking kind.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public FaceTrackerType trackerType { get; set; }
        public string roleID { get; set; }
        public bool isLiveTacke { get; set; }
        public bool effectAll { get; set; }
        public bool enableTrack { get; set; }
        public bool enableFaceTrack { get; set; }
        public bool enableHeadTrack { get; set; }
        public bool enableEyesTrack { get; set; }
    }
    //设置挂饰
    public class OneSetACCsData {
        /// <summary>
        /// Element type of SetACCsData.accs. It has no base type, so each entry carries no funcID
        /// of its own.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ACCPart partType { get; set; }
        public int ID { get; set; }
        public string resourcePath { get; set; }
    }
    public class SetACCsData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        /// <summary>
        /// The array is passed through as given; this type does not check it for null, empty or
        /// duplicate parts.
        /// </summary>
        public OneSetACCsData[] accs { get; set; }
    }
    //获取挂饰
    public class ACCSetData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public ACCPart partType { get; set; }
        public int ID { get; set; }
    }
    public class OneAccData {
        /// <summary>
        /// Lighter than OneSetACCsData: just part and ID, with no resource path. This is the
        /// element of GetAllACCDataBack.accs.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ACCPart partType { get; set; }
        public int ID { get; set; }
    }
    public class GetAllACCData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
    }

    public class GetAllACCDataBack : NativeMassageBack {
        /// <summary>
        /// One entry per accessory the reply reports, each as a part and an ID.
        /// </summary>
        public OneAccData[] accs { get; set; }
    }
    //镜像
    public class MirrorSetData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        /// <summary>
        /// Single flag sent with the role and mode.
        /// </summary>
        public bool mirror { get; set; }
    }

    //切换角色显示
    public class SwichRoleVisibleData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
    }
    //设置面捕参数
    public class FaceupSetData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public FaceupOption faceupOption { get; set; }
        /// <summary>
        /// The value for the chosen faceup option is sent as a float.
        /// </summary>
        public float valueData { get; set; }
    }
    //获取面捕设置
    public class FaceupGetData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public FaceupOption faceupOption { get; set; }
    }
    public class FaceupGetDataBack : NativeMassageBack {
        public float valueData { get; set; }
        /// <summary>
        /// color and menuColor are plain float arrays, and this type does not fix their length.
        /// </summary>
        public float[] color { get; set; }
        public float[] menuColor { get; set; }
    }

    public class OneFaceupData {
        /// <summary>
        /// One entry of FaceupGetAllDataBack: the same value and colour fields as
        /// FaceupGetDataBack, plus the option they belong to.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public FaceupOption faceupOption { get; set; }
        public float valueData { get; set; }
        public float[] color { get; set; }
        public float[] menuColor { get; set; }
    }

    public class FaceupGetAllData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
    }

    public class FaceupGetAllDataBack : NativeMassageBack {
        /// <summary>
        /// The array holds one OneFaceupData per reported option.
        /// </summary>
        public OneFaceupData[] faceupDatas { get; set; }
    }
    //获取/设置默认挂饰
    public class GetDefaultACCData : NativeMassage {
        public string roleID { get; set; }
        /// <summary>
        /// Asks for the default accessory of one part; the reply carries just its ID.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ACCPart partType { get; set; }
    }
    public class GetDefaultACCDataBack : NativeMassageBack {
        public int ID { get; set; }
    }
    //保存模型
    public class RoleSaveData : NativeMassage {
        public string roleID { get; set; }
    }
    //导出BUNDLE
    public class GetRoleBundleMsg : NativeMassage {
        public string roleID { get; set; }
    }

    public class GetRoleBundleMsgBack : NativeMassageBack {
        /// <summary>
        /// Newtonsoft calls this parameterless constructor before filling properties, so a reply
        /// without a hasModified key reads as false.
        /// </summary>
        public GetRoleBundleMsgBack() {
            hasModified = false;
        }
        public bool hasModified { get; set; }
        /// <summary>
        /// Path returned for the exported bundle.
        /// </summary>
        public string path { get; set; }
    }
    //读取数据
    public class GetRoleDataMsg : NativeMassage {
        public string roleID { get; set; }
    }

    public class GetRoleDataMsgBack : NativeMassageBack {
        public string path { get; set; }
    }
    //根据BUNDLE创建模型
    public class GenerateRoleByBundleData : NativeMassage {
        public string roleID { get; set; }
        /// <summary>
        /// Newtonsoft writes a List&lt;Byte&gt; as a JSON array of numbers, one entry per byte,
        /// whereas a byte[] such as picData below is written as one base64 string.
        /// </summary>
        public List<Byte> bundle { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
    }

    public class GenerateRoleByBundleDataBack : NativeMassageBack {
    }

    public class GetTexDataByTextureIDData : NativeMassage {
        /// <summary>
        /// Size sent together with the texture ID; the reply returns the pixels as bytes.
        /// </summary>
        public int textureID { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public class GetTexDataByTextureIDDataBack : NativeMassageBack {
        /// <summary>
        /// Being a byte[], this travels through Newtonsoft as a base64 string.
        /// </summary>
        public byte[] picData { get; set; }
    }
    //颜色类
    public class GetColorConfigData : NativeMassage {
    }

    public class GetColorConfigDataBack : NativeMassageBack {
        /// <summary>
        /// The whole ColorConfigData object is nested inside the reply.
        /// </summary>
        public ColorConfigData colorConfigData { get; set; }
    }
    //移动端播放视频
    public class PlayVideoData : NativeMassage {
        /// <summary>
        /// Only a path is sent; the request carries nothing else.
        /// </summary>
        public string mp4Path { get; set; }
    }
    //Unity点击UI
    public class OnClickUnityMsg : NativeMassage {
        public string clickID { get; set; }
    }
    //宠物点击
    public class OnClickPetMsg : OnClickUnityMsg {
        /// <summary>
        /// Pet clicks report clickID "Pet". When such a message is deserialized, a clickID present
        /// in the JSON overwrites this value after the constructor has run.
        /// </summary>
        public OnClickPetMsg() {
            clickID = "Pet";
        }
        public string roleID { get; set; }
        public string relativePath { get; set; }
    }
    //服务器模式
    public class ServerModeSetData : NativeMassage {
        [JsonConverter(typeof(StringEnumConverter))]
        public ZENDALORServerMode serverMode { get; set; }
    }

    public class EnableClickMsg : NativeMassage {
        public string roleID { get; set; }
        public bool enable { get; set; }
    }
    public class EnableDragMsg : NativeMassage {
        public string roleID { get; set; }
        public bool enable { get; set; }
    }
    public class StartScalableModeMsg : NativeMassage {
        /// <summary>
        /// Size sent with the role when entering scalable mode; leaving it takes no fields.
        /// </summary>
        public string roleID { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }
    public class ExitScalableModeMsg : NativeMassage {
    }

    public class CameraShotcutData : NativeMassage {
        /// <summary>
        /// Directory and file name are sent separately rather than as one path.
        /// </summary>
        public string roleID { get; set; }
        public string directory { get; set; }
        public string filename { get; set; }
    }

    public class DestoryRoleData : NativeMassage {
        public string roleID { get; set; }
        /// <summary>
        /// Sent together with roleID, so both one role and a flag for all roles can be given.
        /// </summary>
        public bool destoryAllRole { get; set; }
    }

    public class LocalGenerateRoleData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public FaceTrackerType trackerType { get; set; }
        public bool needPortrait { get; set; }
        public int portraitWidth { get; set; }
        public int portraitHeight { get; set; }
        public bool rebuildRoleBundle { get; set; }
        public bool rebuildFaceupBundle { get; set; }
        public bool resetAll { get; set; }
        public bool isPreload { get; set; }
        /// <summary>
        /// Unlike GenerateRoleData, this carries both a server bundle path and a bundle path, and
        /// it has no waitForFullInit or resetRoleState.
        /// </summary>
        public string serverBundlePath { get; set; }
        public string bundlePath { get; set; }
    }

    public class ResetRoleStateData : NativeMassage {
        public string roleID { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BSGeneratorMode mode { get; set; }
    }

    public class SaveFaceupData : NativeMassage {
        public string roleID { get; set; }
    }

    public class StartTPTMsg : NativeMassage {
        /// <summary>
        /// Both members are public fields, which Newtonsoft serializes like properties.
        /// </summary>
        public string[] roleIDs;
        public string relativePath;
    }
    public class StartTPTMsgE {
        /// <summary>
        /// Takes the file name without directory or extension, splits it on '_', and parses the
        /// second piece as the ID. For "dir/x_12.png" the pieces are "x" and "12", so tptID becomes
        /// 12 and the method returns true; any extra pieces are ignored, so "x_12_y" also gives 12.
        /// </summary>
        public static bool GetTPTID(string relativePath, ref int tptID) {
            try {
                var split = Path.GetFileNameWithoutExtension(relativePath).Split('_');
                tptID = int.Parse(split[1]);
                return true;
            } catch {
                return false;
            }
        }
    }

}
