// Stand-in for UnityEngine.AudioSource and AudioSettings (Unity engine): plays silently; the play
// position follows the simulated time and a source without loop stops at the end of its clip.
using System;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Stereo = 2 }

    public static class AudioSettings
    {
        /// <summary>
        /// Both values are fixed here. Unity reports the output device's actual sample rate and
        /// speaker mode.
        /// </summary>
        public static int outputSampleRate { get { return 48000; } }
        public static AudioSpeakerMode speakerMode { get { return AudioSpeakerMode.Stereo; } }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        [NonSerialized] bool playing;
        [NonSerialized] float startedAt, offset;

        float elapsed { get { return offset + (playing ? Time.time - startedAt : 0f); } }

        public bool isPlaying { get { return playing && clip != null && (loop || elapsed < clip.length); } }
        public float time
        {
            get
            {
                float len = clip != null ? clip.length : 0f;
                if (len <= 0) return 0f;
                return loop ? elapsed % len : Math.Min(elapsed, len);
            }
        }
        public int timeSamples
        {
            get { return clip != null ? (int)(time * clip.frequency) : 0; }
            set { offset = clip != null && clip.frequency > 0 ? value / (float)clip.frequency : 0f; startedAt = Time.time; }
        }

        public void Play()
        {
            if (playing) offset = 0f;
            playing = true;
            startedAt = Time.time;
        }
        public void Stop() { playing = false; offset = 0f; }

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() { Stop(); }
    }
}
