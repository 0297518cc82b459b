// Stand-in for UnityEngine.Collider, BoxCollider and CharacterController (Unity engine): shapes
// that Physics.Raycast hits (box, capsule).
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool on = true;
        /// <summary>
        /// enabled is only a stored flag in this stub: in Unity, a disabled collider takes no part
        /// in collisions or raycasts, but here setting it false neither removes the collider from
        /// the live list nor changes anything else in this class.
        /// </summary>
        public bool enabled { get { return on; } set { on = value; } }

        /// <summary>Colliders of live scene objects, for the raycasts.</summary>
        internal static readonly System.Collections.Generic.List<Collider> live = new System.Collections.Generic.List<Collider>();
        void OnEnable() { live.Add(this); }
        void OnDisable() { live.Remove(this); }

        /// <summary>Distance along the unit ray to where it enters the shape; false when it misses or starts inside.</summary>
        internal virtual bool Intersect(Vector3 o, Vector3 d, out float t) { t = 0f; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Vector3 o, Vector3 d, out float t)
        {
            // Slabs in local space: the affine map keeps the ray parameter, so t is the world distance.
            t = 0f;
            var m = transform.worldToLocalMatrix;
            Vector3 lo = m.MultiplyPoint3x4(o), ld = m.MultiplyVector(d);
            if (ld.sqrMagnitude < 1e-20f) return false;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float half = Math.Abs(Axis(size, i)) * 0.5f, c = Axis(center, i), p = Axis(lo, i), v = Axis(ld, i);
                if (Math.Abs(v) < 1e-12f)
                {
                    if (p < c - half || p > c + half) return false;
                    continue;
                }
                float a = (c - half - p) / v, b = (c + half - p) / v;
                enter = Math.Max(enter, Math.Min(a, b));
                exit = Math.Min(exit, Math.Max(a, b));
            }
            if (enter > exit || enter < 0f) return false;
            t = enter;
            return true;
        }
        static float Axis(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }
    }

    /// <summary>An upright capsule (center, radius, height) on the project's pets; rays hit it.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        void GetCapsule(out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform;
            var s = t.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(0f, height * Math.Abs(s.y) * 0.5f - r);
            var c = t.TransformPoint(center);
            var up = t.rotation * Vector3.up;
            a = c - up * half;
            b = c + up * half;
        }

        internal override bool Intersect(Vector3 o, Vector3 d, out float t)
        {
            t = float.PositiveInfinity;
            GetCapsule(out var a, out var b, out float r);
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            float s = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(o - a, ab) / len2) : 0f;
            if ((o - (a + ab * s)).sqrMagnitude <= r * r) return false;
            float ta, tb;
            if (Sphere(o, d, a, r, out ta)) t = ta;
            if (Sphere(o, d, b, r, out tb) && tb < t) t = tb;
            if (len2 > 0f)
            {
                // Side of the cylinder: the ray's distance to the axis equals r.
                var ao = o - a;
                float bd = Vector3.Dot(ab, d), bo = Vector3.Dot(ab, ao);
                float A = len2 - bd * bd, B = len2 * Vector3.Dot(d, ao) - bo * bd, C = len2 * ao.sqrMagnitude - bo * bo - r * r * len2;
                float h = B * B - A * C;
                if (A > 1e-12f && h >= 0f)
                {
                    float tc = (-B - (float)Math.Sqrt(h)) / A, y = bo + tc * bd;
                    if (tc >= 0f && y > 0f && y < len2 && tc < t) t = tc;
                }
            }
            return !float.IsPositiveInfinity(t);
        }

        static bool Sphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var oc = o - c;
            float b = Vector3.Dot(d, oc), h = b * b - (oc.sqrMagnitude - r * r);
            t = h < 0f ? 0f : -b - (float)Math.Sqrt(h);
            return h >= 0f && t >= 0f;
        }
    }
}
