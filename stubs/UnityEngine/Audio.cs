// Stand-in for the Unity engine: sound clips as sample data, and sources that keep their play state and position;
// no sound device.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>Writes interleaved samples from the given sample frame on.</summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            var at = offsetSamples * channels;
            Array.Copy(values, 0, data, at, Math.Min(values.Length, data.Length - at));
            return true;
        }
    }

    /// <summary>A source's settings and play state; its position runs on with the frames, by its pitch.</summary>
    public sealed class AudioSource : Behaviour
    {
        bool paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>Plays the clip from its start, or on from where it was paused.</summary>
        public void Play()
        {
            if (!paused) time = 0f;
            paused = false;
            isPlaying = clip is not null && isActiveAndEnabled;
        }

        public void Pause()
        {
            paused = isPlaying;
            isPlaying = false;
        }

        public void Stop()
        {
            isPlaying = paused = false;
            time = 0f;
        }

        void OnEnable()
        {
            if (playOnAwake) Play();
        }

        void OnDisable() => Stop();

        internal static void Advance(float dt)
        {
            if (AudioListener.pause) return;
            foreach (var source in Host.InScene<AudioSource>(false))
            {
                if (!source.isPlaying) continue;
                var length = source.clip is not null ? source.clip.length : 0f;
                source.time += dt * Math.Abs(source.pitch);
                if (source.time < length) continue;
                if (source.loop && length > 0f) source.time %= length;
                else source.Stop();
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }
}
