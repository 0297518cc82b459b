/*
 * Queues blend shape weight changes and applies them together in the late update. Callers go
 * through the SkinnedMeshRenderer extension UpdateWeight or the Ins singleton. The first Ins
 * access builds the instance and hooks OnMonoLateUpdate to MonoListener. When the late update
 * runs, each queued SetBlendShapeWeightTask writes its weight, and the applied tasks are removed
 * from the queue.
 */
using UnityEngine;
using UnityEngine.Assertions;
using System.Collections.Generic;

/// <summary>
/// 自动更新表情
/// </summary>
public class AutoSetBlendShapeWeight
{
    List<SetBlendShapeWeightTask> tasks = new List<SetBlendShapeWeightTask>();

    static readonly object obj = new object();
    static volatile AutoSetBlendShapeWeight _instance = null;

    private AutoSetBlendShapeWeight() { }
    public static AutoSetBlendShapeWeight Ins
    {
        get
        {
            if (_instance == null)
            {
                lock(obj)
                {
                    if (_instance == null)
                    {
                        _instance = new AutoSetBlendShapeWeight();
                        _instance.Init();
                    }
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// 初始化
    /// </summary>
    void Init()
    {
        // The HasDelegate check keeps the handler from being added twice, which would run the
        // queue twice per late update.
        if (!DelegateE.HasDelegate(MonoListener.onMonoLateUpdate, new DelegateE.VoidDelegate(OnMonoLateUpdate)))
        {
            MonoListener.onMonoLateUpdate += OnMonoLateUpdate;
        }
    }


    /// <summary>
    /// 更新表情
    /// </summary>
    public void UpdateWeight(SkinnedMeshRenderer smr, int index, float weight)
    {
        tasks.Add(new SetBlendShapeWeightTask(smr, index, weight));
    }


    void OnMonoLateUpdate()
    {
        // Count is read before the loop, so tasks queued while it runs stay for the next late
        // update. If the same renderer and index are queued twice in one frame, the later weight
        // wins.
        int count = tasks.Count;
        for (int i = 0; i < count; i++)
        {
            tasks[i].UpdateWeight();
        }
        tasks.RemoveRange(0, count);
    }
}

/// <summary>
/// 设置表情任务集
/// </summary>
public class SetBlendShapeWeightTask
{
    public SkinnedMeshRenderer smr;
    public int index;
    public float weight;

    public SetBlendShapeWeightTask(SkinnedMeshRenderer smr, int index, float weight)
    {
        this.smr = smr;
        this.index = index;
        this.weight = weight;
    }

    /// <summary>
    /// 更新
    /// </summary>
    public bool UpdateWeight()
    {
        // Unity's overloaded equality also treats a destroyed renderer as null, so such tasks are
        // skipped.
        if (smr == null)
        {
            return false;
        }

        if (smr.GetBlendShapeWeight(index) == weight)
        {
            return false;
        }
        
        smr.SetBlendShapeWeight(index, weight);
        return true;
    }

}


public static class AutoSetBlendShapeWeightSE
{
    public static void UpdateWeight(this SkinnedMeshRenderer smr, int index, float weight)
    {
        AutoSetBlendShapeWeight.Ins.UpdateWeight(smr, index, weight);
    }
}
