/*
 * Draws a debug panel with IMGUI on every OnGUI pass, as horizontal rows of buttons. One row
 * switches the current role's mode, one per BSGeneratorMode before END. Another runs a
 * NativeAction on it. A third lists role ids taken from the subfolder names of
 * RoleConfigLoader.ConfigDataBasePath, and each button builds an InitRoleData and hands it to
 * RoleManager. CreateAnimationGIFData_APIDebug holds inspector values that are turned into a
 * CreateAnimationGIFMsg.
 */
using UnityEngine;
using BraneRex;
using BraneRex.IO;
using System.Collections.Generic;
using NativeConnect;

public class APIDebug : MonoBehaviour
{
    #region CreateRole
    /// <summary>
    /// Starts empty, so no role list is drawn until Refresh is pressed.
    /// </summary>
    private List<string> roleIDList = new List<string>();
    /// <summary>
    /// Kept between passes because BeginScrollView returns the updated position, which must be fed
    /// back in next time.
    /// </summary>
    private Vector2 scrollPos_CreateRole;
    /// <summary>
    /// These two public fields are set in the inspector and used for every role created from the
    /// list.
    /// </summary>
    public BSGeneratorMode mode_CreateRole;
    public FaceTrackerType trackerType_CreateRole;
    #endregion

    #region GIF
    public CreateAnimationGIFData_APIDebug gifData;
    #endregion

    /// <summary>
    /// Unity may call this several times per frame, once per GUI event, so each row is rebuilt on
    /// every call; the rows stack top to bottom in this call order.
    /// </summary>
    private void OnGUI()
    {
        GUI_SwitchMode();
        GUI_DoAction();
        GUI_CreateRole();
    }

    private void GUI_SwitchMode()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("SwitchMode: ");
        // END is a count sentinel, so every mode before it gets a button.
        for (int i = 0; i < (int)BSGeneratorMode.END; i++)
        {
            BSGeneratorMode mode = (BSGeneratorMode)i;
            if (GUILayout.Button(mode.convertToString()))
            {
                // Acts on whatever role RoleManager holds as current at the moment of the click.
                RoleManager.Ins.currentRole.SwitchModeAndActive(mode);
            }
        }
        GUILayout.EndHorizontal();
    }

    private void GUI_DoAction()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("DoAction: ");
        for (int i = 0; i < (int)NativeAction.END; i++)
        {
            NativeAction mode = (NativeAction)i;
            if (GUILayout.Button(mode.convertToString()))
            {
                RoleManager.Ins.currentRole.DoCustomAction(mode);
            }
        }
        GUILayout.EndHorizontal();
    }

    private void GUI_CreateRole()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("CreateRole: ");
        if (GUILayout.Button("Refresh"))
        {
            // GetAllSubdirectoryName gives sorted names, and an empty list rather than null when
            // the folder is missing, so the Count check below is always safe.
            roleIDList = FileExpansion.GetAllSubdirectoryName(RoleConfigLoader.ConfigDataBasePath);
        }
        if (GUILayout.Button("Clear"))
        {
            // Clear empties the list and also removes every role from RoleManager, passing true.
            roleIDList = new List<string>();
            RoleManager.Ins.RemoveAllRole(true);
        }

        // BeginScrollView and EndScrollView are both inside this branch, so they stay paired when
        // the list is empty.
        if (roleIDList.Count > 0)
        {
            scrollPos_CreateRole = GUILayout.BeginScrollView(scrollPos_CreateRole);
            for (int i = 0; i < roleIDList.Count; i++)
            {
                string roleID = roleIDList[i];
                if (GUILayout.Button(roleID))
                {
                    // A fresh request per click; the constructor derives mirror from the tracker
                    // type, so ARKit gives a mirrored role.
                    var data = new InitRoleData(roleID, mode_CreateRole, trackerType_CreateRole);
                    data.needRotate = true;
                    // An empty callback, so the load result is ignored here.
                    data.initCallback = (suc) => { };
                    RoleManager.Ins.GenerateRole(data);
                }
            }
            GUILayout.EndScrollView();
        }

        GUILayout.EndHorizontal();
    }

    private void GUI_GIF()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("Gif: ");
        if (GUILayout.Button("Start"))
        {
            // The message comes from the inspector values in gifData; failures log the error,
            // success logs both returned paths.
            RoleManager.Ins.currentRole.CreateAnimationGIF(gifData.GetGifMsg(),
                (error) =>
                {
                    DebugE.LogError("CreateAnimationGIF Error: " + error);
                },
                (path1, path2) =>
                {
                    DebugE.LogError("CreateAnimationGIF path1: " + path1);
                    DebugE.LogError("CreateAnimationGIF path2: " + path2);
                });
        }

        GUILayout.EndHorizontal();
    }
}

[System.Serializable]
public class CreateAnimationGIFData_APIDebug
{
    public string roleID;
    public BSGeneratorMode mode;
    public AnimType type;
    public int ID;
    public string recordingDirectory;
    public string recordingFilename;
    public int width;
    public int height;
    public bool roleIsShow;

    /// <summary>
    /// Copies each field one to one except recordingDirectory, which is joined to
    /// Application.persistentDataPath by plain concatenation.
    /// </summary>
    public CreateAnimationGIFMsg GetGifMsg()
    {
        return new CreateAnimationGIFMsg
        {
            roleID = this.roleID,
            mode = this.mode,
            type = this.type,
            ID = this.ID,
            recordingDirectory = Application.persistentDataPath + this.recordingDirectory,
            recordingFilename = this.recordingFilename,
            width = this.width,
            height = this.height,
            roleIsShow = this.roleIsShow
        };
    }
}

/// <summary>
/// Adds nothing to NativeAPIDebug.
/// </summary>
public class AndroidAPIDebug : NativeAPIDebug
{

}
