using System;

/// <summary>
/// Sound effects that an animation part plays.
/// </summary>
[Serializable]
public class SoundEffectData
{
    public OneSoundEffectData[] sounds;
}
