using UnityEngine;

namespace MySwarm.Presentation
{
    // One entry per Sfx, in the same order. Gains, where given, scales the clip at the same index.
    [System.Serializable]
    public sealed class SfxCue
    {
        public string Name;
        public int Priority;
        public AudioClip[] Clips = new AudioClip[0];
        public float[] Gains = new float[0];
        public float Volume = 1.0f;
        public float PitchMin = 1.0f;
        public float PitchMax = 1.0f;
        public int MaxVoices = 2;
        public float MinInterval = 0.05f;
    }

    // The authored side of the audio: one cue per sound.
    public sealed class AudioBank : ScriptableObject
    {
        public SfxCue[] Cues = new SfxCue[0];

        public SfxCue Cue(Sfx id)
        {
            int i = (int)id;
            // Out of range gives null, so a bank shorter than the enum plays nothing for the
            // missing sounds instead of throwing.
            return i < 0 || i >= Cues.Length ? null : Cues[i];
        }
    }

    // Plays the game's short sounds through a fixed pool of voices. When no voice is free, a cue takes
    // the voice of the lowest priority below its own, the oldest of those first.
    public sealed class AudioPlayer : MonoBehaviour
    {
        const int VoiceCount = 24;

        // AudioListener.volume, the last gain between the summed voices and the output.
        const float Headroom = 0.7f;
        /// <summary>
        /// Per-voice state, read only for voices still playing, so a finished voice's old entries
        /// are ignored.
        /// </summary>
        readonly int[] _voiceCue = new int[VoiceCount];
        readonly int[] _voicePriority = new int[VoiceCount];
        readonly float[] _voiceStart = new float[VoiceCount];
        // LastPlay/LastClip/PlayedOf are indexed by (int)Sfx.
        readonly float[] _lastPlay = new float[(int)Sfx.Count];
        readonly int[] _lastClip = new int[(int)Sfx.Count];
        readonly int[] _playedOf = new int[(int)Sfx.Count];
        readonly float[] _meter = new float[1024];
        AudioBank _bank;
        AudioSource[] _voices;

        // While Measure is on, Peak holds the loudest output sample this listener heard.
        public static bool Measure;
        public static float MasterVolume = 1.0f;
        public static float EffectsVolume = 1.0f;

        public int Played { get; private set; }
        public int PlayedOf(Sfx id) { return _playedOf[(int)id]; }
        public float Peak { get; private set; }

        void Update()
        {
            // Peak only ever rises here; nothing in this class lowers it once measured.
            if (!Measure) return;
            for (int ch = 0; ch < 2; ch++)
            {
                AudioListener.GetOutputData(_meter, ch);
                for (int i = 0; i < _meter.Length; i++)
                {
                    float s = Mathf.Abs(_meter[i]);
                    if (s > Peak) Peak = s;
                }
            }
        }

        public void Init(AudioBank bank)
        {
            _bank = bank;
            // This is a global setting: it sets the listener volume for everything the game plays.
            AudioListener.volume = Headroom;
            _voices = new AudioSource[VoiceCount];
            for (int i = 0; i < VoiceCount; i++)
            {
                AudioSource src = gameObject.AddComponent<AudioSource>();
                src.playOnAwake = false;

                // Every voice is a direct 2D source; its stereo position comes from the pan it is played with.
                src.spatialBlend = 0.0f;
                src.dopplerLevel = 0.0f;
                src.bypassReverbZones = true;
                _voices[i] = src;
            }
            // Negative infinity lets each cue's first play pass MinInterval, and -1 marks no clip
            // as the last one.
            for (int i = 0; i < _lastPlay.Length; i++) { _lastPlay[i] = float.NegativeInfinity; _lastClip[i] = -1; }
        }

        // Whether the bank has any clip for a cue.
        public bool Has(Sfx id)
        {
            SfxCue c = _bank != null ? _bank.Cue(id) : null;
            return c != null && c.Clips.Length > 0;
        }

        // pan is in [-1.0, 1.0]; volume and pitch multiply the cue's own volume and random pitch.
        public void Play(Sfx id, float pan = 0.0f, float volume = 1.0f, float pitch = 1.0f)
        {
            if (_bank == null || _voices == null) return;
            SfxCue c = _bank.Cue(id);
            if (c == null || c.Clips.Length == 0) return;

            int cue = (int)id;
            // Unscaled time, so throttling still advances while the game runs at time scale zero.
            float now = Time.unscaledTime;
            // With the default 0.05 s interval, a cue plays at most 20 times a second.
            if (now - _lastPlay[cue] < c.MinInterval) return;

            // MaxVoices counts this cue's voices still sounding; past it the sound is dropped.
            int mine = 0;
            int free = -1;
            int steal = -1;
            for (int i = 0; i < VoiceCount; i++)
            {
                if (!_voices[i].isPlaying) { if (free < 0) free = i; continue; }
                if (_voiceCue[i] == cue) mine++;
                // Only a strictly lower priority may be stolen. With every voice busy at this
                // priority or above, the sound is dropped.
                if (_voicePriority[i] < c.Priority &&
                    (steal < 0 ||
                     _voicePriority[i] < _voicePriority[steal] ||
                     (_voicePriority[i] == _voicePriority[steal] &&
                      _voiceStart[i] < _voiceStart[steal])))
                    steal = i;
            }
            if (mine >= c.MaxVoices) return;

            int slot = free >= 0 ? free : steal;
            if (slot < 0) return;

            int pick = c.Clips.Length == 1 ? 0 : Random.Range(0, c.Clips.Length);
            // No clip plays twice in a row; with two clips this alternates strictly.
            if (c.Clips.Length > 1 && pick == _lastClip[cue]) pick = (pick + 1) % c.Clips.Length;
            AudioClip clip = c.Clips[pick];
            // Dropped before any state changes, so the interval and last clip stay as they were.
            if (clip == null) return;
            // Gains shorter than Clips leaves the extra clips at gain 1.
            float g = pick < c.Gains.Length ? c.Gains[pick] : 1.0f;

            AudioSource src = _voices[slot];
            src.Stop();
            src.clip = clip;
            // Clamped to 1, so gains above 1 only matter while the product stays under full
            // volume.
            src.volume = Mathf.Clamp01(c.Volume * g * volume * MasterVolume * EffectsVolume);
            src.pitch = Random.Range(c.PitchMin, c.PitchMax) * pitch;
            src.panStereo = Mathf.Clamp(pan, -1.0f, 1.0f);
            src.Play();
            _voiceCue[slot] = cue;
            _voicePriority[slot] = c.Priority;
            _voiceStart[slot] = now;
            _lastPlay[cue] = now;
            _lastClip[cue] = pick;
            Played++;
            _playedOf[cue]++;
        }
    }
}
