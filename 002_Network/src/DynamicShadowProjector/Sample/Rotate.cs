/*
 * Turns its object about the world up axis at m_rotateSpeed degrees per second, scaled by frame
 * time.
 */
using UnityEngine;

namespace DynamicShadowProjector.Sample
{
    public class Rotate : MonoBehaviour
    {
        public float m_rotateSpeed = 90.0f;

        void Update()
        {
            this.transform.rotation = Quaternion.AngleAxis(m_rotateSpeed * Time.deltaTime, Vector3.up) * this.transform.rotation;
        }
    }
}
