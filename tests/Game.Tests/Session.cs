using System;
using System.Diagnostics;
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

    /// <summary>Runs the player program with host lines and returns the replies by funcID, up to the last one's.</summary>
    public static System.Collections.Generic.Dictionary<string, JObject> RunPlayer(string persistent, string lastID, params string[] lines)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
        psi.ArgumentList.Add("--persistent");
        psi.ArgumentList.Add(persistent);
        using var p = Process.Start(psi);
        p.ErrorDataReceived += (s, e) => { };
        p.BeginErrorReadLine();
        var replies = new System.Collections.Generic.Dictionary<string, JObject>();
        string line;
        var watch = Stopwatch.StartNew();
        while (!replies.ContainsKey(lastID) && (line = p.StandardOutput.ReadLine()) != null && watch.Elapsed.TotalSeconds < 120)
        {
            if (line == "SceneReady main") foreach (var l in lines) p.StandardInput.WriteLine(l);
            if (!line.StartsWith("FunctionReturn ")) continue;
            var parts = line.Split(' ', 3);
            replies[parts[1]] = JObject.Parse(parts[2]);
        }
        p.StandardInput.WriteLine("quit");
        Assert.True(p.WaitForExit(30000));
        Assert.True(replies.ContainsKey(lastID), "no reply " + lastID);
        return replies;
    }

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

/// <summary>Tests on generated roles: each role made through Generate is destroyed after the test.</summary>
public abstract class RoleSessionTests : IDisposable
{
    protected readonly System.Collections.Generic.List<string> made = new System.Collections.Generic.List<string>();

    protected RoleSessionTests() { Session.Start(); }

    public virtual void Dispose()
    {
        foreach (var id in made) Player.Handle("DestoryRole {\"roleID\":\"" + id + "\"}");
        EngineLoop.RunFor(0.1f);
    }

    /// <summary>GenerateRole (male, Facedrive, Android tracker, rebuilt; extra overrides) and its reply.</summary>
    protected JObject GenerateReply(string roleID, object extra = null)
    {
        made.Add(roleID);
        var args = JObject.FromObject(new { roleID, mode = "ElnoriaFacedrive", isMale = true, trackerType = "ElnoriaOfAndroid", rebuildRoleBundle = true });
        if (extra != null) args.Merge(JObject.FromObject(extra));
        return Session.Call("GenerateRole", args, 60);
    }

    /// <summary>A generated role's presenter; the generation must succeed.</summary>
    protected RolePresenter Generated(string roleID, bool isMale = true)
    {
        var reply = GenerateReply(roleID, new { isMale });
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        return RoleManager.Ins.FindRole(roleID).FindSelfRolePresenter();
    }

    /// <summary>The width and height of a JPG file.</summary>
    protected static (int, int) JpgSize(string path)
    {
        var tex = new Texture2D(2, 2);
        Assert.True(tex.LoadImage(File.ReadAllBytes(path)));
        return (tex.width, tex.height);
    }
}
