/*
 * Tests face tracking and pets by driving a role session. Each test generates a role, sends
 * requests through Session.Call or text commands through Player.Handle, and steps the engine with
 * EngineLoop. It then reads blend-shape weights, bone rotations, pet state and positions. Face
 * tests put frames on the static UnityBridge.faceFrames before tracking starts. Pet tests apply a
 * pet and push its boredom timer far out, then tap world points that are projected to screen
 * coordinates through the role camera.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>Face tracking from the host's face data (ToogleFaceTrack) and pets in the role's room (ApplyPet, walking,
/// taps). Each test uses its own roles and destroys them; the host's face frames are cleared after each test.</summary>
public class FaceTrackPetTests : RoleSessionTests
{
    /// <summary>
    /// faceFrames is static and shared by every test, so clearing it here keeps one test's frames
    /// from feeding a tracker started by the next.
    /// </summary>
    public override void Dispose()
    {
        UnityBridge.faceFrames = null;
        base.Dispose();
    }

    /// <summary>
    /// Waits, with a limit of 10 passed to RunUntil, until the role is visible and its head mesh
    /// has loaded, and fails on timeout. This way the blend-shape and bone reads below always see a
    /// loaded head.
    /// </summary>
    RolePresenter Generate(string roleID)
    {
        var p = Generated(roleID);
        Assert.True(EngineLoop.RunUntil(() => p.isVisible && p.headMesher.loadFinished, 10));
        return p;
    }

    #region face tracking

    /// <summary>A host face frame: one face, the given expression weights, a head turned by yaw, the pupils at pupilX.</summary>
    static float[] Face(Dictionary<int, float> weights, float yaw = 0, float pupilX = 0)
    {
        // Index 0 holds the face count. Coefficient k goes at 1 + k, so jaw-open 17 lands at 18.
        // The yaw quaternion fills 57 to 60 in x, y, z, w order, 63 is set to -50, 64 holds pupil
        // x, and every other slot stays zero.
        var f = new float[66];
        f[0] = 1;
        foreach (var w in weights) f[1 + w.Key] = w.Value;
        var q = Quaternion.Euler(0, yaw, 0);
        f[57] = q.x; f[58] = q.y; f[59] = q.z; f[60] = q.w;
        f[63] = -50;
        f[64] = pupilX;
        return f;
    }

    static JObject Track(string roleID, bool enable, bool face = true, bool head = true, bool eyes = true, string trackerType = "ElnoriaOfAndroid")
    {
        // The anonymous object's property names become the request fields, so renaming a parameter
        // here changes the field name sent.
        return Session.Call("ToogleFaceTrack", new { roleID, trackerType, enableTrack = enable, enableFaceTrack = face, enableHeadTrack = head, enableEyesTrack = eyes });
    }

    /// <summary>
    /// Blend-shape weights run from 0 to 100, so a coefficient of 0.8 reads back as 80.
    /// </summary>
    static float Weight(RolePresenter p, int index) { return p.head_smr.GetBlendShapeWeight(index); }
    static Transform Head(RolePresenter p) { return p.rotate_head_bones[p.rotate_head_bones.Length - 1]; }

    [Fact]
    public void ToogleFaceTrack_HostFramesDriveBlendShapesHeadAndEyes_DisableStopsAndResets()
    {
        var p = Generate("ft1");
        var headRest = Head(p).localRotation;
        // Two frames that differ only in jaw-open, 0.8 and 0.2, so each engine frame shows which
        // host frame was applied.
        UnityBridge.faceFrames = new[] { Face(new Dictionary<int, float> { [17] = 0.8f }, 20, 0.3f), Face(new Dictionary<int, float> { [17] = 0.2f }, 20, 0.3f) };
        Assert.True((bool)Track("ft1", true)["success"]);
        EngineLoop.Frame();
        // The first engine frame may pick up either host frame, so both 80 and 20 are accepted and
        // the expected order is set from whichever came first.
        float first = Weight(p, 17);
        Assert.Contains(first, new[] { 80f, 20f });
        for (int i = 0; i < 4; i++)
        {
            EngineLoop.Frame();
            // Traced: if first is 80, then i = 0 expects 20, i = 1 expects 80, and so on, proving
            // one host frame is consumed per engine frame.
            Assert.Equal(first == 80f ? (i % 2 == 0 ? 20f : 80f) : (i % 2 == 0 ? 80f : 20f), Weight(p, 17));
        }
        EngineLoop.RunFor(0.5f);
        // Both frames turn the head 20 degrees of yaw, so after half a second the head bone must
        // have moved more than 1 degree from rest.
        Assert.True(Quaternion.Angle(headRest, Head(p).localRotation) > 1f);
        // Pupil x 0.3 looks 16.7 degrees aside.
        Assert.True(Quaternion.Angle(Quaternion.Euler(0, -16.7f, 0), p.eyeL_bone.localRotation) < 2f);

        // Disabling must zero the weight, drop the tracker from FaceTrackManager and return the
        // animation mode to Normal.
        Assert.True((bool)Track("ft1", false)["success"]);
        EngineLoop.RunFor(0.2f);
        Assert.Equal(0f, Weight(p, 17));
        Assert.Null(FaceTrackManager.Ins.GetFaceTracker("ft1", FaceTrackerType.ElnoriaOfAndroid));
        Assert.Equal(RoleAnimationMode.Normal, p.animMode);
    }

    [Fact]
    public void ToogleFaceTrack_UnknownRoleFails_UnknownTrackerStartsNothing()
    {
        // The reply carries the role-not-found error text when no role has the ID.
        Assert.Equal("找不到此角色", (string)Track("nobody", true)["errorMsg"]);
        // Stopping every tracker needs no role.
        Assert.True((bool)Session.Call("ToogleFaceTrack", new { roleID = "nobody", effectAll = true, enableTrack = false })["success"]);

        var p = Generate("ft2");
        UnityBridge.faceFrames = new[] { Face(new Dictionary<int, float> { [17] = 0.8f }) };
        // An unrecognised tracker type still replies success, but the role gets no tracker and the
        // weight stays at 0.
        Assert.True((bool)Track("ft2", true, trackerType: "Unknown")["success"]);
        EngineLoop.RunFor(0.2f);
        Assert.Null(RoleManager.Ins.FindRole("ft2").tracker);
        Assert.Equal(0f, Weight(p, 17));
    }

    [Fact]
    public void FaceTracking_OnlyTheEnabledChannelsFollow()
    {
        var p = Generate("ft3");
        var headRest = Head(p).localRotation;
        UnityBridge.faceFrames = new[] { Face(new Dictionary<int, float> { [17] = 0.8f }, 20, 0.3f) };
        // Only head tracking is on, so the jaw weight stays 0 and the eye bone stays exactly at
        // identity even though the frame carries both.
        Track("ft3", true, face: false, head: true, eyes: false);
        EngineLoop.RunFor(0.5f);
        Assert.Equal(0f, Weight(p, 17));
        Assert.True(Quaternion.Angle(headRest, Head(p).localRotation) > 1f);
        Assert.Equal(Quaternion.identity, p.eyeL_bone.localRotation);
    }

    [Fact]
    public void FaceTracking_LosingTheFaceResetsTheExpression()
    {
        var p = Generate("ft4");
        var face = Face(new Dictionary<int, float> { [17] = 0.8f });
        UnityBridge.faceFrames = new[] { face };
        Track("ft4", true);
        EngineLoop.RunFor(0.1f);
        Assert.Equal(80f, Weight(p, 17));
        // An all-zero frame has a face count of 0, so the expression resets to 0; restoring the
        // frame brings 80 back.
        UnityBridge.faceFrames = new[] { new float[66] };
        EngineLoop.RunFor(0.1f);
        Assert.Equal(0f, Weight(p, 17));
        UnityBridge.faceFrames = new[] { face };
        EngineLoop.RunFor(0.1f);
        Assert.Equal(80f, Weight(p, 17));
    }

    /// <summary>Coefficient k drives expression blend shape k; left/right pairs within 0.2 show their mean, farther
    /// apart they pass; mirrored, each side takes its partner's coefficient.</summary>
    [Fact]
    public void FaceTracking_CoefficientsMapToBlendShapes_PairsEvenOut_MirrorSwapsSides()
    {
        var p = Generate("ft5");
        // 0/7: blink left/right, 23/24: smile left/right, 17: jaw open.
        UnityBridge.faceFrames = new[] { Face(new Dictionary<int, float> { [0] = 0.5f, [7] = 0.6f, [23] = 0.9f, [24] = 0.1f, [17] = 0.7f }) };
        Track("ft5", true);
        EngineLoop.RunFor(0.1f);
        // Jaw-open has no partner and passes as 0.7 to 70; the final argument 3 is decimal
        // precision.
        Assert.Equal(70f, Weight(p, 17), 3);
        // Blinks 0.5 and 0.6 differ by 0.1, within 0.2, so both show the mean 0.55, which is 55.
        Assert.Equal(55f, Weight(p, 0), 3);
        Assert.Equal(55f, Weight(p, 7), 3);
        // Smiles 0.9 and 0.1 differ by 0.8, so each keeps its own value, 90 and 10.
        Assert.Equal(90f, Weight(p, 23), 3);
        Assert.Equal(10f, Weight(p, 24), 3);

        // Mirroring swaps the smile sides to 10 and 90 while the unpaired jaw stays at 70.
        Player.Handle("Mirror {\"roleID\":\"ft5\",\"mirror\":true}");
        EngineLoop.RunFor(0.1f);
        Assert.Equal(10f, Weight(p, 23), 3);
        Assert.Equal(90f, Weight(p, 24), 3);
        Assert.Equal(70f, Weight(p, 17), 3);
    }

    #endregion

    #region pets

    static PetBase Pet(string roleID)
    {
        // At most one pet may sit under pet_pinker, so applying a new pet must remove the old one.
        var pets = RoleManager.Ins.FindRole(roleID).roomer.pet_pinker.GetComponentsInChildren<PetBase>();
        Assert.True(pets.Length <= 1);
        return pets.Length == 0 ? null : pets[0];
    }

    /// <summary>Applies the pet; its boredom (a real-time timer) is put off so that only the test moves it.</summary>
    static JObject ApplyPet(string roleID, string relativePath)
    {
        var reply = Session.Call("ApplyPet", new { roleID, relativePath });
        // One frame lets the requested pet spawn before it is looked up. An unknown role yields no
        // pet, so the boredom setting is skipped.
        EngineLoop.Frame();
        var pet = RoleManager.Ins.FindRole(roleID) == null ? null : Pet(roleID);
        if (pet != null) pet.boringTime = 1000;
        return reply;
    }

    /// <summary>The screen point at which the role camera sees a world point.</summary>
    static Vector2 ScreenPoint(string roleID, Vector3 world)
    {
        var cam = RoleManager.Ins.FindRole(roleID).roomer.role_camera.cam;
        // Moves the point into camera space and divides by depth z for perspective. t is the
        // tangent of half the vertical field of view, and x is also divided by the aspect ratio
        // w/h. The result is mapped from -1..1 to pixels, so a point straight ahead lands at (w/2,
        // h/2).
        Vector3 l = Quaternion.Inverse(cam.transform.rotation) * (world - cam.transform.position);
        float t = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad), w = cam.pixelWidth, h = cam.pixelHeight;
        return new Vector2((l.x / l.z / (t * w / h) + 1) / 2 * w, (l.y / l.z / t + 1) / 2 * h);
    }

    static void Tap(string roleID, Vector3 world)
    {
        var s = ScreenPoint(roleID, world);
        // Invariant formatting keeps a dot as the decimal separator whatever the machine's
        // culture.
        Player.Handle(FormattableString.Invariant($"tap {s.x} {s.y}"));
    }

    /// <summary>
    /// Horizontal distance: copying b's height into a ignores vertical offset.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) { a.y = b.y; return Vector3.Distance(a, b); }

    [Fact]
    public void ApplyPet_ThePetAppearsInTheRoleRoom_EmptyPathRemovesIt()
    {
        Generate("pet1");
        var room = RoleManager.Ins.FindRole("pet1").roomer;
        Assert.True((bool)ApplyPet("pet1", "dog_1.u3d")["success"]);
        var dog = Pet("pet1");
        Assert.IsType<Dog>(dog);
        Assert.Equal(room.petStartPoint, dog.transform.localPosition);
        Assert.Equal(14, dog.gameObject.layer);
        Assert.NotNull(dog.customSkinnedMesh.skinnedMeshRenderer.sharedMesh);

        Assert.True((bool)ApplyPet("pet1", "cat_1.u3d")["success"]);
        // Unity's overloaded == reports a destroyed object as null, so this proves the dog was
        // destroyed, which Assert.Null would not.
        Assert.True(dog == null);
        Assert.IsType<Cat>(Pet("pet1"));

        Assert.True((bool)ApplyPet("pet1", "")["success"]);
        Assert.Null(Pet("pet1"));
    }

    [Fact]
    public void ApplyPet_NotAPetOrUnknownRoleFails()
    {
        Generate("pet2");
        // Each of these names fails parsing with the same error text.
        foreach (var path in new[] { "fish_1.u3d", "end_1.u3d", "dog.u3d", "dog_x.u3d" })
            Assert.Equal("relativePath 解析错误", (string)ApplyPet("pet2", path)["errorMsg"]);
        // A name that parses but loads nothing fails with an empty error message and leaves no
        // pet.
        var reply = ApplyPet("pet2", "dog_9.u3d");
        Assert.False((bool)reply["success"]);
        Assert.Equal("", (string)reply["errorMsg"]);
        Assert.Null(Pet("pet2"));
        Assert.Equal("找不到此角色", (string)ApplyPet("nobody", "dog_1.u3d")["errorMsg"]);
    }

    /// <summary>The role stands between the pet and the tapped point: the pet goes round it on the grid. The room
    /// is in the slot of a destroyed one: a role built without showing (its grid scanned without it) and destroyed
    /// takes its grid graph along.</summary>
    [Fact]
    public void TapOnTheFloor_ThePetWalksRoundTheRoleToThePointAndStops()
    {
        // A preloaded role is built without showing and then destroyed, so pet9 reuses its room
        // slot, checked by the position below.
        Assert.True((bool)GenerateReply("pet8", new { isPreload = true })["success"]);
        var slot = RoleManager.Ins.FindRole("pet8").roomer.transform.position;
        Player.Handle("DestoryRole {\"roleID\":\"pet8\"}");
        EngineLoop.RunFor(0.1f);
        Generate("pet9");
        var room = RoleManager.Ins.FindRole("pet9").roomer;
        Assert.Equal(slot, room.transform.position);
        ApplyPet("pet9", "dog_1.u3d");
        var pet = Pet("pet9");
        // The target sits opposite the pet start point relative to pet_pinker, with the role's
        // position in between.
        Vector3 target = room.pet_pinker.position - room.petStartPoint, role = room.role_pinker.position;
        Tap("pet9", target);
        Assert.True(EngineLoop.RunUntil(() => pet.animState == PetAnimState.Walk, 2));
        float nearest = float.MaxValue;
        // Records the nearest horizontal approach to the role on every frame until walking ends;
        // it must stay above 30.
        Assert.True(EngineLoop.RunUntil(() => { nearest = Math.Min(nearest, Flat(pet.transform.position, role)); return !pet.ai.isInWalking; }, 30));
        Assert.True(nearest > 30f, "came within " + nearest + " of the role");
        // Arrival counts within the AI's end-reached distance plus 0.5 of slack.
        Assert.True(Flat(pet.transform.position, target) <= pet.ai.endReachedDistance + 0.5f);
        var stop = pet.transform.position;
        // After stopping, the pet must not drift and must be idle.
        EngineLoop.RunFor(1f);
        Assert.Equal(stop, pet.transform.position);
        Assert.Equal(PetAnimState.Idle, pet.animState);
    }

    /// <summary>Boredom picks a walk or an idle action at random, after an idle time in real time. A random walk
    /// to a point the pet can't reach leaves it never bored again (PetBase.ApplyRandomWalk), so a new pet is tried.</summary>
    [Fact]
    public void IdleTime_ThePetWalksByItself()
    {
        Generate("pet4");
        PetBase pet = null;
        // Up to 8 fresh pets are tried. Boredom runs in real time, so a Stopwatch caps each try at
        // 3 seconds; the 100000 limit on RunUntil is only a backstop.
        for (int attempt = 0; attempt < 8 && (pet == null || !pet.ai.isInWalking); attempt++)
        {
            ApplyPet("pet4", "cat_1.u3d");
            pet = Pet("pet4");
            pet.boringTime = 0.2f;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            EngineLoop.RunUntil(() => pet.ai.isInWalking || watch.Elapsed.TotalSeconds > 3, 100000);
        }
        Assert.True(pet.ai.isInWalking);
        var destination = pet.ai.destination;
        // Boredom goes back up so no new walk replaces the destination being checked.
        pet.boringTime = 1000;
        Assert.True(EngineLoop.RunUntil(() => !pet.ai.isInWalking, 60));
        Assert.True(Flat(pet.transform.position, destination) <= pet.ai.endReachedDistance + 0.5f);
    }

    [Fact]
    public void TapOnThePet_TheHostGetsAPetClick_AndTheActionHoldsOffWalks()
    {
        Generate("pet5");
        ApplyPet("pet5", "dog_1.u3d");
        var pet = Pet("pet5");
        var start = pet.transform.position;
        // Only output printed after this count is searched for the click message.
        int from = Session.LineCount;
        // Tapping 15 units above the pet's origin aims at its body rather than the floor.
        Tap("pet5", start + Vector3.up * 15);
        Assert.True(EngineLoop.RunUntil(() => Session.Printed("OnClickUnity", from) >= 0, 2));
        string line;
        // The output list is locked while read, as it is shared with whatever appends to it.
        lock (UnityBridge.lines) line = UnityBridge.lines[Session.Printed("OnClickUnity", from)];
        var msg = JObject.Parse(line.Substring("OnClickUnity ".Length));
        Assert.Equal("Pet", (string)msg["clickID"]);
        Assert.Equal("pet5", (string)msg["roleID"]);
        Assert.Equal("/pet/dog/dog_1.u3d", (string)msg["relativePath"]);
        Assert.Equal(PetAnimState.CustomAnim, pet.animState);

        var room = RoleManager.Ins.FindRole("pet5").roomer;
        // During the custom action a floor tap must not start a walk, so the pet stays at its
        // start.
        Tap("pet5", room.pet_pinker.position - room.petStartPoint);
        EngineLoop.RunFor(0.5f);
        Assert.Equal(start, pet.transform.position);
    }

    [Fact]
    public void TapOnTheFloorBesideThePet_CountsAsATapOnIt()
    {
        Generate("pet6");
        ApplyPet("pet6", "dog_1.u3d");
        var pet = Pet("pet6");
        var start = pet.transform.position;
        int from = Session.LineCount;
        // A floor point 25 units to the side still counts as a tap on the pet: the click is
        // printed and the pet does not walk.
        Tap("pet6", start + new Vector3(-25, 0, 0));
        EngineLoop.RunFor(0.5f);
        Assert.True(Session.Printed("OnClickUnity", from) >= 0);
        Assert.Equal(start, pet.transform.position);
    }

    [Fact]
    public void HidingTheRole_RemovesItsPets()
    {
        Generate("pet7");
        ApplyPet("pet7", "dog_1.u3d");
        // Hiding removes the pet, and showing the role again does not bring it back.
        Assert.True((bool)Session.Call("HideRole", new { roleID = "pet7" })["success"]);
        EngineLoop.RunFor(0.1f);
        Assert.Null(Pet("pet7"));
        Assert.True((bool)Session.Call("ShowRole", new { roleID = "pet7", mode = "ElnoriaFacedrive" })["success"]);
        EngineLoop.RunFor(0.1f);
        Assert.Null(Pet("pet7"));
    }

    #endregion
}
