using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BraneRex.NativeAPIDebug;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>The debug screens: IMGUI components attached to GameMain (or to the room / role object they look
/// for), pressed with `gui LABEL` and typed into with `text VALUE`. Each test removes its components and roles.</summary>
public class DebugScreenTests : RoleSessionTests
{
    readonly List<Component> attached = new List<Component>();

    public override void Dispose()
    {
        foreach (var c in attached) if (c != null) UnityEngine.Object.Destroy(c);
        base.Dispose();
    }

    RolePresenter Generate(string roleID)
    {
        var p = Generated(roleID);
        Assert.True(EngineLoop.RunUntil(() => p.isVisible, 10));
        return p;
    }

    /// <summary>A role saved in ConfigData but not in the scene.</summary>
    void Saved(string roleID)
    {
        Generate(roleID);
        Player.Handle("DestoryRole {\"roleID\":\"" + roleID + "\"}");
        EngineLoop.RunFor(0.1f);
        Assert.Null(RoleManager.Ins.FindRole(roleID));
    }

    static RolePresenter Presenter(string roleID)
    {
        var role = RoleManager.Ins.FindRole(roleID);
        return role == null || role.roleData == null ? null : role.FindSelfRolePresenter();
    }

    /// <summary>Puts the component on the object at the path through the player's `attach` line, with the
    /// inspector fields ("field=value ...") the scene would hold.</summary>
    T Attach<T>(string path = "GameMain", string fields = "") where T : Component
    {
        Player.Handle("attach " + typeof(T).Name + " " + path + " " + fields);
        var c = GameObject.Find(path).GetComponents<T>().Last();
        attached.Add(c);
        EngineLoop.RunFor(0.05f);
        return c;
    }

    /// <summary>Presses the IMGUI button with this label through the player and runs the frame that draws it.</summary>
    static void Press(string label)
    {
        Player.Handle("gui " + label);
        EngineLoop.Frame();
    }

    #region NativeAPIDebug

    const string Log1 = "09-02 21:51:55.100  4941  4941 I Unity   : -->Unity: GetColorConfig: {\"funcID\":\"replay1\"}";
    const string Log2 = "09-02 21:51:55.700  4941  4941 I Unity   : -->Unity: GetColorConfig: {\"funcID\":\"replay2\"}";

    /// <summary>Auto Replay parses the pasted log lines (other lines dropped) and calls the receiver with each
    /// payload, as far apart in real time as the lines' timestamps.</summary>
    [Fact]
    public void NativeAPIDebug_AutoReplay_ReplaysLoggedCallsWithTheirSpacing()
    {
        Attach<NativeAPIDebug>();
        EngineLoop.RunFor(0.1f);
        Player.Handle("text " + Log1 + "\\n09-02 21:51:55.300  4941  4941 I Unity   : scene loaded\\n" + Log2);
        EngineLoop.Frame();
        int from = Session.LineCount, second = -1;
        Press("Auto Replay 1/2");
        Assert.True(EngineLoop.RunUntil(() => Session.Printed("FunctionReturn replay1 ", from) >= 0, 30));
        var watch = Stopwatch.StartNew();
        while ((second = Session.Printed("FunctionReturn replay2 ", from)) < 0 && watch.Elapsed.TotalSeconds < 5) EngineLoop.Frame();
        Assert.True(second >= 0, "no reply to the second call");
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.5, 5);
        lock (UnityBridge.lines) Assert.Contains("\"success\":true", UnityBridge.lines[second]);
    }

    #endregion

    /// <summary>Refresh lists the ConfigData folders and a role ID's button builds that role; the mode and action
    /// buttons act on the current role.</summary>
    [Fact]
    public void APIDebug_CreatesASavedRole_SwitchesModeAndDoesActions()
    {
        Saved("apidbg1");
        Attach<APIDebug>();
        Press("Refresh");
        Press("apidbg1");
        Assert.True(EngineLoop.RunUntil(() => Presenter("apidbg1") != null && Presenter("apidbg1").isVisible, 30));
        Assert.Equal("apidbg1", RoleManager.Ins.currentRole.roleID);
        var p = Presenter("apidbg1");

        Press("EnterFaceup");
        Assert.Equal(RoleAnimationMode.Faceup, p.animMode);
        Press("EnterNormalMode");
        Assert.Equal(RoleAnimationMode.Normal, p.animMode);
        Press("ElnoriaFacepup");
        Assert.True(EngineLoop.RunUntil(() => p.animMode == RoleAnimationMode.Faceup, 5));
        Press("ElnoriaFacedrive");
        Assert.True(EngineLoop.RunUntil(() => p.animMode == RoleAnimationMode.Normal && p.isVisible, 5));
    }

    /// <summary>预生成 builds each listed role (the current one shown, the others preloaded), 开始合拍 starts the
    /// group shot with tptID, 退出合拍 ends it.</summary>
    [Fact]
    public void TPT_Debug_PreGeneratesStartsAndExitsTheGroupShot()
    {
        Saved("tptdbg1");
        var b = Generate("tptdbg2");
        Attach<TPT_Debug>(fields: "roleIDs=tptdbg1,tptdbg2 tptID=1");
        Press("预生成");
        Assert.True(EngineLoop.RunUntil(() => Presenter("tptdbg1") != null && Presenter("tptdbg1").initDone, 30));
        var a = Presenter("tptdbg1");
        Assert.False(a.isVisible);
        Assert.Equal("tptdbg2", RoleManager.Ins.currentRole.roleID);

        Press("开始合拍");
        Assert.True(EngineLoop.RunUntil(() => a.isVisible && b.isVisible && a.transform.parent == b.transform.parent, 10));
        Assert.Equal(new Vector3(-60, 0, 0), a.transform.localPosition);
        Press("退出合拍");
        Assert.True(EngineLoop.RunUntil(() => !b.isVisible && a.isVisible, 5));
    }

    /// <summary>On the room object: the typed pet type (any case) and ID make the pet; an unknown type makes none.</summary>
    [Fact]
    public void AddPet_Debug_MakesTheTypedPet_UnknownTypeRefused()
    {
        Generate("petdbg1");
        var room = RoleManager.Ins.FindRole("petdbg1").roomer;
        Attach<AddPet_Debug>("petdbg1_room");
        Player.Handle("text CAT");
        Player.Handle("text 1");
        Press("生成宠物");
        Assert.True(EngineLoop.RunUntil(() => room.pet_pinker.GetComponentInChildren<Cat>() != null, 10));
        Assert.Equal(1, room.pet_pinker.GetComponentInChildren<Cat>().petID);

        Player.Handle("text wolf");
        Player.Handle("text 1");
        Press("生成宠物");
        EngineLoop.RunFor(0.5f);
        Assert.NotNull(room.pet_pinker.GetComponentInChildren<Cat>());
    }

    /// <summary>Preloads preloadRoleID (hidden), then shoots its camera into Debug/PreloadAndShotCam.</summary>
    [Fact]
    public void PreloadAndShotCam_Debug_PreloadsTheRoleAndShootsIt()
    {
        Generate("shotdbg0");
        Saved("shotdbg1");
        string dir = Path.Combine(Session.persistent, "Debug", "PreloadAndShotCam");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Attach<PreloadAndShotCam_Debug>(fields: "preloadRoleID=shotdbg1");
        Press("Preload And Shot");
        Assert.True(EngineLoop.RunUntil(() => Directory.Exists(dir) && Directory.GetFiles(dir, "*.jpg").Length == 1, 30));
        Assert.True(EngineLoop.RunUntil(() => !Presenter("shotdbg1").isVisible, 5));
    }

    /// <summary>On the role object: writes the role's auto brow texture to Debug/Brow.</summary>
    [Fact]
    public void SaveBrowTex_Debug_WritesTheBrowTexture()
    {
        var p = Generate("browdbg1");
        string dir = Path.Combine(Session.persistent, "Debug", "Brow");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Attach<SaveBrowTex_Debug>("browdbg1_room/role_pinker/browdbg1");
        Press("保存眉毛贴图");
        var files = Directory.GetFiles(dir, "*.png");
        Assert.Single(files);
        Assert.Equal(p.runtimeRoleData.autoBrowTexBytes, File.ReadAllBytes(files[0]));
    }

    /// <summary>Start/Stop stream to the host; the pose, render-texture, new-camera and reset buttons act on the
    /// current role's camera; DEL destroys the named object; a size button sets the screen resolution.</summary>
    [Fact]
    public void RecordCamDebug_LiveCameraDelAndResolution()
    {
        var p = Generate("recdbg1");
        var camera = RoleManager.Ins.currentRole.roleCamera;
        Attach<RecordCamDebug>();
        System.Threading.Thread.Sleep(2100); // LiveManager refuses a start within 2 s of the last one
        int from = Session.LineCount;
        Press("Start");
        Assert.True(EngineLoop.RunUntil(() => Session.Printed("StartRender ", from) >= 0, 10));
        Assert.True(Session.Printed("PrepareRender 480 640", from) >= 0);
        Press("Stop");
        Assert.True(EngineLoop.RunUntil(() => Session.Printed("StopRender", from) >= 0, 10));

        Press("Half");
        EngineLoop.RunFor(1);
        Assert.Equal(CameraStandConfig.Ins.GetCameraPosition(RoleCameraLookPosition.Half), camera.cam.transform.localPosition);
        Press("ToRT");
        Assert.NotNull(camera.cam.targetTexture);
        Assert.Same(camera.cam.targetTexture, UIManager.Ins.mainCanvas.fullViewer.texture);
        Press("Back");
        Assert.Null(camera.cam.targetTexture);
        Assert.False(UIManager.Ins.mainCanvas.fullViewer.gameObject.activeSelf);

        var old = camera.cam;
        Press("newCam");
        EngineLoop.Frame();
        Assert.True(old == null);
        Assert.Equal(8.6f, camera.cam.fieldOfView);
        var made = camera.cam;
        Press("Reset");
        EngineLoop.Frame();
        Assert.True(made == null);
        Assert.Equal(8.6f, camera.cam.fieldOfView);

        new GameObject("recdbg-del");
        Player.Handle("text recdbg-del");
        Press("DEL");
        EngineLoop.Frame();
        Assert.Null(GameObject.Find("recdbg-del"));

        Press("640 360");
        Assert.Equal((360, 640), (Screen.width, Screen.height));
        Press("1280 720");
        Assert.Equal((720, 1280), (Screen.width, Screen.height));
    }

    /// <summary>Enter shows the current role in the scalable viewer at full width and heightPencet of the height
    /// (followed every frame); Exit leaves the mode.</summary>
    [Fact]
    public void ScalableView_Debug_EntersFollowsTheHeightAndExits()
    {
        Generate("scaledbg1");
        var view = Attach<ScalableView_Debug>();
        view.heightPencet = 0.5f;
        Press("Enter");
        var panel = UIManager.Ins.mainCanvas.scalablePanel;
        Assert.True(panel.isInScalableMode);
        Assert.Equal((Screen.width, Screen.height / 2), (panel.scalableViewer.texture.width, panel.scalableViewer.texture.height));
        view.heightPencet = 0.25f;
        EngineLoop.Frame();
        Assert.Equal(Screen.height / 4, panel.scalableViewer.texture.height);
        Press("Exit");
        Assert.False(panel.isInScalableMode);
        Assert.Null(view.scalablePanel);
    }

    /// <summary>Each button plays the scene's clip (the placeholder sound) for its length, the second and third
    /// after a 1 and 2 second delay.</summary>
    [Fact]
    public void PlaySound_debug_PlaysTheClipAfterItsDelay()
    {
        var clip = Attach<PlaySound_debug>(fields: "audioClip=Sound/debug_sound").audioClip;
        Press("Play Sound(0)");
        Press("Play Sound(1)");
        Press("Play Sound(2)");
        var sounders = MusicManager.Ins.GetComponentsInChildren<OneSounder>().Where(s => s.clip == clip).OrderBy(s => s.startDelyTime).ToArray();
        Assert.Equal(new[] { 0f, 1f, 2f }, sounders.Select(s => s.startDelyTime));
        EngineLoop.RunFor(0.5f);
        Assert.Equal(new[] { true, false, false }, sounders.Select(s => s.audioSource.isPlaying));
        EngineLoop.RunFor(1f);
        Assert.True(sounders[0] == null);
        Assert.Equal(new[] { true, false }, sounders.Skip(1).Select(s => s.audioSource.isPlaying));
        EngineLoop.RunFor(1f);
        Assert.True(sounders[1] == null && sounders[2].audioSource.isPlaying);
        EngineLoop.RunFor(1.1f);
        Assert.True(sounders[2] == null);
    }

    /// <summary>The readouts: GyroTest turns the gyro on and shows its readings, ScreenWH_debug the screen size,
    /// FPS the frame time / rate / counter.</summary>
    [Fact]
    public void GyroTest_ScreenWH_FPS_ShowTheirReadouts()
    {
        Attach<GyroTest>();
        Attach<ScreenWH_debug>();
        Attach<FPS>();
        Assert.True(Input.gyro.enabled);
        var labels = GUIInput.labels;
        Assert.Contains(labels, l => l.StartsWith("重力方向：") && l.Contains("\nattitude：") && l.Contains("\nGyroRoatetion："));
        Assert.Contains("width: " + Screen.width + ", height: " + Screen.height, labels);
        Assert.Contains(labels, l => Regex.IsMatch(l, @"^\d+\.\dms/\d+fps/\d+fc$"));
    }

    #region editor path (one run of the player program)

    /// <summary>The player program on the editor path with faceMode Elnoria_FromNative (Init_Editor adds
    /// NativeAPIDebug) and GenerateRole_Debug, APIDebug and AndroidQuit attached; the input follows its output.
    /// Returns the host's lines and whether the program ended by itself.</summary>
    static readonly Lazy<(List<string> lines, bool quit)> editor = new Lazy<(List<string>, bool)>(() =>
    {
        string role = "{\"roleID\":\"edbg1\",\"mode\":\"ElnoriaFacedrive\"";
        var steps = new Dictionary<string, string[]>
        {
            ["[时长LOG] TIME - Unity层初始化总共"] = new[] { "text " + role + ",\"funcID\":\"g1\",\"isMale\":true,\"trackerType\":\"ElnoriaOfAndroid\",\"rebuildRoleBundle\":true}", "gui GenerateRole" },
            ["FunctionReturn g1 "] = new[] { "DestoryRole " + role + "}", "gui CheckRoleIDs", "wait 0.5", "gui edbg1", "wait 3", "ShowRole " + role + ",\"funcID\":\"s1\"}" },
            ["FunctionReturn s1 "] = new[] { "gui Clear", "wait 0.5", "ShowRole " + role + ",\"funcID\":\"s2\"}" },
            ["FunctionReturn s2 "] = new[] { "key Escape", "wait 2.5", "key Escape", "GetColorConfig {\"funcID\":\"c1\"}" },
            ["FunctionReturn c1 "] = new[] { "look Custom Mono Runer FaceunityWorker.enabled", "key Escape" },
        };
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "--editor", "--face-mode", "Elnoria_FromNative",
            "--attach", "GenerateRole_Debug,APIDebug,AndroidQuit", "--persistent", Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N")) })
            psi.ArgumentList.Add(a);
        var lines = new List<string>();
        using var p = Process.Start(psi);
        DataReceivedEventHandler follow = (s, e) =>
        {
            if (e.Data == null) return;
            lock (lines) if (e.Data.StartsWith("FunctionReturn") || e.Data.StartsWith("look ")) lines.Add(e.Data);
            foreach (var step in steps)
                if (e.Data.StartsWith(step.Key)) foreach (var line in step.Value) p.StandardInput.WriteLine(line);
        };
        p.OutputDataReceived += follow;
        p.ErrorDataReceived += follow;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        bool quit = p.WaitForExit(120000) && p.ExitCode == 0;
        if (!quit) p.Kill();
        return (lines, quit);
    });

    static JObject EditorReply(string funcID)
    {
        string line = editor.Value.lines.FirstOrDefault(l => l.StartsWith("FunctionReturn " + funcID + " "));
        Assert.True(line != null, "no reply " + funcID);
        return JObject.Parse(line.Substring(line.IndexOf('{')));
    }

    /// <summary>The GenerateRole button calls the receiver with the text box's JSON; the host gets the reply.
    /// Face work is the host's, so the FaceUnity tracker is not started.</summary>
    [Fact]
    public void NativeAPIDebug_EditorPath_MethodButtonSendsTheTextBox()
    {
        Assert.True((bool)EditorReply("g1")["success"]);
        Assert.Contains("look Custom Mono Runer FaceunityWorker.enabled = null", editor.Value.lines);
    }

    /// <summary>GenerateRole_Debug lists the saved roles (ConfigData beside the bundle folder) and builds the
    /// pressed one; APIDebug's Clear then removes every role.</summary>
    [Fact]
    public void GenerateRole_Debug_EditorPath_BuildsASavedRole_APIDebugClearRemovesIt()
    {
        Assert.True((bool)EditorReply("s1")["success"]);
        Assert.False((bool)EditorReply("s2")["success"]);
    }

    /// <summary>Two Escape presses 2.5 s apart leave the player running; a third within 2 s of the second quits.</summary>
    [Fact]
    public void AndroidQuit_EscapeTwiceWithinTwoSecondsQuits()
    {
        Assert.True((bool)EditorReply("c1")["success"]);
        Assert.True(editor.Value.quit);
    }

    #endregion
}
