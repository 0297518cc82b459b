/*
 * Drives the player's role messages end to end: each test sends host messages, runs engine frames
 * until the matching FunctionReturn line appears, then checks RoleManager, the role's presenter
 * and the files under the persistent folder. GenerateReply records each role ID in made so the
 * base class destroys those roles on Dispose, and tests that send GenerateRole another way add the
 * ID themselves. Visibility is judged by which pinker transform the presenter hangs under, and
 * Shown polls frames rather than checking once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>Role generation and the role's lifecycle through the host's messages. Each test destroys the roles
/// it made, so the scene stays small.</summary>
public class RoleTests : RoleSessionTests
{
    /// <summary>
    /// Folder holding the sample head bundles (male, female, sample_server) in the 002_Network
    /// streaming assets, located from Player.root.
    /// </summary>
    static string elnoria { get { return Path.Combine(Player.root, "002_Network", "StreamingAssets", "U3D", "Elnoria"); } }

    /// <summary>
    /// FindRole returns null for an unknown ID (the failure tests assert this), so use this only
    /// for roles known to exist.
    /// </summary>
    static RolePresenter Presenter(string roleID) { return RoleManager.Ins.FindRole(roleID).FindSelfRolePresenter(); }

    /// <summary>Runs frames until the role is visible under its room's role pinker (showing may first reset edits).</summary>
    static bool Shown(string roleID)
    {
        // The presenter is fetched once, so the predicate keeps watching this instance even if the
        // role later gets a new one.
        var p = Presenter(roleID);
        // The second argument is the timeout in seconds; the result is false if the condition
        // never held by then.
        return EngineLoop.RunUntil(() => p.isVisible && p.transform.parent == p.roomer.role_pinker, 10);
    }

    [Fact]
    public void GenerateRole_BuildsSavesAndShowsTheRoleWithItsPortrait()
    {
        // GenerateReply merges these extras over its defaults: male, Facedrive mode, Android
        // tracker, rebuildRoleBundle.
        var reply = GenerateReply("gen1", new { needPortrait = true, portraitWidth = 256, portraitHeight = 256 });
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        // Both the JPG on disk and the copy read back through RoleConfigLoader must have the
        // requested 256 size.
        Assert.Equal((256, 256), JpgSize((string)reply["portraitPath"]));
        Assert.Equal(256, RoleConfigLoader.ReadJPG("portrait", "gen1").width);
        // The default male bundle yields proxy 0; the female bundle test below expects 1.
        Assert.Equal(0, (int)reply["proxyID"]);
        var head = Presenter("gen1").head_smr.sharedMesh;
        var normals = new Vector3[head.vertexCount];
        // Only the normals buffer of frame 0 of blend shape 1 is kept; one non-zero delta normal
        // shows the shape carries normal data.
        head.GetBlendShapeFrameVertices(1, 0, new Vector3[head.vertexCount], normals, null);
        Assert.Contains(normals, n => n.sqrMagnitude > 1e-8f);
        // role.data is polled because the save is not asserted to be written by the time the reply
        // arrives.
        Assert.True(EngineLoop.RunUntil(() => File.Exists(Path.Combine(Session.persistent, "ConfigData", "gen1", "role.data")), 10));
        Assert.True(Shown("gen1"));
    }

    [Fact]
    public void GenerateRole_SameRoleReusesItsPresenter_ResetAllBuildsANewOne()
    {
        GenerateReply("reuse1");
        var first = Presenter("reuse1");
        // A plain call without resetAll or rebuildRoleBundle must keep the existing presenter
        // instance.
        Assert.True((bool)Session.Call("GenerateRole", new { roleID = "reuse1", mode = "ElnoriaFacedrive", trackerType = "ElnoriaOfAndroid" })["success"]);
        Assert.Same(first, Presenter("reuse1"));
        Assert.True((bool)GenerateReply("reuse1", new { resetAll = true })["success"]);
        Assert.NotSame(first, Presenter("reuse1"));
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
        // see, so this confirms the old presenter was destroyed.
        Assert.True(first == null);
        Assert.True(Shown("reuse1"));
    }

    [Fact]
    public void GenerateRole_AnotherRoleHidesTheShownOne()
    {
        GenerateReply("swap1");
        GenerateReply("swap2", new { isMale = false });
        // Hiding the earlier role is checked with no frame wait, unlike showing the new one.
        Assert.False(Presenter("swap1").isVisible);
        Assert.Equal(Presenter("swap1").roomer.role_pinker_invisible, Presenter("swap1").transform.parent);
        Assert.True(Shown("swap2"));
        Assert.Equal("swap2", RoleManager.Ins.currentRole.roleID);
    }

    [Fact]
    public void GenerateRole_PreloadBuildsWithoutShowing()
    {
        GenerateReply("pre1");
        // isPreload builds the role but parks it under the invisible pinker, leaving pre1 as the
        // shown role.
        Assert.True((bool)GenerateReply("pre2", new { isPreload = true })["success"]);
        var p = Presenter("pre2");
        Assert.True(p.initDone);
        Assert.False(p.isVisible);
        Assert.Equal(p.roomer.role_pinker_invisible, p.transform.parent);
        Assert.True(Shown("pre1"));
    }

    [Fact]
    public void GenerateRole_FromBundlePath_BuildsThatHead()
    {
        string female = Path.Combine(elnoria, "female.bundle");
        var reply = GenerateReply("path1", new { bundlePath = female, needPortrait = true, portraitWidth = 64, portraitHeight = 64 });
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        Assert.Equal(1, (int)reply["proxyID"]);
        // The head bytes stored on the role are the bundle file's bytes unchanged.
        Assert.Equal(File.ReadAllBytes(female), RoleManager.Ins.FindRole("path1").roleData.headBundleBytes);
    }

    [Fact]
    public void GenerateRole_EmptyRoleIdFails()
    {
        // Sent through Session.Call directly, so nothing is added to made; no role is expected to
        // exist.
        var reply = Session.Call("GenerateRole", new { roleID = "", mode = "ElnoriaFacedrive", trackerType = "ElnoriaOfAndroid" });
        Assert.False((bool)reply["success"]);
    }

    /// <summary>A new start of the program preloads the role of the first GenerateRole (GameMain.InitBasePrefab).</summary>
    [Fact]
    public void NextStart_PreloadsTheLastGeneratedRole()
    {
        // A fresh folder gives two separate player processes one shared persistent path, so the
        // second can only find last1 through what the first saved.
        string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        // RunPlayer reads output until funcID a replies, then sends quit and waits for the process
        // to exit.
        Session.RunPlayer(dir, "a", "GenerateRole {\"funcID\":\"a\",\"roleID\":\"last1\",\"mode\":\"ElnoriaFacedrive\",\"isMale\":true,\"trackerType\":\"ElnoriaOfAndroid\",\"rebuildRoleBundle\":true}");
        var reply = Session.RunPlayer(dir, "b", "ShowRole {\"funcID\":\"b\",\"roleID\":\"last1\",\"mode\":\"ElnoriaFacedrive\"}");
        Assert.True((bool)reply["b"]["success"]);
    }

    /// <summary>The sample server bundle names proxy 7, hair 8, glasses_9 and beard label 3 (beard 4), and its face reshapes the head,
    /// so the hair is fitted to it.</summary>
    [Fact]
    public void LocalGenerateRole_BuildsTheRoleFromTheServerBundle()
    {
        // LocalGenerateRole bypasses GenerateReply, so the ID is added to made by hand; the call
        // gets a 60 second timeout.
        made.Add("local1");
        var reply = Session.Call("LocalGenerateRole", new { roleID = "local1", mode = "ElnoriaFacedrive", trackerType = "ElnoriaOfAndroid",
            serverBundlePath = Path.Combine(elnoria, "sample_server.bundle") }, 60);
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        Assert.Equal(7, RoleManager.Ins.FindRole("local1").roleData.proxyID);
        Assert.True(Shown("local1"));
        var p = Presenter("local1");
        var hair = p.roleParts.First(r => r.partType == BodyPart.Hair);
        Assert.Equal(8, hair.partID);
        // Once fitting is done the renderer holds a new mesh distinct from the part's source mesh;
        // this is polled for up to 10 seconds.
        Assert.True(EngineLoop.RunUntil(() => ((SkinnedMeshRenderer)hair.partRenderer).sharedMesh != hair.mesh, 10));
        Assert.True(hair.deformed);
        var before = hair.mesh.vertices;
        var after = ((SkinnedMeshRenderer)hair.partRenderer).sharedMesh.vertices;
        Assert.Equal(before.Length, after.Length);
        // Same vertex count, with at least one vertex moved by more than 1e-4, shows the fitting
        // changed positions.
        Assert.Contains(Enumerable.Range(0, before.Length), i => (before[i] - after[i]).magnitude > 1e-4f);
        Assert.NotNull(p.meshs_root.Find("Glasses_9"));
        Assert.Equal(4, p.runtimeRoleData.beard_type);
    }

    [Fact]
    public void LocalGenerateRole_MissingOrEmptyServerBundleFails()
    {
        // Three failure stages in turn: a missing path, a zero-length file, then 64 zero bytes
        // that pass the emptiness check and fail inside native head processing; the exact error
        // texts are asserted.
        var reply = Session.Call("LocalGenerateRole", new { roleID = "local2", serverBundlePath = "/nonexistent/server.bundle" });
        Assert.Equal("server_bundle 为空", (string)reply["errorMsg"]);
        string empty = Path.Combine(Session.persistent, "empty.bundle");
        File.WriteAllBytes(empty, new byte[0]);
        reply = Session.Call("LocalGenerateRole", new { roleID = "local2", serverBundlePath = empty });
        Assert.Equal("P2AProcessHead错误：serverbytes is null", (string)reply["errorMsg"]);
        File.WriteAllBytes(empty, new byte[64]);
        reply = Session.Call("LocalGenerateRole", new { roleID = "local2", serverBundlePath = empty });
        Assert.StartsWith("P2AProcessHead错误：P2A fuP2AProcessHeadVertexOnly Error:", (string)reply["errorMsg"]);
        // No role is registered after any of the failures, so local2 needs no entry in made.
        Assert.Null(RoleManager.Ins.FindRole("local2"));
    }

    [Fact]
    public void ShowHideAndHideAll_MoveTheRoleBetweenItsPinkers()
    {
        GenerateReply("vis1");
        Assert.True((bool)Session.Call("HideRole", new { roleID = "vis1" })["success"]);
        // HideRole's move to the invisible pinker is polled for up to 5 seconds.
        Assert.True(EngineLoop.RunUntil(() => Presenter("vis1").transform.parent == Presenter("vis1").roomer.role_pinker_invisible, 5));
        Assert.False(Presenter("vis1").isVisible);
        Assert.True((bool)Session.Call("ShowRole", new { roleID = "vis1", mode = "ElnoriaFacedrive" })["success"]);
        Assert.True(Shown("vis1"));
        // HideAllRole must hide the role and also leave no current role.
        Assert.True((bool)Session.Call("HideAllRole", new { })["success"]);
        Assert.True(EngineLoop.RunUntil(() => !Presenter("vis1").isVisible, 5));
        Assert.Null(RoleManager.Ins.currentRole);
    }

    [Fact]
    public void ShowAndHide_UnknownRoleFail()
    {
        Assert.Equal("角色显示失败", (string)Session.Call("ShowRole", new { roleID = "nobody", mode = "ElnoriaFacedrive" })["errorMsg"]);
        Assert.Equal("角色隐藏失败", (string)Session.Call("HideRole", new { roleID = "nobody" })["errorMsg"]);
    }

    [Fact]
    public void DestoryRole_RemovesTheRoleAndItsRoom()
    {
        GenerateReply("gone1");
        var room = RoleManager.Ins.FindRole("gone1").roomer;
        // Sent without a funcID and no reply is awaited; 0.1 seconds of frames lets the destroy
        // run.
        Player.Handle("DestoryRole {\"roleID\":\"gone1\"}");
        EngineLoop.RunFor(0.1f);
        Assert.Null(RoleManager.Ins.FindRole("gone1"));
        // Unity's == null confirms the role's room object was destroyed as well.
        Assert.True(room == null);
        Assert.False((bool)Session.Call("ShowRole", new { roleID = "gone1", mode = "ElnoriaFacedrive" })["success"]);
    }

    /// <summary>A preload queued behind a running build is dropped by ClearGenerateRoleCache (a visible build would
    /// pre-empt the running one instead of queueing).</summary>
    [Fact]
    public void ClearGenerateRoleCache_DropsQueuedBuilds()
    {
        made.Add("queue1");
        // Starting from the current line count makes the searches below ignore replies from
        // earlier tests.
        int from = Session.LineCount;
        // The visible build starts running; the preload sent next is queued behind it.
        Player.Handle("GenerateRole {\"funcID\":\"q-run\",\"roleID\":\"queue1\",\"mode\":\"ElnoriaFacedrive\",\"trackerType\":\"ElnoriaOfAndroid\",\"rebuildRoleBundle\":true}");
        Player.Handle("GenerateRole {\"funcID\":\"q-wait\",\"roleID\":\"queue2\",\"mode\":\"ElnoriaFacedrive\",\"trackerType\":\"ElnoriaOfAndroid\",\"isPreload\":true}");
        Assert.True((bool)Session.Call("ClearGenerateRoleCache", new { })["success"]);
        // The running build still completes and replies within 60 seconds.
        Assert.True(EngineLoop.RunUntil(() => Session.Printed("FunctionReturn q-run ", from) >= 0, 60));
        // Two more seconds give the dropped preload time to surface if it had stayed queued.
        EngineLoop.RunFor(2f);
        Assert.True(Session.Printed("FunctionReturn q-wait ", from) < 0);
        Assert.Null(RoleManager.Ins.FindRole("queue2"));
    }

    [Fact]
    public void GenerateHeadPortrait_WritesAJpgOfTheRequestedSize()
    {
        GenerateReply("face1");
        var reply = Session.Call("GenerateHeadPortrait", new { roleID = "face1", mode = "ElnoriaFacedrive", portraitWidth = 128, portraitHeight = 64 });
        Assert.True((bool)reply["success"]);
        Assert.Equal((128, 64), JpgSize((string)reply["portraitPath"]));
        // An unknown role yields an error instead of a portrait.
        Assert.Equal("找不到此角色", (string)Session.Call("GenerateHeadPortrait", new { roleID = "nobody", portraitWidth = 8, portraitHeight = 8 })["errorMsg"]);
    }

    [Fact]
    public void RoleSaveAndExports_WriteTheRoleFiles()
    {
        GenerateReply("save1");
        string data = Path.Combine(Session.persistent, "ConfigData", "save1", "role.data");
        Assert.True(EngineLoop.RunUntil(() => File.Exists(data), 10));
        // Deleting the auto-saved file checks that RoleSave writes it again.
        File.Delete(data);
        Assert.True((bool)Session.Call("RoleSave", new { roleID = "save1" })["success"]);
        Assert.Equal("save1", RoleConfigLoader.ReadRoleData("save1").ID);

        var reply = Session.Call("GetRoleData", new { roleID = "save1" });
        // GetRoleData writes a role_backup.data copy and replies with its path.
        Assert.Equal(Path.Combine(Session.persistent, "ConfigData", "save1", "role_backup.data"), (string)reply["path"]);
        Assert.Equal("save1", RoleConfigLoader.ReadData<BaseRoleData>("role_backup", "save1").ID);

        reply = Session.Call("GetRoleBundle", new { roleID = "save1" });
        Assert.EndsWith("save1/role_backup.bundle", (string)reply["path"]);
        // Built with the defaults, the role's bundle backup is byte-for-byte the sample male
        // bundle.
        Assert.Equal(File.ReadAllBytes(Path.Combine(elnoria, "male.bundle")), File.ReadAllBytes((string)reply["path"]));

        Assert.True((bool)Session.Call("ResetRoleState", new { roleID = "save1", mode = "ElnoriaFacedrive" })["success"]);
        Assert.Equal("找不到此角色", (string)Session.Call("RoleSave", new { roleID = "nobody" })["errorMsg"]);
    }
}
