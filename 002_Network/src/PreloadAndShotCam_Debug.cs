/*
 * Debug button that generates the role named by preloadRoleID. Once its init callback fires,
 * CameraManager shoots it into a Debug folder under persistent data, with the shot named by the
 * current date string.
 */
using UnityEngine;

public class PreloadAndShotCam_Debug : MonoBehaviour
{
    public string preloadRoleID;
    private void OnGUI()
    {
        if (GUILayout.Button("Preload And Shot"))
        {
            Preload();
        }
    }

    private void Preload()
    {
        DebugE.LogError("Preload");
        InitRoleData initRoleData = new InitRoleData(preloadRoleID, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfUnity, true);
        // Shoots whether or not generation succeeded.
        initRoleData.initCallback = (suc) =>
        {
            ShotCam();
        };
        RoleManager.Ins.GenerateRole(initRoleData);
    }
    
    private void ShotCam()
    {
        DebugE.LogError("ShotCam");
        CameraManager.Ins.ShotCamera(preloadRoleID, ApplicationE.persistentDataPath + "/Debug/PreloadAndShotCam/", BraneRex.Date.DateExpansion.GetNowDateString(), (suc, path) =>
        {
            DebugE.LogError("ShotCam: " + suc + " " + path);
        });
    }
}
