/*
 * Debug buttons for a joint shoot with several roles. The first button generates every listed
 * role, the second starts the shoot with roleIDs and tptID and logs the result, and the third
 * exits the shoot. Nothing is drawn unless at least two role IDs are set.
 */
using UnityEngine;

public class TPT_Debug : MonoBehaviour
{
    [Header("参与合拍的角色ID（需要与合拍文件里的角色数量一致）")]
    public string[] roleIDs;
    public int tptID;


    private void OnGUI()
    {
        if(roleIDs == null || roleIDs.Length <= 1)
        {
            return;
        }

        if (GUILayout.Button("预生成"))
        {
            for (int i = 0; i < roleIDs.Length; i++)
            {
                var roleID = roleIDs[i];
                // Every role is generated with the same generator and tracker settings, with
                // rotation enabled and an empty completion callback.
                InitRoleData roleInitData = new InitRoleData(roleID, BSGeneratorMode.ElnoriaFacedrive, FaceTrackerType.ElnoriaOfUnity, true);
                roleInitData.needRotate = true;
                roleInitData.initCallback = suc =>
                {
                };
                // Only the role that is already current is marked as not preloaded. All other
                // roles keep the isPreload value set by the constructor.
                if(roleIDs[i] == RoleManager.Ins.currentRole.roleID)
                {
                    roleInitData.isPreload = false;
                }
                DebugE.Log("GenerateRole: " + roleID +" " +roleInitData.isPreload);
                RoleManager.Ins.GenerateRole(roleInitData);
            }
           
        }

        if (GUILayout.Button("开始合拍"))
        {
            RoleManager.Ins.StartTPT(roleIDs, tptID, suc => {
                Debug.Log("合拍结果： " + suc);
            });
        }

        if (GUILayout.Button("退出合拍"))
        {
            RoleManager.Ins.ExitTPT();
        }
    }

} // end class
