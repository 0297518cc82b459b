/*
 * Drives one role session through the host's request messages and screen taps to check custom
 * animations, the idle clips, the two-role group shot and GIF capture. Each test first builds its
 * roles with Make, which waits until the role is visible, parented under its room's role_pinker
 * and back in Normal mode, so later checks start from idle. Requests go through Session.Call and
 * return a JObject reply that carries success, errorMsg and fields such as animTime. Time advances
 * only when EngineLoop runs frames, so every check after a request either runs frames or polls
 * with a limit. RunUntilReal also lets wall-clock time pass for timers that follow the real clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using UnityEngine;
using Xunit;

/// <summary>Animations, idle clips, the group shot and GIFs through the host's messages and taps. Each test
/// destroys the roles it made.</summary>
public class AnimationTests : RoleSessionTests
{
    /// <summary>A generated role, shown and in its normal animation.</summary>
    RolePresenter Make(string roleID, bool isMale = true)
    {
        var p = Generated(roleID, isMale);
        // Make cannot return until all three conditions hold within the limit of 10, so a role
        // that is still loading or sits under the invisible holder fails the test here.
        Assert.True(EngineLoop.RunUntil(() => p.isVisible && p.transform.parent == p.roomer.role_pinker && p.animMode == RoleAnimationMode.Normal, 10));
        return p;
    }

    static JObject Apply(string roleID, string type, int ID)
    {
        // The mode is always ElnoriaFacedrive, so these tests vary only the role, the pack type
        // and the pack ID.
        return Session.Call("ApplyAnimation", new { roleID, mode = "ElnoriaFacedrive", type, ID });
    }

    /// <summary>
    /// Reads only animator layer 0, so a state is counted only if the base layer is in it.
    /// </summary>
    internal static bool In(RolePresenter p, string state) { return p.animator.GetCurrentAnimatorStateInfo(0).IsName(state); }
    /// <summary>The clip in the state (pack clips are named after their state: action_1, emotion_tpt_1_0).</summary>
    internal static string Clip(RolePresenter p, string state) { return p.animator.GetClip(state).name; }

    /// <summary>Runs frames until the condition holds, for at most the given real seconds (the idle timer runs on
    /// the real clock).</summary>
    internal static bool RunUntilReal(Func<bool> cond, double seconds)
    {
        // A Stopwatch measures wall time, which keeps counting while frames run and while the
        // thread sleeps.
        var watch = Stopwatch.StartNew();
        // The condition is checked before each frame, so a condition that is already true returns
        // at once and runs no frame.
        while (!cond())
        {
            // The method gives up only after the limit has passed, so the result is false only if
            // the condition never held within it.
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            EngineLoop.Frame();
            // The 1 ms sleep makes every frame take some real time, so a real-clock timer still
            // moves on even when frames are very quick.
            System.Threading.Thread.Sleep(1);
        }
        return true;
    }

    [Fact]
    public void ApplyAnimation_PutsThePackClipIntoItsStateAndANegativeIdReturns()
    {
        var p = Make("anim1");
        var reply = Apply("anim1", "Emotion", 1);
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        // animTime is the length of the applied clip: 2.5 for emotion_1 here, 2 for pose_1 and 1
        // for action_1 in the next test.
        Assert.Equal(2.5f, (float)reply["animTime"]);
        Assert.Equal(RoleAnimationMode.CustomAnimtion, p.animMode);
        Assert.True(In(p, "emotion"));
        // The pack clip is swapped into the existing "emotion" state under its own name, so the
        // state keeps its name while the clip name shows which pack is playing.
        Assert.Equal("emotion_1", Clip(p, "emotion"));

        // A negative ID ends the custom animation instead of loading a pack, and the reply's
        // animTime is 0.
        reply = Apply("anim1", "Emotion", -1);
        Assert.True((bool)reply["success"]);
        Assert.Equal(0f, (float)reply["animTime"]);
        // The return to Normal happens over frames, not at once, so the test polls for it.
        Assert.True(EngineLoop.RunUntil(() => p.animMode == RoleAnimationMode.Normal, 5));
        Assert.True(In(p, "idle"));

        // An ID with no pack file returns this error text in errorMsg.
        Assert.Equal("找不到此动画文件", (string)Apply("anim1", "Emotion", 99)["errorMsg"]);
    }

    /// <summary>
    /// Searches every live OneSounder and skips those without a clip, so a sound counts as playing
    /// while its sounder object exists.
    /// </summary>
    static bool Sounding(string clip) { return Array.Exists(UnityEngine.Object.FindObjectsOfType<OneSounder>(), s => s.clip != null && s.clip.name == clip); }

    /// <summary>A pack's prop goes onto its bone and its sound plays, until the next pack replaces them; only Emotion,
    /// Pose and Action packs are applied; leaving goes back to the mode recorded before (here face-up).</summary>
    [Fact]
    public void ApplyAnimation_PropsSoundsTypesAndTheRecordedMode()
    {
        var p = Make("anim2");
        Assert.Equal(2f, (float)Apply("anim2", "Pose", 1)["animTime"]);
        Assert.True(In(p, "pose"));
        // The prop is looked up as a child named "prop" of the Head_M bone.
        var prop = p.bonesMap["Head_M"].Find("prop");
        Assert.NotNull(prop);
        Assert.True(Sounding("pose_1"));
        Assert.Equal(1f, (float)Apply("anim2", "Action", 1)["animTime"]);
        Assert.True(In(p, "action"));
        // Unity destroys objects at the end of the frame, so the old prop and sounder are gone
        // only after some frames have run.
        EngineLoop.RunFor(0.1f);
        // Assert.True with == is used because Unity's overloaded == treats a destroyed object as
        // null, while Assert.Null would see a reference that is still set.
        Assert.True(prop == null);
        Assert.False(Sounding("pose_1"));
        // Applying a pack also moves the camera to the Full stand.
        Assert.Equal(CameraStandConfig.Ins.GetCameraPosition(RoleCameraLookPosition.Full), p.roleCamera.cam.transform.localPosition);
        // Emoji is not one of the types that ApplyAnimation plays, so it gets the same error as a
        // missing file.
        Assert.Equal("找不到此动画文件", (string)Apply("anim2", "Emoji", 1)["errorMsg"]);
        Assert.Equal("找不到此角色", (string)Apply("nobody", "Emotion", 1)["errorMsg"]);

        // Entering face-up before the custom animation makes face-up the mode that ending the
        // animation returns to.
        Session.Call("DoAction", new { roleID = "anim2", action = "EnterFaceup" });
        Assert.True(EngineLoop.RunUntil(() => p.animMode == RoleAnimationMode.Faceup, 5));
        Apply("anim2", "Emotion", 1);
        Assert.Equal(RoleAnimationMode.CustomAnimtion, p.animMode);
        Apply("anim2", "Emotion", -1);
        Assert.True(EngineLoop.RunUntil(() => p.animMode == RoleAnimationMode.Faceup, 5));
    }

    [Fact]
    public void DoAction_SwitchesTheAnimationMode()
    {
        var p = Make("mode1");
        Assert.True((bool)Session.Call("DoAction", new { roleID = "mode1", action = "EnterFaceup" })["success"]);
        // In face-up the animator itself is turned off, not only its state changed.
        Assert.True(EngineLoop.RunUntil(() => p.animMode == RoleAnimationMode.Faceup && !p.animator.enabled, 5));
        Assert.True((bool)Session.Call("DoAction", new { roleID = "mode1", action = "EnterFacetrack" })["success"]);
        Assert.True(EngineLoop.RunUntil(() => p.animMode == RoleAnimationMode.Facetrack, 5));
        // Facetrack keeps the animator on and also turns on full-body biped IK.
        Assert.True(p.animator.enabled && p.fullBodyBipedIK.enabled);
        Assert.True((bool)Session.Call("DoAction", new { roleID = "mode1", action = "EnterNormalMode" })["success"]);
        Assert.True(EngineLoop.RunUntil(() => p.animMode == RoleAnimationMode.Normal, 5));
        // Normal mode turns IK off again and plays the idle state.
        Assert.True(In(p, "idle") && !p.fullBodyBipedIK.enabled);

        Assert.True((bool)Session.Call("HideRole", new { roleID = "mode1" })["success"]);
        Assert.True(EngineLoop.RunUntil(() => !p.isVisible, 5));
        // A hidden role is refused: success is false, although the role still exists.
        Assert.False((bool)Session.Call("DoAction", new { roleID = "mode1", action = "EnterFaceup" })["success"]);
        Assert.Equal("找不到此角色", (string)Session.Call("DoAction", new { roleID = "nobody", action = "EnterFaceup" })["errorMsg"]);
    }

    /// <summary>In a custom animation a tap replays that animation instead of a random action; in face-up mode
    /// (click off) a tap does nothing and no boring clip comes.</summary>
    [Fact]
    public void Tap_ReplaysTheCustomAnimation_AndIsIgnoredInFaceup()
    {
        var p = Make("tap2");
        Apply("tap2", "Emotion", 1);
        // Three seconds is longer than the 2.5 s emotion_1 clip, so the role is back in idle
        // before the tap.
        EngineLoop.RunFor(3f);
        Assert.True(In(p, "idle"));
        // Taps at screen point (360, 640).
        Player.Handle("tap 360 640");
        Assert.True(EngineLoop.RunUntil(() => In(p, "emotion"), 2));

        Apply("tap2", "Emotion", -1);
        Session.Call("DoAction", new { roleID = "tap2", action = "EnterFaceup" });
        Assert.True(EngineLoop.RunUntil(() => p.animMode == RoleAnimationMode.Faceup, 5));
        // A very short boringTime makes the idle timer due almost at once, so a boring clip would
        // come within the run if face-up did not block it.
        p.boringTime = 0.05f;
        Player.Handle("tap 360 640");
        // The idle timer follows the real clock, so this 100 ms real pause, longer than the 0.05 s
        // boringTime, is needed for the timer to be due.
        System.Threading.Thread.Sleep(100);
        EngineLoop.RunFor(1f);
        // Each state still holds the clip named after itself, so neither the tap nor the idle
        // timer swapped in a clip.
        Assert.Equal("action", Clip(p, "action"));
        Assert.Equal("boring", Clip(p, "boring"));
    }

    [Fact]
    public void StartTPT_EachRolePlaysItsSlotAtItsPlace_ExitTPTEndsIt()
    {
        var a = Make("tpt1");
        var b = Make("tpt2", false);
        // The pack ID is read from the path; here tpt_1 gives ID 1.
        var reply = Session.Call("StartTPT", new { roleIDs = new[] { "tpt1", "tpt2" }, relativePath = "/tpt/tpt_1.u3d" });
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        // The second role is moved under the first role's room, so both play in one room.
        Assert.Equal(a.roomer.role_pinker, b.transform.parent);
        Assert.Equal(new Vector3(-60, 0, 0), a.transform.localPosition);
        // The slots stand at x = -60 and x = 60, in the order of roleIDs.
        Assert.Equal(new Vector3(60, 0, 0), b.transform.localPosition);
        Assert.True(Vector3.Distance(new Vector3(0, 20, 0), a.transform.localEulerAngles) < 0.01f);
        // The angles are compared by distance because Euler angles are floats; 340 is -20 degrees
        // written in the 0 to 360 range.
        Assert.True(Vector3.Distance(new Vector3(0, 340, 0), b.transform.localEulerAngles) < 0.01f);
        Assert.True(In(a, "emotion") && In(b, "emotion"));
        Assert.Equal("emotion_tpt_1_0", Clip(a, "emotion"));
        // The group clips end in the slot index: _0 for the first role and _1 for the second.
        Assert.Equal("emotion_tpt_1_1", Clip(b, "emotion"));
        Assert.True(a.isVisible && b.isVisible);

        Assert.True((bool)Session.Call("ExitTPT", new { })["success"]);
        // On exit only the first role stays shown, and the second goes back to its own room's
        // invisible holder.
        Assert.True(EngineLoop.RunUntil(() => !b.isVisible && a.isVisible, 5));
        Assert.Equal(b.roomer.role_pinker_invisible, b.transform.parent);
        Assert.Equal(Vector3.zero, a.transform.localPosition);
        // The first role is the current role after the exit, and it is back at its room's origin.
        Assert.Equal("tpt1", RoleManager.Ins.currentRole.roleID);

        // A build of a loaded role during the group shot ends it with only that role on show.
        var c = Make("tpt5");
        // Starts a second group shot with the same two roles so that the GenerateRole call below
        // has a running group shot to end.
        Assert.True((bool)Session.Call("StartTPT", new { roleIDs = new[] { "tpt1", "tpt2" }, relativePath = "/tpt/tpt_1.u3d" })["success"]);
        Assert.True((bool)Session.Call("GenerateRole", new { roleID = "tpt5", mode = "ElnoriaFacedrive", isMale = true, trackerType = "ElnoriaOfAndroid" })["success"]);
        EngineLoop.RunFor(1f);
        // GenerateRole on a role that is already loaded ends the group shot and leaves only that
        // role on show.
        Assert.True(c.isVisible && !a.isVisible && !b.isVisible);
    }

    /// <summary>A role named twice dances with a copy of itself (destroyed on exit); the slot count must match and
    /// the path must name an ID; one role is no group shot.</summary>
    [Fact]
    public void StartTPT_CopiesSlotCountAndPath()
    {
        var a = Make("tpt3");
        // The path is accepted without a leading slash, and a repeated role ID makes a copy for
        // the later slot.
        Assert.True((bool)Session.Call("StartTPT", new { roleIDs = new[] { "tpt3", "tpt3" }, relativePath = "tpt/tpt_1.u3d" })["success"]);
        var copies = a.roomer.roleGenerator.tptRoles;
        // Two slots filled by one role give exactly one copy, which is kept in
        // roleGenerator.tptRoles.
        Assert.Single(copies);
        var copy = copies[0];
        Assert.Equal("emotion_tpt_1_1", Clip(copy, "emotion"));
        // The copy plays slot 1, so it gets the _1 clip and the x = 60 position.
        Assert.Equal(new Vector3(60, 0, 0), copy.transform.localPosition);
        Session.Call("ExitTPT", new { });
        EngineLoop.RunFor(0.1f);
        // The copy is destroyed on exit; the frames run first let the deferred destroy take
        // effect.
        Assert.True(copy == null);

        Make("tpt4");
        // Three roles for a two-slot pack are refused.
        Assert.False((bool)Session.Call("StartTPT", new { roleIDs = new[] { "tpt3", "tpt4", "tpt3" }, relativePath = "tpt_1" })["success"]);
        // A single role is refused because one role is not a group shot.
        Assert.False((bool)Session.Call("StartTPT", new { roleIDs = new[] { "tpt3" }, relativePath = "tpt_1" })["success"]);
        // tpt_9 names a pack that does not exist.
        Assert.False((bool)Session.Call("StartTPT", new { roleIDs = new[] { "tpt3", "tpt4" }, relativePath = "tpt_9" })["success"]);
        // A path with no ID after "tpt" cannot be parsed and returns this error text.
        Assert.Equal("relativePath 解析错误", (string)Session.Call("StartTPT", new { roleIDs = new[] { "tpt3", "tpt4" }, relativePath = "tpt" })["errorMsg"]);
    }

    static JObject Gif(string roleID, string type, int ID, string name, int width, int height)
    {
        // Recordings go to a gif folder under the session's persistent directory, and the file
        // name and size come from the caller.
        return Session.Call("CreateAnimationGIF", new { roleID, mode = "ElnoriaFacedrive", type, ID,
            recordingDirectory = Path.Combine(Session.persistent, "gif"), recordingFilename = name, width, height });
    }

    /// <summary>Action: a first reply with the preview JPG, a second with it and the GIF (every 5th of the clip's
    /// frames), made in a copy of the room that goes afterwards; the role stays shown.</summary>
    [Fact]
    public void CreateAnimationGIF_ActionGivesPreviewAndGif_EmojiAndExpressionAStill()
    {
        var p = Make("gif1");
        // The GIF is made in a copy of the room, so the room count before the call is the baseline
        // for the check that the copy is removed.
        int rooms = UnityEngine.Object.FindObjectsOfType<RoomController>().Length;
        // Marks the current end of the output, so the reply searches below only count lines
        // printed after this call.
        int from = Session.LineCount;
        var reply = Gif("gif1", "Action", 1, "act", 120, 160);
        string preview = (string)reply["previewPath"];
        // The first reply arrives at once with only the preview; gifPath stays empty until a
        // second reply with the same funcID.
        Assert.Equal("", (string)reply["gifPath"]);
        // The preview is taken at the clip part's key frame (action_1: 0.5).
        var gifer = UnityEngine.Object.FindObjectOfType<RoleAnimGifer>();
        // shotcutKeyFramePos is private, so it is read through reflection; 0.5 is the key frame of
        // the action_1 clip part.
        Assert.Equal(0.5f, typeof(RoleAnimGifer).GetField("shotcutKeyFramePos", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(gifer));
        int at = -1;
        // The inner search finds the first reply for this funcID after from; the outer search
        // starts one line past it to find the second reply. For example, a first reply at index 40
        // makes the outer search start at 41, and the lambda stores the found index in at.
        Assert.True(EngineLoop.RunUntil(() => (at = Session.Printed("FunctionReturn " + (string)reply["funcID"] + " ", Session.Printed("FunctionReturn " + (string)reply["funcID"] + " ", from) + 1)) >= 0, 30));
        string line;
        // The list is read under the same lock the code uses elsewhere for UnityBridge.lines.
        lock (UnityBridge.lines) line = UnityBridge.lines[at];
        // The reply's JSON starts at its first '{', after the "FunctionReturn id " prefix.
        var done = JObject.Parse(line.Substring(line.IndexOf('{')));
        Assert.Equal(preview, (string)done["previewPath"]);
        // ImageSharp decodes the preview, and its size must match the 120 by 160 that was asked
        // for.
        using (var image = Image.Load(File.ReadAllBytes(preview))) Assert.Equal((120, 160), (image.Width, image.Height));
        using (var gif = Image.Load(File.ReadAllBytes((string)done["gifPath"])))
        {
            Assert.Equal((120, 160), (gif.Width, gif.Height));
            // Six frames is what sampling one frame in five gives for this clip.
            Assert.Equal(6, gif.Frames.Count);
        }
        EngineLoop.RunFor(0.1f);
        // After one frame the room copy is gone and the room count is back at the baseline.
        Assert.Equal(rooms, UnityEngine.Object.FindObjectsOfType<RoomController>().Length);
        Assert.True(p.isVisible);

        foreach (var type in new[] { "Emoji", "Expression" })
        {
            reply = Gif("gif1", type, 1, type, 64, 48);
            // Emoji and Expression give only a still: the preview path is set and the GIF path
            // stays empty.
            Assert.Equal("", (string)reply["gifPath"]);
            using var still = Image.Load(File.ReadAllBytes((string)reply["previewPath"]));
            Assert.Equal((64, 48), (still.Width, still.Height));
        }
    }

    [Fact]
    public void CreateAnimationGIF_MissingPackWrongTypeAndUnknownRoleFail()
    {
        var p = Make("gif2");
        int rooms = UnityEngine.Object.FindObjectsOfType<RoomController>().Length;
        // Emotion is not a type this call records, so the reply has this type error.
        Assert.Equal("CreateAnimationGIFForNative: Type 类型错误", (string)Gif("gif2", "Emotion", 1, "x", 32, 32)["errorMsg"]);
        // A missing pack is named in the error as the type and ID joined by an underscore.
        Assert.Equal("loadClip 为空: Action_99", (string)Gif("gif2", "Action", 99, "x", 32, 32)["errorMsg"]);
        EngineLoop.RunFor(0.1f);
        // The failed calls leave no room copy behind.
        Assert.Equal(rooms, UnityEngine.Object.FindObjectsOfType<RoomController>().Length);
        Assert.Equal("找不到此角色", (string)Gif("nobody", "Action", 1, "x", 32, 32)["errorMsg"]);
        Assert.True(p.isVisible);
    }
}
