// Stand-in for the Android host app: the Java class "<identifier>.UnityBridge" that AndroidBridge
// calls. Each call Unity makes is printed on one line; paths come from the player's settings; face
// tracking data comes from the frames of the file given with --face (none: no face).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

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

    /// <summary>Face frames, one per engine frame from the first poll on, repeating at the end; each
    /// holds 66 numbers: face count, 56 expression weights (0..1, in the order of the head's expression
    /// blend shapes: ARKit name order, as RoleBSFixer pairs them), head rotation quaternion x y z w, head
    /// translation x y z, eye (pupil) offset x y.
    /// Null or empty: no face. Setting it restarts from the first frame.</summary>
    public static float[][] faceFrames { get { return frames; } set { frames = value; faceStart = -1; } }
    static float[][] frames;
    static int faceStart = -1;

    /// <summary>The --face file: one frame a line, numbers separated by spaces.</summary>
    public static float[][] ReadFaceFile(string path)
    {
        var list = new List<float[]>();
        foreach (var line in File.ReadAllLines(path))
        {
            if (line.Trim().Length == 0) continue;
            var f = Array.ConvertAll(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries), t => float.Parse(t, CultureInfo.InvariantCulture));
            if (f.Length != 66) throw new FormatException(path + ": a face frame has 66 numbers, not " + f.Length);
            list.Add(f);
        }
        return list.ToArray();
    }

    /// <summary>count numbers of this engine frame's face data from offset.</summary>
    static float[] Face(int offset, int count)
    {
        var all = frames;
        if (all == null || all.Length == 0) return null;
        if (faceStart < 0) faceStart = Time.frameCount;
        var frame = all[(Time.frameCount - faceStart) % all.Length];
        var r = new float[count];
        Array.Copy(frame, offset, r, 0, count);
        return r;
    }

    public static int GetFaceCount(int trackerType, string id) { var f = Face(0, 1); return f == null ? 0 : (int)f[0]; }
    public static float[] GetExpressionData(int trackerType, string id) { return Face(1, 56); }
    public static float[] GetHeadRotation(int trackerType, string id) { return Face(57, 4); }
    public static float[] GetHeadTranslation(int trackerType, string id) { return Face(61, 3); }
    public static float[] GetEyesRotation(int trackerType, string id) { return Face(64, 2); }
}
