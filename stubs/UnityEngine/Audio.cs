// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): clips and sources as plain data with play state
// timed by the clip length. No sound is made.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public partial class AudioClip : Object
    {
        internal AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        /// <summary>
        /// The stream argument is ignored here and the clip keeps only its sample count, channels
        /// and frequency. In Unity, Create with stream false gives the clip a sample buffer that
        /// SetData can fill.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, reverbZoneMix = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] private bool playing;
        [NonSerialized] private double end;

        public bool isPlaying => playing && isActiveAndEnabled && (loop || Time.timeAsDouble < end);
        public void Play()
        {
            if (!clip) return;
            playing = true;
            end = Time.timeAsDouble + clip.length / Math.Max(Math.Abs(pitch), 0.01f);
        }
        public void Stop() => playing = false;
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (!clip) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip; source.spatialBlend = 1f; source.volume = volume;
            source.Play();
            Object.Destroy(go, clip.length);
        }
        private void OnEnable() { if (playOnAwake) Play(); }
        private void OnDisable() => playing = false;
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}
