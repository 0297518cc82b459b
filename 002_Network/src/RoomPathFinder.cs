/*
 * Keeps a room's path-finding grid graph in step with the room's walk range. InitData creates and
 * configures the graph once and subscribes to walk range updates. Each update resizes, recenters
 * and rescans the graph and stores two derived quadrilaterals. These are the path-finding range
 * that PetBase checks targets against and the pet search range used for random walks.
 */
using UnityEngine;

public class RoomPathFinder : MonoBehaviour
{
    /// <summary>
    /// Falls back to 0 while no graph exists.
    /// </summary>
    public int gridGraphIndex { get { if (gridGraph != null) { return (int)gridGraph.graphIndex; } return 0; } }
    private Pathfinding.GridGraph gridGraph;
    private RoomController roomer;
    private Vector3[] _pathFinderRange;
    /// <summary>
    /// Both range properties copy on get and on set, so callers cannot change the stored corners
    /// through the arrays they hold.
    /// </summary>
    public Vector3[] pathFinderRange
    {
        get { return _pathFinderRange == null ? null : (Vector3[])_pathFinderRange.Clone(); }
        set { _pathFinderRange = (Vector3[])value.Clone(); }
    }
    private Vector3[] _petSearchRange;
    public Vector3[] petSearchRange
    {
        get { return _petSearchRange == null ? null : (Vector3[])_petSearchRange.Clone(); }
        set { _petSearchRange = (Vector3[])value.Clone(); }
    }

    public void InitData(RoomController _roomer)
    {
        this.roomer = _roomer;
        InitGridGraph();
        if (!DelegateE.HasDelegate(roomer.onWalkRangeUpdate, OnWalkRangeUpdate))
        {
            roomer.onWalkRangeUpdate += OnWalkRangeUpdate;
        }
    }

    public void InitRole(Role role)
    {
        ReScan();
    }

    public void ReScan()
    {
        if (gridGraph != null)
        {
            gridGraph.Scan();
        }
    }

    /// <summary>
    /// Runs only while no graph exists. It passes layers 9, 13 and 10 to the collision mask, makes
    /// layer 11 the height mask and disables climbing before applying the current walk range.
    /// </summary>
    void InitGridGraph()
    {
        if (gridGraph == null)
        {
            gridGraph = PathFindManager.Ins.CreateGridGraph();
            gridGraph.collision.mask = LayerE.SetLayerMask(gridGraph.collision.mask, new int[]{ 9, 13, 10 });
            gridGraph.collision.heightMask = 1 << 11;
            //取消高度扫描
            gridGraph.maxClimb = 0;
            gridGraph.collision.diameter = 4;
            OnWalkRangeUpdate(roomer.walkRange);
        }
    }

    void OnDestroy()
    {
        if (gridGraph != null) PathFindManager.Ins.RemoveGraph(gridGraph);
    }

    /// <summary>
    /// The grid depth is the walk range depth minus 20, and its width is the mean of the two x
    /// edges scaled by the same ratio. For example, edges 100 and 80 with depth 100 give depth 80,
    /// ratio 0.8 and width 72. That yields a grid of 7 by 8 nodes of size 10, centered on the front
    /// edge's midpoint moved back by 40.
    /// </summary>
    void OnWalkRangeUpdate(Vector3[] walkRange)
    {
        if (walkRange == null) { return; }

        //现在的缩放比
        float height = (walkRange[1] - walkRange[0]).magnitude;
        float width = (walkRange[2] - walkRange[3]).magnitude;

        float zDis = Mathf.Abs(walkRange[0].z - walkRange[2].z);
        //拟缩小比
        const float FIT_ZDIS_VALUE = 20;//寻路在实际墙后10，增加角色局部比例的准确性
        float zValue = zDis - FIT_ZDIS_VALUE;
        float xValue = (height + width) * (zValue / zDis) / 2;

        Vector3 center = (walkRange[1] + walkRange[0]) / 2 + new Vector3(0, 0, -zValue / 2);

        gridGraph.center = center;
        gridGraph.SetDimensions((int)(xValue / 10), (int)zValue / 10, 10);
        gridGraph.Scan();

        // Corners 0 and 1 are kept, and the far corners are pulled along the side edges by the
        // same ratio, so the stored range matches the shortened grid.
        Vector3[] newWalkRange = new Vector3[]{
            walkRange[0],
            walkRange[1],
            (walkRange[3] - walkRange[1]) * (zValue / zDis) + walkRange[1],
            (walkRange[2] - walkRange[0]) * (zValue / zDis) + walkRange[0]
        };
        pathFinderRange = newWalkRange;

        UpdatePetSearchRange(walkRange);
    }

    /// <summary>
    /// The depth ratio is 2.5 times the role's z distance from corner 0, divided by the full depth.
    /// A role 20 in front of a depth of 100 gives 0.5, putting the far corners halfway along the
    /// side edges; ratios above 1 push them past the walk range.
    /// </summary>
    void UpdatePetSearchRange(Vector3[] walkRange)
    {
        if (walkRange == null) { return; }

        float zAll = Mathf.Abs(walkRange[0].z - walkRange[2].z);
        float zDis = Mathf.Abs(walkRange[0].z - roomer.role_pinker.transform.position.z) * 2.5f;
        const float FIT_ZDIS_VALUE = 0;
        float zValue = zDis - FIT_ZDIS_VALUE;

        Vector3[] newWalkRange = new Vector3[]{
            walkRange[0],
            walkRange[1],
            (walkRange[3] - walkRange[1]) * (zValue / zAll) + walkRange[1],
            (walkRange[2] - walkRange[0]) * (zValue / zAll) + walkRange[0]
        };
        petSearchRange = newWalkRange;
    }
}
