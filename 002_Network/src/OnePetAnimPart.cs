/*
 * Holds one loadable pet animation clip and its sound effects, and starts and stops those sounds
 * through MusicManager. PetBase loads this component for a custom action. It calls PlaySoundEffect
 * when the clip starts and DestroySelf when the action ends or is replaced.
 */
using System.Collections.Generic;
using UnityEngine;

public class OnePetAnimPart : MonoBehaviour
{
    public PetAnimType type;
    public AnimationClip clip;
    [Header("音效")]
    public SoundEffectData soundEffectData;

    private List<OneSounder> sounders = new List<OneSounder>();
    /// <summary>
    /// Stops any earlier sounds first so a replay never stacks them. It then starts one sounder per
    /// configured entry, each delayed by that entry's start time, and keeps the sounders so
    /// StopSoundEffect can destroy their GameObjects.
    /// </summary>
    public void PlaySoundEffect()
    {
        StopSoundEffect();
        sounders = new List<OneSounder>();
        if (soundEffectData != null && soundEffectData.sounds != null)
        {
            for (int i = 0; i < soundEffectData.sounds.Length; i++)
            {
                OneSoundEffectData data = soundEffectData.sounds[i];
                var sounder = MusicManager.Ins.PlaySound(data.audioClip, data.length,data.loop);
                sounder.startDelyTime = data.startTime;
                sounders.Add(sounder);
                DebugE.LogFormat("应用宠物音效: Name:{0}, 音效长度:{1}s, 延迟播放{2}s", data.audioClip.name, data.audioClip.length, data.startTime);
            }
        }
    }

    public void StopSoundEffect()
    {
        if (sounders != null)
        {
            for (int i = 0; i < sounders.Count; i++)
            {
                if (sounders[i] != null)
                {
                    Destroy(sounders[i].gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Stops the sounds through the same method Unity's destroy message uses, then asks Unity to
    /// unload assets that are no longer referenced.
    /// </summary>
    public void DestroySelf()
    {
        OnDestroy();
        Resources.UnloadUnusedAssets();
    }

    void OnDestroy()
    {
        StopSoundEffect();
    }
}
