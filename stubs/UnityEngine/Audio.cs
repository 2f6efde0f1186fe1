// Stand-in for the Unity engine (UnityEngine): audio clips, sources and the listener, kept as data and play state (no sound is output).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        float[] m_Data;
        AudioClip() { }

        // Samples are per channel; the data holds them interleaved.
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { m_Name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentOutOfRangeException(nameof(offsetSamples));
            int start = offsetSamples * channels;
            Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        float m_Volume = 1f, m_Time;
        bool m_Playing;

        public AudioClip clip { get; set; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        // The play position in seconds; set before Play to start part-way.
        public float time { get => m_Time; set => m_Time = clip ? Mathf.Clamp(value, 0f, clip.length) : 0f; }

        // A disabled or inactive source does not play.
        public void Play()
        {
            if (!clip || !isActiveAndEnabled) return;
            if (m_Time >= clip.length) m_Time = 0f;
            m_Playing = true;
        }

        public void Stop() { m_Playing = false; m_Time = 0f; }

        // host: the sources playing now.
        public static AudioSource[] Playing => World.All<AudioSource>().Where(s => s.m_Playing).ToArray();

        // host: the level heard at the (first enabled) AudioListener: volume, unless muted, with its 3D share (spatialBlend)
        // attenuated over distance by the rolloff; 0 when nothing plays or no listener is present.
        public float HeardVolume
        {
            get
            {
                var listener = World.All<AudioListener>().FirstOrDefault();
                if (!m_Playing || mute || !listener) return 0f;
                float d = Vector3.Distance(transform.position, listener.transform.position), near = Mathf.Max(minDistance, 1e-4f);
                float fall = rolloffMode == AudioRolloffMode.Linear
                    ? Mathf.Clamp01((maxDistance - d) / Mathf.Max(maxDistance - near, 1e-4f))
                    : Mathf.Min(1f, near / Mathf.Clamp(d, near, Mathf.Max(maxDistance, near)));
                return volume * Mathf.Lerp(1f, fall, spatialBlend);
            }
        }

        void OnEnable() { if (playOnAwake) Play(); }
        void OnDisable() => Stop();

        // Audio runs in real time; a non-looping source stops at the clip's end.
        void Update()
        {
            if (!m_Playing) return;
            if (!clip) { Stop(); return; }
            m_Time += Time.unscaledDeltaTime;
            if (m_Time < clip.length) return;
            if (loop) m_Time %= clip.length;
            else Stop();
        }
    }
}
