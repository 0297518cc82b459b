// Stand-in for the A* Pathfinding Project's AIPath (Pathfinding): searches paths to its destination
// through the Seeker and walks its transform along them at maxSpeed each frame.
using System;
using UnityEngine;

namespace Pathfinding
{
    public class AIPath : MonoBehaviour
    {
        public float maxSpeed = 1f;
        /// <summary>Units per second squared; negative: that many times maxSpeed.</summary>
        public float maxAcceleration = -2.5f;
        public float rotationSpeed = 360f;
        public float slowdownDistance = 0.6f;
        /// <summary>How far ahead along the path the agent steers to.</summary>
        public float pickNextWaypointDist = 2f;
        public float endReachedDistance = 0.2f;
        public float repathRate = 0.5f;
        public bool canMove = true;
        public bool canSearch = true;

        /// <summary>Where to go; positive infinity means nowhere.</summary>
        public Vector3 destination { get; set; } = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        public Vector3 velocity { get; private set; }
        public bool reachedEndOfPath { get; protected set; }
        public float remainingDistance { get; private set; } = float.PositiveInfinity;

        protected Seeker seeker;
        protected Path path;
        float lastRepath = float.NegativeInfinity, speed;
        int segment;

        protected virtual void Awake() { seeker = GetComponent<Seeker>(); }

        public virtual Vector3 GetFeetPosition() { return transform.position; }

        /// <summary>Asks the Seeker for a path from the feet to the destination.</summary>
        public virtual void SearchPath()
        {
            if (float.IsPositiveInfinity(destination.x)) return;
            lastRepath = Time.time;
            seeker.StartPath(GetFeetPosition(), destination, OnPathComplete);
        }

        protected virtual void OnPathComplete(Path newPath)
        {
            if (newPath.error) return;
            path = newPath;
            segment = 0;
            reachedEndOfPath = false;
            Steer(GetFeetPosition());
            CheckReached();
        }

        /// <summary>Called once when the end of the current path is reached.</summary>
        public virtual void OnTargetReached() { }

        protected virtual void Update()
        {
            if (canSearch && Time.time - lastRepath >= repathRate) SearchPath();
            if (canMove) Move(Time.deltaTime);
            else { velocity = Vector3.zero; speed = 0f; }
        }

        void Move(float dt)
        {
            if (path == null || reachedEndOfPath || dt <= 0f) { velocity = Vector3.zero; speed = 0f; return; }
            Vector3 pos = GetFeetPosition();
            Vector3 target = Steer(pos);
            Vector3 dir = target - pos;
            float dist = dir.magnitude;
            if (dist > 1e-5f)
            {
                dir /= dist;
                float accel = maxAcceleration < 0 ? -maxAcceleration * maxSpeed : maxAcceleration;
                float want = maxSpeed * (remainingDistance < slowdownDistance ? (float)Math.Sqrt(remainingDistance / slowdownDistance) : 1f);
                Vector3 flat = new Vector3(dir.x, 0, dir.z);
                if (flat.sqrMagnitude > 1e-8f)
                {
                    want *= Math.Max(0.2f, Vector3.Dot(transform.forward, flat.normalized));
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), rotationSpeed * dt);
                }
                speed = Math.Min(want, speed + accel * dt);
                Vector3 step = dir * Math.Min(speed * dt, dist);
                transform.position += step;
                velocity = step / dt;
            }
            else velocity = Vector3.zero;
            Steer(GetFeetPosition());
            CheckReached();
        }

        void CheckReached()
        {
            if (reachedEndOfPath || remainingDistance > endReachedDistance) return;
            reachedEndOfPath = true;
            OnTargetReached();
        }

        /// <summary>Finds the closest point on the path ahead of the current segment and returns the
        /// point pickNextWaypointDist further on; sets remainingDistance.</summary>
        Vector3 Steer(Vector3 pos)
        {
            var v = path.vectorPath;
            if (v.Count == 1) { remainingDistance = Vector3.Distance(pos, v[0]); return v[0]; }
            float bestD = float.MaxValue;
            Vector3 closest = v[segment];
            for (int i = segment; i < v.Count - 1; i++)
            {
                Vector3 a = v[i], ab = v[i + 1] - v[i];
                float t = ab.sqrMagnitude > 0 ? Math.Clamp(Vector3.Dot(pos - a, ab) / ab.sqrMagnitude, 0f, 1f) : 0f;
                Vector3 c = a + ab * t;
                float d = (pos - c).sqrMagnitude;
                if (d < bestD) { bestD = d; closest = c; segment = i; }
            }
            // Walk pickNextWaypointDist along the path from the closest point.
            Vector3 target = closest;
            float left = pickNextWaypointDist, rest = 0f;
            int k = segment;
            while (k < v.Count - 1)
            {
                float len = Vector3.Distance(target, v[k + 1]);
                if (left < len) { target += (v[k + 1] - target) * (left / len); rest = len - left; break; }
                left -= len;
                target = v[++k];
            }
            for (int j = k + 1; j < v.Count - 1; j++) rest += Vector3.Distance(v[j], v[j + 1]);
            remainingDistance = Vector3.Distance(pos, target) + rest;
            return target;
        }
    }
}
