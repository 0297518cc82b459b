/*
 * Implements the native bridge for iOS through functions linked into the app binary, with one
 * extern per operation. The overrides pass calls straight through. Pointer results for face data
 * are copied into managed float arrays by IntPtr2FloatArray. For the ARKit tracker type, a
 * 16-float matrix is read first and converted to a quaternion or a position. The length of
 * expression data comes from the face tracker that FaceTrackManager holds for the same id and
 * type. Replies to native-requested functions go back as JSON through IOSFunctionReturn, without a
 * handle check as on Android.
 */
using System;
using System.Runtime.InteropServices;
using BraneRex.IO;
using UnityEngine;

namespace NativeConnect
{
    public class IOSBridge : NativeBaseBridge
    {
        #region 基础调用

        /// <summary>
        /// __Internal binds to code statically linked into the iOS player, so these externs resolve
        /// only in an iOS build.
        /// </summary>
        [DllImport("__Internal")]
        public static extern int IOSGetFaceTrackerMode();

        [DllImport("__Internal")]
        public static extern void IOSShowToast(string content);

        [DllImport("__Internal")]
        public static extern void IOSOnClickUnity(string jsonData);

        [DllImport("__Internal")]
        public static extern string IOSGetResourcesBasicPath();

        [DllImport("__Internal")]
        public static extern string IOSGetConfigDataBasicPath();

        #endregion

        #region 底层库调用

        /// <summary>
        /// The enum is marshalled by its underlying integer value.
        /// </summary>
        [DllImport("__Internal")]
        public static extern int IOSGetFaceCount(FaceTrackerType trackerType, string id);

        /// <summary>
        /// Returns only an address to native floats, with no element count, so callers must supply
        /// the length when copying.
        /// </summary>
        [DllImport("__Internal")]
        public static extern IntPtr IOSGetExpressionData(FaceTrackerType trackerType, string id);

        [DllImport("__Internal")]
        public static extern IntPtr IOSGetHeadRotation(FaceTrackerType trackerType, string id);

        [DllImport("__Internal")]
        public static extern IntPtr IOSHeadTranslation(FaceTrackerType trackerType, string id);

        [DllImport("__Internal")]
        public static extern IntPtr IOSGetEyesRotation(FaceTrackerType trackerType, string id);

        [DllImport("__Internal")]
        public static extern bool debugMode();

        [DllImport("__Internal")]
        public static extern void IOSSceneReady(string content);

        [DllImport("__Internal")]
        public static extern void IOSFunctionReturn(string funcID, string json);

        [DllImport("__Internal")]
        public static extern void IOSPrepareRender(int width, int height);

        [DllImport("__Internal")]
        public static extern void IOSStartRender(int textureID);

        [DllImport("__Internal")]
        public static extern void IOSOfferFrame(int textureID, long frameCount);

        [DllImport("__Internal")]
        public static extern void IOSStopRender();

        #endregion

        #region C# -> C++

        public override void ShowToast(string content)
        {
            IOSShowToast(content);
        }

        public override string GetResourcesBasicPath()
        {
            return IOSGetResourcesBasicPath();
        }

        public override string GetConfigDataBasicPath()
        {
            return IOSGetConfigDataBasicPath();
        }

        public override void SceneReady(string sceneName)
        {
            IOSSceneReady(sceneName);
        }

        public override void OnClickUnity(string jsonData)
        {
            IOSOnClickUnity(jsonData);
        }

        #region 面捕能力

        /// <summary>
        /// Declared without override, so it is reachable only through an IOSBridge reference.
        /// </summary>
        public int GetFaceTrackerMode()
        {
            return IOSGetFaceTrackerMode();
        }

        public override int GetFaceCount(FaceTrackerType trackerType, string id)
        {
            return IOSGetFaceCount(trackerType, id);
        }

        public override float[] GetExpressionData(FaceTrackerType trackerType, string id)
        {
            IntPtr ptr = IOSGetExpressionData(trackerType, id);
            // The length is the tracker's expressionCount; if that is 0 or less, the result is
            // null, and a tracker must exist for this id and type.
            return IntPtr2FloatArray(ptr, FaceTrackManager.Ins.GetFaceTracker(id, trackerType).expressionCount);
        }

        public override float[] GetHeadRotation(FaceTrackerType trackerType, string id)
        {
            IntPtr ptr = IOSGetHeadRotation(trackerType, id);

            float[] outData;
            // ARKit delivers a 4x4 transform as 16 floats, while other types deliver the four
            // quaternion components x, y, z, w directly.
            if (trackerType == FaceTrackerType.ARKit)
            {
                //在iOS底层Transform矩阵传到Unity侧有左右手系变换的问题，这里在C#侧将Transform变回正常的矩阵
                float[] tmpData = IntPtr2FloatArray(ptr, 16);
                outData = HeadRotateMatrixToQuaternion(tmpData);
            }
            else
            {
                outData = IntPtr2FloatArray(ptr, 4);
            }

            return outData;
        }

        public override float[] GetHeadTranslation(FaceTrackerType trackerType, string id)
        {
            IntPtr ptr = IOSHeadTranslation(trackerType, id);

            float[] outData;
            // For ARKit, the translation is taken from a 16-float transform; other types provide
            // x, y, z as three floats.
            if (trackerType == FaceTrackerType.ARKit)
            {
                //在iOS底层Transform矩阵传到Unity侧有左右手系变换的问题，这里在C#侧将Transform变回正常的矩阵
                float[] tmpData = IntPtr2FloatArray(ptr, 16);
                outData = HeadTranslationMatrixToVec3(tmpData);
                DebugE.LogError("[GetHeadTranslation]" + outData.ConvertToString());
            }
            else
            {
                outData = IntPtr2FloatArray(ptr, 3);
            }

            return outData;
        }

        public override float[] GetEyesRotation(FaceTrackerType trackerType, string id)
        {
            IntPtr ptr = IOSGetEyesRotation(trackerType, id);

            float[] outData;
            if (trackerType == FaceTrackerType.ARKit)
            {
                //在iOS底层Transform矩阵传到Unity侧有左右手系变换的问题，这里在C#侧将Transform变回正常的矩阵
                float[] tmpData = IntPtr2FloatArray(ptr, 16);
                outData = EyesRotateMatrixToQuaternion(tmpData);
            }
            else
            {
                outData = IntPtr2FloatArray(ptr, 4);
            }
            
            return outData;
        }

        #endregion

        #region H5推流

        /// <summary>
        /// 准备推流
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public override bool PrepareRender(int width, int height)
        {
            // Always returns true, because the native call gives no status; the Android bridge can
            // return false when its Java object is missing.
            IOSPrepareRender(width, height);
            return true;
        }

        /// <summary>
        /// 开始推流
        /// </summary>
        /// <param name="textureID"></param>
        public override bool StartRender(int textureID)
        {
            IOSStartRender(textureID);
            return true;
        }

        /// <summary>
        /// 偶发，在需要的地方序列化TextureID
        /// </summary>
        public override bool OfferFrame(int textureID, long frameCount)
        {
            // Passes the frame counter along with the texture id on each offered frame.
            IOSOfferFrame(textureID, frameCount);
            return true;
        }

        /// <summary>
        /// 结束推流(停止序列化)
        /// </summary>
        /// <returns></returns>
        public override bool StopRender()
        {
            IOSStopRender();
            return true;
        }

        #endregion

        #endregion

        #region C++数据转换

        /// <summary>
        /// 指针转数组
        /// </summary>
        /// <param name="intPtr"></param>
        /// <param name="length">数组长度</param>
        /// <returns></returns>
        private float[] IntPtr2FloatArray(IntPtr intPtr, int length)
        {
            // A length of zero or less yields null rather than an empty array, so callers of the
            // face getters can receive null.
            if (length <= 0)
            {
                return null;
            }

            float[] tmpExpData = new float[length];
            // Copies length floats of 4 bytes each from the native address; e.g. length 16 reads
            // 64 bytes, so the pointer must cover at least that many floats.
            Marshal.Copy(intPtr, tmpExpData, 0, length);
            return tmpExpData;
        }

        private byte[] ReadBytesFromFile(string fullFilePath)
        {
            return FileExpansion.ReadBytes(fullFilePath);
        }

        /// <summary>
        /// 反馈给C++
        /// </summary>
        protected override void SendNativeMassageBack(NativeMassageBack back, string funcID, bool success = true, string errorMsg = "")
        {
            if (string.IsNullOrEmpty(funcID))
            {
                DebugE.LogError("funcID 为空");
                return;
            }

            back.funcID = funcID;
            back.success = success;
            back.errorMsg = errorMsg;

            // Unlike the Android bridge, every failure is logged, even when errorMsg is empty.
            if (!back.success)
            {
                DebugE.LogError(back.errorMsg);
            }

            string json = JsonE.ObjToJson(back);
            IOSFunctionReturn(back.funcID, json);
            DebugE.LogFormat("-->iOS: {0}", json);
        }

        protected override void SendNativeMassageBack(string funcID, bool success, string errorMsg = "")
        {
            if (string.IsNullOrEmpty(funcID))
            {
                DebugE.LogError("funcID 为空");
                return;
            }

            NativeMassageBack back = new NativeMassageBack();
            back.funcID = funcID;
            back.success = success;
            back.errorMsg = errorMsg;

            if (!back.success)
            {
                DebugE.LogError(back.errorMsg);
            }

            string json = JsonE.ObjToJson(back);
            IOSFunctionReturn(back.funcID, json);
            DebugE.LogFormat("-->iOS: {0}", json);
        }

        #endregion

        #region 各种转换

        //左右手系变换

        /// <summary>
        /// 旋转矩阵转四元数
        /// </summary>
        /// <param name="tmpData"></param>
        /// <returns></returns>
        private float[] EyesRotateMatrixToQuaternion(float[] tmpData)
        {
            // The floats are taken column by column: tmpData[0..3] fill column 0, tmpData[4..7]
            // fill column 1, and so on up to tmpData[12..15] in column 3.
            Matrix4x4 m = new Matrix4x4();
            for (int j = 0; j < 4; j++)
            {
                m.SetColumn(j, new Vector4(tmpData[j * 4 + 0], tmpData[j * 4 + 1], tmpData[j * 4 + 2], tmpData[j * 4 + 3]));
            }

            // The matrix rotation is applied first and then a -90 degree turn about the z axis,
            // because Unity multiplies quaternions right to left.
            Quaternion quaternion = Quaternion.AngleAxis(-90, Vector3.forward) * m.ToQuaternion();

            return new float[] {quaternion.x, quaternion.y, quaternion.z, quaternion.w};
        }

        /// <summary>
        /// 旋转矩阵转四元数
        /// </summary>
        /// <param name="tmpData"></param>
        /// <returns></returns>
        private float[] HeadRotateMatrixToQuaternion(float[] tmpData)
        {
            Matrix4x4 m = new Matrix4x4();
            for (int j = 0; j < 4; j++)
            {
                m.SetColumn(j, new Vector4(tmpData[j * 4 + 0], tmpData[j * 4 + 1], tmpData[j * 4 + 2], tmpData[j * 4 + 3]));
            }

            // Same conversion as the eye rotation: the same column layout and the same -90 degree
            // z turn.
            Quaternion quaternion = Quaternion.AngleAxis(-90, Vector3.forward) * m.ToQuaternion();

            return new float[] {quaternion.x, quaternion.y, quaternion.z, quaternion.w};
        }

        /// <summary>
        /// 平移矩阵转三维数据
        /// </summary>
        /// <param name="tmpData"></param>
        /// <returns></returns>
        private float[] HeadTranslationMatrixToVec3(float[] tmpData)
        {
            Matrix4x4 m = new Matrix4x4();
            for (int j = 0; j < 4; j++)
            {
                m.SetColumn(j, new Vector4(tmpData[j * 4 + 0], tmpData[j * 4 + 1], tmpData[j * 4 + 2], tmpData[j * 4 + 3]));
            }

            // Reads the fourth column, i.e. tmpData[12], tmpData[13] and tmpData[14], which is
            // where a column-major transform keeps its translation.
            return new float[] {m.m03, m.m13, m.m23};
        }

        #endregion
    }
}
