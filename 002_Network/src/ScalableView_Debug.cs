/*
 * Debug buttons put the UI's scalable panel into scalable mode on the current role's camera and
 * take it out again. While the panel is active, Update resizes its render texture every frame to
 * the full screen width and heightPencet of the screen height.
 */
using UnityEngine;

public class ScalableView_Debug : MonoBehaviour
{
    public ScalablePanelPresent scalablePanel;
    public RoleCamera roleCamera;
    [Range(0.1f,1)]
    public float heightPencet = 1;

    private void OnGUI()
    {
        GUILayout.BeginHorizontal();

        if (GUILayout.Button("Enter"))
        {
            scalablePanel = UIManager.Ins.mainCanvas.scalablePanel;
            roleCamera = RoleManager.Ins.currentRole.roleCamera;
            var wh = GetSizeByPencent(heightPencet);
            scalablePanel.ActiveScalableMode(roleCamera, (int)wh.x, (int)wh.y);
        }

        if (GUILayout.Button("Exit"))
        {
            if(scalablePanel != null)
            {
                scalablePanel.DisactiveScalableMode();
            }
            // Clearing the panel reference makes Update stop resizing.
            scalablePanel = null;
            roleCamera = null;
        }

        GUILayout.EndHorizontal();
    }

    private void Update()
    {
        if(scalablePanel != null)
        {
            var wh = GetSizeByPencent(heightPencet);
            scalablePanel.SetRTSize((int)wh.x, (int)wh.y);    
        }

    }

    /// <summary>
    /// The value is clamped to 0..1, and zero becomes 0.1. On a 1920-pixel-high screen, 0.5 gives
    /// 960. The callers cast the result to int, which drops any fraction.
    /// </summary>
    private Vector2 GetSizeByPencent(float pencent)
    {
        pencent = Mathf.Clamp01(pencent);
        if(pencent == 0)
        {
            pencent = 0.1f;
        }
        return new Vector2(Screen.width, Screen.height * pencent);
    }
} // class end
