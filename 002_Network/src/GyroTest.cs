/*
 * Turns on the device gyroscope and, on every GUI pass, prints its readings as large red text. It
 * shows gravity, user acceleration, raw and unbiased rotation rate, and the attitude quaternion,
 * plus a second quaternion from GetGyroRoatetion. Both quaternions appear as four components and
 * as Euler angles adjusted by UnitySE.AngleFix.
 */
using System.Text;
using UnityEngine;


public class GyroTest : MonoBehaviour
{
    GUIStyle style;

    void Start()
    {
        //开启 陀螺仪
        Input.gyro.enabled = true;

        //0.01s检测一次
        Input.gyro.updateInterval = 0.01f;

        //自定义🆎
        style = new GUIStyle();
        style.normal.textColor = Color.red;
        style.fontSize = 50;
    }

    void OnGUI()
    {
        // The text is rebuilt on every OnGUI call, so each pass shows the latest sensor values.
        StringBuilder sb = new StringBuilder();



        sb.AppendLine(string.Format("重力方向：{0}", Input.gyro.gravity));
        sb.AppendLine(string.Format("移除重力加速度后设备的加速度：{0}", Input.gyro.userAcceleration));
        sb.AppendLine(string.Format("旋转速度：{0}", Input.gyro.rotationRate));
        sb.AppendLine(string.Format("精确的旋转：{0}", Input.gyro.rotationRateUnbiased));

        var temp = Input.gyro.attitude;
        sb.AppendLine(string.Format("\nattitude：{0:0.000},{1:0.000},{2:0.000},{3:0.000}", temp.x, temp.y, temp.z, temp.w));
        sb.AppendLine(string.Format("attitude：{0}", UnitySE.AngleFix(temp.eulerAngles)));

        temp = GetGyroRoatetion();
        sb.AppendLine(string.Format("\nGyroRoatetion：{0:0.000},{1:0.000},{2:0.000},{3:0.000}", temp.x, temp.y, temp.z, temp.w));
        sb.AppendLine(string.Format("GyroRoatetion：{0}", UnitySE.AngleFix(temp.eulerAngles)));

        GUILayout.Label(sb.ToString(), style);
    }

    private Quaternion GetGyroRoatetion()
    {
        // Multiplying on the right by (0,0,1,0), which is a half turn about z, turns the attitude
        // 180 degrees about its own local z axis; an identity attitude becomes (0,0,1,0).
        return Input.gyro.attitude * new Quaternion(0, 0, 1, 0);
    }
}
