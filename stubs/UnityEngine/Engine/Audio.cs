// Stand-in for Unity (headless .NET build): not the engine. Audio sources and clips are plain holders; nothing is played.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
    }

    /// <summary>Écoute : volume global gardé ; la sortie est toujours du silence.</summary>
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        /// Silence: the samples are zeroed.
        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
    }

    public static class AudioSettings
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// Seconds since start, from the real clock.
        public static double dspTime => Clock.Elapsed.TotalSeconds;
    }

    /// <summary>Source sonore : garde ses réglages ; elle « joue » de Play (avec un clip) à Stop.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassReverbZones { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float time { get; set; }
        public int priority { get; set; } = 128;

        public void Play() => isPlaying = !(clip is null);

        public void PlayScheduled(double time) => isPlaying = !(clip is null);

        public void Stop() => isPlaying = false;
    }
}
