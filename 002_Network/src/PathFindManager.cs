/*
 * Lazily builds one AstarPath component on a persistent "Path Finder" object and wraps graph
 * creation, removal and scanning around it.
 */
using System;
using UnityEngine;
using Pathfinding;
using Object = UnityEngine.Object;

public class PathFindManager
{
    private static volatile PathFindManager _instance;
    private static readonly object obj = new object();
    private PathFindManager()
    {
        
    }
    public static PathFindManager Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new PathFindManager();
                        _instance.Init();
                    }
                }
            }

            return _instance;
        }
    }
    
    public void Init()
    {
        // Repeated Init calls return here, so only one Path Finder object is made.
        if (astarPath != null)
        {
            return;
        }
        GameObject gameObject = new GameObject("Path Finder");
        // DontDestroyOnLoad keeps the object, and its graphs, across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
        // This goes through _instance, which Ins sets just before calling Init.
        _instance.astarPath = gameObject.AddComponent<AstarPath>();

        return;
    }

    public AstarPath astarPath { get; private set; }

    public GridGraph CreateGridGraph()
    {
        // The graph is added by type name; the as cast yields null if the result is not a
        // GridGraph.
        return astarPath.data.AddGraph("GridGraph") as GridGraph;
    }

    public bool RemoveGraph(NavGraph graph)
    {
        return astarPath.data.RemoveGraph(graph);
    }

    public void Scan()
    {
        if (astarPath != null)
        {
            astarPath.Scan();
        }
    }

    void ClearGraph()
    {
        for (int i = 0; i < astarPath.data.graphs.Length; i++)
        {
            astarPath.data.RemoveGraph(astarPath.data.graphs[i]);
        }

    }
}
