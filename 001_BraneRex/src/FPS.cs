/*
 * Draws a red on-screen label showing frame time, frames per second and a frame counter. Update
 * keeps a smoothed frame time and OnGUI formats it on every GUI pass. The font is larger on
 * Android and iPhone.
 */
using UnityEngine;

public class FPS : MonoBehaviour {
    string text = "";
    float deltaTime = 0.0f;
    float fps;
    int frameCount = 0;
    GUIStyle style;
    void Start()
    {
        style = new GUIStyle();
        style.normal.textColor = Color.red;
        if(ApplicationE.platform == RuntimePlatform.Android || ApplicationE.platform == RuntimePlatform.IPhonePlayer)
        {
            style.fontSize = 50;
        }
        else
        {
            style.fontSize = 20;
        }
    }
	// Update is called once per frame
	void Update () {
        // Exponential moving average that moves 10% of the way toward the latest frame time. For
        // example, 0.020 moving toward a 0.010 frame becomes 0.019.
        deltaTime += (Time.deltaTime - deltaTime) * 0.1f;
        frameCount++;
        // The counter cycles through 0 to 99.
        if (frameCount > 99)
        { frameCount = 0; }

    }

    string FPSDisplay()
    {
        fps = 1 / deltaTime;
        text = string.Format("{0:0.0}ms/{1:0}fps/{2}fc", deltaTime * 1000f, fps, frameCount);
        return text;
    }
    
    void OnGUI()
    {
        GUILayout.Label(FPSDisplay(), style);
    }
}
