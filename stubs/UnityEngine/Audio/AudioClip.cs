// Stand-in for UnityEngine.AudioClip and Microphone (Unity engine): silent clips by length and frequency
// ({"$type":"AudioClip","name":"click","length":1.0,"frequency":44100}); one microphone whose looping
// clip of silence fills at the real clock.
using System;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AudioClip : Object, IJsonAsset
    {
        internal int samples, frequency = 44100;
        public float length { get { return frequency > 0 ? samples / (float)frequency : 0f; } }

        void IJsonAsset.ReadJson(JObject json, AssetReader reader)
        {
            frequency = (int?)json["frequency"] ?? 44100;
            samples = (int)Math.Round(((float?)json["length"] ?? 0f) * frequency);
        }
    }

    public static class Microphone
    {
        static AudioClip clip;
        static bool loop;
        static float started;

        /// <summary>Starts recording into a looping (or one-pass) clip of lengthSec seconds.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            Microphone.loop = loop;
            started = Time.realtimeSinceStartup;
            return clip = new AudioClip { name = "Microphone", samples = lengthSec * frequency, frequency = frequency };
        }

        /// <summary>The sample the device writes next (0 when not recording).</summary>
        public static int GetPosition(string deviceName)
        {
            if (clip == null || clip.samples == 0) return 0;
            long pos = (long)((Time.realtimeSinceStartup - started) * clip.frequency);
            return (int)(loop ? pos % clip.samples : Math.Min(pos, clip.samples));
        }

        public static void End(string deviceName) { clip = null; }
    }
}
