/*
 * Roles are driven through host calls (Session.Call) and player lines (Player.Handle), engine time
 * is advanced with EngineLoop, and then camera transforms, room yaw, animation clips, a private
 * input flag and written JPG files are checked. Make builds a role and waits for it to settle, so
 * later checks see only the effect of the call under test. Timings such as 0.25 s and 0.55 s
 * follow the stand tween's length, so changing that tween means changing these waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SixLabors.ImageSharp;
using UnityEngine;
using Xunit;

/// <summary>Camera stands, mirror, touch input on the role and screenshots through the host's messages and the
/// player's tap/drag input. Each test destroys the roles it made.</summary>
public class CameraInputTests : RoleSessionTests
{
    /// <summary>
    /// Waits up to 10 for the presenter to be visible, parented under the room's role_pinker and in
    /// Normal mode, and fails the assertion otherwise.
    /// </summary>
    Role Make(string roleID)
    {
        var p = Generated(roleID);
        var role = RoleManager.Ins.FindRole(roleID);
        Assert.True(EngineLoop.RunUntil(() => p.isVisible && p.transform.parent == p.roomer.role_pinker && p.animMode == RoleAnimationMode.Normal, 10));
        return role;
    }

    static bool Near(Vector3 a, Vector3 b) { return Vector3.Distance(a, b) < 0.01f; }
    /// <summary>
    /// Local yaw of the role's presenter, which is what a drag changes; 0 means untouched.
    /// </summary>
    static float TurnOf(Role role) { return role.FindSelfRolePresenter().transform.localEulerAngles.y; }

    [Fact]
    public void ToogleCamPose_TheCameraReachesTheStandOverTheTween()
    {
        var role = Make("cam1");
        var cam = role.roleCamera.cam.transform;
        var half = CameraStandConfig.Ins.GetCameraPosition(RoleCameraLookPosition.Half);
        Assert.True((bool)Session.Call("ToogleCamPose", new { roleID = "cam1", poseName = "Half" })["success"]);
        // After 0.25 s the tween is mid-way: z must lie at least 1 inside both the Half and Full
        // stand depths, which needs Half's z to be at least 2 below Full's.
        EngineLoop.RunFor(0.25f);
        Assert.InRange(cam.localPosition.z, half.z + 1, CameraStandConfig.Ins.GetCameraPosition(RoleCameraLookPosition.Full).z - 1);
        // 0.55 s in total, past the tween's end, so position and rotation must match the Half
        // stand within 0.01.
        EngineLoop.RunFor(0.3f);
        Assert.True(Near(half, cam.localPosition));
        Assert.True(Near(CameraStandConfig.Ins.GetCameraRotation(RoleCameraLookPosition.Half), cam.localEulerAngles));

        Session.Call("ToogleCamPose", new { roleID = "cam1", poseName = "Left" });
        EngineLoop.RunFor(0.6f);
        // Left turns the room's role_pinker to yaw 270 instead of moving the camera.
        Assert.True(Near(new Vector3(0, 270, 0), role.roomer.role_pinker.localEulerAngles));
        Assert.True((bool)Session.Call("ToogleCamPose", new { roleID = "cam1", poseName = "Sideways" })["success"]);
        EngineLoop.RunFor(0.6f);
        // Sideways answers success but the camera stays at the Half stand.
        Assert.True(Near(half, cam.localPosition));
        Assert.Equal("找不到此角色", (string)Session.Call("ToogleCamPose", new { roleID = "nobody", poseName = "Half" })["errorMsg"]);
    }

    /// <summary>Mirror answers only on failure; EnableRotate ("1" or anything else) switches the current room's tap input.</summary>
    [Fact]
    public void Mirror_And_EnableRotate()
    {
        var role = Make("mir1");
        Player.Handle("Mirror {\"roleID\":\"mir1\",\"mirror\":true}");
        EngineLoop.RunFor(0.1f);
        Assert.True(role.mirror);
        Assert.Equal("找不到此角色", (string)Session.Call("Mirror", new { roleID = "nobody", mirror = true })["errorMsg"]);

        // Reads the private activeClick field by name, so renaming it in RoomInputHandle breaks
        // this test.
        var active = typeof(RoomInputHandle).GetField("activeClick", BindingFlags.Instance | BindingFlags.NonPublic);
        // "true" is not "1", so tap input is switched off.
        Player.Handle("EnableRotate true");
        EngineLoop.RunFor(0.1f);
        Assert.False((bool)active.GetValue(role.roomer.roomInputHandle));
        Player.Handle("EnableRotate 1");
        EngineLoop.RunFor(0.1f);
        Assert.True((bool)active.GetValue(role.roomer.roomInputHandle));
    }

    /// <summary>EnableClick: a tap on the role plays a random action clip (role taps tell the host nothing; only pet
    /// taps send OnClickUnity); after the idle time a boring clip plays, and not while the action clip runs.
    /// EnableDrag: a drag across the role turns it. Both off: nothing.</summary>
    [Fact]
    public void EnableClickAndDrag_TapPlaysAnActionAndDragTurnsTheRole()
    {
        var role = Make("touch1");
        var p = role.FindSelfRolePresenter();
        Assert.True((bool)Session.Call("EnableClick", new { roleID = "touch1", enable = false })["success"]);
        Assert.True((bool)Session.Call("EnableDrag", new { roleID = "touch1", enable = false })["success"]);
        // Tap at the screen point 360,640 and a horizontal drag from x 330 to 390 on the same row,
        // both across the role.
        Player.Handle("tap 360 640");
        Player.Handle("drag 330 640 390 640");
        EngineLoop.RunFor(0.5f);
        // With both inputs off, the action layer keeps its default clip and the yaw stays 0.
        Assert.Equal("action", AnimationTests.Clip(p, "action"));
        Assert.Equal(0f, TurnOf(role));

        Session.Call("EnableClick", new { roleID = "touch1", enable = true });
        Session.Call("EnableDrag", new { roleID = "touch1", enable = true });
        Player.Handle("tap 360 640");
        Assert.True(EngineLoop.RunUntil(() => AnimationTests.In(p, "action"), 2));
        Assert.Equal("action_1", AnimationTests.Clip(p, "action"));
        // Lowers the idle time to 0.3 s, and the 400 ms sleep lets more than that pass in
        // wall-clock time.
        p.boringTime = 0.3f;
        System.Threading.Thread.Sleep(400);
        // After 2.5 s of engine time the action clip must still be running, so the idle clip has
        // not cut it short.
        EngineLoop.RunFor(2.5f);
        Assert.True(AnimationTests.In(p, "action"));
        // RunUntilReal waits in real time for the boring clip to start.
        Assert.True(AnimationTests.RunUntilReal(() => AnimationTests.In(p, "boring"), 10));
        Assert.Equal("boring_1", AnimationTests.Clip(p, "boring"));
        Player.Handle("drag 330 640 390 640");
        EngineLoop.RunFor(0.5f);
        Assert.NotEqual(0f, TurnOf(role));

        Session.Call("HideRole", new { roleID = "touch1" });
        Assert.True(EngineLoop.RunUntil(() => !p.isVisible, 5));
        // A hidden role gets the not-shown error, which differs from the unknown-role error below.
        Assert.Equal("此角色还未显示", (string)Session.Call("EnableClick", new { roleID = "touch1", enable = true })["errorMsg"]);
        Assert.Equal("此角色还未显示", (string)Session.Call("EnableDrag", new { roleID = "touch1", enable = true })["errorMsg"]);
        Assert.Equal("找不到此角色", (string)Session.Call("EnableDrag", new { roleID = "nobody", enable = true })["errorMsg"]);
    }

    /// <summary>The screenshot is a screen-sized JPG at directory/filename.jpg, its path in the reply; the camera is
    /// rebuilt after it and still takes drags. An unknown role, or a camera that renders the scalable view, answers
    /// false.</summary>
    [Fact]
    public void CameraShotcut_WritesAScreenSizedJpg()
    {
        var role = Make("shot1");
        var old = role.roleCamera.cam;
        string dir = Path.Combine(Session.persistent, "shots");
        var reply = Session.Call("CameraShotcut", new { roleID = "shot1", directory = dir, filename = "one" });
        Assert.True((bool)reply["success"]);
        // On success the written file's path comes back in the errorMsg field.
        Assert.Equal(Path.Combine(dir, "one.jpg"), (string)reply["errorMsg"]);
        using (var image = Image.Load(File.ReadAllBytes(Path.Combine(dir, "one.jpg"))))
            Assert.Equal((Screen.width, Screen.height), (image.Width, image.Height));
        // The old camera was destroyed and compares equal to null.
        Assert.True(old == null);
        // The rebuilt camera renders to the screen, not to a texture.
        Assert.Null(role.roleCamera.cam.targetTexture);

        Player.Handle("drag 330 640 390 640");
        EngineLoop.RunFor(0.5f);
        Assert.NotEqual(0f, TurnOf(role));

        Assert.False((bool)Session.Call("CameraShotcut", new { roleID = "nobody", directory = dir, filename = "none" })["success"]);
        Assert.True((bool)Session.Call("StartScalableMode", new { roleID = "shot1", width = 200, height = 300 })["success"]);
        // While the scalable view is rendering, a shot is refused and no file is written.
        Assert.False((bool)Session.Call("CameraShotcut", new { roleID = "shot1", directory = dir, filename = "busy" })["success"]);
        Player.Handle("ExitScalableMode {}");
        Assert.False(File.Exists(Path.Combine(dir, "busy.jpg")));
    }

    /// <summary>A hidden role is shown for the shot and hidden again.</summary>
    [Fact]
    public void CameraShotcut_OfAHiddenRole()
    {
        var role = Make("shot2");
        Session.Call("HideRole", new { roleID = "shot2" });
        Assert.True(EngineLoop.RunUntil(() => !role.FindSelfRolePresenter().isVisible, 5));
        // The filename already ends in .jpg; only the existence of the returned path is checked.
        var reply = Session.Call("CameraShotcut", new { roleID = "shot2", directory = Path.Combine(Session.persistent, "shots"), filename = "two.jpg" });
        Assert.True(File.Exists((string)reply["errorMsg"]));
        // After the shot both the role and its presenter are hidden again.
        Assert.True(EngineLoop.RunUntil(() => !role.isVisible && !role.FindSelfRolePresenter().isVisible, 5));
    }
}
