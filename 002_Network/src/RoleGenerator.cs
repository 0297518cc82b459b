/*
 * Keeps role presenters in a dictionary keyed by role ID. It builds them asynchronously from a
 * base prefab or reinitializes an existing one, and shows or hides them by moving them between the
 * room's visible and invisible role parents. One role is tracked as current, plus the roles in
 * live and gif use; SwitchRole hides the previous current role before showing another. A separate
 * multi-copy mode clones a stored role under a given parent, each copy playing its own animation
 * index, until ExitTPT destroys the clones. InitData must be called first, as most paths use the
 * stored room controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RoleGenerator : MonoBehaviour
{
    private RoomController roomer;
    /// <summary>
    /// Visibility and mode the gif role had before ActiveRoleForGif, used by DisactiveRoleForGif.
    /// </summary>
    private bool lastGifRoleIsShow;
    public RolePresenter currentRolePresenter { get; private set; }
    public RolePresenter currentLiveRolePresenter { get; private set; }
    public RolePresenter currentGifRolePresenter { get; private set; }
    public Dictionary<string, RolePresenter> rolePresenters { get; private set; } = new Dictionary<string, RolePresenter>();
    /// <summary>
    /// Clones made by GeneratorTPTRoleAsync; they are never entered in rolePresenters, so lookups
    /// don't find them and only ExitTPT destroys them.
    /// </summary>
    public List<RolePresenter> tptRoles { get; private set; } = new List<RolePresenter>();
    private BSGeneratorMode lastGifRoleMode = BSGeneratorMode.END;
    /// <summary>
    /// Static, so one lock is shared by every RoleGenerator; it guards changes to rolePresenters.
    /// </summary>
    private static readonly object obj = new object();

    public void InitData(RoomController _roomer)
    {
        roomer = _roomer;
        ClearOldRole();
    }

    /// <summary>
    /// Reuses the stored presenter for the ID unless data.resetAll is set, in which case
    /// CanReuseRole has already destroyed it. A new result becomes current only when no current
    /// role exists, so later roles load but stay hidden until switched to. The callback receives
    /// null on failure.
    /// </summary>
    public IEnumerator GeneratorRoleAsync(Role role, InitRoleData data, Action<RolePresenter> callback)
    {
        RolePresenter rolePresenter = null;

        if (CanReuseRole(data))
        {
            yield return StartCoroutine(ReuseRole(role, data, (roleP) =>
            {
                rolePresenter = roleP;
            }));
        }
        else
        {
            yield return StartCoroutine(CreateRole(role, data, (roleP) =>
            {
                rolePresenter = roleP;
            }));
        }
        
        if (rolePresenter == null)
        {
            DebugE.LogError("GeneratorRoleAsync Error");
        }
        else if (currentRolePresenter == null)
        {
            currentRolePresenter = rolePresenter;
        }
        callback?.Invoke(rolePresenter);
    }
    
    /// <summary>
    /// The first entry of tptIndexs drives the stored role, and each further entry drives a clone
    /// of its GameObject under pinker. Every animation callback bumps index, whether it succeeded
    /// or not, and the method waits for all of them. For {3,5,7}, the role plays 3, two clones play
    /// 5 and 7, and the wait ends after three callbacks. One failure makes the result false.
    /// </summary>
    public IEnumerator GeneratorTPTRoleAsync(string roleID, OneAnimPart animPart, int[] tptIndexs, Transform pinker, Action<bool> callback)
    {
        // Clones from a previous run are destroyed first so copies don't pile up.
        ExitTPT();

        //先实例化本体，确保能急速返回
        var selfRole = FindRolePresenter(roleID);
        if (selfRole == null)
        {
            DebugE.LogError("GeneratorTPTRoleAsync selfRole 还未加载:" + roleID);
            callback?.Invoke(false);
            yield break;
        }

        if (!selfRole.SetActiveAndMove(true, BSGeneratorMode.ElnoriaFacedrive, pinker))
        {
            DebugE.LogError("GeneratorTPTRoleAsync selfRole 切换失败:" + roleID);
            callback?.Invoke(false);
            yield break;
        }

        selfRole.SwitchRoleAnimationMode(RoleAnimationMode.CustomAnimtion, false);
        int index = 0;
        bool hasError = false;
        selfRole.roleAnimator.SwitchCustomTPTAnimMode(animPart, tptIndexs[0], (suc) =>
        {
            if (!suc)
            {
                hasError = true;
                DebugE.LogError("GeneratorTPTRoleAsync selfRole 切换失败:" + roleID);
            }
            index++;
        });

        //实例化分身
        for (int i = 1; i < tptIndexs.Length; i++)
        {
            // A loop-local copy, so each callback logs its own index.
            int tptIndexID = tptIndexs[i];
            var dupRole = UnityEngine.Object.Instantiate(selfRole.gameObject).GetComponent<RolePresenter>();
            dupRole.gameObject.SetParentForce(pinker);
            tptRoles.Add(dupRole);
            dupRole.InitData();
            dupRole.roleAnimator.SwitchCustomTPTAnimMode(animPart, tptIndexID, (suc) =>
            {
                if (!suc)
                {
                    hasError = true;
                    DebugE.LogError("GeneratorTPTRoleAsync selfRole 切换失败:" + roleID + " " + tptIndexID);
                }
                index++;
            });
        }
        yield return new WaitUntil(() => { return index == tptIndexs.Length; });
        callback?.Invoke(!hasError);
    }

    /// <summary>
    /// Calls DestoryComponent on each clone, replaces the list and has the room resize its wall.
    /// </summary>
    public void ExitTPT()
    {
        if (tptRoles == null) return;
        for(int i=0;i< tptRoles.Count;i++)
        {
            tptRoles[i].DestoryComponent();
        }
        tptRoles = new List<RolePresenter>();

        roomer.AutoResizeWall();
    }

    /// <summary>
    /// HasRole first prunes entries whose objects were destroyed, so a destroyed presenter yields
    /// null.
    /// </summary>
    public RolePresenter FindRolePresenter(string roleID)
    {
        if (HasRole(roleID))
            return rolePresenters[roleID];
        else
            return null;
    }

    public void DestoryRolePresenter(string roleID)
    {
        RemoveRolePresenter(roleID);
    }

    public void DestoryAllRolePresenter()
    {
        RemoveAllRolePresenter();
    }
    
    /// <summary>
    /// With no current role, it takes the first non-null value the dictionary enumeration yields.
    /// It then reactivates that role with its last recorded animation mode and generator mode END.
    /// </summary>
    public bool ActiveCurrentRole()
    {
        if (rolePresenters.Count == 0) return false;

        if (currentRolePresenter == null)
        {
            foreach (var item in rolePresenters)
            {
                if (item.Value != null)
                {
                    currentRolePresenter = item.Value;
                    break;
                }
            }
        }

        if (currentRolePresenter == null) return false;

        return SwitchRole(currentRolePresenter, currentRolePresenter.roleAnimator.lastRecordeAnimMode);
    }

    public bool ActiveCurrentRole(BSGeneratorMode mode)
    {
        if (currentRolePresenter == null) return false;

        return ActiveRole(currentRolePresenter.roleID, mode);
    }

    public bool ActiveRole(string roleID, BSGeneratorMode mode, Action<bool> callback = null)
    {
        var roleP = FindRolePresenter(roleID);
        RoleAnimationMode animMode;
        if (roleP == null)
        {
            callback?.Invoke(false);
            return false;
        }

        switch (mode)
        {
            case BSGeneratorMode.ElnoriaFacepup:
                animMode = RoleAnimationMode.Faceup;
                break;
            case BSGeneratorMode.ElnoriaFacedrive:
            case BSGeneratorMode.Normal:
            // Facedrive, Normal and Gif share the same animation mode. Any other generator mode is
            // rejected through the callback.
            case BSGeneratorMode.Gif:
                animMode = RoleAnimationMode.Normal;
                break;
            default:
                callback?.Invoke(false);
                return false;
        }

        return SwitchRole(roleP, animMode, mode, callback);
    }
    
    /// <summary>
    /// Shows the current role with face tracking in ElnoriaFacedrive mode and remembers it as the
    /// live role, so DisactiveLiveMode can turn off its live state even after the current role
    /// changes.
    /// </summary>
    public bool ActiveLiveMode()
    {
        if (currentRolePresenter == null) return false;
        
        if (SwitchRole(currentRolePresenter, RoleAnimationMode.Facetrack, BSGeneratorMode.ElnoriaFacedrive))
        {
            currentLiveRolePresenter = currentRolePresenter;
            currentRolePresenter.ActiveLiveMode(true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Moves the role under the invisible parent; currentRolePresenter is left unchanged.
    /// </summary>
    public void DisActiveRole(string roleID)
    {
        var roleP = FindRolePresenter(roleID);
        if (roleP == null) return;
        SetRoleActive(roleP,
            false,
            BSGeneratorMode.END);
    }

    public void DisactiveLiveMode()
    {
        if (currentLiveRolePresenter == null) return;
        currentLiveRolePresenter.ActiveLiveMode(false);
        currentLiveRolePresenter = null;
    }

    public void DisActiveAllRole()
    {
        if (rolePresenters == null) return;
        ClearNullRole();
        foreach (var item in rolePresenters)
        {
            SetRoleActive(item.Value,
                false,
                BSGeneratorMode.END);
        }
    }

    /// <summary>
    /// Records the role's visibility and mode before the gif switch so DisactiveRoleForGif can
    /// restore them.
    /// </summary>
    public RolePresenter ActiveRoleForGif(string roleID)
    {
        var roleP = FindRolePresenter(roleID);
        if (roleP == null) return null;
        
        lastGifRoleIsShow = roleP.isVisible;
        lastGifRoleMode   = roleP.mode;
        currentGifRolePresenter = roleP;
        roleP.SwitchModeForGif(BSGeneratorMode.ElnoriaFacedrive);
        return roleP;
    }

    /// <summary>
    /// Only a role that was hidden before is hidden again, with its earlier mode; a role that was
    /// visible stays as the gif switch left it.
    /// </summary>
    public void DisactiveRoleForGif()
    {
        if (currentGifRolePresenter == null) return;

        if (!lastGifRoleIsShow)
        {
            currentGifRolePresenter.SetActive(false, lastGifRoleMode);
        }
        currentGifRolePresenter = null;
    }

    /// <summary>
    /// Waits on the prefab callback, registers the presenter under the role ID before initializing
    /// it and parents it under the invisible parent, so it starts hidden. It then runs the two
    /// InitRole steps; the second reports success asynchronously. Each failure path gives the
    /// callback null and calls data.LoadFinish with false; on success, only the callback runs here.
    /// </summary>
    private IEnumerator CreateRole(Role role, InitRoleData data, Action<RolePresenter> callback)
    {
        GameObject roleGameObj = null;
        bool done = false;
        AssetsManager.Ins.GetBaseRolePrefab(data.isMale, (obj) => 
        {
            roleGameObj = obj;
            done        = true;
        });
        yield return new WaitUntil(() => 
        {
            return done;
        });
        if (roleGameObj == null)
        {
            callback?.Invoke(null);
            data.LoadFinish(false, "基础角色prefab丢失");
            yield break;
        }
        data.roleGameObj = roleGameObj;
        var thisRolePresent = roleGameObj.GetComponent<RolePresenter>();
        data.rolePresenter = thisRolePresent;
        AddRolePresenter(data.roleID, thisRolePresent);
        roleGameObj.name = data.roleID;
        roleGameObj.transform.SetLayer(9, true);
        roleGameObj.SetParentForce(roomer.role_pinker_invisible);
        thisRolePresent.InitData();
        thisRolePresent.InitRole(role);
        bool initDone = false;
        bool initSuc  = false;
        var theInitData = new InitRolePresenterData(
            role,
            data);
        thisRolePresent.InitRole(theInitData, (suc) =>
        {
            initSuc = suc;
            initDone = true;
        });
        yield return new WaitUntil(() => { return initDone; });
        if (!initSuc)
        {
            thisRolePresent.DestoryComponent();
            callback?.Invoke(null);
            data.LoadFinish(false);
            yield break;
        }
        callback?.Invoke(thisRolePresent);
    }

    /// <summary>
    /// Same initialization as CreateRole without loading a prefab. It indexes rolePresenters
    /// directly, relying on CanReuseRole having confirmed the key.
    /// </summary>
    private IEnumerator ReuseRole(Role role, InitRoleData data, Action<RolePresenter> callback)
    {
        var thisRolePresent = rolePresenters[data.roleID];
        thisRolePresent.InitRole(role);
        bool initDone = false;
        bool initSuc  = false;
        var theInitData = new InitRolePresenterData(
                        role,
                        data);
        thisRolePresent.InitRole(theInitData, (suc)=> 
        {
            initSuc  = suc;
            initDone = true;
        });
        yield return new WaitUntil(() => { return initDone; });
        if (!initSuc)
        {
            thisRolePresent.DestoryComponent();
            callback?.Invoke(null);
            data.LoadFinish(false);
            yield break;
        }
        callback?.Invoke(thisRolePresent);
    }

    /// <summary>
    /// Side effect: with resetAll set, the stored presenter is destroyed and removed, so the caller
    /// builds a fresh one.
    /// </summary>
    private bool CanReuseRole(InitRoleData data)
    {
        if (!HasRole(data.roleID)) return false;
        if (data.resetAll)
        {
            RemoveRolePresenter(data.roleID);
            return false;
        }
        return true;
    }

    /// <summary>
    /// A presenter missing from the dictionary is refused, while null is allowed and means hide the
    /// current role. Example: with A current, switching to B hides A with END, makes B current,
    /// shows B with activeMode and sets its animation mode. Switching to A while A is current only
    /// shows A again.
    /// </summary>
    private bool SwitchRole(RolePresenter rolePresenter, RoleAnimationMode animationMode, BSGeneratorMode activeMode = BSGeneratorMode.END, Action<bool> callback = null)
    {
        if (rolePresenter != null && !HasRole(rolePresenter))
        {
            callback?.Invoke(false);
            return false;
        }
        if (rolePresenter != currentRolePresenter)
        {
            // When switching to a different role, the callback reports the activation of the new
            // role, or the deactivation of the old one when no new role is given.
            SetRoleActive(currentRolePresenter, false, BSGeneratorMode.END, rolePresenter == null ? callback : null);
            currentRolePresenter = rolePresenter;
        }

        if (rolePresenter != null)
        {
            SetRoleActive(rolePresenter, true, activeMode, callback);

            rolePresenter.SwitchRoleAnimationMode(animationMode);
        }

        return true;
    }

    /// <summary>
    /// Showing moves the role under role_pinker with the given mode; hiding moves it under
    /// role_pinker_invisible. A null role fails through the callback.
    /// </summary>
    private bool SetRoleActive(RolePresenter rolePresenter, bool active, BSGeneratorMode activeMode = BSGeneratorMode.END, Action<bool> callback = null)
    {
        if (rolePresenter == null)
        {
            callback?.Invoke(false);
            return false;
        }

        if (active)
        {
            rolePresenter.SetActiveAndMove(true, activeMode, roomer.role_pinker, callback);
        }
        else
        {
            rolePresenter.SetActiveAndMove(false, activeMode, roomer.role_pinker_invisible, callback);
        }

        return true;
    }

    /// <summary>
    /// Destroys each stored presenter and swaps in a new empty dictionary rather than clearing the
    /// old one.
    /// </summary>
    private void RemoveAllRolePresenter()
    {
        lock (obj)
        {
            foreach (var item in rolePresenters)
            {
                var rolePresenter = item.Value;
                if (rolePresenter != null)
                {
                    rolePresenter.DestoryComponent();
                }
            }
            rolePresenters = new Dictionary<string, RolePresenter>();
        }
    }

    private void RemoveRolePresenter(string roleID)
    {
        if (string.IsNullOrEmpty(roleID)) return;
        lock (obj)
        {
            if (!rolePresenters.ContainsKey(roleID)) return;
            var rolePresenter = rolePresenters[roleID];
            if (rolePresenter != null)
            {
                rolePresenter.DestoryComponent();
            }
            rolePresenters.Remove(roleID);
        }
    }

    /// <summary>
    /// Null presenters and empty IDs are ignored; for a duplicate ID, the stored presenter is
    /// destroyed before the new one replaces it.
    /// </summary>
    private void AddRolePresenter(string roleID, RolePresenter rolePresenter)
    {
        if (rolePresenter == null || string.IsNullOrEmpty(roleID))
            return;

        lock (obj)
        {
            if (rolePresenters.ContainsKey(roleID))
            {
                var oldRolePreset = rolePresenters[roleID];
                if (oldRolePreset != null)
                {
                    oldRolePreset.DestoryComponent();
                }
                rolePresenters.Remove(roleID);
            }
            rolePresenters.Add(roleID,rolePresenter);
        }
    }

    private bool HasRole(string roleID)
    {
        if (string.IsNullOrEmpty(roleID)) return false;
        this.ClearNullRole();
        return rolePresenters.ContainsKey(roleID);
    }

    private bool HasRole(RolePresenter rolePresenter)
    {
        if (rolePresenter == null) return false;
        this.ClearNullRole();
        return rolePresenters.ContainsValue(rolePresenter);
    }

    /// <summary>
    /// Destroyed Unity objects compare equal to null, so this drops entries whose presenters were
    /// destroyed elsewhere. Keys are gathered first because removing from a dictionary while
    /// enumerating it throws.
    /// </summary>
    public void ClearNullRole()
    {
        if (rolePresenters == null)
        {
            rolePresenters = new Dictionary<string, RolePresenter>();
            return;
        }

        lock (obj)
        {
            var removeKeysl = new List<string>();
            foreach (var item in rolePresenters)
            {
                if (item.Value == null)
                {
                    removeKeysl.Add(item.Key);
                }
            }
            for(int i=0;i< removeKeysl.Count;i++)
            {
                rolePresenters.Remove(removeKeysl[i]);
            }
        }
    }

    /// <summary>
    /// The parameterless GetComponentsInChildren skips inactive objects, so only presenters on
    /// active objects under either parent are destroyed.
    /// </summary>
    private void ClearOldRole()
    {
        var roleP = roomer.role_pinker.GetComponentsInChildren<RolePresenter>();
        if (roleP != null)
        {
            for (int i=0;i< roleP.Length;i++)
            {
                Destroy(roleP[i].gameObject);
            }
        }
        roleP = roomer.role_pinker_invisible.GetComponentsInChildren<RolePresenter>();
        if (roleP != null)
        {
            for (int i = 0; i < roleP.Length; i++)
            {
                Destroy(roleP[i].gameObject);
            }
        }
    }
}
