/*
 * Gives a bone a proxy transform that mirrors it and can drive it back. CreateBoneTracker places
 * the tracker under the bone's parent so both share one local space. Init then stores the bone's
 * starting local pose and moves the tracker there. Each frame the caller copies the bone's pose in
 * with TrackerBone, edits the tracker, and writes it back with SyncToBone; ReinitTarget
 * recalibrates.
 */
using UnityEngine;

/// <summary>
/// 骨骼追踪器:
/// 先执行TrackerBone().
/// 随后执行你指定执行的骨骼动作. 此时位置, 旋转, 缩放为你想让骨骼执行的值.
/// 最后执行SyncToBone() 被追踪的骨骼会执行动作
///
/// 直接作为MonoBehaviour使用的话只会跟随骨骼做相对于父物体的移动, 没有骨骼动作.
///
/// 所有比如ReinitTarget的方法都是校准用的, 比如重新设置了定点时, 要ReinitTarget.
/// </summary>
public class BoneTracker : MonoBehaviour
{
    Transform _transform;
    Transform _followTarget;

    Vector3 _origin_localPosition;
    Vector3 _origin_localScale;
    Quaternion _origin_localRotation;

    public Transform target;
    bool inited;

    public static BoneTracker CreateBoneTracker(Transform bone)
    {
        GameObject go = new GameObject(bone.name + "_tracker");
        UnitySE.SetParentForce(go, bone.parent);
        BoneTracker tracker = go.AddComponent<BoneTracker>();
        // Init runs here, before Start, so the Init(target) call in Start returns early; target is
        // assigned so it names the same bone.
        tracker.Init(bone);
        tracker.target = bone;
        return tracker;
    }

    public Transform selfTransform { get { return _transform; } }
    public Transform followTarget { get { return _followTarget; } }
    public Vector3 origin_localPosition { get { return _origin_localPosition; } }
    public Vector3 origin_localScale { get { return _origin_localScale; } }
    public Quaternion origin_localRotation { get { return _origin_localRotation; } }


    void Start()
    {
        Init(target);
    }

    void Init(Transform bone)
    {
        // Init runs once per target; ReinitTarget clears inited to force a fresh capture of the
        // original pose.
        if (inited)
        {
            return;
        }

        inited = true;
        _transform = transform;
        _followTarget = bone;

        _origin_localPosition = bone.localPosition;
        _origin_localScale = bone.localScale;
        _origin_localRotation = bone.localRotation;

        ResetIt();
    }

    public void ReinitTarget(Transform trans)
    {
        inited = false;
        Init(trans);
    }

    /// <summary>
    /// 使该对象位置, 旋转, 缩放对应
    /// </summary>
    public void TrackerBone()
    {
        transform.localPosition = _followTarget.localPosition;
        transform.localRotation = _followTarget.localRotation;
        transform.localScale = _followTarget.localScale;
    }

    /// <summary>
    /// 使该对象位置, 旋转, 对应世界矩阵
    /// </summary>
    public void TrackerBoneInWorld()
    {
        transform.position = _followTarget.position;
        transform.rotation = _followTarget.rotation;
    }

    /// <summary>
    /// 使骨骼位置, 旋转, 缩放, 对应于该对象
    /// </summary>
    public void SyncToBone()
    {
        // Before Init there is no followed bone, so the write-backs and the reset do nothing.
        if (!inited)
        {
            return;
        }
        _followTarget.localPosition = transform.localPosition;
        _followTarget.localRotation = transform.localRotation;
        _followTarget.localScale = transform.localScale;
    }

    public void SyncWorldRotateToBone()
    {
        if (!inited)
        {
            return;
        }
        _followTarget.rotation = transform.rotation;
    }

    public void ResetIt()
    {
        if (!inited)
        {
            return;
        }

        // Returns the tracker to the bone's pose captured at Init, not to the bone's current pose.
        transform.localPosition = _origin_localPosition;
        transform.localRotation = _origin_localRotation;
        transform.localScale = _origin_localScale;
    }

    /// <summary>
    /// 使该对象在世界位置上移动
    /// </summary>
    public void TranslateInWorld(Vector3 translation)
    {
        if (!inited)
        {
            return;
        }
        // Moves in world space, so the resulting local offset depends on the parent's rotation and
        // scale.
        transform.position += translation;
    }
}
