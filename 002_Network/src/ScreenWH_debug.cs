/*
 * Shows the current screen width and height on every GUI pass, using the game's shared GUI skin.
 */
using UnityEngine;

public class ScreenWH_debug : MonoBehaviour
{
    void OnGUI()
    {
        GUI.skin = GameMain.Ins.guiSKin;
        GUILayout.Label(string.Format("width: {0}, height: {1}", Screen.width, Screen.height));
    }
}
