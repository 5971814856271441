// Stand-in for the Unity engine, written from the mod's calls.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    /// <summary>Holds its settings; playing lasts the clip's length (at its pitch) unless it loops.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public bool loop, playOnAwake = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        [System.NonSerialized] double startedAt = double.NaN;
        [System.NonSerialized] AudioClip playing;

        public bool isPlaying => playing != null && (loop || Time.timeAsDouble < startedAt + playing.length / Mathf.Max(Mathf.Abs(pitch), .01f));
        public void Play() { playing = clip; startedAt = Time.timeAsDouble; }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { playing = clip; startedAt = Time.timeAsDouble; }
        public void Stop() => playing = null;
        internal override void Enabled() { if (playOnAwake && clip != null) Play(); }
        internal override void Disabled() => Stop();
    }
}
