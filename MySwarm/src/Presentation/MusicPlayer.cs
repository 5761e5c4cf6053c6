using MySwarm.App;
using MySwarm.Sim;
using UnityEngine;

namespace MySwarm.Presentation
{
    /// <summary>Layer music: a piece's stem layers start together on one of
    /// two decks; layers fade in and out as the mood target changes, and the
    /// decks cross-fade on a song change or loop seam. The mix is ducked by
    /// pause and level-up offers.</summary>
    public sealed class MusicPlayer : MonoBehaviour
    {
        const float LayerFadeIn = 1.5f;
        const float LayerFadeOut = 3f;
        /// <summary>Cross-fade on song change.</summary>
        const float CrossFade = 2.5f;
        const float LoopCrossFade = 1.5f;
        const float HoldSeconds = 8f;
        const float Duck = 0.55f;

        /// <summary>One piece's stem sources, started together, with
        /// per-layer levels and a deck fade.</summary>
        sealed class Deck
        {
            public readonly AudioSource[] Sources = new AudioSource[MusicMood.MaxLayers];
            public readonly float[] Level = new float[MusicMood.MaxLayers];
            public MusicPiece Piece;
            public float Fade;
        }

        const double StartDelay = 0.1;

        /// <summary>Player music volume.</summary>
        public static float MusicVolume = 0.7f;

        GameLoop _loop;
        MusicBank _bank;
        Deck _now;
        Deck _old;
        /// <summary>
        /// Starts at CrossFade so the first song also fades in over 2.5 s.
        /// </summary>
        float _fadeTime = CrossFade;
        int _layers;
        float _dropAt;
        float _duck = 1f;

        public MusicPiece Current
        {
            get { return _now == null ? null : _now.Piece; }
        }

        public int Layers
        {
            get { return _layers; }
        }

        public void Init(GameLoop loop, MusicBank bank)
        {
            _loop = loop;
            _bank = bank;
            // Each deck adds MaxLayers AudioSources to this object, so Init is meant to run once.
            _now = NewDeck();
            _old = NewDeck();
        }

        Deck NewDeck()
        {
            var deck = new Deck();
            for (int i = 0; i < deck.Sources.Length; i++)
            {
                AudioSource source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = true;
                source.spatialBlend = 0f;
                source.dopplerLevel = 0f;
                source.bypassReverbZones = true;
                // Priority 0 is the most important, which keeps the stems from being culled before
                // other sounds.
                source.priority = 0;
                deck.Sources[i] = source;
            }
            return deck;
        }

        void Update()
        {
            if (_bank == null || _now == null)
                return;
            Read(out MusicRole role, out int wave, out int target, out bool ducked);
            MusicPiece piece = _bank.Find(role, wave);
            // A boss with no boss piece plays the run piece for the wave.
            if (piece == null && role == MusicRole.Boss)
                piece = _bank.Find(MusicRole.Run, wave);
            // Menus fall back to the first run piece.
            if (piece == null && role == MusicRole.Menu)
                piece = _bank.Find(MusicRole.Run, 1);

            float now = Time.unscaledTime;
            // Unscaled time keeps the music moving while timescale is paused. The 0.1 s cap stops
            // one long frame from jumping fades.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            // Layers build at once and drop one at a time after a hold.
            if (target >= _layers)
            {
                _layers = target;
                _dropAt = now + HoldSeconds;
            }
            else if (now >= _dropAt)
            {
                // A drop from 5 to a target of 2 takes 24 s: 4 at 8 s, 3 at 16 s, 2 at 24 s.
                _layers--;
                _dropAt = now + HoldSeconds;
            }

            // Song change or loop seam: cross-fade to the other deck.
            bool reseam = piece != null && piece == _now.Piece && piece.LoopEnd > 0f
                && _now.Sources[0].clip != null && _now.Sources[0].isPlaying
                && _now.Sources[0].time >= piece.LoopEnd;
            // A null piece also counts as a change; it swaps decks and fades the music out.
            bool changed = piece != _now.Piece || reseam;
            if (changed)
            {
                // The deck that was fading out is restarted by Begin. A second change during a
                // cross-fade therefore cuts that deck's tail at once.
                Deck swap = _old;
                _old = _now;
                _now = swap;
                _fadeTime = reseam ? LoopCrossFade : CrossFade;
                Begin(_now, piece);
            }

            // Ducking moves at 2 per second, so reaching 0.55 takes about 0.23 s.
            _duck = Mathf.MoveTowards(_duck, ducked ? Duck : 1f, dt * 2f);
            // A full deck fade takes _fadeTime seconds whichever direction it runs.
            _now.Fade = Mathf.MoveTowards(_now.Fade, 1f, dt / _fadeTime);
            _old.Fade = Mathf.MoveTowards(_old.Fade, 0f, dt / _fadeTime);
            for (int i = 0; i < MusicMood.MaxLayers; i++)
            {
                // Layers fade in faster than they fade out.
                float want = i < _layers ? 1f : 0f;
                // A layer's full swing takes 1.5 s rising and 3 s falling.
                _now.Level[i] = Mathf.MoveTowards(_now.Level[i], want,
                    dt / (want > _now.Level[i] ? LayerFadeIn : LayerFadeOut));
            }

            Mix(_now);
            Mix(_old);
            // Once the old deck is silent its piece is cleared. That stops its sources and makes
            // Mix skip it.
            if (_old.Piece != null && _old.Fade <= 0f)
                Begin(_old, null);
        }

        /// <summary>The music's snapshot of the game: role by game state,
        /// the wave, layer load by crowd, elites and hero danger, and ducking
        /// over pause, the network menu and level-up offers.</summary>
        void Read(out MusicRole role, out int wave, out int target, out bool ducked)
        {
            role = MusicRole.Menu;
            wave = 1;
            target = MusicMood.MenuLayers;
            ducked = false;

            World w = _loop != null ? _loop.World : null;
            // Outside a run, the menu defaults from above stand.
            if (w == null || _loop.Phase != GamePhase.Run)
                return;

            wave = w.Wave;
            ducked = _loop.Paused || _loop.NetMenuOpen || w.OfferCount > 0;
            // After game over, only the run piece's base layer plays.
            if (w.Over)
            {
                role = MusicRole.Run;
                target = 1;
                return;
            }
            if (w.BossActive)
            {
                role = MusicRole.Boss;
                target = MusicMood.BossLayers;
                return;
            }

            role = MusicRole.Run;
            bool elite = false;
            // The scan stops at the first elite.
            for (int i = 0; i < w.EnemyCount && !elite; i++)
                elite = w.IsElite(i);
            // A dead hero counts as zero health, which gives five layers. MaxHp is floored at 1 to
            // avoid dividing by zero.
            float hpShare = w.Player.Dead ? 0f : w.Player.Hp / Mathf.Max(1f, w.Hero.MaxHp);
            target = MusicMood.RunLayers(w.Wave, w.EnemyCount, elite, hpShare);
        }

        /// <summary>Tune a deck to a piece and start its sources on a common
        /// scheduled time.</summary>
        void Begin(Deck d, MusicPiece piece)
        {
            d.Piece = piece;
            d.Fade = 0f;
            // All stems are scheduled on one DSP time 0.1 s ahead, so they start sample-aligned.
            double at = AudioSettings.dspTime + StartDelay;
            for (int i = 0; i < d.Sources.Length; i++)
            {
                AudioSource source = d.Sources[i];
                source.Stop();
                source.clip = null;
                source.volume = 0f;
                // Levels start at the current layer count, so only the deck fade ramps on a swap.
                d.Level[i] = i < _layers ? 1f : 0f;
                if (piece != null && i < piece.Layers.Length && piece.Layers[i] != null)
                {
                    source.clip = piece.Layers[i];
                    // Pieces with a loop range start at LoopStart and are
                    // re-entered on a fresh deck; others loop the clip.
                    source.loop = piece.LoopEnd <= 0f;
                    // The start offset is set before scheduling so playback begins there.
                    source.time = piece.LoopEnd > 0f ? piece.LoopStart : 0f;
                    source.PlayScheduled(at);
                }
            }
        }

        void Mix(Deck d)
        {
            if (d.Piece == null)
                return;
            // For example, 0.7 × 1 × 0.55 × 0.5 × 1 = 0.1925 halfway through a ducked cross-fade.
            float master = MusicVolume * AudioPlayer.MasterVolume * _duck * d.Fade * d.Piece.Volume;
            for (int i = 0; i < d.Sources.Length; i++)
            {
                if (d.Sources[i].clip == null)
                    continue;
                float gain = d.Piece.Gains != null && i < d.Piece.Gains.Length ? d.Piece.Gains[i] : 1f;
                // A per-layer gain above 1 could push the volume past 1, so the result is clamped.
                d.Sources[i].volume = Mathf.Clamp01(master * gain * d.Level[i]);
            }
        }
    }
}
