/*
 * Extends AIPath with reach and movement callbacks, periodic repathing and speed queries. Each
 * frame, Update checks the feet position against the destination. On arrival it raises
 * onReachTarget once and stops movement. Otherwise it raises onMovementUpdate and repaths every
 * eighth frame, then the base update runs. A destination x of infinity means there is no target.
 */
using System;
using UnityEngine;
using Pathfinding;
using Object = UnityEngine.Object;


[RequireComponent(typeof(Seeker))]
public class PathFinderAI : AIPath
{
    public DelegateE.VoidDelegate onMovementUpdate;
    public DelegateE.VoidDelegate onReachTarget;

    public bool isInWalking => !reachedEndOfPath && canMove && !float.IsPositiveInfinity(destination.x); //目的地是正无穷
    public float currentSpeed
    {
        get
        {
            if (!canMove)
            {
                return 0;
            }

            // Velocity is taken into the agent's local frame, so z is the forward speed and is
            // negative when moving backward.
            Vector3 vector3 = transform.InverseTransformDirection(velocity); //世界坐标转化成本地坐标
            vector3.y = 0;
            return vector3.z;
        }
    }
    /// <summary>
    /// Example: a maxAcceleration of 4 gives -0.25, and IsInSlowRange compares against its square,
    /// 0.0625.
    /// </summary>
    public float sleepVelocity => maxAcceleration == 0?0:-1/maxAcceleration; //如果最大加速度是0，那么减速速度是0， 否则是 -0.0xx
    public Seeker currentSeeker => seeker;
    public SimpleSmoothModifier smoothModifier
    {
        get
        {
            if (_smoothModifier == null)
            {
                _smoothModifier = GetComponent<SimpleSmoothModifier>();
            }

            return _smoothModifier;
        }
    }
    
    private bool isAtDestination = true;
    private readonly int IntervalOfSearchPath = 8; //每更新指定帧数后，就寻路一次
    private int indexOfSearchPath; 
    private SimpleSmoothModifier _smoothModifier;

    public void StartPath(Vector3 start, Vector3 end) //AI开始自动寻路
    {
        this.destination = end;
        SearchPath();
    }

    public void StopPath()
    {
        // Unlike OnReachTarget, this raises onReachTarget even if the agent was already at its
        // destination.
        this.destination = GetFeetPosition();
        onReachTarget?.Invoke();
        isAtDestination = true;
    }

    public bool IsInSlowRange()
    {
        if (remainingDistance <= slowdownDistance + endReachedDistance)
        {
            return true;
        }

        Vector3 vector3 = transform.InverseTransformDirection(velocity);
        vector3.y = 0;
        return vector3.sqrMagnitude <= sleepVelocity * sleepVelocity;
    }

    protected override void OnPathComplete(Path newPath)
    {
        base.OnPathComplete(newPath);
        ResetDestination();
    }

    public override void OnTargetReached()
    {
        base.OnTargetReached();
        OnReachTarget();
    }

    protected virtual void OnReachTarget()
    {
        // The isAtDestination guard keeps onReachTarget from firing again on every frame spent at
        // the target.
        if (!isAtDestination)
        {
            this.destination = GetFeetPosition();
            onReachTarget?.Invoke();
            isAtDestination = true;
        }
    }

    protected override void Update()
    {
        if (HasReachedEndOfPath())
        {
            OnReachTarget();
            isAtDestination = true;
            canMove = false;
            indexOfSearchPath = 0;
        }
        else
        {
            isAtDestination = false;
            canMove = true;
            if (onMovementUpdate != null && isInWalking)
            {
                onMovementUpdate();
            }
            
            // With an interval of 8, the counter triggers SearchPath on frames 8, 16, 24 and so on
            // of a walk; it resets to 0 on arrival.
            if (++indexOfSearchPath % IntervalOfSearchPath == 0)
            {
                SearchPath();
            }
        }

        base.Update();
    }

    void ResetDestination()
    {
        if (path == null)
        {
            return;
        }

        // The destination is only snapped to the path's end point when the agent is idle and
        // searching is allowed.
        if (!canSearch || !isAtDestination)
        {
            return;
        }

        int count = path.vectorPath.Count;
        this.destination = path.vectorPath[count - 1];
    }

    bool HasReachedEndOfPath()
    {
        // Any infinite destination counts as reached, so an agent with no target stays stopped.
        if (float.IsInfinity(destination.x))
        {
            return true;
        }
        return (destination - GetFeetPosition()).sqrMagnitude <= endReachedDistance * endReachedDistance;
    }

    bool HasReachedEndOfPath(Vector3 point)
    {
        if (float.IsInfinity(point.x))
        {
            return true;
        }
        
        return (point - GetFeetPosition()).sqrMagnitude <= endReachedDistance * endReachedDistance;
    }
}
