/*
 * Computes the four world-space corners of the rectangle a camera sees at a given distance along
 * its forward axis. They are returned as top-left, top-right, bottom-left, bottom-right, with fov
 * read as the vertical angle in degrees.
 */
using UnityEngine;

namespace BraneRex.CameraE
{
    /// <summary>
    /// 相机相关
    /// </summary>
    public static class CameraE
    {
        /// <summary>
        /// 获取相机某个距离处的X 和 Y
        /// 返回（左上，右上，左下，右下）
        /// </summary>
        public static Vector3[] GetCameraFovPositionByDistance(Transform camTrans, float fov, float aspect, float distance)
        {
            Vector3[] vector3s = new Vector3[4];
            // Example: fov 90 and distance 10 give tan(45°) = 1, so cameraX = 10 along up; aspect
            // 2 gives cameraY = 20 along right.
            float halfFov = fov * 0.5f * Mathf.PI / 180;
            float cameraX = distance * Mathf.Tan(halfFov);
            float cameraY = cameraX * aspect;
            var cameraTransform = camTrans;
            // Each corner starts at the camera position, then moves sideways by cameraY,
            // vertically by cameraX and forward by distance.
            vector3s[0] = cameraTransform.position - cameraTransform.right * cameraY;
            vector3s[0] += cameraTransform.up * cameraX;
            vector3s[0] += cameraTransform.forward * distance;

            vector3s[1] = cameraTransform.position + cameraTransform.right * cameraY;
            vector3s[1] += cameraTransform.up * cameraX;
            vector3s[1] += cameraTransform.forward * distance;

            vector3s[2] = cameraTransform.position - cameraTransform.right * cameraY;
            vector3s[2] -= cameraTransform.up * cameraX;
            vector3s[2] += cameraTransform.forward * distance;

            vector3s[3] = cameraTransform.position + cameraTransform.right * cameraY;
            vector3s[3] -= cameraTransform.up * cameraX;
            vector3s[3] += cameraTransform.forward * distance;
            return vector3s;
        }
    }
}
