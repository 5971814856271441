// Stand-in for the Unity engine, written from the mod's calls.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        /// <summary>
        /// The clip holds no sample data here: channels and stream are ignored, and only the name
        /// and length in seconds are kept, unlike Unity's created clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    /// <summary>Holds its settings; playing lasts the clip's length at its pitch.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public bool playOnAwake = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        [System.NonSerialized] double startedAt;
        [System.NonSerialized] AudioClip playing;

        public bool isPlaying => playing != null && Time.timeAsDouble < startedAt + playing.length / Mathf.Max(Mathf.Abs(pitch), .01f);
        public void Play() { playing = clip; startedAt = Time.timeAsDouble; }
        internal override void Enabled() { if (playOnAwake && clip != null) Play(); }
        internal override void Disabled() => playing = null;
    }
}
