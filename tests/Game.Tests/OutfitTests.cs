/*
 * Tests the outfit and face-shaping commands on roles made by Generated from the base class.
 * Commands go either through Session.Call, which sends a request and returns the parsed reply, or
 * through Player.Handle, which sends a raw command line; EngineLoop then runs the frames the
 * changes need. Results are checked in two places: in the replies of GetAllACC and GetFaceupData,
 * and on the live presenter, meaning its parts, bones, material colours and textures, and head
 * blend shapes. Face tests start with Faceup, which shows the role in ElnoriaFacepup mode and
 * waits for the head to finish loading. The last test runs the player twice on one folder to check
 * what a saved role keeps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>Outfit (ApplyACC, ApplyACCs, GetAllACC, GetDefaultACC) and face shaping (ApplyFaceupData, GetFaceupData,
/// GetAllFaceupData, SaveFaceup) on generated roles. Each test destroys the roles it made.</summary>
public class OutfitTests : RoleSessionTests
{
    static JObject Acc(string roleID, string partType, int ID)
    {
        // The reply carries "success" on success, or "errorMsg" when the change is refused.
        return Session.Call("ApplyACC", new { roleID, mode = "ElnoriaFacedrive", partType, ID });
    }

    static int Worn(string roleID, string partType)
    {
        // GetAllACC lists each part type with its worn ID, and -1 means nothing is worn. First
        // throws if the part type is missing from the list.
        var accs = (JArray)Session.Call("GetAllACC", new { roleID, mode = "ElnoriaFacedrive" })["accs"];
        return (int)accs.First(a => (string)a["partType"] == partType)["ID"];
    }

    static OneRolePart Part(RolePresenter p, BodyPart type)
    {
        // Gives null when the role wears nothing of that type, which the removal checks rely on.
        return p.roleParts.FirstOrDefault(r => r.partType == type);
    }

    /// <summary>The texture a material holds under a name (the project only writes material textures).</summary>
    static Texture Tex(Material m, string name)
    {
        const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Instance;
        // Walks the material's private "props" list and matches each entry's "name" field. No
        // match gives null, which is how a removed texture shows.
        foreach (var prop in (IList)typeof(Material).GetField("props", f).GetValue(m))
            if ((string)prop.GetType().GetField("name", f).GetValue(prop) == name) return (Texture)prop.GetType().GetField("texture", f).GetValue(prop);
        return null;
    }

    /// <summary>
    /// Turns a 0–255 colour into a 0–1 vector: 220 gives about 0.863, with alpha fixed at 1.
    /// </summary>
    static Vector4 Palette(float r, float g, float b) { return new Vector4(r / 255f, g / 255f, b / 255f, 1f); }

    static void Near(Vector4 expected, Vector4 actual)
    {
        var d = expected - actual;
        // The sum of the absolute differences of all four components must stay under 0.01.
        Assert.True(Math.Abs(d.x) + Math.Abs(d.y) + Math.Abs(d.z) + Math.Abs(d.w) < 0.01f, $"expected {expected}, got {actual}");
    }

    [Fact]
    public void ApplyACC_MeshPartIsBuiltUnderMeshsRootOnTheRolesBones()
    {
        var p = Generated("acc_mesh1");
        Assert.True((bool)Acc("acc_mesh1", "Glasses", 9)["success"]);
        // The part object is named partType_ID, here "Glasses_9", under meshs_root.
        var glasses = p.meshs_root.Find("Glasses_9").GetComponent<OneRolePart>();
        Assert.Contains(glasses, p.roleParts);
        var smr = (SkinnedMeshRenderer)glasses.partRenderer;
        Assert.True(smr.enabled);
        // The glasses skin to the head bone as their root and to the role's three glasses bones,
        // in this order.
        Assert.Same(p.bonesMap["Head_M"], smr.rootBone);
        Assert.Equal(new[] { p.glasses_L_bone, p.glasses_R_bone, p.glasses_z_bone }, smr.bones);
        Assert.Same(glasses.mesh, smr.sharedMesh);
        Assert.Equal(9, Worn("acc_mesh1", "Glasses"));

        // -1 asks for the gender default, which for glasses is none: the part is taken off.
        Assert.True((bool)Acc("acc_mesh1", "Glasses", -1)["success"]);
        // Running frames for 0.1 s lets the removal finish before the old part compares equal to
        // null.
        EngineLoop.RunFor(0.1f);
        Assert.True(glasses == null);
        Assert.Null(Part(p, BodyPart.Glasses));
        Assert.Equal(-1, Worn("acc_mesh1", "Glasses"));
    }

    /// <summary>A dress (clothes_2) excludes pants; a top (clothes_1) brings the default pants back.</summary>
    [Fact]
    public void ApplyACC_ExcludedPartsAreRemovedAndDefaultsPutBack()
    {
        var p = Generated("acc_rej1");
        var pants = Part(p, BodyPart.Pants);
        // A generated role starts out wearing pants 1.
        Assert.Equal(1, pants.partID);
        Assert.True((bool)Acc("acc_rej1", "Clothes", 2)["success"]);
        EngineLoop.RunFor(0.1f);
        Assert.True(pants == null);
        Assert.Null(Part(p, BodyPart.Pants));
        Assert.Equal(2, Part(p, BodyPart.Clothes).partID);
        // The dress replaces the top rather than adding a second clothes part.
        Assert.Single(p.roleParts, r => r.partType == BodyPart.Clothes);
        // An excluded part is reported as not worn (-1) rather than keeping its old ID.
        Assert.Equal(-1, Worn("acc_rej1", "Pants"));

        // Going back to top 1 lifts the exclusion, and the default pants 1 are built again under
        // meshs_root.
        Assert.True((bool)Acc("acc_rej1", "Clothes", 1)["success"]);
        EngineLoop.RunFor(0.1f);
        Assert.Equal(1, Part(p, BodyPart.Pants).partID);
        Assert.Equal(1, Part(p, BodyPart.Clothes).partID);
        Assert.NotNull(p.meshs_root.Find("Pants_1"));
        Assert.Equal(1, Worn("acc_rej1", "Pants"));
    }

    /// <summary>A new hair keeps the hair colour; -1 gives the gender's default hair.</summary>
    [Fact]
    public void ApplyACC_HairSwapKeepsTheHairColour()
    {
        var p = Generated("acc_hair1");
        Assert.True((bool)Acc("acc_hair1", "HairColor", 2)["success"]);
        // The hair colour is set first, so the new hair 8 must take over palette colour 2 (220,
        // 190, 120).
        Assert.True((bool)Acc("acc_hair1", "Hair", 8)["success"]);
        var hair = Part(p, BodyPart.Hair);
        Assert.Equal(8, hair.partID);
        Assert.Single(p.roleParts, r => r.partType == BodyPart.Hair);
        Near(Palette(220, 190, 120), hair.partRenderer.materials[0].GetVector("_color_scale"));
        Assert.Equal(2, Worn("acc_hair1", "HairColor"));

        Assert.True((bool)Acc("acc_hair1", "Hair", -1)["success"]);
        // For this male role, the default hair is 7.
        Assert.Equal(7, Part(p, BodyPart.Hair).partID);
        Assert.Equal(7, Worn("acc_hair1", "Hair"));
    }

    [Fact]
    public void ApplyACC_TextureAndColourPartsSetTheHeadMaterial()
    {
        var p = Generated("acc_tex1");
        var head = p.head_smr.materials[0];
        // The mole colour's w is 0 while no mole is worn and 1 once one is.
        Assert.Equal(0f, head.GetVector("_mole_color_scale").w);
        Assert.True((bool)Acc("acc_tex1", "Mole", 1)["success"]);
        var mole = (Texture2D)Tex(head, "_moleTex");
        Near(new Vector4(0.2f, 0.1f, 0.1f, 1f), (Vector4)mole.GetPixelBilinear(0.5f, 0.5f));
        Assert.Equal(1f, head.GetVector("_mole_color_scale").w);
        Assert.Equal(1, Worn("acc_tex1", "Mole"));

        Assert.True((bool)Acc("acc_tex1", "Mole", -1)["success"]);
        // Taking the mole off removes the texture entry and sets w back to 0.
        Assert.Null(Tex(head, "_moleTex"));
        Assert.Equal(0f, head.GetVector("_mole_color_scale").w);

        // Brows also get the shared brow scale and offset of BasicRoleAsset.
        Assert.NotNull(Tex(head, "_browTex"));
        Assert.Equal(new Vector4(2f, 4f, 0.25f, 0.5546875f), head.GetVector("_browTex_ST"));

        Assert.True((bool)Acc("acc_tex1", "LipsColor", 2)["success"]);
        Near(Palette(220, 130, 130), head.GetVector("_lip_color_scale"));
        Assert.True((bool)Acc("acc_tex1", "SkinColor", 1)["success"]);
        // Skin colour goes to the body part's material under _colorScale, not to the head.
        Near(Palette(234, 192, 160), Part(p, BodyPart.Body).partRenderer.materials[0].GetVector("_colorScale"));
        Assert.Equal(new[] { 2, 1 }, new[] { Worn("acc_tex1", "LipsColor"), Worn("acc_tex1", "SkinColor") });
    }

    [Fact]
    public void ApplyACC_WallAndFloorChangeTheRoom()
    {
        var p = Generated("acc_room1");
        Assert.True((bool)Acc("acc_room1", "Wall", 1)["success"]);
        Assert.True((bool)Acc("acc_room1", "Floor", 1)["success"]);
        // The centre pixel of each room texture shows which wall and floor were applied.
        Near(new Vector4(0.7f, 0.8f, 0.9f, 1f), (Vector4)((Texture2D)Tex(p.roomer.wall.material, "_MainTex")).GetPixelBilinear(0.5f, 0.5f));
        Near(new Vector4(0.4f, 0.3f, 0.2f, 1f), (Vector4)((Texture2D)Tex(p.roomer.floor.material, "_MainTex")).GetPixelBilinear(0.5f, 0.5f));
        Assert.Equal(new[] { 1, 1 }, new[] { Worn("acc_room1", "Wall"), Worn("acc_room1", "Floor") });
        // The wall choice is also written into the role's runtime data.
        Assert.Equal(1, p.runtimeRoleData.wall_type);
    }

    [Fact]
    public void ApplyACC_MissingBundlesFailAndKeepWhatIsWorn()
    {
        var p = Generated("acc_miss1");
        var hair = Part(p, BodyPart.Hair);
        // Missing mesh, texture and room bundles each fail with their own message. The Head part
        // is checked only by the start of its message.
        Assert.Equal("本地没有[Hair99]部件", (string)Acc("acc_miss1", "Hair", 99)["errorMsg"]);
        Assert.Equal("贴图丢失：Mole 99", (string)Acc("acc_miss1", "Mole", 99)["errorMsg"]);
        Assert.Equal("SetWallType: 贴图丢失：Wall 99", (string)Acc("acc_miss1", "Wall", 99)["errorMsg"]);
        Assert.StartsWith("没有此配饰", (string)Acc("acc_miss1", "Head", 1)["errorMsg"]);
        // After the failures the same hair object is still worn and visible, and the mole stays at
        // -1.
        Assert.Same(hair, Part(p, BodyPart.Hair));
        Assert.True(hair.partRenderer.enabled);
        Assert.Equal(7, Worn("acc_miss1", "Hair"));
        Assert.Equal(-1, Worn("acc_miss1", "Mole"));
        Assert.Equal("找不到此角色", (string)Acc("nobody", "Hair", 7)["errorMsg"]);
    }

    /// <summary>A mesh change is refused while another one is loading.</summary>
    [Fact]
    public void ApplyACC_SecondMeshChangeWhileOneLoadsIsRefused()
    {
        var p = Generated("acc_busy1");
        // LineCount marks where output starts, so Printed searches only the lines written after
        // this point.
        int from = Session.LineCount;
        // Handle sends the command without waiting for its reply, so the hair load is still
        // running when the next ApplyACC comes in.
        Player.Handle("ApplyACC {\"funcID\":\"busy-hair\",\"roleID\":\"acc_busy1\",\"partType\":\"Hair\",\"ID\":8}");
        Assert.Equal("点击太快！上个正在更换中", (string)Acc("acc_busy1", "Clothes", 2)["errorMsg"]);
        // Waits, with a limit of 10, for the hair command's success line before checking that the
        // refused change left the top at 1.
        Assert.True(EngineLoop.RunUntil(() => Session.Printed("FunctionReturn busy-hair {\"funcID\":\"busy-hair\",\"success\":true", from) >= 0, 10));
        Assert.Equal(1, Part(p, BodyPart.Clothes).partID);
        Assert.True((bool)Acc("acc_busy1", "Clothes", 2)["success"]);
    }

    [Fact]
    public void ApplyACCs_AppliesTheListAndRepairsFailedEntriesWithDefaults()
    {
        var p = Generated("accs1");
        // The list mixes mesh, texture, colour and room parts. Spots 99 has no bundle and is there
        // to fail.
        var reply = Session.Call("ApplyACCs", new
        {
            roleID = "accs1", mode = "ElnoriaFacedrive",
            accs = new object[] { new { partType = "Glasses", ID = 9 }, new { partType = "Beard", ID = 5 }, new { partType = "Spots", ID = 99 },
                new { partType = "LipsColor", ID = 1 }, new { partType = "Floor", ID = 1 } }
        });
        Assert.True((bool)reply["success"]);
        Assert.NotNull(p.meshs_root.Find("Glasses_9"));
        Assert.NotNull(Tex(p.head_smr.materials[0], "_beardTex"));
        var worn = ((JArray)Session.Call("GetAllACC", new { roleID = "accs1", mode = "ElnoriaFacedrive" })["accs"])
            .ToDictionary(a => (string)a["partType"], a => (int)a["ID"]);
        // All 33 part types are reported. Types not in the list keep what was worn, such as hair
        // 7.
        Assert.Equal(33, worn.Count);
        Assert.Equal(9, worn["Glasses"]);
        Assert.Equal(5, worn["Beard"]);
        // The failed Spots entry is repaired to its default of -1, and the reply is still a
        // success.
        Assert.Equal(-1, worn["Spots"]);
        Assert.Equal(1, worn["LipsColor"]);
        Assert.Equal(1, worn["Floor"]);
        Assert.Equal(7, worn["Hair"]);
        // A request without accs is refused.
        Assert.Equal("配饰配置为空", (string)Session.Call("ApplyACCs", new { roleID = "accs1" })["errorMsg"]);
    }

    [Fact]
    public void GetDefaultACC_GivesBasicRoleAssetsIdForTheRolesGender()
    {
        Generated("def_m");
        var female = Generated("def_f", false);
        // Defaults depend on gender: hair 7 for male and 8 for female; cheek -1 (none) for male
        // and 1 for female.
        Assert.Equal(7, (int)Session.Call("GetDefaultACC", new { roleID = "def_m", partType = "Hair" })["ID"]);
        Assert.Equal(8, (int)Session.Call("GetDefaultACC", new { roleID = "def_f", partType = "Hair" })["ID"]);
        Assert.Equal(-1, (int)Session.Call("GetDefaultACC", new { roleID = "def_m", partType = "Cheek" })["ID"]);
        Assert.Equal(1, (int)Session.Call("GetDefaultACC", new { roleID = "def_f", partType = "Cheek" })["ID"]);
        Assert.Equal(8, Part(female, BodyPart.Hair).partID);
        // The female role is generated already wearing its cheek and cheek colour defaults.
        Assert.Equal(new[] { 1, 1 }, new[] { Worn("def_f", "Cheek"), Worn("def_f", "CheekColor") });
        Assert.Equal("找不到此角色", (string)Session.Call("GetDefaultACC", new { roleID = "nobody", partType = "Hair" })["errorMsg"]);
    }

    /// <summary>Shows the role in face-shaping mode and waits until its head carries the face-up blend shapes.</summary>
    RolePresenter Faceup(string roleID)
    {
        var p = Generated(roleID);
        Assert.True((bool)Session.Call("ShowRole", new { roleID, mode = "ElnoriaFacepup" })["success"]);
        // Waits until face mode is on and the head mesher has finished loading in ElnoriaFacepup,
        // then runs another 0.1 s so the blend shapes are in place.
        Assert.True(EngineLoop.RunUntil(() => p.isFaceupMode && p.headMesher.lastMode == BSGeneratorMode.ElnoriaFacepup && p.headMesher.loadFinished, 10));
        EngineLoop.RunFor(0.1f);
        return p;
    }

    static void SetFaceup(string roleID, string option, float value)
    {
        // The JSON is written without formatting so that the whole command stays on one line.
        Player.Handle("ApplyFaceupData " + JObject.FromObject(new { roleID, mode = "ElnoriaFacepup", faceupOption = option, valueData = value }).ToString(Newtonsoft.Json.Formatting.None));
        // One frame lets the command be applied before the test reads the result.
        EngineLoop.Frame();
    }

    static float GetFaceup(string roleID, string option)
    {
        return (float)Session.Call("GetFaceupData", new { roleID, mode = "ElnoriaFacepup", faceupOption = option })["valueData"];
    }

    /// <summary>faceup_3 drives shapes 7 (negative side) and 8 (positive side); faceup_11 drives shape 22 alone.</summary>
    [Fact]
    public void ApplyFaceupData_SetsTheBlendShapesAndGetFaceupDataReadsThemBack()
    {
        var p = Faceup("pup1");
        SetFaceup("pup1", "faceup_3", 0.5f);
        // 0.5 on faceup_3 goes to the positive shape, base_face_bs[8], and clears the negative
        // one, [7].
        Assert.Equal(0.5f, p.runtimeRoleData.base_face_bs[8]);
        Assert.Equal(0f, p.runtimeRoleData.base_face_bs[7]);
        // The head's blend shape index is one below the base_face_bs index, and its weight is the
        // value times 100: 0.5 gives 50 on shape 7.
        Assert.Equal(50f, p.head_smr.GetBlendShapeWeight(7), 3);
        Assert.Equal(0.5f, GetFaceup("pup1", "faceup_3"));

        SetFaceup("pup1", "faceup_3", -0.4f);
        // -0.4 gives 0.4 on base_face_bs[7], which is 40 on head shape 6, while 8 and head shape 7
        // drop to 0.
        Assert.Equal(0.4f, p.runtimeRoleData.base_face_bs[7], 5);
        Assert.Equal(0f, p.runtimeRoleData.base_face_bs[8]);
        Assert.Equal(40f, p.head_smr.GetBlendShapeWeight(6), 3);
        Assert.Equal(0f, p.head_smr.GetBlendShapeWeight(7));
        Assert.Equal(-0.4f, GetFaceup("pup1", "faceup_3"), 5);

        SetFaceup("pup1", "faceup_11", -0.4f);
        // A one-sided option stores (v + 1) / 2: -0.4 becomes 0.3 in base_face_bs[22], and
        // GetFaceupData gives back -0.4.
        Assert.Equal(0.3f, p.runtimeRoleData.base_face_bs[22], 5);
        Assert.Equal(-0.4f, GetFaceup("pup1", "faceup_11"), 5);
        SetFaceup("pup1", "faceup_11", 3f);
        // Values above 1 are clamped: 3 reads back as 1.
        Assert.Equal(1f, GetFaceup("pup1", "faceup_11"));

        Assert.Equal("找不到此角色", (string)Session.Call("ApplyFaceupData", new { roleID = "nobody", faceupOption = "faceup_3", valueData = 0.5f })["errorMsg"]);
    }

    [Fact]
    public void ApplyFaceupData_ColourOptionSetsThePaletteColour()
    {
        var p = Generated("pupc1");
        // For a colour option, the value is a palette index, here 2.
        SetFaceup("pupc1", "hair_color", 2);
        Near(Palette(220, 190, 120), Part(p, BodyPart.Hair).partRenderer.materials[0].GetVector("_color_scale"));
        var reply = Session.Call("GetFaceupData", new { roleID = "pupc1", mode = "ElnoriaFacedrive", faceupOption = "hair_color" });
        Assert.Equal(2f, (float)reply["valueData"]);
        // Both colour fields come back in 0–255 with alpha 255, matching the palette entry.
        Assert.Equal(new[] { 220f, 190f, 120f, 255f }, reply["color"].ToObject<float[]>());
        Assert.Equal(new[] { 220f, 190f, 120f, 255f }, reply["menuColor"].ToObject<float[]>());

        SetFaceup("pupc1", "pupil_color", 1);
        // The pupil colour goes to the left eye's material under _PupilColor.
        Near(Palette(30, 60, 120), p.eyeL_smr.materials[0].GetVector("_PupilColor"));
        Assert.Equal(1f, (float)Session.Call("GetFaceupData", new { roleID = "pupc1", mode = "ElnoriaFacedrive", faceupOption = "pupil_color" })["valueData"]);
    }

    [Fact]
    public void GetAllFaceupData_ListsEveryOptionWithColoursForTheColourOptions()
    {
        Faceup("pupall1");
        SetFaceup("pupall1", "faceup_20", 0.25f);
        SetFaceup("pupall1", "lips_color", 2);
        var all = (JArray)Session.Call("GetAllFaceupData", new { roleID = "pupall1", mode = "ElnoriaFacepup" })["faceupDatas"];
        // The expected order is faceup_0 to faceup_34, then the seven colour options: 42 entries.
        var names = Enumerable.Range(0, 35).Select(i => "faceup_" + i)
            .Concat(new[] { "pupil_color", "lips_color", "skin_color", "hair_color", "brow_color", "beard_color", "lash_color" });
        Assert.Equal(names, all.Select(a => (string)a["faceupOption"]));
        var byName = all.ToDictionary(a => (string)a["faceupOption"]);
        Assert.Equal(0.25f, (float)byName["faceup_20"]["valueData"]);
        // Options that are not colours report a null color.
        Assert.Equal(JTokenType.Null, byName["faceup_20"]["color"].Type);
        Assert.Equal(2f, (float)byName["lips_color"]["valueData"]);
        Assert.Equal(new[] { 220f, 130f, 130f, 255f }, byName["lips_color"]["color"].ToObject<float[]>());
        Assert.Equal(new[] { 10f, 10f, 10f, 255f }, byName["lash_color"]["menuColor"].ToObject<float[]>());
        Assert.Equal("找不到此角色", (string)Session.Call("GetAllFaceupData", new { roleID = "nobody" })["errorMsg"]);
    }

    /// <summary>SaveFaceup bakes the weights into the head bundle through the p2a library and writes role.data.</summary>
    [Fact]
    public void SaveFaceup_BakesTheWeightsIntoTheHeadBundleAndSavesTheRole()
    {
        var p = Faceup("pupsave1");
        SetFaceup("pupsave1", "faceup_3", 0.5f);
        var reply = Session.Call("SaveFaceup", new { roleID = "pupsave1" });
        Assert.True((bool)reply["success"], (string)reply["errorMsg"]);
        var role = RoleManager.Ins.FindRole("pupsave1");
        // Reads the baked face values back out of the saved head bundle bytes.
        P2AWorker.GetBundleInfo(role.roleData.headBundleBytes, out BundleInfo info);
        Assert.Equal(0.5f, info.face_pup[8]);
        Assert.Equal(0.5f, role.bsGenerator.GetBundleInfo().face_pup[8]);
        // Checks the head bundle, the role's generator and role.data, all holding 0.5 at index 8.
        Assert.Equal(0.5f, RoleConfigLoader.ReadRoleData("pupsave1").base_face_bs[8]);
        Assert.Equal(0.5f, GetFaceup("pupsave1", "faceup_3"));
        Assert.Equal("找不到此角色", (string)Session.Call("SaveFaceup", new { roleID = "nobody" })["errorMsg"]);
    }

    /// <summary>After GetRoleData has baked the weights, SaveFaceup takes that head with its brow texture, also
    /// for a role loaded from its saved data, so the next GetRoleData still holds the brow.</summary>
    [Fact]
    public void SaveFaceup_AfterGetRoleDataTakesTheBakedHeadWithItsBrow()
    {
        Generated("pupbrow1");
        // The role is destroyed and made again with rebuildRoleBundle false, so that it is loaded
        // from its saved data.
        Player.Handle("DestoryRole {\"roleID\":\"pupbrow1\"}");
        EngineLoop.RunFor(0.1f);
        Assert.True((bool)GenerateReply("pupbrow1", new { rebuildRoleBundle = false })["success"]);
        Assert.True((bool)Session.Call("ShowRole", new { roleID = "pupbrow1", mode = "ElnoriaFacepup" })["success"]);
        var p = RoleManager.Ins.FindRole("pupbrow1").FindSelfRolePresenter();
        Assert.True(EngineLoop.RunUntil(() => p.isFaceupMode && p.headMesher.loadFinished, 10));
        SetFaceup("pupbrow1", "faceup_3", 0.5f);
        // These calls get a limit of 60 instead of the default, because GetRoleData and SaveFaceup
        // bake the head.
        Assert.True((bool)Session.Call("GetRoleData", new { roleID = "pupbrow1" }, 60)["success"]);
        Assert.True((bool)Session.Call("SaveFaceup", new { roleID = "pupbrow1" }, 60)["success"]);
        Assert.True((bool)Session.Call("GetRoleData", new { roleID = "pupbrow1" }, 60)["success"]);
        // The backup copy of the role data must still carry the brow texture bytes after the
        // second GetRoleData.
        Assert.NotNull(RoleConfigLoader.ReadData<BaseRoleData>("role_backup", "pupbrow1").autoBrowTexBytes);
    }

    /// <summary>A new start of the program shows the face values saved in the last one.</summary>
    [Fact]
    public void SaveFaceup_NextStartShowsTheSavedValues()
    {
        // A fresh folder keeps saves from other tests out of both runs.
        string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        // The "wait" lines give each step time before the next command. The ApplyFaceupData line
        // has no funcID, because its result is checked only through the later save.
        var first = Session.RunPlayer(dir, "s",
            "GenerateRole {\"funcID\":\"g\",\"roleID\":\"next1\",\"mode\":\"ElnoriaFacedrive\",\"isMale\":true,\"trackerType\":\"ElnoriaOfAndroid\",\"rebuildRoleBundle\":true}",
            "wait 2", "ShowRole {\"funcID\":\"v\",\"roleID\":\"next1\",\"mode\":\"ElnoriaFacepup\"}", "wait 2",
            "ApplyFaceupData {\"roleID\":\"next1\",\"faceupOption\":\"faceup_5\",\"valueData\":-0.5}",
            "ApplyACC {\"funcID\":\"a\",\"roleID\":\"next1\",\"partType\":\"Glasses\",\"ID\":9}", "wait 1",
            "SaveFaceup {\"funcID\":\"s\",\"roleID\":\"next1\"}");
        // Replies are looked up by funcID, so "s" is the SaveFaceup reply.
        Assert.True((bool)first["s"]["success"]);
        // The second run issues no GenerateRole on the same folder, so the role, its face value
        // and its glasses can only come from what the first run saved.
        var next = Session.RunPlayer(dir, "f",
            "ShowRole {\"funcID\":\"v\",\"roleID\":\"next1\",\"mode\":\"ElnoriaFacepup\"}", "wait 2",
            "GetAllACC {\"funcID\":\"a\",\"roleID\":\"next1\"}",
            "GetFaceupData {\"funcID\":\"f\",\"roleID\":\"next1\",\"faceupOption\":\"faceup_5\"}");
        Assert.Equal(-0.5f, (float)next["f"]["valueData"]);
        Assert.Equal(9, (int)next["a"]["accs"].First(a => (string)a["partType"] == "Glasses")["ID"]);
    }
}
