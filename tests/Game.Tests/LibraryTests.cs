/*
 * Tests the shared library's asset bundle manager, JSON helpers, enum conversion, field
 * comparison, date stamps and MonoListener events against the test engine. Every test works on the
 * manager singleton. The constructor saves its private paths, cache size, manifest and cache list,
 * then points it at a fresh temp folder with a cache size of two. Dispose unloads every "lib-"
 * bundle, restores the saved state and deletes the folder. Bundle tests write files through Bundle
 * and load them through Load. MonoListener tests subscribe to static events and remove their
 * handlers in finally blocks, so later tests never see them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BraneRex;
using BraneRex.AB;
using BraneRex.Date;
using BraneRex.IO;
using UnityEngine;
using Xunit;

/// <summary>Rules of 001_BraneRex the jobs rest on: bundles, JSON, enums, comparing, dates, listeners.</summary>
public class LibraryTests : IDisposable
{
    // The manager is the game's singleton: its paths, cache size, manifest and cache are set aside per test and put back.
    static readonly FieldInfo[] config = { Field("_localSDABPath"), Field("_streamAssetABPath"), Field("cacheSize"), Field("_manifest") };
    /// <summary>
    /// The one shared instance, so every change a test makes to it must be undone in Dispose.
    /// </summary>
    readonly AssetBundleManager ab = AssetBundleManager.Ins;
    /// <summary>
    /// A GUID per test instance gives each test its own folder, so leftovers of one test are never
    /// read by another.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "lib-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds the values of the config fields in the same order as config, so Dispose can restore
    /// them index by index.
    /// </summary>
    readonly object[] saved;
    /// <summary>
    /// A copy of the cache list's entries, taken before the live list is cleared.
    /// </summary>
    readonly List<AssetBundleData> savedCache;

    /// <summary>
    /// GetField returns null for a name that doesn't exist, and the constructor's GetValue then
    /// throws, so a renamed private field fails every test at setup.
    /// </summary>
    static FieldInfo Field(string name) { return typeof(AssetBundleManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic); }

    public LibraryTests()
    {
        Session.Start();
        saved = config.Select(f => f.GetValue(ab)).ToArray();
        // The copy must be taken before Clear, which empties the manager's own list.
        savedCache = new List<AssetBundleData>(ab.cache_bundles);
        ab.cache_bundles.Clear();
        Directory.CreateDirectory(Path.Combine(dir, "sd"));
        Directory.CreateDirectory(Path.Combine(dir, "stream"));
        // The cache size of 2 is what the eviction tests count on: a third cached bundle pushes
        // out the oldest.
        ab.SetConfig(dir + "/sd/", dir + "/stream/", 2);
    }

    public void Dispose()
    {
        // ToList snapshots the keys because UnloadBundle removes entries from ab.bundles, and
        // changing a dictionary while enumerating it throws. The forced unload keeps these bundles
        // out of the cache.
        foreach (var name in ab.bundles.Keys.Where(k => k.StartsWith("lib-")).ToList()) ab.UnloadBundle(name, true);
        // Cached entries that still hold a bundle are force-unloaded before the list is cleared
        // and refilled with the saved entries.
        foreach (var d in ab.cache_bundles) if (d.bundle != null) d.UnloadForce();
        ab.cache_bundles.Clear();
        ab.cache_bundles.AddRange(savedCache);
        for (int i = 0; i < config.Length; i++) config[i].SetValue(ab, saved[i]);
        Directory.Delete(dir, true);
    }

    /// <summary>Writes a bundle file holding one asset named like the file.</summary>
    string Bundle(string name, string folder = "sd")
    {
        File.WriteAllText(Path.Combine(dir, folder, name), "{}");
        return name;
    }

    /// <summary>
    /// The asset is asked for by the file name without its extension: "lib-a.u3d" loads asset
    /// "lib-a".
    /// </summary>
    GameObject Load(string name) { return ab.Load<GameObject>(name, Path.GetFileNameWithoutExtension(name)); }

    [Fact]
    public void Bundle_LoadedTwiceIsReadOnceWithOneReference()
    {
        var name = Bundle("lib-a.u3d");
        var first = Load(name);
        Assert.True(first != null);
        // A second load returns the same object and does not add a reference, so refCount stays at
        // 1.
        Assert.Same(first, Load(name));
        Assert.Equal(1, ab.bundles[name].refCount);
    }

    [Fact]
    public void Bundle_UnloadKeepsItInCacheAndLoadTakesItBack()
    {
        var name = Bundle("lib-a.u3d");
        var asset = Load(name);
        // A plain (non-forced) unload takes the bundle out of the loaded set and puts it in the
        // cache with refCount 0.
        ab.UnloadBundle(name);
        Assert.False(ab.bundles.ContainsKey(name));
        var cached = Assert.Single(ab.cache_bundles);
        Assert.Equal(0, cached.refCount);
        // Deleting the file proves that the next load takes the cached bundle instead of reading
        // the disk.
        File.Delete(Path.Combine(dir, "sd", name));
        Assert.Same(asset, Load(name));
        // The same AssetBundleData object moves back from the cache into the loaded set, leaving
        // the cache empty.
        Assert.Same(cached, ab.bundles[name]);
        Assert.Empty(ab.cache_bundles);
    }

    [Fact]
    public void Bundle_CacheEvictsOldestPastCacheSizeKeepingItsAssets()
    {
        var names = new[] { Bundle("lib-a.u3d"), Bundle("lib-b.u3d"), Bundle("lib-c.u3d") };
        var assetA = Load(names[0]);
        Load(names[1]);
        Load(names[2]);
        var dataA = ab.bundles[names[0]];
        // Unloading a, b and c in that order fills the cache past its size of 2, so a, the oldest,
        // is evicted and [b, c] remain.
        foreach (var n in names) ab.UnloadBundle(n);
        Assert.Equal(names.Skip(1), ab.cache_bundles.Select(d => d.name));
        // The evicted entry has released its bundle, but a plain unload left asset A alive.
        Assert.True(dataA.bundle == null);
        Assert.True(assetA != null);
        var again = Load(names[0]);
        // After eviction the file is read again, so the reloaded asset is a new object.
        Assert.True(again != null && !ReferenceEquals(again, assetA));
    }

    [Fact]
    public void Bundle_ForceUnloadDestroysAssetsAndSkipsCache()
    {
        var name = Bundle("lib-a.u3d");
        var asset = Load(name);
        ab.UnloadBundle(name, true);
        // Destroyed engine objects compare equal to null through ==, which is why == is used here
        // and not Assert.Null.
        Assert.True(asset == null);
        Assert.Empty(ab.cache_bundles);
        Assert.False(ab.bundles.ContainsKey(name));
    }

    /// <summary>A bundle holds its dependencies while it is loaded or cached, and gives them back once it is
    /// unloaded for good: forced, or evicted from the cache.</summary>
    [Fact]
    public void Bundle_UnloadReleasesItsDependencies()
    {
        // The manifest makes both lib-a and lib-b depend on lib-d.
        File.WriteAllText(Path.Combine(dir, "sd", "AssetBundleManifest"),
            "{\"$type\":\"AssetBundleManifest\",\"dependencies\":{\"lib-a.u3d\":[\"lib-d.u3d\"],\"lib-b.u3d\":[\"lib-d.u3d\"]}}");
        var d = Bundle("lib-d.u3d");
        Load(Bundle("lib-a.u3d"));
        Load(Bundle("lib-b.u3d"));
        // lib-d carries one reference for each bundle that depends on it.
        Assert.Equal(2, ab.bundles[d].refCount);
        ab.UnloadBundle("lib-a.u3d", true);
        ab.UnloadBundle("lib-b.u3d");
        // The forced unload of a gave its reference back, while b, now cached, still holds one.
        Assert.Equal(1, ab.bundles[d].refCount);
        // Caching c and then e makes three cached bundles, so b is evicted and releases lib-d,
        // whose count drops to 0 and which then leaves the loaded set.
        foreach (var n in new[] { Bundle("lib-c.u3d"), Bundle("lib-e.u3d") })
        {
            Load(n);
            ab.UnloadBundle(n);
        }
        Assert.False(ab.bundles.ContainsKey(d));
    }

    [Fact]
    public void Bundle_MissingFileGivesNull()
    {
        Assert.Null(Load("lib-missing.u3d"));
        Assert.False(ab.bundles.ContainsKey("lib-missing.u3d"));
    }

    [Fact]
    public void Bundle_StreamLoadReadsStreamingFolderAndCallsBackNullWhenMissing()
    {
        var name = Bundle("lib-s.u3d", "stream");
        GameObject got = null, missing = null;
        bool called = false;
        ab.LoadAsyncFromStreamAsset<GameObject>(name, "lib-s", g => got = g);
        ab.LoadAsyncFromStreamAsset<GameObject>("lib-none.u3d", "lib-none", g => { called = true; missing = g; });
        // These asserts run without a frame, so both callbacks have run by the time each call
        // returns.
        Assert.True(got != null);
        Assert.True(called);
        Assert.Null(missing);
    }

    [Fact]
    public void JsonE_RoundTripKeepsEveryValue()
    {
        var pets = new[] { new PetData("rex", PetType.Cat, 7) };
        string json = pets.ObjToJson();
        // Comparing the JSON text of the round trip avoids needing value equality on PetData.
        Assert.Equal(json, json.JsonToObj<PetData[]>().ObjToJson());
    }

    [Fact]
    public void JsonE_BadJsonGivesDefault()
    {
        // A truncated object gives null for a class type, and unparsable text gives 0 for int.
        Assert.Null("{\"name\": ".JsonToObj<PetData>());
        Assert.Equal(0, "x".JsonToObj<int>());
    }

    [Fact]
    public void Enum_ConvertsByExactName()
    {
        Assert.Equal(ACCPart.EyeShadow, "EyeShadow".convertToEnum<ACCPart>());
        Assert.Equal("EyeShadow", ACCPart.EyeShadow.convertToString());
        // Matching is case-sensitive: a lower-case name throws instead of matching.
        Assert.Throws<ArgumentException>(() => "eyeshadow".convertToEnum<ACCPart>());
    }

    [Fact]
    public void CompareSame_ComparesEachFieldKindByValue()
    {
        // Sets one field of BaseRoleData on two fresh instances and compares only that field
        // through CompareSame.
        bool Same(string field, object a, object b)
        {
            var f = typeof(BaseRoleData).GetField(field);
            BaseRoleData x = new BaseRoleData(), y = new BaseRoleData();
            f.SetValue(x, a);
            f.SetValue(y, b);
            return f.CompareSame(x, y);
        }
        Assert.False(Same("ID", "a", "b"));
        Assert.True(Same("base_face_bs", new[] { 1f, 2f }, new[] { 1f, 2f }));
        Assert.False(Same("base_face_bs", new[] { 1f }, new[] { 1f, 2f }));
        Assert.False(Same("headBundleBytes", new byte[] { 1 }, new byte[] { 2 }));
        Assert.True(Same("bundleInfo", new BundleInfo { hair_label = 3 }, new BundleInfo { hair_label = 3 }));
        // A nested object is compared by its contents: a hair_label of 3 against the default value
        // differs, and null against an instance differs too.
        Assert.False(Same("bundleInfo", new BundleInfo { hair_label = 3 }, new BundleInfo()));
        Assert.False(Same("bundleInfo", null, new BundleInfo()));
        Assert.True(Same("pets", null, null));
    }

    /// <summary>The stamps count from 1970-01-01 00:00 turned into local time by TimeZone.CurrentTimeZone.</summary>
    [Fact]
    public void DateStamps_CountFromTheEpochInLocalTime()
    {
#pragma warning disable CS0618 // TimeZone: the epoch as DateExpansion takes it
        // Worked example: local epoch plus 1600000000250 ms gives 1600000000 seconds, with the 250
        // ms dropped, and 1600000000250 as a millisecond stamp.
        var t = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1)).AddMilliseconds(1600000000250);
#pragma warning restore CS0618
        Assert.Equal(1600000000, t.DateTimeToStamp());
        Assert.Equal(1600000000250d, t.DateTimeToMillStamp(), 3);
    }

    [Fact]
    public void DateString_IsFileNameSafe()
    {
        // The pattern has only digits, '-' and '_', with no colons or spaces.
        Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_\d{4}$", DateExpansion.GetNowDateString());
    }

    [Fact]
    public void MonoListener_FrameRaisesUpdateAndLateUpdate()
    {
        int updates = 0, lates = 0;
        DelegateE.VoidDelegate update = () => updates++, late = () => lates++;
        // Reading Ins creates the listener before the handlers are added.
        var _ = MonoListener.Ins;
        MonoListener.onMonoUpdate += update;
        MonoListener.onMonoLateUpdate += late;
        try { EngineLoop.Frame(); }
        finally { MonoListener.onMonoUpdate -= update; MonoListener.onMonoLateUpdate -= late; }
        // One Frame raises each event exactly once.
        Assert.Equal((1, 1), (updates, lates));
    }

    [Fact]
    public void MonoListener_ReportsNewScreenSizeOnce()
    {
        var sizes = new List<Vector2>();
        DelegateE.Vector2Delegate resize = s => sizes.Add(s);
        int w = Screen.width, h = Screen.height;
        var _ = MonoListener.Ins;
        MonoListener.onScreenResize += resize;
        try
        {
            EngineLoop.Frame();
            // The first frame reports the current size, and that report is cleared so only the
            // change is counted.
            sizes.Clear();
            Screen.SetResolution(800, 600, false);
            EngineLoop.Frame();
            // The second frame after the resize has no new size, so it must add no report.
            EngineLoop.Frame();
        }
        finally { MonoListener.onScreenResize -= resize; Screen.SetResolution(w, h, false); }
        Assert.Equal(new[] { new Vector2(800, 600) }, sizes);
    }

    [Fact]
    public void MonoListener_ForwardsApplicationFocus()
    {
        var got = new List<bool>();
        DelegateE.BoolDelegate focus = f => got.Add(f);
        var ins = MonoListener.Ins;
        MonoListener.onApplicationFocus += focus;
        try
        {
            // The finally block sends focus true again, so the listener is never left unfocused
            // for later tests.
            EngineLoop.SendApplicationMessage("OnApplicationFocus", false);
            Assert.False(ins.focus);
        }
        finally
        {
            EngineLoop.SendApplicationMessage("OnApplicationFocus", true);
            MonoListener.onApplicationFocus -= focus;
        }
        Assert.Equal(new[] { false, true }, got);
        Assert.True(ins.focus);
    }
}
