/*
 * Serializable data for a body part's dynamic-bone setup. It holds the DynamicBone component, a
 * named parent and bone, collider settings, and the bone transforms it drives. The bones can be
 * looked up by name.
 */
using System;
using UnityEngine;
using System.Runtime.CompilerServices;

[Serializable]
public class DynamicBonePart
{
    public DynamicBone boneRoot;
    public string pinkerParent;
    public Transform pinkerBone;
    public DynamicBoneColliderPart[] colliders;
    public Transform[] bones;
    /// <summary>
    /// Linear search that returns the first bone whose name matches exactly, or null when the array
    /// is unset or nothing matches.
    /// </summary>
    public Transform GetBone(string name)
    {
        if (bones == null) { return null; }
        for (int i = 0; i < bones.Length; i++)
        {
            if (bones[i].name == name)
            {
                return bones[i];
            }
        }
        return null;
    }
}

[Serializable]
public class DynamicBoneColliderPart
{
    public enum Bound
    {
        Outside,
        Inside
    }

    public enum Direction
    {
        X,
        Y,
        Z
    }
    public string pinkerName;

    public bool isPlaneCollider;
    public Direction colliderDirection;
    public Vector3 colliderCenter;
    public Bound colliderBound;
    public float radius = 0.5f;

    public float height;
    public DynamicBoneColliderBase collider;
}
