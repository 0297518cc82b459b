/*
 * Serializable settings for one sound: clip, start time, length and loop flag.
 */
using System;
using UnityEngine;


[System.Serializable]
public class OneSoundEffectData
{
    public float startTime;
    public AudioClip audioClip;
    public float length;
    public bool loop;
}
