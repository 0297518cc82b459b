/*
 * Debug button that writes the presenter's runtime brow texture bytes to a PNG under persistent
 * data, named by the current date string. If no presenter is assigned, it uses one on the same
 * object.
 */
using BraneRex.Date;
using BraneRex.IO;
using UnityEngine;

public class SaveBrowTex_Debug : MonoBehaviour
{
    public RolePresenter rolePresenter;
    void Start()
    {
        if (rolePresenter == null)
        {
            rolePresenter = GetComponent<RolePresenter>();
        }
    }

    private void OnGUI()
    {
        if (rolePresenter == null) return;

        if (GUILayout.Button("保存眉毛贴图"))
        {
            string path = ApplicationE.persistentDataPath + "/Debug/Brow/" + DateExpansion.GetNowDateString() + ".png";
            rolePresenter.runtimeRoleData.autoBrowTexBytes.Write(path);
            Debug.Log("眉毛贴图保存在: " + path);
        }
    }
}
