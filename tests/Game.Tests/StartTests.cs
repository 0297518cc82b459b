/*
 * Tests the game session end to end: xUnit builds a new instance per test, so the constructor
 * starts the session before each one; the tests check scene order, the GetColorConfig reply, and
 * recovery after an unknown message.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class StartTests
{
    public StartTests() { Session.Start(); }

    /// <summary>The host's path is the mobile build's (packToMobile).</summary>
    [Fact]
    public void Start_ReportsLoadThenMain()
    {
        Assert.True(GameMain.Ins.packToMobile);
        int load = Session.Printed("SceneReady load");
        // The load line must be found (index not negative), and the main line must be printed
        // after it.
        Assert.True(load >= 0 && Session.Printed("SceneReady main") > load);
    }

    [Fact]
    public void GetColorConfig_RepliesWithThePalettes()
    {
        var reply = Session.Call("GetColorConfig", new { });
        Assert.True((bool)reply["success"]);
        Assert.Equal(13, ((Newtonsoft.Json.Linq.JObject)reply["colorConfigData"]).Count);
        Assert.Equal(60f, (float)reply["colorConfigData"]["pupil_color"][0]["color"]["r"]);
    }

    [Fact]
    public void UnknownMessage_IsDroppedAndTheNextOneAnswered()
    {
        var errors = new List<string>();
        Application.LogCallback log = (text, stack, type) => { if (type == LogType.Error) errors.Add(text); };
        Application.logMessageReceived += log;
        try { Player.Handle("NoSuchMethod {}"); }
        finally { Application.logMessageReceived -= log; }
        Assert.Contains(errors, e => e.Contains("NoSuchMethod"));
        // A successful call afterwards shows the unknown message did not stop the session from
        // answering.
        Assert.True((bool)Session.Call("GetColorConfig", new { })["success"]);
    }
}
