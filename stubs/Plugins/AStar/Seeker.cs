// Stand-in for the A* Pathfinding Project's Seeker, Path and SimpleSmoothModifier (Pathfinding):
// A* search over the nearest grid graph, then the smoothing modifier on the same object.
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    public delegate void OnPathDelegate(Path p);

    public class Path
    {
        /// <summary>The path's points from start to end (start and end snapped onto their nodes).</summary>
        public List<Vector3> vectorPath = new List<Vector3>();
        public bool error { get; internal set; }
    }

    public class Seeker : MonoBehaviour
    {
        /// <summary>Searches a path and calls back with it (at once: the search is synchronous here).</summary>
        public Path StartPath(Vector3 start, Vector3 end, OnPathDelegate callback)
        {
            var p = Search(start, end);
            var smooth = GetComponent<SimpleSmoothModifier>();
            if (!p.error && smooth != null && smooth.enabled) smooth.Apply(p);
            callback?.Invoke(p);
            return p;
        }

        static Path Search(Vector3 start, Vector3 end)
        {
            var p = new Path();
            GridNode s = null;
            float best = float.MaxValue;
            if (AstarPath.active != null)
                foreach (var g in AstarPath.active.data.graphs)
                {
                    var n = g.GetNearest(start);
                    if (n != null && (n.position - start).sqrMagnitude < best) { best = (n.position - start).sqrMagnitude; s = n; }
                }
            var e = s?.graph.GetNearest(end);
            if (e == null) { p.error = true; return p; }

            var came = new Dictionary<GridNode, GridNode>();
            var cost = new Dictionary<GridNode, float> { [s] = 0f };
            var open = new PriorityQueue<GridNode, float>();
            open.Enqueue(s, Vector3.Distance(s.position, e.position));
            while (open.TryDequeue(out var n, out _) && n != e)
            {
                foreach (var m in s.graph.Neighbours(n))
                {
                    float c = cost[n] + Vector3.Distance(n.position, m.position);
                    if (cost.TryGetValue(m, out var old) && old <= c) continue;
                    cost[m] = c;
                    came[m] = n;
                    open.Enqueue(m, c + Vector3.Distance(m.position, e.position));
                }
            }
            if (!cost.ContainsKey(e)) { p.error = true; return p; }

            var nodes = new List<GridNode>();
            for (var n = e; n != s; n = came[n]) nodes.Add(n);
            nodes.Reverse();
            p.vectorPath.Add(s.graph.ClosestOnNode(s, start));
            for (int i = 0; i < nodes.Count - 1; i++) p.vectorPath.Add(nodes[i].position);
            p.vectorPath.Add(s.graph.ClosestOnNode(e, end));
            return p;
        }
    }

    /// <summary>Rounds the path's corners: each inner point moves halfway to its neighbours' middle, twice.</summary>
    public class SimpleSmoothModifier : MonoBehaviour
    {
        internal void Apply(Path p)
        {
            var v = p.vectorPath;
            for (int it = 0; it < 2; it++)
            {
                var c = v.ToArray();
                for (int i = 1; i < c.Length - 1; i++) v[i] = c[i] + ((c[i - 1] + c[i + 1]) * 0.5f - c[i]) * 0.5f;
            }
        }
    }
}
