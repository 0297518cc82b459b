/*
 * Checks role-data, accessory, pet, native-log and mesh-mapping rules by calling them directly,
 * with no role built. The constructor starts the shared session and loads the color config once,
 * waiting up to 5 seconds for it. Tests build BaseRoleData values, call the string and enum
 * extensions, and feed InitByBundleInfo bundle info read from the sample male bundle, edited per
 * test. Expected numbers come from the inputs each test sets.
 */
using System;
using System.IO;
using System.Linq;
using BraneRex;
using BraneRex.NativeAPIDebug;
using NativeConnect;
using UnityEngine;
using Xunit;

/// <summary>Rules of 002_Network the jobs rest on that need no running scene.</summary>
public class RulesTests
{
    public RulesTests()
    {
        Session.Start();
        // xUnit creates a new instance for each test, but ColorConfig is a shared singleton, so
        // the load runs only while its config is still null.
        if (ColorConfig.Ins.colorConfig == null)
        {
            CustomMono.Ins.StartCoroutine(ColorConfig.Ins.Init());
            Assert.True(EngineLoop.RunUntil(() => ColorConfig.Ins.colorConfig != null, 5), "color.json");
        }
    }

    [Theory]
    [InlineData(ACCPart.Hair, TypeOfACC.Mesh)]
    [InlineData(ACCPart.Floor, TypeOfACC.Texture)]
    [InlineData(ACCPart.EyelinerColor, TypeOfACC.Color)]
    [InlineData(ACCPart.Hat, TypeOfACC.NotACC)]
    public void ACC_TypeFollowsTheTables(ACCPart part, TypeOfACC type)
    {
        Assert.Equal(type, part.GetTypeOfACC());
    }

    [Fact]
    public void ACC_TablesAreDisjointAndMapEveryListedPart()
    {
        var map = new BaseRoleData().GetACCMap();
        // The map's size must equal the three table lengths added, and no part listed as not an
        // accessory may appear in it.
        Assert.Equal(ACCPartE.MESH_ACCS.Length + ACCPartE.TEXTURE_ACCS.Length + ACCPartE.COLOR_ACCS.Length, map.Count);
        Assert.Empty(map.Keys.Intersect(ACCPartE.NOT_ACCS));
    }

    [Theory]
    [InlineData("EYESHADOW", ACCPart.EyeShadow)]
    [InlineData("", ACCPart.END)]
    [InlineData("tail", ACCPart.END)]
    public void ACC_NameToPartIgnoresCase(string name, ACCPart part)
    {
        Assert.Equal(part, name.ToACCPart());
    }

    [Theory]
    [InlineData("eyeshadow_12", true, ACCPart.EyeShadow, true, 12)]
    [InlineData("hair_x", true, ACCPart.Hair, false, -1)]
    [InlineData("hair", true, ACCPart.Hair, false, -1)]
    [InlineData("tail_1", false, ACCPart.END, false, -1)]
    public void ACC_FileNameGivesPartAndID(string name, bool typed, ACCPart part, bool hasID, int id)
    {
        // The part comes from the text before the underscore and the ID from after it: hair_x
        // gives Hair without an ID (-1), tail_1 gives no part.
        Assert.Equal(typed, name.GetACCTypeByName(out var p));
        Assert.Equal(part, p);
        Assert.Equal(hasID, name.GetACCIDByName(out var i));
        Assert.Equal(id, i);
    }

    [Fact]
    public void ACC_PartTypeSetThenGetRoundTrips()
    {
        var data = new BaseRoleData { isMale = true };
        // 5 + (int)part gives each part its own value, so a slot mix-up would show; Hat is added
        // to the mesh and texture parts.
        foreach (var part in ACCPartE.MESH_ACCS.Concat(ACCPartE.TEXTURE_ACCS).Append(ACCPart.Hat))
        {
            data.SetACCPartType(part, 5 + (int)part);
            Assert.Equal(5 + (int)part, data.GetACCPartType(part));
        }
        // Color parts round-trip both 1 and -1.
        foreach (var part in ACCPartE.COLOR_ACCS)
        {
            data.SetACCPartType(part, 1);
            Assert.Equal(1, data.GetACCPartType(part));
            data.SetACCPartType(part, -1);
            Assert.Equal(-1, data.GetACCPartType(part));
        }
        // Hat and Hair share a value here: setting Hat to 9 reads back through Hair, and the later
        // -2 on Hair is not stored.
        data.SetACCPartType(ACCPart.Hat, 9);
        Assert.Equal(9, data.GetACCPartType(ACCPart.Hair));
        data.SetACCPartType(ACCPart.Hair, -2);
        Assert.Equal(9, data.GetACCPartType(ACCPart.Hair));
        // Head reads 1 and Body 0 without being set.
        Assert.Equal(1, data.GetACCPartType(ACCPart.Head));
        Assert.Equal(0, new BaseRoleData().GetACCPartType(ACCPart.Body));
    }

    static BundleInfo MaleInfo()
    {
        var bytes = File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath, "U3D", "Elnoria", "male.bundle"));
        // GetBundleInfo fills info from the bundle bytes; each test gets a fresh copy to edit.
        P2AWorker.GetBundleInfo(bytes, out var info);
        Assert.NotNull(info);
        return info;
    }

    [Fact]
    public void InitByBundleInfo_RebuildTakesFaceAnalysisFromInfo()
    {
        var info = MaleInfo();
        info.hair_label = 1;
        info.beard_label = 1;
        info.has_glasses = 1; info.shape_glasses = 1; info.rim_glasses = 0;
        info.brow_area = new[] { 256f, 300f, 512f, 128f };
        var data = new BaseRoleData { isMale = true };
        // Passes proxy 42 with flags that take the face analysis from info: hair label 1 gives
        // hair type 8, beard label 1 gives 3, glasses give 3.
        Assert.True(RoleConfiger.InitByBundleInfo(ref data, info, true, 42, false, false, true, false));
        Assert.Equal(42, data.proxyID);
        Assert.Equal(8, data.hair_type);
        Assert.Equal(3, data.beard_type);
        Assert.Equal(3, data.glasses_type);
        // Skin color is the transfer color with 255 appended as a fourth value.
        Assert.Equal(info.dst_transfer_color.Append(255f), data.auto_skin_color);
        // Brow offset and scale are derived from the brow_area values set above.
        Assert.Equal(new[] { 0.25f, 596f / 1024f }, data.auto_brow_offset);
        Assert.Equal(new[] { 2f, 8f }, data.auto_brow_scale);
        Assert.Equal(info.face_pup, data.base_face_bs);
        // The face values are equal but held in a new array, not the info's.
        Assert.NotSame(info.face_pup, data.base_face_bs);
    }

    [Fact]
    public void InitByBundleInfo_FaceupRebuildOnlyCopiesFacePup()
    {
        var info = MaleInfo();
        info.face_pup[3] = 0.5f;
        var data = new BaseRoleData { hair_type = 3, clothes_type = 2 };
        // With these flags only the face values are copied; hair, clothes and proxy keep their
        // prior values even though 42 is passed.
        Assert.True(RoleConfiger.InitByBundleInfo(ref data, info, true, 42, false, true, false, false));
        Assert.Equal(0.5f, data.base_face_bs[3]);
        Assert.Equal(3, data.hair_type);
        Assert.Equal(2, data.clothes_type);
        Assert.Equal(0, data.proxyID);
    }

    [Fact]
    public void InitByBundleInfo_FemaleGetsNoBeard()
    {
        var info = MaleInfo();
        info.beard_label = 1;
        var data = new BaseRoleData();
        // Passing false for male leaves beard_type at -1 despite a beard label.
        Assert.True(RoleConfiger.InitByBundleInfo(ref data, info, false, 0, true, false, false, false));
        Assert.Equal(-1, data.beard_type);
    }

    [Fact]
    public void InitByBundleInfo_FailsOnMissingOrBrokenInfo()
    {
        var data = new BaseRoleData();
        // A null info, or one without brow_area, makes the call return false.
        Assert.False(RoleConfiger.InitByBundleInfo(ref data, null, true, 0, true, true, true, true));
        var info = MaleInfo();
        info.brow_area = null;
        Assert.False(RoleConfiger.InitByBundleInfo(ref data, info, true, 0, true, true, true, true));
    }

    [Theory]
    [InlineData("Pets/dog/dog_3.u3d", true, PetType.Dog, 3)]
    [InlineData("CAT_12", true, PetType.Cat, 12)]
    [InlineData("bird_1.u3d", false, null, 0)]
    [InlineData("dog.u3d", false, null, 0)]
    [InlineData(null, false, null, 0)]
    public void PetInfo_ParsedFromTypeAndIDInFileName(string path, bool ok, PetType? type, int id)
    {
        // Starting values are checked only when parsing succeeds.
        PetType t = PetType.END;
        int i = -1;
        // Type and ID come from the file name after any folders, with or without extension and in
        // any case; no ID, an unknown type or null fail.
        Assert.Equal(ok, path.GetPetInfo(ref t, ref i));
        if (!ok) return;
        Assert.Equal(type, t);
        Assert.Equal(id, i);
    }

    [Theory]
    [InlineData("CAT", PetType.Cat)]
    [InlineData("bird", PetType.END)]
    public void PetType_NameIgnoresCaseUnknownIsEnd(string name, PetType type)
    {
        Assert.Equal(type, name.GetPetType());
    }

    /// <summary>
    /// Logcat-style prefix: month-day and time without a year, then process ids and tag.
    /// </summary>
    const string LogHead = "09-02 21:51:55.595  4941  4941 I Unity   : ";

    /// <summary>A log line names the longest bridge method it contains, carries the JSON from the first '{' to the
    /// last '}' and needs a date (the year is added); a line lacking one of them stays raw.</summary>
    [Fact]
    public void NativeLog_NameJsonAndDate_OtherLinesStayRaw()
    {
        // Names that contain shorter bridge names, such as LocalGenerateRole holding GenerateRole,
        // must still resolve to the full name.
        foreach (var method in new[] { "GenerateRole", "LocalGenerateRole", "ClearGenerateRoleCache", "ApplyACCs", "StopRecordCam" })
            Assert.Equal(method, new AndroidStudioNativeLog(LogHead + method + " {\"funcID\":\"1\"}").GetAPIName());
        const string json = "{\"funcID\":\"a\",\"data\":{\"path\":\"/storage/emulated/0/x.png\"}}";
        var log = new AndroidStudioNativeLog(LogHead + "ApplyACC " + json + " end");
        Assert.True(log.ConvertedSuccess());
        Assert.Equal(json, log.GetAPIParamData());
        // The missing year is filled in with the current one.
        Assert.Equal(new DateTime(DateTime.Now.Year, 9, 2, 21, 51, 55, 595), log.GetDateTime());
        // The stamps for .595 and .100 in the same second differ by 495 ms.
        Assert.Equal(495, log.GetMillTimeStamp() - new AndroidStudioNativeLog("09-02 21:51:55.100 x GenerateRole: {}").GetMillTimeStamp(), 2);
        // The converted line is year-date, method, colon and JSON, with the device storage prefix
        // replaced by the Debug folder under persistentDataPath.
        Assert.Equal(DateTime.Now.Year + "-09-02 21:51:55.595 ApplyACC: " + json.Replace("/storage/emulated/0", Application.persistentDataPath + "/Debug"),
            log.GetConvertedLogString());

        // No JSON, an unknown method, or no date each leave the line raw.
        foreach (var line in new[] { LogHead + "ApplyACC no payload", LogHead + "Unknown {\"funcID\":\"1\"}", "ApplyACC {\"funcID\":\"1\"}" })
        {
            var raw = new AndroidStudioNativeLog(line);
            Assert.False(raw.ConvertedSuccess());
            Assert.Equal(line, raw.GetConvertedLogString());
        }
    }

    static readonly Vector3 A = new Vector3(0, 0, 0), B = new Vector3(1, 0, 0), C = new Vector3(0, 1, 0);

    [Fact]
    public void VMap_SeamCopiesMapToTheirBaseVertex()
    {
        // With 3 base vertices, extra index 3 matches C at 2 and index 4 matches B at 1, giving
        // map {2, 1} and result 0.
        Assert.Equal(0, MeshBuilder.Ins.CalculateModelVMap(new[] { A, B, C, C, B }, 3, out var map));
        Assert.Equal(new[] { 2, 1 }, map);
    }

    [Fact]
    public void VMap_NoExtraVerticesGivesNoMap()
    {
        // No vertices beyond the base count gives result 0 and a null map.
        Assert.Equal(0, MeshBuilder.Ins.CalculateModelVMap(new[] { A, B, C }, 3, out var map));
        Assert.Null(map);
    }

    [Fact]
    public void VMap_ExtraVertexWithoutBaseFails()
    {
        // An extra vertex matching no base position makes the result 1.
        Assert.Equal(1, MeshBuilder.Ins.CalculateModelVMap(new[] { A, B, C, new Vector3(5, 5, 5) }, 3, out _));
    }

    [Fact]
    public void DeepCopy_RoleDataIsEqualAndIndependent()
    {
        // Arrays, nested pet objects and bundle info test that the copy reaches below the top
        // level.
        var data = new BaseRoleData
        {
            ID = "r1", isMale = true, base_face_bs = new[] { 0.1f, 0.2f }, headBundleBytes = new byte[] { 1, 2 },
            pets = new[] { new PetData("rex", PetType.Dog, 2) }, bundleInfo = MaleInfo(),
        };
        var copy = data.DeepCopyByBinaryFormatter();
        // A fresh copy counts as unmodified; after its nested values change it counts as modified.
        Assert.False(RoleConfiger.HasRoleDataModify(data, copy));
        Assert.NotSame(data.bundleInfo, copy.bundleInfo);
        // Changing the copy's array and pet leaves the original's values as they were.
        copy.base_face_bs[0] = 0.9f;
        copy.pets[0].petID = 5;
        Assert.Equal(0.1f, data.base_face_bs[0]);
        Assert.Equal(2, data.pets[0].petID);
        Assert.True(RoleConfiger.HasRoleDataModify(data, copy));
    }
}
