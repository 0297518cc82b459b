// Stand-in for Dynamic Bone (with the maker's manual LateUpdate switch): plain components holding the
// called settings; no spring simulation, so the bones keep their animated pose.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public List<DynamicBoneColliderBase> m_Colliders = new List<DynamicBoneColliderBase>();
    /// <summary>When set, the owner calls ManualLateUpdate instead of the bone's own LateUpdate.</summary>
    public bool enableManualLateUpdate;

    /// <summary>One simulation step driven by the owner; plain: nothing to move.</summary>
    public void ManualLateUpdate() { }
}

public class DynamicBoneColliderBase : MonoBehaviour
{
    public enum Direction { Y = 1 }
    public enum Bound { Outside }

    public Direction m_Direction = Direction.Y;
    public Vector3 m_Center = Vector3.zero;
    public Bound m_Bound = Bound.Outside;
}

public class DynamicBoneCollider : DynamicBoneColliderBase
{
    public float m_Radius = 0.5f;
    public float m_Height;
}

public class DynamicBonePlaneCollider : DynamicBoneColliderBase { }
