// Stand-in for UnityEngine.Physics and RaycastHit (Unity engine): rays against the enabled
// colliders of active scene objects, nearest hit first; layer "Ignore Raycast" (2) is skipped.
namespace UnityEngine
{
    /// <summary>
    /// Carries only collider, transform, point and distance. Unity's RaycastHit also gives normal,
    /// rigidbody, triangle and texture data.
    /// </summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal float m_Distance;

        public Collider collider { get { return m_Collider; } }
        public Transform transform { get { return m_Collider != null ? m_Collider.transform : null; } }
        public Vector3 point { get { return m_Point; } }
        public float distance { get { return m_Distance; } }
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            Vector3 o = ray.origin, d = ray.direction;
            if (d.sqrMagnitude < 0.5f) return false;
            float best = float.PositiveInfinity;
            foreach (var col in Collider.live.ToArray())
            {
                if (!col.gameObject.live || (DefaultRaycastLayers & (1 << col.gameObject.layer)) == 0) continue;
                if (col.destroyed || !col.enabled) continue;
                if (!col.Intersect(o, d, out float t) || t >= best) continue;
                best = t;
                hitInfo = new RaycastHit { m_Collider = col, m_Point = o + d * t, m_Distance = t };
            }
            return hitInfo.m_Collider != null;
        }
    }
}
