/*
 * Describes one animation piece as a component: its type, clip, optional TPT clips, camera
 * placement, props and sound effects. PlaySoundEffect starts one sounder per configured sound and
 * keeps them in sounders so that StopSoundEffect can destroy them. OnDestroy, which DestroySelf
 * also calls, destroys the props' objects and stops the sounds. TPTAnimData, OneTPTAnimData and
 * OnePropsData are the serializable records these fields hold.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class OneAnimPart : MonoBehaviour
{
    /// <summary>
    /// 动画类型
    /// </summary>
    public AnimType animType;

    /// <summary>
    /// 动画的剪辑
    /// </summary>
    public AnimationClip clip;

    /// <summary>
    /// 如果是TPT的动画类型，此值会被创建
    /// </summary>
    public TPTAnimData tptAnimData;

    #region 相机

    /// <summary>
    /// 是否需要调整相机的位置
    /// </summary>
    [Header("是否需要相机的位置配合")]
    public bool needSetCam;

    /// <summary>
    /// 镜头表中的名称
    /// 合并后只使用此字段，由该字段从数据库中获取相机的位置
    /// </summary>
    [Header("机位配置表中的name")]
    [Tooltip("填写此字段即表示使用默认配置中的机位，而不使用下面填写的自定义机位")]
    public string camStandID;

    /// <summary>
    /// 相机位置
    /// </summary>
    public Vector3 camPosition;

    /// <summary>
    /// 相机朝向
    /// </summary>
    public Vector3 camRotation;

    #endregion

    #region 道具用变量
    /// <summary>
    /// 带动画的道具的数据
    /// </summary>
    [Header("道具")]
    public PropsData propsData;
    #endregion

    #region 音乐用变量
    /// <summary>
    /// 音效的数据
    /// </summary>
    [Header("音效")]
    public SoundEffectData soundEffectData;

    /// <summary>
    /// 播放音效
    /// </summary>
    public void PlaySoundEffect()
    {
        // Stops any sounds from an earlier call first, so replaying does not stack them.
        this.StopSoundEffect();
        this.sounders = new List<OneSounder>();
        if (soundEffectData != null && soundEffectData.sounds != null)
        {
            for (int i = 0; i < soundEffectData.sounds.Length; ++i)
            {
                var oneSoundEffectData = soundEffectData.sounds[i];
                // The start delay from the data is set on the sounder after PlaySound returns it.
                var sounder = MusicManager.Ins.PlaySound(oneSoundEffectData.audioClip, oneSoundEffectData.length, oneSoundEffectData.loop);
                sounder.startDelyTime = oneSoundEffectData.startTime;
                this.sounders.Add(sounder);
            }
        }
    }

    /// <summary>
    /// 停止播放音效
    /// </summary>
    public void StopSoundEffect()
    {
        if (sounders != null)
        {
            for (int i = 0; i < sounders.Count; ++i)
            {
                if (sounders[i] != null)
                {
                    // Destroys each sounder's GameObject. The list itself is kept until the next
                    // PlaySoundEffect replaces it.
                    GameObject.Destroy(sounders[i].gameObject);
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// 截图帧的位置（秒）
    /// </summary>
    [Header("截图帧的位置（秒）")]
    public float keyFramePosition = -1;

    /// <summary>
    /// 播放的声音（持久）
    /// </summary>
    private List<OneSounder> sounders = new List<OneSounder>();

    /// <summary>
    /// 删除自己
    /// </summary>
    public void DestroySelf()
    {
        // Runs the cleanup without destroying this component. Because the cleanup sets
        // propsData.datas to null, a later OnDestroy call from Unity finds no props left to
        // destroy.
        this.OnDestroy();
        Resources.UnloadUnusedAssets();
    }

    private void OnDestroy()
    {
        if (this.propsData != null)
        {
            if (this.propsData.datas != null)
            {
                var datas = this.propsData.datas;
                for (int i = 0; i < datas.Length; ++i)
                {
                    // A prop's root object takes precedence; its animator's object is destroyed
                    // only when no root is set.
                    if (datas[i].propsRoot != null)
                    {
                        GameObject.Destroy(datas[i].propsRoot.gameObject);
                    }
                    else if (datas[i].animator != null)
                    {
                        GameObject.Destroy(datas[i].animator.gameObject);
                    }
                }
            }
            this.propsData.datas = null;
        }
        this.StopSoundEffect();
    }
}

/// <summary>
/// 当前Timeline_Animation动画中持续(停留一段时间，在结束时播放)动画的数据
/// 一个动画片段可能包含多个
/// 播放顺序依次序播放
/// </summary>
[Serializable]
public class TPTAnimData
{
    public OneTPTAnimData[] datas;
}

[Serializable]
public class OneTPTAnimData
{
    /// <summary>
    /// 最终的局部角度
    /// </summary>
    public Vector3 localRotation;

    /// <summary>
    /// 最终的局部位置
    /// </summary>
    public Vector3 localPostion;

    /// <summary>
    /// 使用的动画剪辑
    /// </summary>
    public AnimationClip clip;
}

/// <summary>
/// 一个道具的数据
/// 由（带动画的模型的预制体）或者（带动画的控制器）组成
/// 带动画的控制器比较麻烦，要创建一个GameObject来包含该控制器
/// </summary>
[Serializable]
public class OnePropsData
{
    /// <summary>
    /// 目标骨骼的名称，默认不transform.Find
    /// 也可能是路径(此时不会进行transform.Find搜索，则直接取得')
    /// 'Root/Head/Bone'
    /// </summary>
    public string targetBoneName;

    /// <summary>
    /// 带动画模型的根节点(网体和骨骼)
    /// </summary>
    public Transform propsRoot;

    /// <summary>
    /// 独立的动画控制器
    /// </summary>
    public Animator animator;

    /// <summary>
    /// 动画名
    /// </summary>
    public string animName;

    /// <summary>
    /// TPT使用的数据
    /// </summary>
    public int tptIndex = -1;
}
