/*
 * Drives recording, live output, video playback and the scalable view through host messages and
 * checks the engine state and files they leave. Session.Call sends each message with a fresh
 * funcID and runs frames until the matching FunctionReturn line, so every step here is synchronous
 * from the test's side. Each test instance gets its own folder under Session.persistent, made in
 * the constructor. Role must run first, since every feature here works on a visible role's camera.
 * Dispose leaves scalable mode and live before the base class destroys the roles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>Recording (MP4 + preview), live output to the host, video playback and the scalable view, through the
/// host's messages. Each test makes its own role and leaves no recording, live or scalable view behind.</summary>
public class RecordingTests : RoleSessionTests
{
    /// <summary>
    /// Folder for this test's MP4 and JPG output; xUnit builds a new instance per test, so
    /// recordings never meet across tests.
    /// </summary>
    readonly string dir;

    public RecordingTests()
    {
        // The "N" GUID format is 32 hex digits without hyphens, which keeps the folder name a
        // plain path segment.
        dir = Path.Combine(Session.persistent, "rec-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
    }

    public override void Dispose()
    {
        // Pacing is reset here as well, because an exception thrown inside RunReal skips its own
        // reset.
        EngineLoop.realTimePacing = false;
        // These go through Player.Handle without waiting for a reply; the 0.1 s of frames run by
        // base.Dispose lets them take effect along with the role destruction.
        if (UIManager.Ins.mainCanvas.isInScalableMode) Player.Handle("ExitScalableMode {}");
        if (Live.LiveManager.Ins.IsInLive()) Player.Handle("StopLive {}");
        base.Dispose();
    }

    /// <summary>Generates a role and runs frames until it shows (it becomes the current role).</summary>
    RoleCamera Role(string roleID)
    {
        // Generated asserts success and adds the ID to made, so Dispose destroys the role.
        Generated(roleID);
        var role = RoleManager.Ins.FindRole(roleID);
        // RunUntil gives up after 10 seconds and returns false, which fails the test here.
        Assert.True(EngineLoop.RunUntil(() => role.isVisible, 10));
        return role.roleCamera;
    }

    /// <summary>Runs frames paced to real time (the recorder places frames by the wall clock, live by stamps in seconds).</summary>
    static void RunReal(float seconds)
    {
        EngineLoop.realTimePacing = true;
        EngineLoop.RunFor(seconds);
        EngineLoop.realTimePacing = false;
    }

    JObject RecordCam(string name)
    {
        // Fixed 320×240 at 30 fps into this test's folder, so the reply's mp4Path should be
        // dir/name.mp4.
        return Session.Call("RecordCam", new { width = 320, height = 240, recordingDirectory = dir, recordingFilename = name + ".mp4", videoFramerate = 30, needWaterMark = true });
    }

    /// <summary>Width, height and frame count of the first video stream, by ffprobe.</summary>
    static int[] Probe(string path)
    {
        // -count_frames decodes the stream to count frames, and csv=p=0 prints only the values,
        // e.g. "320,240,45".
        var psi = new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -count_frames -show_entries stream=width,height,nb_read_frames -of csv=p=0 \"" + path + "\"") { RedirectStandardOutput = true };
        using var p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        // "320,240,45" becomes {320, 240, 45}: width, height, frames.
        return Array.ConvertAll(output.Split(','), int.Parse);
    }

    static int Count(string start, int from)
    {
        int n = 0;
        // Printed returns the next matching index, and i++ steps past it; with matches at 3 and 7
        // from 0, i goes 3, 4→7, 8→-1, giving 2.
        for (int i = from; (i = Session.Printed(start, i)) >= 0; i++) n++;
        return n;
    }

    [Fact]
    public void RecordCam_StopRecordCam_WritesTheMp4AndItsPreview()
    {
        var roleCamera = Role("rec1");
        // Started before RecordCam, so the elapsed time bounds how long frames could be written.
        var watch = Stopwatch.StartNew();
        Assert.True((bool)RecordCam("clip1")["success"]);
        Assert.NotNull(UIManager.Ins.FindPanel("WaterMarkPanel"));
        Assert.Equal((320, 240), (roleCamera.cam.targetTexture.width, roleCamera.cam.targetTexture.height));
        RunReal(1.5f);
        var reply = Session.Call("StopRecordCam", new { });
        // Read after the reply, so the stop's own time is included; e.g. 1.7 s gives an upper
        // bound of 52 frames.
        double seconds = watch.Elapsed.TotalSeconds;
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        Assert.Equal(Path.Combine(dir, "clip1.mp4"), (string)reply["mp4Path"]);
        var video = Probe((string)reply["mp4Path"]);
        // The range [..2] takes width and height, leaving the frame count in video[2].
        Assert.Equal(new[] { 320, 240 }, video[..2]);
        // Frames follow the wall clock at 30 a second: no more than the time from RecordCam to the reply holds.
        Assert.InRange(video[2], 30, (int)(seconds * 30) + 1);
        Assert.Equal((320, 240), JpgSize((string)reply["previewPath"]));
        // Stopping removes the watermark panel and releases the camera's render texture.
        Assert.Null(UIManager.Ins.FindPanel("WaterMarkPanel"));
        Assert.Null(roleCamera.cam.targetTexture);
    }

    /// <summary>A stop within the recording's first stamp second waits a second before finishing: the recorder
    /// must live through that wait, reply and hand the camera back.</summary>
    [Fact]
    public void StopRecordCam_RightAfterTheStart_StillReplies_ThenStoppingNothingSendsNoReply()
    {
        var roleCamera = Role("rec2");
        // Sleeps to the next wall-clock second: at 300 ms past it sleeps 700 ms, so the start and
        // the immediate stop share one stamp second.
        System.Threading.Thread.Sleep(1000 - DateTime.Now.Millisecond);
        Assert.True((bool)RecordCam("quick")["success"]);
        var reply = Session.Call("StopRecordCam", new { });
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        Assert.True(File.Exists((string)reply["mp4Path"]));
        Assert.Null(roleCamera.cam.targetTexture);

        int from = Session.LineCount;
        // Nothing is recording now, so this stop should print no FunctionReturn even after a full
        // second of frames.
        Player.Handle("StopRecordCam {\"funcID\":\"stop-none\"}");
        EngineLoop.RunFor(1);
        Assert.Equal(-1, Session.Printed("FunctionReturn stop-none", from));

        // The recorder must still start and stop normally after that wait.
        Assert.True((bool)RecordCam("again")["success"]);
        Assert.True((bool)Session.Call("StopRecordCam", new { })["success"]);
    }

    [Fact]
    public void RecordCam_FailsWhileRecordingOrWhileTheCameraFeedsTheScalableView()
    {
        var roleCamera = Role("rec3");
        Assert.True((bool)RecordCam("first")["success"]);
        var second = RecordCam("second");
        Assert.False((bool)second["success"]);
        // The error text is compared exactly.
        Assert.Equal("启用CameraRecorder失败", (string)second["errorMsg"]);
        Assert.True(File.Exists((string)Session.Call("StopRecordCam", new { })["mp4Path"]));
        // The refused second recording creates no file.
        Assert.False(File.Exists(Path.Combine(dir, "second.mp4")));

        Assert.True((bool)Session.Call("StartScalableMode", new { roleID = "rec3", width = 200, height = 300 })["success"]);
        // In scalable mode the camera renders into this texture, which the viewer also shows.
        var rt = roleCamera.cam.targetTexture;
        Assert.False((bool)RecordCam("third")["success"]);
        // Assert.Same checks reference identity, so the refused RecordCam must not swap the
        // texture.
        Assert.Same(rt, roleCamera.cam.targetTexture);
        Assert.Same(rt, UIManager.Ins.mainCanvas.scalablePanel.scalableViewer.texture);
    }

    [Fact]
    public void StartLive_OffersFramesToTheHost_ShotcutTakesTheFirstFrame_StopLiveStopsThem()
    {
        var roleCamera = Role("live1");
        // Waits past two seconds, because StartLive refuses a call within two seconds of an
        // earlier one.
        RunReal(2.1f);
        int from = Session.LineCount;
        Assert.True((bool)Session.Call("StartLive", new { width = 320, height = 240, needWaterMark = true })["success"]);
        Assert.True(Session.Printed("PrepareRender 320 240", from) >= 0);
        // Up to 5 s of frames for at least five OfferFrame lines after the start.
        Assert.True(EngineLoop.RunUntil(() => Count("OfferFrame ", from) >= 5, 5));
        int start = Session.Printed("StartRender ", from);
        // StartRender must be printed before the first offered frame.
        Assert.True(start >= 0 && start < Session.Printed("OfferFrame ", from));
        string id;
        // UnityBridge.lines is locked, as in Session, while reading; "StartRender abc" yields the
        // id "abc".
        lock (UnityBridge.lines) id = UnityBridge.lines[start].Substring("StartRender ".Length);
        Assert.True(Session.Printed("OfferFrame " + id + " ", from) >= 0);
        Assert.True(UIManager.Ins.FindPanel("WaterMarkPanel").GetComponent<WaterMarkPanel>().watermark.activeSelf);
        // Live switches the main canvas to world space; 158 checks it goes back to screen-space
        // camera.
        Assert.Equal(RenderMode.WorldSpace, UIManager.Ins.mainCanvas.mainUguiCanvas.renderMode);
        Assert.NotNull(roleCamera.cam.targetTexture);

        var shot = Session.Call("CameraShotcut", new { roleID = "live1", directory = dir, filename = "first" });
        Assert.True((bool)shot["success"]);
        // The shot's file path comes back in the errorMsg field.
        Assert.Equal((320, 240), JpgSize((string)shot["errorMsg"]));

        Assert.True((bool)Session.Call("StopLive", new { })["success"]);
        int stop = Session.Printed("StopRender", from);
        Assert.True(stop >= 0);
        EngineLoop.RunFor(0.2f);
        // Searching from the StopRender line, after 0.2 s of frames no OfferFrame may follow it.
        Assert.Equal(-1, Session.Printed("OfferFrame ", stop));
        Assert.Equal(RenderMode.ScreenSpaceCamera, UIManager.Ins.mainCanvas.mainUguiCanvas.renderMode);
        Assert.Null(UIManager.Ins.FindPanel("WaterMarkPanel"));
        Assert.Null(roleCamera.cam.targetTexture);
    }

    [Fact]
    public void StartLive_RefusesABadSize_ACallWithinTwoSeconds_AndASecondLive_StopLiveWithoutLiveFails()
    {
        Role("live2");
        // With no live running, StopLive fails.
        Assert.False((bool)Session.Call("StopLive", new { })["success"]);
        RunReal(2.1f);
        // A zero width is refused, and the test expects this call to count for the two-second
        // rule, so the valid call right after is refused too.
        Assert.False((bool)Session.Call("StartLive", new { width = 0, height = 240 })["success"]);
        Assert.False((bool)Session.Call("StartLive", new { width = 320, height = 240 })["success"]);
        Assert.False(Live.LiveManager.Ins.IsInLive());
        RunReal(2.1f);
        Assert.True((bool)Session.Call("StartLive", new { width = 320, height = 240 })["success"]);
        RunReal(2.1f);
        int from = Session.LineCount;
        Assert.False((bool)Session.Call("StartLive", new { width = 320, height = 240 })["success"]);
        // The refused second live prints no new PrepareRender.
        Assert.Equal(-1, Session.Printed("PrepareRender", from));
        Assert.True((bool)Session.Call("StopLive", new { })["success"]);
        // This call comes right after the refused StartLive above, so the two-second rule refuses
        // it.
        Assert.False((bool)Session.Call("StartLive", new { width = 320, height = 240 })["success"]);
    }

    [Fact]
    public void PlayVideo_PlaysAnExistingMp4_RefusesAMissingFileAndAnotherExtension()
    {
        // Both files exist with 16 zero bytes; they differ only in the extension's case.
        string mp4 = Path.Combine(dir, "movie.mp4"), upper = Path.Combine(dir, "movie.MP4");
        File.WriteAllBytes(mp4, new byte[16]);
        File.WriteAllBytes(upper, new byte[16]);
        var logs = new List<string>();
        // Collects Unity log text; the handler is removed in finally so it stays out of later
        // tests.
        Application.LogCallback log = (text, stack, type) => logs.Add(text);
        Application.logMessageReceived += log;
        try
        {
            Assert.True((bool)Session.Call("PlayVideo", new { mp4Path = mp4 })["success"]);
        }
        finally { Application.logMessageReceived -= log; }
        Assert.Contains("Handheld.PlayFullScreenMovie file://" + mp4, logs);
        // A missing file and an upper-case .MP4 both get the same error, so the extension check is
        // case-sensitive.
        foreach (var path in new[] { Path.Combine(dir, "missing.mp4"), upper })
        {
            var reply = Session.Call("PlayVideo", new { mp4Path = path });
            Assert.False((bool)reply["success"]);
            Assert.Equal("播放文件有误", (string)reply["errorMsg"]);
        }
    }

    [Fact]
    public void StartScalableMode_RendersTheRoleIntoTheCanvasView_ResizesIt_ExitReturnsTheCamera()
    {
        var roleCamera = Role("scal1");
        var panel = UIManager.Ins.mainCanvas.scalablePanel;
        Assert.True((bool)Session.Call("StartScalableMode", new { roleID = "scal1", width = 300, height = 400 })["success"]);
        var rt = roleCamera.cam.targetTexture;
        Assert.Equal((300, 400), (rt.width, rt.height));
        Assert.Same(rt, panel.scalableViewer.texture);
        Assert.True(panel.scalableViewer.enabled);
        // The panel keeps the 300:400 aspect over the root width: a root width of 1080 gives a
        // height of 1440, within 2 decimals.
        Assert.Equal(UIManager.Ins.mainCanvas.rootRect.sizeDelta.x * 4 / 3, panel.rect.rect.height, 2);

        // Calling again with a new size replaces the texture, and the viewer follows it.
        Assert.True((bool)Session.Call("StartScalableMode", new { roleID = "scal1", width = 200, height = 400 })["success"]);
        rt = roleCamera.cam.targetTexture;
        Assert.Equal((200, 400), (rt.width, rt.height));
        Assert.Same(rt, panel.scalableViewer.texture);

        // ExitScalableMode sends no reply to wait for, so frames are run by hand.
        Player.Handle("ExitScalableMode {}");
        EngineLoop.RunFor(0.1f);
        Assert.False(panel.isInScalableMode);
        Assert.False(panel.scalableViewer.enabled);
        Assert.Null(roleCamera.cam.targetTexture);
    }

    [Fact]
    public void StartScalableMode_FailsForAMissingOrHiddenRole_ASizeOfZeroTakesTheScreen()
    {
        // Fails before any role exists, so nothing is generated for this check.
        Assert.Equal("找不到此角色", (string)Session.Call("StartScalableMode", new { roleID = "nobody", width = 300, height = 400 })["errorMsg"]);
        var roleCamera = Role("scal2");
        Assert.True((bool)Session.Call("HideRole", new { roleID = "scal2" })["success"]);
        var reply = Session.Call("StartScalableMode", new { roleID = "scal2", width = 300, height = 400 });
        Assert.False((bool)reply["success"]);
        Assert.Equal("此角色还未显示", (string)reply["errorMsg"]);
        // The refused call leaves the canvas out of scalable mode.
        Assert.False(UIManager.Ins.mainCanvas.isInScalableMode);

        Assert.True((bool)Session.Call("ShowRole", new { roleID = "scal2", mode = "ElnoriaFacedrive" })["success"]);
        Assert.True(EngineLoop.RunUntil(() => RoleManager.Ins.FindRole("scal2").isVisible, 10));
        // A 0×0 size falls back to the screen's width and height.
        Assert.True((bool)Session.Call("StartScalableMode", new { roleID = "scal2", width = 0, height = 0 })["success"]);
        Assert.Equal((Screen.width, Screen.height), (roleCamera.cam.targetTexture.width, roleCamera.cam.targetTexture.height));
    }
}
