/*
 * Forwards calls from Unity code to the native side through NativeReceiver.nativeBridge, and
 * returns an empty value instead while the app is paused. Scene, click, toast, path and pose calls
 * check MonoListener.Ins.pause. The render group also needs focus and a non-null bridge, and
 * reports false otherwise. The other methods read nativeBridge without a null check, so
 * NativeReceiver.Create must have run first.
 */
using NativeConnect;
using BraneRex.IO;

public class NativeAPI
{

    public static void SceneReady(string sceneName)
    {
        if (MonoListener.Ins.pause)
        {
            return;
        }
        NativeReceiver.nativeBridge.SceneReady(sceneName);
    }

    public static void OnClickUnity(OnClickUnityMsg jsonData)
    {
        if (MonoListener.Ins.pause)
        {
            return;
        }
        // The message object is turned into a JSON string by JsonE.ObjToJson, because the bridge
        // takes text.
        NativeReceiver.nativeBridge.OnClickUnity(JsonE.ObjToJson(jsonData));
    }

    public static void ShowToast(string content)
    {
        if (MonoListener.Ins.pause)
        {
            return;
        }
        NativeReceiver.nativeBridge.ShowToast(content);
    }


    /// <summary>
    /// A paused app yields an empty string here rather than the native path.
    /// </summary>
    public static string GetResourcesBasicPath()
    {
        if (MonoListener.Ins.pause)
        {
            return "";
        }
        return NativeReceiver.nativeBridge.GetResourcesBasicPath();
    }

    public static string GetConfigDataBasicPath()
    {
        if (MonoListener.Ins.pause)
        {
            return "";
        }
        return NativeReceiver.nativeBridge.GetConfigDataBasicPath();
    }

    /// <summary>
    /// Only an IOSBridge can report the mode, and its result is cast to FaceTrackerType. Every
    /// other bridge gets ElnoriaOfAndroid.
    /// </summary>
    public static FaceTrackerType GetFaceTrackerMode()
    {
        if (NativeReceiver.nativeBridge is IOSBridge)
        {
            return (FaceTrackerType)((NativeConnect.IOSBridge)NativeReceiver.nativeBridge).GetFaceTrackerMode();
        }
        return FaceTrackerType.ElnoriaOfAndroid;
    }

    /// <summary>
    /// Unlike the pose getters below, face count and expression data are fetched even while paused.
    /// </summary>
    public static int GetFaceCount(FaceTrackerType trackerType, string id)
    {
        return NativeReceiver.nativeBridge.GetFaceCount(trackerType, id);
    }

    /*以下是表情数据获取的Api*/
    public static float[] GetExpressionData(FaceTrackerType trackerType, string id)
    {
        return NativeReceiver.nativeBridge.GetExpressionData(trackerType, id);
    }

    /*以下是姿态数据获取的Api*/
    public static float[] GetHeadRotation(FaceTrackerType trackerType, string id)
    {
        // The pose getters return null when paused, so callers must null-check the array before
        // reading it.
        if(MonoListener.Ins.pause)
        {
            return null;
        }
        return NativeReceiver.nativeBridge.GetHeadRotation(trackerType, id);
    }

    public static float[] GetHeadTranslation(FaceTrackerType trackerType, string id)
    {
        if (MonoListener.Ins.pause)
        {
            return null;
        }
        return NativeReceiver.nativeBridge.GetHeadTranslation(trackerType, id);
    }


    public static float[] GetEyesRotation(FaceTrackerType trackerType, string id)
    {
        if (MonoListener.Ins.pause)
        {
            return null;
        }
        return NativeReceiver.nativeBridge.GetEyesRotation(trackerType, id);
    }

    #region  Cross
    /// <summary>
    /// All four render calls share one guard: they run only while focused, unpaused and with a
    /// bridge. A false result covers both a blocked call and a native failure.
    /// </summary>
    public static bool PrepareRender(int width, int height)
    {
        if (!MonoListener.Ins.focus || MonoListener.Ins.pause || NativeReceiver.nativeBridge == null)
        {
            return false;
        }
        return NativeReceiver.nativeBridge.PrepareRender(width, height);
    }

    // start to trigger rendering
    public static bool StartRender(int textureID)
    {
        if (!MonoListener.Ins.focus || MonoListener.Ins.pause || NativeReceiver.nativeBridge == null)
        {
            return false;
        }
        return NativeReceiver.nativeBridge.StartRender(textureID);
    }
    //offer frame
    public static bool OfferFrame(int textureID, long frameCount)
    {
        if (!MonoListener.Ins.focus || MonoListener.Ins.pause || NativeReceiver.nativeBridge == null)
        {
            return false;
        }
        return NativeReceiver.nativeBridge.OfferFrame(textureID, frameCount);
    }

    public static bool StopRender()
    {
        if (!MonoListener.Ins.focus || MonoListener.Ins.pause || NativeReceiver.nativeBridge == null)
        {
            return false;
        }
        return NativeReceiver.nativeBridge.StopRender();
    }
    #endregion
}
