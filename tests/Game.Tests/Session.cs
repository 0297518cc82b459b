using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One player per test run: scene Main started on the host's path, as the program starts.</summary>
public static class Session
{
    public static string persistent;
    static bool started;

    public static void Start()
    {
        if (started) return;
        started = true;
        persistent = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Player.Start("--persistent", persistent);
        Assert.True(EngineLoop.RunUntil(() => Printed("SceneReady main") >= 0, 30), "SceneReady main");
    }

    /// <summary>Index of the first host line starting with the text, from an index on; -1 if none.</summary>
    public static int Printed(string start, int from = 0)
    {
        lock (UnityBridge.lines)
        {
            for (int i = from; i < UnityBridge.lines.Count; i++)
                if (UnityBridge.lines[i].StartsWith(start)) return i;
        }
        return -1;
    }

    public static int LineCount { get { lock (UnityBridge.lines) return UnityBridge.lines.Count; } }

    /// <summary>Sends a host message with a fresh funcID and runs frames until its FunctionReturn.</summary>
    public static JObject Call(string method, object args, float timeout = 30)
    {
        var json = JObject.FromObject(args);
        string id = method + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        json["funcID"] = id;
        int from = LineCount;
        Player.Handle(method + " " + json.ToString(Newtonsoft.Json.Formatting.None));
        int at = -1;
        EngineLoop.RunUntil(() => (at = Printed("FunctionReturn " + id + " ", from)) >= 0, timeout);
        Assert.True(at >= 0, "no FunctionReturn for " + method);
        string line;
        lock (UnityBridge.lines) line = UnityBridge.lines[at];
        return JObject.Parse(line.Substring(("FunctionReturn " + id + " ").Length));
    }
}
