/*
 * Matches the bone's world position and rotation every physics step.
 */
using UnityEngine;

public class AutoBoneTrackerInWorld : BoneTracker
{
    void FixedUpdate()
    {
        TrackerBoneInWorld();
    }
}
