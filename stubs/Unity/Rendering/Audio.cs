// Stand-in for the Unity engine: audio sources, clips, the listener and mixer groups; they keep their settings and what plays, and make no sound (written from the plug-in's calls; not Unity's code).
using UnityEngine.Audio;
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        float startedAt = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        // Playing from Play until Stop or, unless looping, until the clip's length (at its pitch) has passed.
        public bool isPlaying => clip != null && (loop ? !float.IsNegativeInfinity(startedAt) : Time.time - startedAt < clip.length / Mathf.Max(Mathf.Abs(pitch), 1e-3f));
        public void Play() { if (isActiveAndEnabled) startedAt = Time.time; }
        public void Stop() => startedAt = float.NegativeInfinity;
        public void PlayOneShot(AudioClip clip) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
}
