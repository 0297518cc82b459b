/*
 * Shows or hides the assigned watermark object when EnableWaterMark is called.
 */
using UnityEngine;
public class WaterMarkPanel : MonoBehaviour {

    public GameObject watermark;

    public void EnableWaterMark(bool enable)
    {
        watermark.SetActive(enable);
    }
}
