/*
 * Turns the simulation's per-tick events into positioned one-shot sounds, alongside a serialized
 * asset container that holds the game's materials, meshes, audio banks and UI resources.
 * WorldAudio does nothing until Init hands it a GameLoop and an AudioPlayer. After that, each
 * LateUpdate walks the current World's event list in order and maps each event kind, plus its Data
 * and Aux payload, to a sound call. A few cues keep their own state between frames: gem pickups
 * carry a rising pitch streak, and idle thorn pulses are rate-limited by a timestamp.
 */
using MySwarm.App;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>
    /// Holds only data and has no behaviour of its own; Unity serializes its public fields as part
    /// of the asset.
    /// </summary>
    public sealed class VisualAssets : ScriptableObject
    {
        public Material Ground, Border, CloudSea, Grass;
        public HeroModel Hero;
        public HeroModel[] Heroes; // indexed by Archetype
        public HeroModel Puppet;
        public Texture2D GroundMask;
        public float GroundMaskHalf;
        public Material Projectile, Fx, Gem, DamageNumber, Spark, BlobShadow, MarkGold, MarkHaste;
        public Material EnemyBeam, CrystalLink, Crystal;
        public Mesh Fox;
        public Material FoxMaterial;
        /// <summary>
        /// Defaults to the identity matrix, meaning no extra offset, rotation or scale until the
        /// asset sets one.
        /// </summary>
        public Matrix4x4 FoxLocal = Matrix4x4.identity;
        public Mesh DroneMesh;
        public Material DroneMaterial;
        public Matrix4x4 DroneLocal = Matrix4x4.identity;
        public CrowdModel[] Enemies;
        public Color[] EnemyTints;
        public Material Shield, Chest, ChestBoss, ChestTrim;
        public Material ZoneMask, ZoneFill, ZoneEdge, ZoneFringe;
        public Material HitboxHero, HitboxEnemy, HitboxProjectile, HitboxPickup;
        public Material Blade;
        public Material Drone;
        public Material Beam, Grenade, Telegraph, Pillar;
        public Material Hologram;
        public AudioBank Audio;
        public MusicBank Music;
        public DecorKit Decor;
        public Font NumberFont;
        public VolumeProfile PostProcess;
        public PanelSettings HudPanel; // game-scale UI toolkit surface
        public StyleSheet HudStyle;
        public Texture2D[] HeroArt;
        public Texture2D MenuArt, MenuArtWide;
    }

    /// <summary>
    /// Plays one-shots for the simulation's events. Reads the simulation's
    /// event queue after each tick; stereo pan follows the player.
    /// </summary>
    public sealed class WorldAudio : MonoBehaviour
    {
        const float PanDistance = 16f; // world units for full pan

        /// <summary>
        /// Both references stay null until Init runs, and LateUpdate returns early while _loop is
        /// null.
        /// </summary>
        GameLoop _loop;
        AudioPlayer _player;
        /// <summary>
        /// _lastGem starts at zero, so a gem collected within the first half second of unscaled
        /// time already counts as part of a streak.
        /// </summary>
        float _lastGem, _gemPitch = 1f;

        const float MaxPan = 0.7f; // never fully isolate a side

        // Gem pickups chain their pitch upward while collected in quick
        // succession, so a pile-up rewards with a rising run.
        const float GemPitchStep = 0.035f;
        const float GemPitchMax = 1.6f;
        const float GemStreakGap = 0.5f;

        // The thorn field pulses constantly, so its quiet pulse is gated to
        // one sound per interval.
        const float ThornPulseInterval = 1f;
        const float ThornPulseVolume = 0.5f;
        const float ThornPulsePitch = 1.1f;
        /// <summary>
        /// Starting at negative infinity makes the first idle thorn pulse always pass the interval
        /// check.
        /// </summary>
        float _lastThornPulse = float.NegativeInfinity;

        /// <summary>
        /// Must be called before any sound can play; the player passed here receives every Play
        /// call made by this component.
        /// </summary>
        public void Init(GameLoop loop, AudioPlayer player)
        {
            _loop = loop;
            _player = player;
        }

        void LateUpdate()
        {
            // Covers the window before Init and any frame in which the loop has no world yet.
            if (_loop == null || _loop.World == null) return;
            World w = _loop.World;
            // Pan is measured against w.Player's X, whichever hero w.Focus names; vertical
            // distance and depth have no effect on it.
            float px = w.Player.Pos.X;
            for (int i = 0; i < w.EventCount; i++)
            {
                SimEvent ev = w.Events[i];
                // Worked example: an event 8 units to the right gives 8 / 16 = 0.5; one 20 units
                // to the left gives -1.25, which is clamped to -0.7.
                float pan = Mathf.Clamp((ev.Pos.X - px) / PanDistance, -MaxPan, MaxPan);
                // Everything the viewed hero did is the local feedback, even
                // the XP chime; other heroes' private events stay silent.
                bool focused = ev.Hero == w.Focus;
                // Non-personal kinds, such as deaths and boss cues, play for every hero; personal
                // kinds play only for the focused one.
                if (!focused && IsPersonal(ev.Kind)) continue;
                switch (ev.Kind)
                {
                    // Calls that pass no pan argument, like this one, are not positioned from
                    // ev.Pos at all.
                    case SimEventKind.PlayerAttack:
                        _player.Play(Sfx.Shot);
                        break;
                    case SimEventKind.EnemyHit:
                        // Contact damage gets no hit crack.
                        if ((ev.Data & HitData.Status) != 0) break;
                        _player.Play(Sfx.EnemyHit, pan);
                        break;
                    case SimEventKind.EnemyDied:
                        // Only the low 8 bits of Data are used as the enemy type index handed to
                        // IsSpecial.
                        if (IsSpecial(ev.Data & 0xFF)) break; // bosses and splitters get their own cues
                        _player.Play(Sfx.EnemyDeath, pan);
                        break;
                    case SimEventKind.PlayerHit:
                        // Mathf.Lerp clamps its factor, so damage 0 gives volume 0.6, damage 12.5
                        // gives 0.8, and 25 or more stays at 1.
                        _player.Play(Sfx.PlayerHit, volume: Mathf.Lerp(0.6f, 1f, ev.Value / 25f));
                        break;
                    case SimEventKind.PlayerDied:
                        _player.Play(Sfx.PlayerDeath);
                        break;
                    case SimEventKind.Dash:
                        _player.Play(Sfx.Dash);
                        break;
                    case SimEventKind.GemCollected:
                        // Gem pickups are unpanned; their pitch comes from the streak state in
                        // PlayGem.
                        PlayGem();
                        break;
                    case SimEventKind.LevelUp:
                        _player.Play(Sfx.LevelUp);
                        break;
                    case SimEventKind.CardChosen:
                        // Data indexes Cards.All. A fusion card plays both this sound and the
                        // evolution swell in the same frame.
                        _player.Play(Sfx.CardChosen);
                        // Fusions land with their own swell.
                        if (Cards.All[ev.Data].Family == CardFamily.Fusion
                            || Cards.All[ev.Data].Family == CardFamily.EliteFusion)
                            _player.Play(Sfx.Evolution);
                        break;
                    case SimEventKind.WaveStarted:
                        // Here Data is the wave number that World.IsBossWave checks.
                        if (!World.IsBossWave(ev.Data)) _player.Play(Sfx.WaveStart); // boss waves telegraph instead
                        break;
                    case SimEventKind.AttackFired:
                        // Data 0 maps to light and 1 to medium; any other value falls through to
                        // heavy.
                        Sfx shot = ev.Data == 0 ? Sfx.AttackLight : ev.Data == 1 ? Sfx.AttackMedium : Sfx.AttackHeavy;
                        // The focused hero's attacks play centred at full volume, while other
                        // heroes' attacks are panned at half volume.
                        if (focused) _player.Play(shot);
                        else _player.Play(shot, pan, volume: 0.5f);
                        break;
                    case SimEventKind.StrikeStarted:
                        // Data is reinterpreted as a StrikeKind; the matching impact cue arrives
                        // later as a separate StrikeImpacted event.
                        OnStrikeStart((StrikeKind)ev.Data, pan);
                        break;
                    case SimEventKind.StrikeImpacted:
                        OnStrikeImpact((StrikeKind)ev.Data, pan);
                        break;
                    case SimEventKind.EnemyFired:
                        // Data values that are neither ranged nor special play nothing.
                        if (ev.Data == (int)EnemyBehavior.Ranged) _player.Play(Sfx.EnemySpit, pan); // spitters: crack, not whoosh
                        else if (IsSpecial(ev.Data)) _player.Play(Sfx.OracleShot, pan);
                        break;
                    case SimEventKind.EnemyFroze:
                        _player.Play(Sfx.Freeze, pan);
                        break;
                    case SimEventKind.ReactionProc:
                        _player.Play(Sfx.Reaction, pan);
                        break;
                    case SimEventKind.WeaponFired:
                        OnWeaponFired(ev, pan);
                        break;
                    case SimEventKind.Explosion:
                        _player.Play(Sfx.Explosion, pan, volume: 0.4f, pitch: 1.25f);
                        break;
                    case SimEventKind.SecondWindUsed:
                        _player.Play(Sfx.SecondWind);
                        break;
                    case SimEventKind.PuppetDied:
                        // A puppet's death reuses the second-wind sound.
                        _player.Play(Sfx.SecondWind);
                        break;
                    case SimEventKind.EliteSpawned:
                        _player.Play(Sfx.EliteSpawn, pan);
                        break;
                    case SimEventKind.ChestOpened:
                        _player.Play(Sfx.Chest);
                        break;
                    case SimEventKind.ShieldConsumed:
                        _player.Play(Sfx.ShieldBlock, pan);
                        break;
                    case SimEventKind.MarkDetonated:
                        _player.Play(ev.Data == (int)MarkKind.Haste ? Sfx.MarkHaste : Sfx.MarkGoldBurst, pan);
                        break;
                    case SimEventKind.BossAttackStarted:
                        OnBossAttackStart((BossAttack)ev.Data, pan);
                        break;
                    case SimEventKind.CrystalBroke:
                        _player.Play(Sfx.CrystalBreak, pan);
                        break;
                    case SimEventKind.ArmorBroke:
                        _player.Play(Sfx.ArmorBreak, pan);
                        break;
                    case SimEventKind.TwinDowned:
                        _player.Play(Sfx.TwinDown, pan);
                        break;
                    case SimEventKind.TwinRevived:
                        _player.Play(Sfx.TwinRevive, pan);
                        break;
                    case SimEventKind.BossArrived:
                        _player.Play(Sfx.BossSpawn);
                        break;
                    // All three boss transitions share a single rage cue.
                    case SimEventKind.BossStage: case SimEventKind.PhaseChange: case SimEventKind.BossIntroStarted:
                        _player.Play(Sfx.BossRage);
                        break;
                    case SimEventKind.PillarDestroyed:
                        _player.Play(Sfx.PillarBreak, pan);
                        break;
                    case SimEventKind.BossDied:
                        _player.Play(Sfx.BossDeath);
                        // Kinds with no case here, and values with no matching case in the helpers
                        // below, are silent.
                        break;
                }
            }
        }

        // Events only the hero they belong to should hear.
        static bool IsPersonal(SimEventKind kind)
        {
            switch (kind)
            {
                case SimEventKind.PlayerAttack:
                case SimEventKind.PlayerHit:
                case SimEventKind.Dash:
                case SimEventKind.LevelUp:
                case SimEventKind.CardChosen:
                case SimEventKind.WeaponFired:
                case SimEventKind.SecondWindUsed:
                case SimEventKind.PuppetDied:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// type must be a valid index into EnemyDefs.All; only Boss and Splitter behaviours count
        /// as special.
        /// </summary>
        static bool IsSpecial(int type)
        {
            EnemyBehavior b = EnemyDefs.All[type].Behavior;
            return b == EnemyBehavior.Boss || b == EnemyBehavior.Splitter;
        }

        /// <summary>
        /// Data is compared against the Weapons constants, and ids without a case play nothing.
        /// Drone is the only weapon sound that is panned.
        /// </summary>
        void OnWeaponFired(SimEvent e, float pan)
        {
            switch (e.Data)
            {
                case Weapons.Arc: _player.Play(Sfx.WeaponArc); break;
                case Weapons.Nova: _player.Play(Sfx.WeaponNova); break;
                case Weapons.Missiles: _player.Play(Sfx.WeaponMissiles); break;
                case Weapons.Drone: _player.Play(Sfx.WeaponDrone, pan); break;
                case Weapons.Chakram: _player.Play(Sfx.WeaponChakram); break;
                // A pulse that hit stings at full volume; an idle pulse plays
                // quietly, at most once per interval.
                case Weapons.Epines:
                    // Aux.X above 0.5 marks a pulse that hit something; that case plays every time
                    // and does not touch the thorn timer.
                    if (e.Aux.X > 0.5f) _player.Play(Sfx.WeaponThorns);
                    else if (Time.unscaledTime - _lastThornPulse >= ThornPulseInterval)
                    {
                        // Unscaled time keeps the one-second gate working even when the game's
                        // time scale is slowed or paused. Example: with idle pulses 0.3 s apart,
                        // only every fourth one is heard.
                        _lastThornPulse = Time.unscaledTime;
                        _player.Play(Sfx.WeaponThorns, volume: ThornPulseVolume, pitch: ThornPulsePitch);
                    }
                    break;
            }
        }

        /// <summary>
        /// Attacks not listed here make no sound when they start.
        /// </summary>
        void OnBossAttackStart(BossAttack attack, float pan)
        {
            switch (attack)
            {
                case BossAttack.Beam: _player.Play(Sfx.OracleBeams, pan); break;
                case BossAttack.Dash: _player.Play(Sfx.Teleport, pan); break;
                case BossAttack.Slam:
                case BossAttack.Quake:
                case BossAttack.Eruption:
                case BossAttack.Summon:
                case BossAttack.FuelRain:
                    _player.Play(Sfx.BossWarning, pan); break;
            }
        }

        void PlayGem()
        {
            float now = Time.unscaledTime;
            // Worked example: quick pickups play at 1.0, 1.035, 1.07 and so on, reaching the 1.6
            // cap on the eighteenth pickup after the first; a gap of more than 0.5 s resets the
            // pitch to 1.
            _gemPitch = now - _lastGem > GemStreakGap ? 1f
                : Mathf.Min(GemPitchMax, _gemPitch + GemPitchStep);
            // The timestamp updates on every gem, so the streak depends on the gap between
            // consecutive pickups, not on when the run began.
            _lastGem = now;
            _player.Play(Sfx.Gem, pitch: _gemPitch);
        }

        // Fuses and boss marks tick; the boss's heavy telegraphs warn.
        void OnStrikeStart(StrikeKind kind, float pan)
        {
            // Other strike kinds make no sound at start. Fuse and BossMark tick here and then
            // explode again in OnStrikeImpact.
            switch (kind)
            {
                case StrikeKind.Fuse:
                case StrikeKind.BossMark:
                    _player.Play(Sfx.Fuse, pan);
                    break;
                case StrikeKind.BossSlam:
                case StrikeKind.BossQuake:
                case StrikeKind.BossTouch:
                case StrikeKind.QuakeFlare:
                    _player.Play(Sfx.BossWarning, pan);
                    break;
            }
        }

        void OnStrikeImpact(StrikeKind kind, float pan)
        {
            switch (kind)
            {
                // Player ordnance and the boss's cheap grenades thud.
                case StrikeKind.Drone: _player.Play(Sfx.Explosion, pan); break;
                // Shares the explosion sample but plays it quieter and higher-pitched than a drone
                // impact; the fuel variants below step volume and pitch the same way.
                case StrikeKind.BossMark: _player.Play(Sfx.Explosion, pan, volume: 0.8f, pitch: 1.3f); break;
                case StrikeKind.FuelProc: _player.Play(Sfx.Explosion, pan, volume: 0.6f, pitch: 1.15f); break;
                case StrikeKind.FuelRain: _player.Play(Sfx.Explosion, pan, volume: 0.5f, pitch: 1.35f); break;
                case StrikeKind.FuelSpread: _player.Play(Sfx.Explosion, pan, volume: 0.4f, pitch: 1.25f); break;
                case StrikeKind.Fuse: _player.Play(Sfx.Explosion, pan, pitch: 0.9f); break;
                case StrikeKind.SniperShot: _player.Play(Sfx.SniperShot, pan); break;
                case StrikeKind.BossSlam: _player.Play(Sfx.BossSlam, pan); break;
                case StrikeKind.BossQuake: _player.Play(Sfx.BossQuake, pan); break;
                case StrikeKind.QuakeFlare: _player.Play(Sfx.BossQuake, pan, volume: 0.55f, pitch: 1.3f); break;
                case StrikeKind.FrostLine: _player.Play(Sfx.FrostLine, pan); break;
                case StrikeKind.BigBoom: _player.Play(Sfx.HeavyHit, pan); break;
                case StrikeKind.LevinBolt: _player.Play(Sfx.BossSlam, pan); break;
                case StrikeKind.BossTouch:
                case StrikeKind.BossWinter:
                case StrikeKind.BossForge:
                case StrikeKind.BossStorm:
                case StrikeKind.BossVoid:
                case StrikeKind.LevinWave:
                    // These six kinds share the charge cue. BossTouch also plays the warning when
                    // it starts, so it is heard twice over its lifetime.
                    _player.Play(Sfx.BossCharge, pan);
                    break;
            }
        }
    }
}
