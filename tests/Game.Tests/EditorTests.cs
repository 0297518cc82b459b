using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>The editor path (--editor: GameMain.Init_Editor, MainPanel, FaceupPanel) in player processes
/// driven by screen input, with the avatar server stand-in. Each test starts its own player on a copy of
/// the seed's data, so the start preloads role "main" (made by the seed in token mode).</summary>
public class EditorTests : IClassFixture<EditorTests.Seed>
{
    /// <summary>
    /// Path prefixes for the click and look commands: the MainPanel under MainCanvas, and the role
    /// object "main" under its room's role_pinker.
    /// </summary>
    const string Panel = "MainCanvas/MainPanel/", Role = "main_room/role_pinker/main";
    /// <summary>
    /// xUnit builds one Seed for the whole class and hands the same instance to every test through
    /// the constructor.
    /// </summary>
    readonly Seed seed;

    public EditorTests(Seed seed) { this.seed = seed; }

    /// <summary>A first start in token mode with the mini head: the male item makes role "main" from the webcam photo.</summary>
    public sealed class Seed : IDisposable
    {
        /// <summary>
        /// This server lives as long as the fixture, so tests that do not count requests reuse it.
        /// </summary>
        public readonly Server server = new Server();
        public readonly string dir = NewDir();
        public readonly string[] routes;

        public Seed()
        {
            // The using block disposes the seed player before the routes are read, so every
            // request it made has been logged.
            using (var ed = new EditorPlayer(dir, server.port, "--server-mode", "Test", "--face-mode", "Elnoria_FromServerMini"))
            {
                // Opens the role menu, then presses its male item, which makes role "main" from
                // the webcam photo.
                ed.Send("click " + Panel + "Menu/RoleOPMenuData", "click " + Panel + "SubMenu/Grid/male");
                // The seed fails if role "main" is not male within 60 s.
                Assert.True(ed.Until(() => ed.Look(Role + " RolePresenter.isMale") == "True", 60), "seed role");
            }
            // A snapshot of the requests the seed caused; the first test checks it as the
            // token-mode sequence.
            routes = server.Routes();
        }

        public void Dispose() { server.Dispose(); }
    }

    /// <summary>A player on a fresh copy of the seed's saved data.</summary>
    EditorPlayer Start(int port, params string[] options)
    {
        // Every player gets a new directory, so tests never share saved files.
        string dir = NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "U3D"));
        // Only the files under U3D/ConfigData are copied, so the new player has the saved role but
        // no other data from the seed run.
        foreach (var file in Directory.GetFiles(Path.Combine(seed.dir, "U3D", "ConfigData"), "*", SearchOption.AllDirectories))
        {
            // The path relative to the seed directory keeps the same layout; for example,
            // seed/U3D/ConfigData/main/role.data lands at new/U3D/ConfigData/main/role.data.
            string to = Path.Combine(dir, Path.GetRelativePath(seed.dir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        return new EditorPlayer(dir, port, options);
    }

    /// <summary>
    /// The "N" GUID format is 32 hex digits with no hyphens, which gives a unique temp folder name.
    /// </summary>
    static string NewDir() { return Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N")); }

    static string Image(string dir, string name, Color color)
    {
        // A solid 64 by 48 picture of one colour, so any sample of the uploaded photo shows that
        // colour.
        var tex = new Texture2D(64, 48);
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 64; x++) tex.SetPixel(x, y, color);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, tex.EncodeToPNG());
        return path;
    }

    /// <summary>The files ZENDALORNetWorker sent, oldest first (it logs each to persistentDataPath/DEBUG/Files).</summary>
    static byte[][] Uploaded(EditorPlayer ed)
    {
        // Files are ordered by name, and index 0 is taken as the first upload.
        return Directory.GetFiles(Path.Combine(ed.dir, "DEBUG", "Files")).OrderBy(f => f).Select(File.ReadAllBytes).ToArray();
    }

    /// <summary>Start: FaceunityWorker runs, the saved role "main" is generated, MainPanel shows. Male and
    /// female take the webcam photo (with the local toggle the picked file), send it to the server and show
    /// the new role; Save writes role.data; with the server down the role stays and the code's error is logged.</summary>
    [Fact]
    public void RoleItems_MakeTheRoleFromThePhotoThroughTheServer()
    {
        // The seed ran in token mode: one token request, one upload and two downloads.
        Assert.Equal(new[] { "GET /token", "POST /upload", "POST /download", "POST /download" }, seed.routes);
        using var server = new Server();
        string images = NewDir();
        string blue = Image(images, "blue.png", new Color(0.1f, 0.2f, 0.9f, 1f));
        // The webcam shows the red picture, and the file picker returns the blue one.
        using var ed = Start(server.port, "--webcam", Image(images, "red.png", new Color(0.9f, 0.1f, 0.1f, 1f)), "--pick", blue);
        Assert.Equal("True", ed.Look("Custom Mono Runer FaceunityWorker.m_plugin_inited"));
        Assert.Equal("True", ed.Look(Role + " RolePresenter.isMale"));

        ed.Send("click " + Panel + "Menu/RoleOPMenuData", "click " + Panel + "SubMenu/Grid/female");
        Assert.True(ed.Until(() => ed.Look(Role + " RolePresenter.isMale") == "False", 60));
        // The new server saw only /simple, so a player started without --server-mode makes one
        // simple-mode request per role.
        Assert.Equal(new[] { "POST /simple" }, server.Routes());
        var photo = new Texture2D(2, 2);
        Assert.True(photo.LoadImage(Uploaded(ed)[0]));
        // The uploaded photo is 480 by 640 although the webcam picture is 64 by 48, so the photo
        // is scaled before it is sent.
        Assert.Equal((480, 640), (photo.width, photo.height));
        var mid = photo.GetPixelBilinear(0.5f, 0.5f);
        // The centre pixel must still be red, which shows the webcam picture was the one sent.
        Assert.True(mid.r > 0.8f && mid.b < 0.2f, mid.ToString());

        // With UseLocal on, the male item sends the picked file byte for byte instead of a webcam
        // shot.
        ed.Send("click " + Panel + "RightBottom/UseLocal", "click " + Panel + "Menu/RoleOPMenuData", "click " + Panel + "SubMenu/Grid/male");
        Assert.True(ed.Until(() => ed.Look(Role + " RolePresenter.isMale") == "True", 60));
        Assert.Equal(File.ReadAllBytes(blue), Uploaded(ed)[1]);

        string roleData = Path.Combine(ed.dir, "U3D", "ConfigData", "main", "role.data");
        // role.data is deleted first, so its return proves that Save wrote it.
        File.Delete(roleData);
        ed.Send("click " + Panel + "Menu/RoleOPMenuData", "click " + Panel + "SubMenu/Grid/Save");
        Assert.True(ed.Until(() => File.Exists(roleData), 10));

        // With the server gone, the female request fails; the role stays male, and the error with
        // code 0 is written to the log.
        server.Dispose();
        ed.Send("click " + Panel + "SubMenu/Grid/female");
        Assert.True(ed.Until(() => ed.Logged("错误:Error! code=0"), 30));
        Assert.Equal("True", ed.Look(Role + " RolePresenter.isMale"));
    }

    /// <summary>Face Up opens FaceupPanel with the role in face-shaping mode: a slider sets its option, a
    /// swatch the colour of skin, lips and hair (kept by Save and a restart), Reset clears the shapes, Save
    /// bakes and saves the face and returns to MainPanel.</summary>
    [Fact]
    public void FaceUp_FaceupPanelSlidersColoursResetAndSave()
    {
        // Shapes reads the role's base face blendshape values as one comma-separated text.
        const string Faceup = "NGUIRoot/FaceupPanel/", Shapes = Role + " RolePresenter.runtimeRoleData.base_face_bs";
        using var ed = Start(seed.server.port);
        ed.Send("click " + Panel + "Menu/RoleOPMenuData", "click " + Panel + "SubMenu/Grid/Face Up");
        Assert.True(ed.Until(() => ed.Look(Role + " RolePresenter.isFaceupMode") == "True", 30));
        // "none" is what look prints for an object that is not shown, so MainPanel is hidden while
        // FaceupPanel is open.
        Assert.Equal("none", ed.Look("MainCanvas/MainPanel"));

        // The short wait lets the sub menu fill before its chin item is pressed; the slider is
        // then set to 0.25.
        ed.Send("click " + Faceup + "Menu/Grid/face", "wait 0.1", "click " + Faceup + "SubMenu/Grid/chin", "slider " + Faceup + "Slider/Bar 0.25");
        Assert.Equal("chin", ed.Look(Faceup + "Slider/Label UILabel.text"));
        // Slider position 0.25 on chin gives the value 0.5 in slot 4 of the shape list.
        Assert.Equal(0.5f, float.Parse(ed.Look(Shapes).Split(',')[4]));
        ed.Send("click " + Faceup + "Menu/Grid/重置");
        // Reset sets every shape value to 0.
        Assert.True(ed.Look(Shapes).Split(',').All(v => v == "0"));

        ed.Send("click " + Faceup + "Menu/Grid/face", "wait 0.1", "click " + Faceup + "SubMenu/Grid/face_width", "slider " + Faceup + "Slider/Bar 0.8");
        ed.Send("click " + Faceup + "Menu/Grid/color", "wait 0.1");
        string[] parts = { "skin", "lips", "hair" }, colours = { "190,140,110,255", "170,60,70,255", "110,70,40,255" };
        // Selects each part, then presses the swatch with the same index: skin takes swatch_0,
        // lips swatch_1, hair swatch_2.
        for (int i = 0; i < 3; i++) ed.Send("click " + Faceup + "SubMenu/Grid/" + parts[i], "click " + Faceup + "Color/Grid/swatch_" + i);
        // Reads the three mix colours from any player, so the same check runs on this player and
        // on the restarted one.
        Func<EditorPlayer, string[]> mixColours = p => parts.Select(c => p.Look(Role + " RolePresenter.runtimeRoleData." + c + "_mix_color")).ToArray();
        Assert.Equal(colours, mixColours(ed));

        ed.Send("click " + Faceup + "Menu/Grid/保存");
        Assert.True(ed.Until(() => ed.Look("MainCanvas/MainPanel") != "none", 30));
        Assert.Equal("none", ed.Look("NGUIRoot/FaceupPanel"));
        // After Save the role goes back to ElnoriaFacedrive and is shown again.
        Assert.True(ed.Until(() => ed.Look(Role + " RolePresenter.mode") == "ElnoriaFacedrive" && ed.Look(Role + " RolePresenter.isVisible") == "True", 30));
        // face_width at slider 0.8 gives 0.6 in slot 1, compared to 3 decimal places.
        Assert.Equal(0.6f, float.Parse(ed.Look(Shapes).Split(',')[1]), 3);
        Assert.True(ed.Logged("SaveFaceupData:[0, 0.6,"));
        Assert.Equal(colours, mixColours(ed));
        // This player is shut down first so that a new player can open the same directory and show
        // that the colours were saved.
        ed.Dispose();
        using var again = new EditorPlayer(ed.dir, seed.server.port);
        Assert.Equal(colours, mixColours(again));
    }

    /// <summary>Camera items: the three stands move the camera, the face-track switch makes the role follow
    /// the face frames and stop, a drag turns the role and Reset_Rot turns it back, SwitchCam closes and opens
    /// the preview, Mirror flips. Lists (menus pressed by label): a saved role (ConfigData folder) is generated
    /// again, each animation menu plays its clip (Expression is refused), a pet comes, each outfit menu's item
    /// is worn and saved.</summary>
    [Fact]
    public void CameraAndListItems_ActOnTheRole()
    {
        // The camera object path, the role's animation mode, and the head mesh's blendshape
        // weights as text.
        const string Cam = "main_room/camera_pinker/camera", Mode = Role + " RolePresenter.animMode", Weights = Role + " RolePresenter.head_smr.weights";
        string face = Path.Combine(NewDir(), "face.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(face));
        // One line of face data: a leading 1, then 56 values that are all 0 except index 17 at
        // 0.8, then trailing numbers.
        File.WriteAllText(face, "1 " + string.Join(" ", Enumerable.Range(0, 56).Select(i => i == 17 ? "0.8" : "0")) + " 0 0.17 0 0.985 0 0 -50 0.3 0");
        using var ed = Start(seed.server.port, "--face", face);
        string full = ed.Look(Cam);
        // Each stand is pressed and given 1 s for the camera to move, and then its camera state is
        // read.
        ed.Send("click " + Panel + "Menu/CameraOPMenuData", "click " + Panel + "SubMenu/Grid/Half", "wait 1");
        string half = ed.Look(Cam);
        ed.Send("click " + Panel + "SubMenu/Grid/TQHalf", "wait 1");
        string tqHalf = ed.Look(Cam);
        ed.Send("click " + Panel + "SubMenu/Grid/Full", "wait 1");
        // The three stands give three different camera states, and Full brings back the state seen
        // at start.
        Assert.Equal(3, new[] { full, half, tqHalf }.Distinct().Count());
        Assert.Equal(full, ed.Look(Cam));

        ed.Send("click " + Panel + "SubMenu/Grid/Face Track Swith");
        Assert.True(ed.Until(() => ed.Look(Mode) == "Facetrack", 10));
        Assert.True(ed.Logged("ToogleTrack:True"));
        // The face value 0.8 at index 17 shows up as head weight 80, because blendshape weights
        // run from 0 to 100.
        Assert.True(ed.Until(() => ed.Look(Weights).Split(',')[17] == "80", 10));
        ed.Send("click " + Panel + "SubMenu/Grid/Face Track Swith");
        // Pressing the switch again stops tracking: the mode is Normal and the weight falls back
        // to 0.
        Assert.True(ed.Until(() => ed.Look(Mode) == "Normal" && ed.Look(Weights).Split(',')[17] == "0", 10));

        // A 60-pixel drag to the right at height 640 turns the role.
        ed.Send("drag 330 640 390 640", "wait 0.5");
        Assert.NotEqual("(0.0, 0.0, 0.0)", ed.Look(Role + " Transform.localEulerAngles"));
        ed.Send("click " + Panel + "SubMenu/Grid/Reset_Rot");
        Assert.Equal("(0.0, 0.0, 0.0)", ed.Look(Role + " Transform.localEulerAngles"));

        ed.Send("click " + Panel + "SubMenu/Grid/SwitchCam");
        // SwitchCam hides the preview, and pressing it again shows it with a WebCamTexture.
        Assert.Equal("none", ed.Look(Panel + "Preview"));
        ed.Send("click " + Panel + "SubMenu/Grid/SwitchCam", "wait 0.1");
        Assert.Contains("WebCamTexture", ed.Look(Panel + "Preview RawImage.texture"));
        ed.Send("click " + Panel + "SubMenu/Grid/Mirror");
        Assert.Equal("True", ed.Look(Role + " RolePresenter.mirror"));

        ed.Send("click " + Panel + "Menu/create_role", "click " + Panel + "SubMenu/Grid/main");
        // Picking the saved role "main" generates it again, and the log line marks its load as
        // done.
        Assert.True(ed.Until(() => ed.Logged("角色MainPanel加载完成"), 30));
        foreach (var anim in new[] { "Emotion", "Action", "Pose" })
        {
            ed.Send("click " + Panel + "Menu/" + anim, "click " + Panel + "SubMenu/Grid/" + anim.ToLower() + "_1");
            // Each menu item plays the clip named by its type in lower case plus _1, and the mode
            // becomes CustomAnimtion.
            Assert.True(ed.Until(() => ed.Look(Role + " RoleAnimator.lastCustomAnimPart").StartsWith(anim.ToLower() + "_1") && ed.Look(Mode) == "CustomAnimtion", 10), anim);
        }
        ed.Send("click " + Panel + "Menu/Expression", "click " + Panel + "SubMenu/Grid/expression_1");
        // Expression is refused with the logged text.
        Assert.True(ed.Until(() => ed.Logged("仅支持Emotion、Pose、Action"), 10));
        ed.Send("click " + Panel + "Menu/create_pet", "click " + Panel + "SubMenu/Grid/dog_1");
        // The dog_1 item puts a Dog object under the room's pet_pinker.
        Assert.True(ed.Until(() => ed.Look("main_room/pet_pinker/Dog") != "none", 10));
        string roleData = Path.Combine(ed.dir, "U3D", "ConfigData", "main", "role.data");
        foreach (var acc in new[] { "Hair/8", "Clothes/2", "Glasses/9", "Shoes/1", "Pants/1", "Brow/1", "Lash/1", "Beard/5", "Wall/1",
            "Floor/1", "Cheek/1", "Eyelid/1", "Spots/1", "Mole/1", "EyeShadow/1", "Eyeliner/1" })
        {
            // role.data is removed before each item, so its return shows that this item was worn
            // and saved.
            File.Delete(roleData);
            ed.Send("click " + Panel + "Menu/" + acc.Split('/')[0], "click " + Panel + "SubMenu/Grid/" + acc.Split('/')[1]);
            Assert.True(ed.Until(() => File.Exists(roleData), 10), acc);
        }
        // The Hair/8 item added a Hair_8 mesh under the role.
        Assert.NotEqual("none", ed.Look(Role + "/meshs/Hair_8"));
    }

    /// <summary>SetZENDALORServerMode switches the server profile (Test: token mode, Release: simple mode) without a
    /// reply; with faceupDataSaveMode WithServer, SaveFaceup bakes the face through the chosen one.</summary>
    [Fact]
    public void SetZENDALORServerMode_SwitchesTheProfileThatSaveFaceupUses()
    {
        Session.Start();
        using var server = new Server();
        Player.ServerPort(server.port);
        // Real-time pacing and WithServer are changed only for this test; the finally block puts
        // them back.
        EngineLoop.realTimePacing = true;
        GameConfig.Ins.baseConfig.faceupDataSaveMode = FaceupDataSaveMode.WithServer;
        try
        {
            Assert.True((bool)Session.Call("GenerateRole", new { roleID = "zmode1", mode = "ElnoriaFacedrive", isMale = true, trackerType = "ElnoriaOfAndroid", rebuildRoleBundle = true }, 60)["success"]);
            Assert.True((bool)Session.Call("ShowRole", new { roleID = "zmode1", mode = "ElnoriaFacepup" })["success"]);
            var p = RoleManager.Ins.FindRole("zmode1").FindSelfRolePresenter();
            // Face-up mode and a loaded head mesh are needed before face data can be applied.
            Assert.True(EngineLoop.RunUntil(() => p.isFaceupMode && p.headMesher.loadFinished, 10));

            int from = Session.LineCount;
            Player.Handle("SetZENDALORServerMode {\"serverMode\":\"Test\"}");
            EngineLoop.Frame();
            var z = NetWorkerManager.Ins.zendalor;
            Assert.Equal(ZENDALORNetMode.Token, z.netMode);
            // No FunctionReturn line since from: this request gets no reply.
            Assert.Equal(-1, Session.Printed("FunctionReturn", from));
            Assert.Equal("http://127.0.0.1:" + server.port + "/upload", z.TokenMode_upload_url);
            // Bake returns the baked value, so 0.5 coming back shows that the save went through
            // the token server.
            Assert.Equal(0.5f, Bake("zmode1", 0.5f));
            // A new server sees the full token sequence for one bake.
            Assert.Equal(new[] { "GET /token", "POST /upload", "POST /download", "POST /download" }, server.Routes());

            Player.Handle("SetZENDALORServerMode {\"serverMode\":\"Release\"}");
            EngineLoop.Frame();
            Assert.Equal(ZENDALORNetMode.Simple, z.netMode);
            Assert.Equal(0.25f, Bake("zmode1", 0.25f));
            // In Release mode the bake uses the simple route.
            Assert.Equal("POST /simple", server.Routes().Last());
        }
        finally
        {
            // Restores the save mode, the default port 8765, the Release profile and frame pacing,
            // then destroys the role, so later tests start from the usual setup.
            GameConfig.Ins.baseConfig.faceupDataSaveMode = FaceupDataSaveMode.WithProcess;
            Player.ServerPort(8765);
            Player.Handle("SetZENDALORServerMode {\"serverMode\":\"Release\"}");
            EngineLoop.realTimePacing = false;
            Player.Handle("DestoryRole {\"roleID\":\"zmode1\"}");
            EngineLoop.RunFor(0.1f);
        }
    }

    /// <summary>BuildBundle hands the server's refusals on in the code's words (the HTTP code and its
    /// message for the answer text), and refuses a missing photo or a mode without a server.</summary>
    [Fact]
    public void BuildBundle_ServerRefusalsAndBadRequestsEndInTheCodesErrors()
    {
        Session.Start();
        using var server = new Server();
        string url = "http://127.0.0.1:" + server.port + "/";
        // Workers are built directly, with the server's URLs and keys set, so BuildBundle runs
        // without the player's profile.
        var simple = new ZENDALORNetWorker { netMode = ZENDALORNetMode.Simple, SimpleMode_url = url + "simple", SimpleMode_key = "local" };
        var token = new ZENDALORNetWorker { netMode = ZENDALORNetMode.Token, TokenMode_token_url = url + "token", TokenMode_upload_url = url + "upload",
            TokenMode_download_url = url + "download", TokenMode_serverVersion = "2" };
        // Bytes that cannot be decoded as an image.
        byte[] notAPicture = System.Text.Encoding.UTF8.GetBytes("not a picture");
        EngineLoop.realTimePacing = true;
        try
        {
            // The server's refusal comes back as an error text with its HTTP code and message.
            Assert.Equal((false, "Error! code=400 msg=无法加载输入图片"), Build(simple, notAPicture, FaceMode.Elnoria_FromServerFull));
            simple.SimpleMode_key = "wrong";
            // In Mini mode the same kind of refusal is prefixed with "GetServerBundle failed:";
            // here the wrong key gives 403.
            Assert.Equal((false, "GetServerBundle failed:Error! code=403 msg=未知错误"), Build(simple, notAPicture, FaceMode.Elnoria_FromServerMini));
            Assert.Equal((false, "Error! code=400 msg=输入参数错误"), Build(token, notAPicture, FaceMode.Elnoria_FromServerFull));
            // Token mode asked for a token and made one upload, then stopped after the upload was
            // refused.
            Assert.Equal(new[] { "POST /simple", "POST /simple", "GET /token", "POST /upload" }, server.Routes());
            // A null photo is refused with the code's own message.
            Assert.Equal((false, "图片数据错误"), Build(simple, null, FaceMode.Elnoria_FromServerMini));
            // Elnoria_FromNative has no server bundle, so BuildBundle refuses the mode.
            Assert.Equal((false, "BuildBundle: 不支持的模式"), Build(simple, notAPicture, FaceMode.Elnoria_FromNative));
        }
        finally { EngineLoop.realTimePacing = false; }
    }

    static (bool, object) Build(ZENDALORNetWorker z, byte[] photo, FaceMode mode)
    {
        (bool, object) result = (true, null);
        bool done = false;
        // BuildBundle is a coroutine, so it runs on CustomMono's object and reports through the
        // callback, which sets result and done.
        BraneRex.CustomMono.Ins.mono.StartCoroutine(z.BuildBundle(true, photo, mode, (suc, data) => { result = (suc, data); done = true; }));
        // Frames run until the callback fires, for at most 30.
        Assert.True(EngineLoop.RunUntil(() => done, 30));
        return result;
    }

    /// <summary>Sets faceup_3, saves, and returns the head bundle's face_pup value it drives.</summary>
    static float Bake(string roleID, float value)
    {
        // Sets the faceup_3 option to the given value, then runs one frame so the value is applied
        // before saving.
        Player.Handle("ApplyFaceupData " + JObject.FromObject(new { roleID, mode = "ElnoriaFacepup", faceupOption = "faceup_3", valueData = value }).ToString(Newtonsoft.Json.Formatting.None));
        EngineLoop.Frame();
        var reply = Session.Call("SaveFaceup", new { roleID }, 60);
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        // Parses the head bundle saved in the role data; face_pup slot 8 is the value that
        // faceup_3 drives.
        P2AWorker.GetBundleInfo(RoleManager.Ins.FindRole(roleID).roleData.headBundleBytes, out BundleInfo info);
        return info.face_pup[8];
    }

    /// <summary>The avatar server stand-in on a free port of 127.0.0.1; Routes: the requests it answered.</summary>
    public sealed class Server : IDisposable
    {
        public readonly int port;
        readonly Process p;
        readonly List<string> routes = new List<string>();

        public Server()
        {
            // Listening on port 0 makes the system pick a free loopback port; the listener is
            // stopped so that the server process can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZendalorServer.dll"));
            psi.ArgumentList.Add(port.ToString());
            p = Process.Start(psi);
            var ready = new System.Threading.ManualResetEventSlim();
            // The "listening" line marks the server as ready; every other line is a request, kept
            // up to " -> " (for example "POST /simple").
            p.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                if (e.Data.StartsWith("ZendalorServer listening")) ready.Set();
                else lock (routes) routes.Add(e.Data.Substring(0, e.Data.IndexOf(" ->")));
            };
            // Standard error is read and dropped.
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The constructor blocks up to 30 s until the server says it is listening.
            Assert.True(ready.Wait(30000), "server start");
        }

        /// <summary>
        /// Returns a copy made under the lock, because the output handler adds routes from another
        /// thread.
        /// </summary>
        public string[] Routes() { lock (routes) return routes.ToArray(); }

        public void Dispose()
        {
            // Kills the server if it still runs, then waits for it to end.
            if (!p.HasExited) p.Kill();
            p.WaitForExit();
        }
    }

    /// <summary>The player program on the editor path, fed input lines; waits for MainPanel at start.</summary>
    public sealed class EditorPlayer : IDisposable
    {
        public readonly string dir;
        readonly Process p;
        /// <summary>
        /// Standard output lines wait here until Look takes them; standard error goes to log for
        /// Logged.
        /// </summary>
        readonly BlockingCollection<string> output = new BlockingCollection<string>();
        readonly List<string> log = new List<string>();

        public EditorPlayer(string dir, int port, params string[] options)
        {
            this.dir = dir;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            // The fixed options come first, and the caller's options are added after them.
            foreach (var a in new[] { "--editor", "--persistent", dir, "--server-port", port.ToString() }.Concat(options)) psi.ArgumentList.Add(a);
            p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) output.Add(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The constructor returns only once MainPanel is shown, so every test starts with the
            // start-up work done.
            Assert.True(Until(() => Look("MainCanvas/MainPanel") != "none", 60), "MainPanel shown");
        }

        public void Send(params string[] lines)
        {
            foreach (var line in lines) p.StandardInput.WriteLine(line);
        }

        /// <summary>What `look` prints for PATH [Component.member].</summary>
        public string Look(string what)
        {
            // Sends the look request, then reads output until the answer to it comes.
            Send("look " + what);
            string start = "look " + what + " = ";
            // Output lines that are not this answer are taken and dropped; each wait allows up to
            // 60 s.
            while (output.TryTake(out var line, 60000))
                if (line.StartsWith(start)) return line.Substring(start.Length);
            // No matching answer in time ends the test with a TimeoutException.
            throw new TimeoutException("look " + what);
        }

        /// <summary>Lets the player run a little at a time until the condition holds.</summary>
        public bool Until(Func<bool> cond, float seconds)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked first, so a condition that already holds sends nothing.
            while (!cond())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                // Each round asks the player to run 0.2 s.
                Send("wait 0.2");
                // A look blocks until the player answers, and the player answers after the wait
                // before it, so each round moves on only once the wait is done.
                Look("GameMain");
            }
            return true;
        }

        /// <summary>
        /// A substring search over every log line so far.
        /// </summary>
        public bool Logged(string text) { lock (log) return log.Any(l => l.Contains(text)); }

        public void Dispose()
        {
            // The quit line asks the player to stop; an IOException from writing to its input is
            // ignored.
            try { Send("quit"); } catch (IOException) { }
            // A player that has not ended within 30 s is killed together with its child processes.
            if (!p.WaitForExit(30000)) p.Kill(true);
        }
    }
}
