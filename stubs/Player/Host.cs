// Stand-in for the Android host app: the Java class "<identifier>.UnityBridge" that AndroidBridge
// calls. Each call Unity makes is printed on one line; paths come from the player's settings.
using System;
using System.Collections.Generic;

public class UnityBridge
{
    public static string resourcesBasicPath;
    public static string configDataBasicPath;
    /// <summary>Every line printed, for the tests.</summary>
    public static readonly List<string> lines = new List<string>();

    static void Print(string line)
    {
        lock (lines) lines.Add(line);
        Console.Out.WriteLine(line);
        Console.Out.Flush();
    }

    public static UnityBridge Ins() { return new UnityBridge(); }
    public static bool ShowToast(string content) { Print("ShowToast " + content); return true; }
    public static string GetResourcesBasicPath() { return resourcesBasicPath; }
    public static string GetConfigDataBasicPath() { return configDataBasicPath; }
    public static void SceneReady(string sceneName) { Print("SceneReady " + sceneName); }
    public static void OnClickUnity(string json) { Print("OnClickUnity " + json); }
    public static void FunctionReturn(string funcID, string json) { Print("FunctionReturn " + funcID + " " + json); }
    public static void PrepareRender(int width, int height) { Print("PrepareRender " + width + " " + height); }
    public static void StartRender(int textureID) { Print("StartRender " + textureID); }
    public static void OfferFrame(int textureID, long frameCount) { Print("OfferFrame " + textureID + " " + frameCount); }
    public static void StopRender() { Print("StopRender"); }
}
