/*
 * Copies the followed bone's local pose onto this tracker every frame.
 */
using UnityEngine;

public class AutoBoneTracker : BoneTracker
{
    void Update()
    {
        TrackerBone();
    }
}
