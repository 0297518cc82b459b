/*
 * Implements the native bridge for Android by calling static methods of a Java class whose name is
 * built from the application identifier. The constructor resolves that class and keeps a Java
 * object handle in ajo. Most overrides check ajo first and return a neutral value (empty string,
 * 0, null or false) when it is missing. Face tracker types cross to Java as their integer values.
 * Replies to functions requested from the native side are serialized to JSON and sent through
 * FunctionReturn, keyed by the caller's funcID.
 */
using BraneRex.IO;
using UnityEngine;

namespace NativeConnect
{
    public class AndroidBridge : NativeBaseBridge
    {
        /// <summary>
        /// Static, so each new AndroidBridge overwrites the value set by any earlier instance.
        /// </summary>
        private static string javaObjectName;
        /// <summary>
        /// Folder under the persistent data path, ending in a slash; assigned on every constructor
        /// call.
        /// </summary>
        private static string nativeExchangePath;

        /// <summary>
        /// Handle for all Java calls; because they go through CallStatic, they reach static methods
        /// of the class named by javaObjectName rather than instance methods.
        /// </summary>
        public AndroidJavaObject ajo { get; private set; }

        public AndroidBridge()
        {
            //Android只能使用自己本机下的路径，且x5内核下指向标准卡
            nativeExchangePath = ApplicationE.persistentDataPath + "/NativeExchange/";
            // The class name is the identifier with .UnityBridge appended, e.g. identifier a.b
            // gives a.b.UnityBridge.
            javaObjectName = ApplicationE.identifier + ".UnityBridge";

            AndroidJavaClass ajc = new AndroidJavaClass(javaObjectName);

            if (ajc != null)
            {
                // Uses the object returned by the Java static Ins method and returns, so the
                // fallback below runs only when ajc is null.
                ajo = ajc.CallStatic<AndroidJavaObject>("Ins");
                return;
            }

            // Fallback that constructs a new Java object of the same class.
            ajo = new AndroidJavaObject(javaObjectName);
        }

        public override void ShowToast(string content)
        {
            if (ajo == null)
            {
                return;
            }

            // The boolean returned from Java is discarded.
            ajo.CallStatic<bool>("ShowToast", content);
        }

        public override string GetResourcesBasicPath()
        {
            if (ajo == null)
            {
                return "";
            }

            return ajo.CallStatic<string>("GetResourcesBasicPath");
        }

        public override string GetConfigDataBasicPath()
        {
            if (ajo == null)
            {
                return "";
            }

            return ajo.CallStatic<string>("GetConfigDataBasicPath");
        }

        public override void SceneReady(string sceneName)
        {
            if (ajo == null)
            {
                return;
            }

            ajo.CallStatic("SceneReady", sceneName);
        }

        public override void OnClickUnity(string jsonData)
        {
            if (ajo == null)
            {
                return;
            }

            ajo.CallStatic("OnClickUnity", jsonData);
        }

        public override int GetFaceCount(FaceTrackerType trackerType, string id)
        {
            if (ajo == null)
            {
                return 0;
            }

            // The tracker enum is cast to int because it is passed to Java as a primitive int.
            return ajo.CallStatic<int>("GetFaceCount", (int)trackerType, id);
        }

        public override float[] GetExpressionData(FaceTrackerType trackerType, string id)
        {
            if (ajo == null)
            {
                return null;
            }

            // The array length is decided on the Java side, unlike the iOS bridge, which must
            // supply it.
            return ajo.CallStatic<float[]>("GetExpressionData", (int)trackerType, id);
        }

        public override float[] GetHeadRotation(FaceTrackerType trackerType, string id)
        {
            if (ajo == null)
            {
                return null;
            }

            return ajo.CallStatic<float[]>("GetHeadRotation", (int)trackerType, id);
        }

        public override float[] GetHeadTranslation(FaceTrackerType trackerType, string id)
        {
            if (ajo == null)
            {
                return null;
            }

            return ajo.CallStatic<float[]>("GetHeadTranslation", (int)trackerType, id);
        }

        public override float[] GetEyesRotation(FaceTrackerType trackerType, string id)
        {
            return ajo.CallStatic<float[]>("GetEyesRotation", (int)trackerType, id);
        }

        /// <summary>
        /// These four render calls return true once the call is sent and false only when there is
        /// no Java object; they do not report what the Java side did.
        /// </summary>
        public override bool PrepareRender(int width, int height)
        {
            if (ajo != null)
            {
                ajo.CallStatic("PrepareRender", width, height);
                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool StartRender(int textureID)
        {
            if (ajo != null)
            {
                ajo.CallStatic("StartRender", textureID);
                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool OfferFrame(int textureID, long frameCount)
        {
            if (ajo != null)
            {
                ajo.CallStatic("OfferFrame", textureID, frameCount);
                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool StopRender()
        {
            if (ajo != null)
            {
                ajo.CallStatic("StopRender");
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 反馈给Android
        /// </summary>
        protected override void SendNativeMassageBack(NativeMassageBack back, string funcID, bool success = true, string errorMsg = "")
        {
            // An empty funcID is logged and the reply dropped, since FunctionReturn is keyed by
            // funcID.
            if (string.IsNullOrEmpty(funcID))
            {
                DebugE.LogError("funcID 为空");
                return;
            }

            // Overwrites the three status fields on the caller's object, so any other data it
            // carries is serialized along with them.
            back.funcID = funcID;
            back.success = success;
            back.errorMsg = errorMsg;

            // A failure is logged only when it carries a message.
            if (!back.success && !string.IsNullOrEmpty(back.errorMsg))
            {
                DebugE.LogError(back.errorMsg);
            }

            string json = JsonE.ObjToJson(back);
            if (ajo != null)
            {
                ajo.CallStatic("FunctionReturn", back.funcID, json);
            }

            // Logged even when no Java object exists, so the log also shows replies that were
            // never delivered.
            DebugE.LogFormat("-->Android: {0}", json);
        }

        /// <summary>
        /// Same flow as the overload above, but builds a fresh NativeMassageBack that carries only
        /// the status fields.
        /// </summary>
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

            if (!back.success && !string.IsNullOrEmpty(back.errorMsg))
            {
                DebugE.LogError(back.errorMsg);
            }

            string json = JsonE.ObjToJson(back);
            if (ajo != null)
            {
                ajo.CallStatic("FunctionReturn", back.funcID, json);
            }

            DebugE.LogFormat("-->Android: {0}", json);
        }
    }
}
