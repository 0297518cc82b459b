/*
 * Debug grid with one button per role folder under ConfigData. Clicking a button regenerates that
 * role through RoleManager, with rotation on and the Android face tracker.
 */
using System.Collections.Generic;
using UnityEngine;
using BraneRex.IO;
using BraneRex.AB;

public class GenerateRole_Debug : MonoBehaviour
{
    private int maxLines = 4;
    private string[] roleIDs;
    private Vector2 scrollPos;
    private void OnGUI()
    {
        // The first frame only loads the IDs and draws nothing.
        if (roleIDs == null)
        {
            CheckRoleIDs();
            return;
        }
        GUI.skin = GameMain.Ins.guiSKin;

        if (GUILayout.Button("CheckRoleIDs"))
        {
            CheckRoleIDs();
            return;
        }

        scrollPos = GUILayout.BeginScrollView(scrollPos);
        GUILayout.BeginHorizontal();
        for (int i = 0; i < roleIDs.Length; i++)
        {
            if (GUILayout.Button(roleIDs[i]))
            {
                GeneraterRole(roleIDs[i]);
            }

            // Starts a new row after every fourth button: 10 IDs give rows of 4, 4 and 2.
            if (i % maxLines == maxLines - 1)
            {
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
            }
        }

        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
    }

    private void GeneraterRole(string roleID)
    {
        var roleData = new InitRoleData(roleID, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfAndroid);
        roleData.needRotate = true;
        roleData.initCallback = (suc) => { };
        RoleManager.Ins.GenerateRole(roleData);
    }

    private void CheckRoleIDs()
    {
        // The IDs are the subfolder names of ConfigData, which sits beside the local asset bundle
        // folder.
        List<string> ids = FileExpansion.GetAllSubdirectoryName(AssetBundleManager.Ins.localSDABPath + "/../ConfigData/");
        roleIDs = ids.ToArray();
    }
}
