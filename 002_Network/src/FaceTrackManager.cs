/*
 * Owns every face tracker, keyed by "roleID_trackerType", and links them to roles found through
 * RoleManager. Start methods create or reuse a tracker as a component on a new child of a shared
 * root GameObject. They then attach it to the role, start the role's tracking in the given mode
 * and switch the tracking channels on. Stop methods first close any open facetime panel, then
 * remove trackers from the dictionary, dispose them and detach them from their roles. Entries
 * whose value has become null are removed when a lookup comes across them.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class FaceTrackManager {
    /// <summary>
    /// Lock object used only for the first creation of the instance in Ins.
    /// </summary>
    readonly static object obj = new object();
    private static volatile FaceTrackManager _instance;
    /// <summary>
    /// Lazy singleton with double-checked locking. The volatile field lets later calls skip the
    /// lock, and the inner check stops two callers racing at once from building two managers. The
    /// first call also creates the "_FaceTrackRoot" GameObject that parents every tracker object.
    /// </summary>
    public static FaceTrackManager Ins {
        get {
            if (_instance == null) {
                lock (obj) {
                    if (_instance == null) {
                        _instance = new FaceTrackManager();

                        var go = new GameObject("_FaceTrackRoot");
                        _instance.trackersRoot = go.transform;
                    }
                }
            }
            return _instance;
        }
    }
    private FaceTrackManager() {

    }

    #region 变量

    private Transform trackersRoot;

    /// <summary>
    /// Keys come from GetTrackerID, so each role has at most one tracker per FaceTrackerType.
    /// </summary>
    Dictionary<string, FaceTrackerBase> faceTrackers = new Dictionary<string, FaceTrackerBase>();

    #endregion

    /// <summary>
    /// Uses the given string directly as the dictionary key. Returns false when it is absent, and
    /// removes the entry and returns false when its value is null.
    /// </summary>
    public bool ActiveFaceTracker(string roleID, bool enable, bool face, bool head, bool eyes) {
        if (!faceTrackers.ContainsKey(roleID))
            return false;
        var tracker = faceTrackers[roleID];
        if (tracker == null) {
            faceTrackers.Remove(roleID);
            return false;
        }
        // ToogleTrack has to run first, because switching tracking on sets all three channel flags
        // to true. The three calls after it then apply the requested face, head and eyes settings.
        tracker.ToogleTrack(enable);
        tracker.ToogleFaceTrack(face);
        tracker.ToogleHeadTrack(head);
        tracker.ToogleEyesTrack(eyes);
        return true;
    }
    public bool ActiveFaceTracker(FaceTrackerBase tracker, bool enable, bool face, bool head, bool eyes) {
        if (tracker == null) return false;
        tracker.ToogleTrack(enable);
        tracker.ToogleFaceTrack(face);
        tracker.ToogleHeadTrack(head);
        tracker.ToogleEyesTrack(eyes);
        return true;
    }

    #region role
    //开始role追踪
    public void StartRoleFaceTracker(string roleID, BSGeneratorMode mode, FaceTrackerType type, bool face, bool head, bool eyes) {
        // Creates or reuses the tracker for this role and type and attaches it. Channels are
        // switched on only if the role starts tracking in the given BSGeneratorMode; otherwise an
        // error is logged.
        var role = RoleManager.Ins.FindRole(roleID);
        if (role == null) {
            DebugE.LogError("StartRoleFaceTracker: cant find this role");
            return;
        }
        var tracker = GenerateOneFaceTracker(type, roleID);
        role.AttachFaceTracker(tracker);
        if (role.StartFaceTracker(mode)){
            ActiveFaceTracker(tracker, true, face, head, eyes);
        }
        else {
            DebugE.LogError("追踪开启失败:"+roleID+" "+mode);
        }
    }
    public void StopRoleFaceTracker(string roleID) {
        // Any open facetime session is ended first, even when the role lookup below fails.
        ExitLiveFaceTracker();

        var role = RoleManager.Ins.FindRole(roleID);
        if (role == null) {
            DebugE.LogError("StartRoleFaceTracker: cant find this role");
            return;
        }
        // Disposes every tracker whose key starts with this role ID followed by an underscore.
        RemoveFaceTrackerAndDispose(roleID);

        role.UnattachFaceTracker();

    }
    public void StopRoleFaceTracker(FaceTrackerType trackerType) {
        ExitLiveFaceTracker();
        List<string> trackerIDs = new List<string>();
        // Keys are only collected here and removed after the loop, because removing from a
        // Dictionary while enumerating it throws.
        foreach (var tracker in faceTrackers) {
            if(tracker.Value.trackerType == trackerType) {
                // Trackers whose role ID is empty or whose role cannot be found stay registered.
                var roleID = GetRoleIDOfTracker(tracker.Value);
                if(!string.IsNullOrEmpty(roleID)){
                    var role = RoleManager.Ins.FindRole(roleID);
                    if (role != null) {
                        trackerIDs.Add(tracker.Key);
                        tracker.Value.Dispose();
                        role.UnattachFaceTracker();
                    }
                }
            }
        }
        for (int i = 0; i < trackerIDs.Count; i++) {
            faceTrackers.Remove(trackerIDs[i]);
        }
    }
    public void StopRoleFaceTrackerAll() {
        ExitLiveFaceTracker();
        // Removes trackers for every role RoleManager returns. Roles that have no trackers produce
        // an empty list and are skipped.
        List<Role> roles = RoleManager.Ins.GetAllRole();

        for (int i = 0; i < roles.Count; i++) {
            RemoveFaceTrackerAndDispose(roles[i].roleID);
            roles[i].UnattachFaceTracker();
        }
    }

    #endregion

    #region live
    //开始role追踪
    public void StartRoleLiveFaceTracker(string roleID, BSGeneratorMode mode, FaceTrackerType type, bool face, bool head, bool eyes) {
        // roleA is the current role and roleB the target. The facetime panel opens with both
        // before the target's tracker is created.
        var roleA = RoleManager.Ins.currentRole;
        var roleB = RoleManager.Ins.FindRole(roleID);
        if (roleB == null) {
            DebugE.LogError("StartRoleLiveFaceTracker: cant find this role");
            return;
        }
        // The tracker is created and started only after roleB has switched to live mode.
        if(roleB.SwitchModeOfLive()){
            UIManager.Ins.ShowPanel("FacetimePanel").GetComponent<FacetimePanel>().StartFacetime(roleA, roleB);
            var tracker = GenerateOneFaceTracker(type, roleID);
            roleB.AttachFaceTracker(tracker);
            if (roleB.StartFaceTracker(mode)) {
                ActiveFaceTracker(tracker, true, face, head, eyes);
            }
            else {
                DebugE.LogError("追踪开启失败:" + roleID + " " + mode);
            }
        }
        else {
            DebugE.LogError("SwitchModeOfLive失败:" + roleID + " " + mode);
        }
    }
    public void ExitLiveFaceTracker() {
        // Does nothing when no FacetimePanel is open, so the stop methods can call it every time.
        var obj = UIManager.Ins.FindPanel("FacetimePanel");
        if (obj == null) return ;
        var panel = obj.GetComponent<FacetimePanel>();
        if (panel == null) {
            return;
        }
        panel.ExitFacetime();
    }
    #endregion

    #region 获取

    public List<FaceTrackerBase> GetFaceTrackers(string roleID) {
        List<FaceTrackerBase> ret = new List<FaceTrackerBase>();
        foreach(var item in faceTrackers) {
            // Prefix match on "roleID_". For role "hero", "hero_ARKit" matches and "heroine_ARKit"
            // does not.
            if (item.Key.StartsWith(roleID + "_")) {
                ret.Add(item.Value);
            }
        }
        return ret;
    }
    public FaceTrackerBase GetFaceTracker(string roleID, FaceTrackerType trackerType) {
        string trackerID = GetTrackerID(roleID, trackerType);
        // A null ID means the role ID was empty or the type was Unknown.
        if (string.IsNullOrEmpty(trackerID)) return null;
        if (faceTrackers.ContainsKey(trackerID)) {
            if (faceTrackers[trackerID] == null) {
                faceTrackers.Remove(trackerID);
                return null;
            }
            return faceTrackers[trackerID];
        }
        else {
            return null;
        }
    }
    #endregion

    #region 生成移除
    private FaceTrackerBase GenerateOneFaceTracker(FaceTrackerType trackerType, string roleID) {
        string trackerID = GetTrackerID(roleID, trackerType);
        // Returns null for an empty role ID or an Unknown type, since GetTrackerID gives no ID for
        // either.
        if (string.IsNullOrEmpty(trackerID) || trackerType == FaceTrackerType.Unknown) return null;
        // An existing tracker is returned as it is, without a new Init, so repeated starts for the
        // same role and type share one tracker.
        if (faceTrackers.ContainsKey(trackerID)) {
            if (faceTrackers[trackerID] != null) {
                return faceTrackers[trackerID];
            }
            else {
                faceTrackers.Remove(trackerID);
            }
        }
        // The GameObject is named after the tracker ID and placed under the shared root.
        var trackerGo = new GameObject(trackerID);
        UnitySE.SetParentOnly(trackerGo, this.trackersRoot);
        FaceTrackerBase trackerBase = null;

        switch (trackerType) {
            case FaceTrackerType.ElnoriaOfUnity:
                trackerBase = trackerGo.AddComponent<UnityFaceTracker>();
                break;
            case FaceTrackerType.ElnoriaOfAndroid:
                trackerBase = trackerGo.AddComponent<AndroidFaceTracker>();
                break;
            case FaceTrackerType.ElnoriaOfiOS:
                trackerBase = trackerGo.AddComponent<IOSFaceTracker>();
                break;
            case FaceTrackerType.ARKit:
                trackerBase = trackerGo.AddComponent<ARKitFaceTracker>();
                break;
            // Any other type falls back to UnityFaceTracker.
            default:
                trackerBase = trackerGo.AddComponent<UnityFaceTracker>();
                break;
        }
        // Init runs before registration, so the tracker's ID, type and role ID are already set
        // when it is stored.
        trackerBase.Init(trackerType, trackerID);
        faceTrackers.Add(trackerID, trackerBase);
        return trackerBase;
    }
    public void RemoveFaceTrackerAndDispose(string roleID) {
        // GetFaceTrackers returns a new list, so the dictionary can change while this loop walks
        // it. The list is never null.
        var trackers = GetFaceTrackers(roleID);
        if (trackers == null) {
            return;
        }
        for (int i = 0; i < trackers.Count; i++) {
            RemoveFaceTrackerAndDispose(trackers[i]);
        }
    }
    private void RemoveFaceTrackerAndDispose(string roleID, FaceTrackerType trackerType) {
        var tracker = GetFaceTracker(roleID, trackerType);
        RemoveFaceTrackerAndDispose(tracker);
    }
    public void RemoveFaceTrackerAndDispose(FaceTrackerBase tracker) {
        if (tracker == null) return;
        // The entry is removed from the dictionary before Dispose destroys the tracker's
        // GameObject.
        faceTrackers.Remove(tracker.trackerID);
        tracker.Dispose();
    }
    #endregion

    #region 工具
    private string GetTrackerID(string roleID, FaceTrackerType trackerType) {
        if (string.IsNullOrEmpty(roleID))
            return null;
        if (trackerType == FaceTrackerType.Unknown)
            return null;
        // Example: role "hero" with type ARKit gives "hero_ARKit", since enum values format as
        // their names.
        return string.Format("{0}_{1}", roleID, trackerType);
    }

    private string GetRoleIDOfTracker(FaceTrackerBase tracker) {
        if (tracker == null) return null;
        // Returns only the text before the first underscore, so "hero_ARKit" gives "hero".
        string[] arr = tracker.trackerID.Split('_');
        if (arr == null || arr.Length < 1) return null;
        return arr[0];
    }
    #endregion
}
