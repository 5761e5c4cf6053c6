/*
 * Draws the simulation's world every frame from LateUpdate. It reads the GameLoop's World and
 * blends every moving thing between its previous and current tick position by the loop's alpha.
 * Each pass first turns the frame's sim events into short-lived effects, kept in fixed ring
 * buffers here or handed to FxDrawer. It then draws the ground, threats, strikes, zones, every
 * team hero, enemies through CrowdDrawer, shots and gems. UseHero switches World.Focus per hero so
 * per-hero reads follow that hero, and the local focus is restored afterwards. Flat instances
 * share one matrix batch, filled by Push and drained by Flush, so a batch holds one mesh and
 * material at a time.
 */
using System;
using MySwarm.App;
using MySwarm.Core;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MySwarm.Presentation
{
    /// <summary>
    /// The 3D scene. It reads the simulation's world every frame and draws it.
    ///
    /// <para>
    /// It interpolates between the last two ticks, always. That is what makes
    /// motion smooth at any refresh rate.
    /// </para>
    /// </summary>
    public sealed class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Source of the world, the interpolation alpha, the pause state and the settings.
        /// LateUpdate returns at once until Init has set it and the loop holds a world.
        /// </summary>
        GameLoop _loop;
        DamageNumbers _numbers;
        DecorDrawer _decor;
        /// <summary>
        /// Generated mask texture, made only when no baked mask matches the map size. BuildMap and
        /// OnDestroy destroy it.
        /// </summary>
        Texture2D _maskTex;
        /// <summary>
        /// Ground mesh built from the mask outline in BuildMap and drawn with the copied ground
        /// material.
        /// </summary>
        Mesh _platform;
        GrassField _grass;
        Camera _camera;
        VisualAssets _assets;
        /// <summary>
        /// The World seen on the last pass. A different reference from the loop counts as a new run
        /// and triggers the reset in LateUpdate.
        /// </summary>
        World _world;

        // Procedural meshes for debug volumes and as a model fallback.
        Mesh _sphere, _cube, _slab, _cylinder;
        Material _ground;
        /// <summary>
        /// Bounds passed to every render call. BuildMap sets them, and because this view starts
        /// with no world, the first LateUpdate that finds one always calls BuildMap before drawing.
        /// </summary>
        Bounds _bounds;

        // Instancing: one RenderMeshInstanced draw per model replaces one
        // RenderMesh per entity.
        readonly Matrix4x4[] _batch = new Matrix4x4[BatchSize];
        /// <summary>
        /// Matrices pending in the shared batch. Push does not check the count against BatchSize,
        /// so every loop that can pass 1023 entries flushes when it reaches the limit.
        /// </summary>
        int _batchCount;
        /// <summary>
        /// Read once in Init from SystemInfo.supportsInstancing. When false, DrawBatch and
        /// FlushMarks fall back to one RenderMesh per matrix.
        /// </summary>
        bool _instancing;
        /// <summary>
        /// One property block reused by every DrawShape call, which rewrites all shape, animation
        /// and colour values before each render.
        /// </summary>
        MaterialPropertyBlock _shapeProps;
        /// <summary>
        /// Offsets in the drone mesh's own space, used through the drone's world matrix or
        /// multiplied by DroneScale. The rotor's x is mirrored for the left and right sides.
        /// </summary>
        static readonly Vector3 DroneRotor = new Vector3(0.32f, 0.022f, -0.03f);
        static readonly Vector3 DroneEye = new Vector3(0f, 0.005f, 0.255f);
        static readonly Vector3 DroneMuzzle = new Vector3(0f, -0.092f, 0.27f);
        /// <summary>
        /// Multiplied into an enemy's colour by StatusTint. A frozen enemy gets FrozenTint alone;
        /// burn and shock are blended in with a pulse.
        /// </summary>
        static readonly Color FrozenTint = new Color(0.50f, 0.78f, 1f);
        static readonly Color BurnTint = new Color(1f, 0.62f, 0.38f);
        static readonly Color ShockTint = new Color(1f, 0.96f, 0.62f);
        /// <summary>
        /// Property ids for the decoy hologram's fade and phase, set on _decoyProps just before it
        /// is drawn.
        /// </summary>
        static readonly int IdFade = Shader.PropertyToID("_Fade");
        static readonly int IdPhase = Shader.PropertyToID("_Phase");
        /// <summary>
        /// Components above one brighten an elite's base tint instead of only recolouring it.
        /// </summary>
        static readonly Color EliteTint = new Color(1.25f, 1.02f, 0.5f);
        /// <summary>
        /// Ids of the telegraph material's inputs that DrawShape fills: shape geometry in A, B and
        /// C; fill, flash, opacity and softness in _Anim; and the colour.
        /// </summary>
        static readonly int IdShapeA = Shader.PropertyToID("_ShapeA");
        static readonly int IdShapeB = Shader.PropertyToID("_ShapeB");
        static readonly int IdShapeC = Shader.PropertyToID("_ShapeC");
        static readonly int IdAnim = Shader.PropertyToID("_Anim");
        static readonly int IdColor = Shader.PropertyToID("_Color");

        FxDrawer _fx;
        HeroView _hero;
        /// <summary>
        /// Index of the hero in focus, set only by UseHero. Every per-hero array below, and the
        /// TrailDebt, ThornAge and DecoyReady properties, are read through it.
        /// </summary>
        int _cur;
        /// <summary>
        /// Draws enemy and ghost instances one model at a time; its stats feed CrowdTriangles and
        /// CrowdInstances.
        /// </summary>
        CrowdDrawer _crowd;
        /// <summary>
        /// Four hero slots, indexed by the hero number World uses. _heroKind records the kind each
        /// view was built for, so EnsureHeroView can rebuild it when the kind changes.
        /// </summary>
        readonly HeroView[] _heroes = new HeroView[4];
        readonly HeroKind[] _heroKind = new HeroKind[4];
        /// <summary>
        /// Per-hero slash chirality. SliceArc and LeashSnap toggle it; CrossCut, Overrun and
        /// IceLance read it unchanged.
        /// </summary>
        readonly bool[] _slashFlip = new bool[4];
        /// <summary>
        /// Write cursors of the ghost, beam and grenade ring buffers. Each wraps at its pool size
        /// and overwrites the oldest slot.
        /// </summary>
        int _ghostNext;
        int _beamNext;
        int _grenadeNext;
        /// <summary>
        /// Effect clock in seconds, advanced by the pass's dt. Every pulse and spin driven by it
        /// stops while the view is frozen.
        /// </summary>
        float _time;
        /// <summary>
        /// Camera shake amplitude. Events raise it with Mathf.Max, so a weaker hit never cuts a
        /// stronger shake short; PlaceCamera decays it.
        /// </summary>
        float _shake;
        bool _hidden;
        /// <summary>
        /// Camera culling mask saved in Init and restored by HideWorld when the world is shown
        /// again.
        /// </summary>
        int _cullingMask;
        /// <summary>
        /// Copy of the pass's dt for StatusSparks, which DrawEnemies calls without a dt argument.
        /// </summary>
        float _statusDt;
        /// <summary>
        /// Map half-size the ground was last built for. It starts at -1 so the first BuildMap does
        /// the full rebuild.
        /// </summary>
        float _mapHalf = -1f;
        /// <summary>
        /// Effect-clock time at which the pending seal began drawing, or -1 when none is pending.
        /// It drives the enso fill in DrawChampion.
        /// </summary>
        float _ensoSince = -1f;
        /// <summary>
        /// Archer puppet views per hero slot, with the eased position last shown and whether one
        /// has been shown since the last reset. An unplaced puppet snaps straight to its target.
        /// </summary>
        readonly HeroView[] _puppets = new HeroView[4];
        readonly Vector3[] _puppetShown = new Vector3[4];
        readonly bool[] _puppetPlaced = new bool[4];

        /// <summary>
        /// Ground flash ring buffer of MaxFlashes slots. A slot is live while its age is below its
        /// life; ClearArsenal sets every age to float.MaxValue so all slots start expired.
        /// </summary>
        readonly Shape[] _flashShape = new Shape[MaxFlashes];
        readonly float[] _flashAge = new float[MaxFlashes];
        readonly float[] _flashLife = new float[MaxFlashes];
        readonly bool[] _flashGrow = new bool[MaxFlashes];
        readonly int[] _flashTint = new int[MaxFlashes];
        const int MaxFlashes = 32;
        int _flashNext;
        /// <summary>
        /// Lightning arcs stored as (from.x, from.y, to.x, to.y) in ground coordinates, with ages
        /// in seconds. An arc is live while its age is below ArcLife.
        /// </summary>
        readonly Vector4[] _arc = new Vector4[MaxArcs];
        readonly float[] _arcAge = new float[MaxArcs];
        const int MaxArcs = 64;
        const int ArcSegments = 5;
        const float ArcLife = 0.16f;
        /// <summary>
        /// Zone slab height, the extra size added to each zone's footprint, and the ticks of fade
        /// before a zone ends.
        /// </summary>
        const float ZoneHeight = 0.035f;
        const float ZoneMargin = 0.2f;
        const float ZoneFadeTicks = 18f;
        /// <summary>
        /// Scale from the sim's blade, disc and missile radii to their drawn size. The hitbox pass
        /// uses the unscaled radii.
        /// </summary>
        const float PlayerVisual = 0.9090909f;
        /// <summary>
        /// Drone body height and scale. DroneScale's value is also used elsewhere in this file as a
        /// plain opacity or pulse factor.
        /// </summary>
        const float DroneHeight = 1.5f;
        const float DroneScale = 0.85f;
        /// <summary>
        /// Seconds of the thorn ward's pulse after a thorn burst. The same value also appears as a
        /// lifetime, size or opacity in several other effects.
        /// </summary>
        const float ThornPulse = 0.25f;
        int _arcNext;
        /// <summary>
        /// Zone indices sorted by opacity, highest first, and each zone's opacity for this frame.
        /// DrawZones rebuilds both.
        /// </summary>
        readonly int[] _zoneOrder = new int[World.MaxZones];
        readonly float[] _zoneOpacity = new float[World.MaxZones];
        /// <summary>
        /// Property block for the decoy hologram's fade and phase.
        /// </summary>
        MaterialPropertyBlock _decoyProps;
        /// <summary>
        /// Random source, with a fixed seed, for the effect choices made in this file.
        /// </summary>
        Rng _fxRng = new Rng(20261u);
        /// <summary>
        /// Per-hero missile trail debt, thorn pulse age and decoy snapshot flag, reached through
        /// the properties keyed by _cur.
        /// </summary>
        readonly float[] _trailDebts = new float[4];
        readonly float[] _thornAges = new float[4];
        readonly bool[] _decoyReadies = new bool[4];
        /// <summary>
        /// Fractional count of embers owed across frames for burning zones.
        /// </summary>
        float _emberDebt;

        /// <summary>
        /// Tint indices for ink, song and thread effects, beyond the shared ones below.
        /// </summary>
        const int TintInk = 15;
        const int TintSong = 16;
        const int TintThread = 18;

        /// <summary>
        /// Seconds a crate takes to fall and bounce before it rests.
        /// </summary>
        const float CrateAppearSeconds = 0.45f;
        const float FoxScale = 0.62f;
        /// <summary>
        /// Showcase camera blend, from 0 to 1, eased by PlaceShowcase. Above 0.5, KitAim also locks
        /// the hero's facing.
        /// </summary>
        float _showcase;
        /// <summary>
        /// Gold and haste ground marks are batched apart from _batch, up to MaxMarks each. PushMark
        /// flushes a list when it is full.
        /// </summary>
        const int MaxMarks = 128;
        readonly Matrix4x4[] _goldMarks = new Matrix4x4[MaxMarks];
        int _goldCount;
        readonly Matrix4x4[] _hasteMarks = new Matrix4x4[MaxMarks];
        int _hasteCount;
        /// <summary>
        /// Crystal-to-boss link matrices, at most one per crystal, drawn after the crystal shadows
        /// are flushed.
        /// </summary>
        readonly Matrix4x4[] _linkBatch = new Matrix4x4[World.CrystalCount];
        /// <summary>
        /// Flat decals are stacked by height: shadows 0.02, marks 0.025, overlays 0.03, zones
        /// 0.035, player strikes 0.04, hazards 0.045, enemy strikes 0.05.
        /// </summary>
        const float MarkHeight = 0.025f;
        const float HazardHeight = 0.045f;
        // Each shield plate spans 40 degrees.
        const float PlateAngle = 0.6981317f;
        /// <summary>
        /// Height of a crystal's pedestal cylinder.
        /// </summary>
        const float CrystalBase = 0.35f;
        // A chest appears in its final place and blooms over these ticks.
        const float ChestAppearTicks = 12f;
        /// <summary>
        /// Pool sizes for death ghosts, line-spell beams and grenades, and the matrix capacity of
        /// _batch.
        /// </summary>
        const int MaxGhosts = 128;
        const int MaxBeams = 8;
        const int MaxGrenades = 8;
        const int BatchSize = 1023;
        // Shots, blades and pickups share one height above the ground.
        const float ShotHeight = 0.8f;
        /// <summary>
        /// Upper clamp on how much an enemy's walk clip is sped up relative to its authored speed.
        /// </summary>
        const float MaxMoveRate = 1.5f;
        /// <summary>
        /// Death clip playback speed, the seconds of fade at its end, and the ticks of hit flash.
        /// </summary>
        const float DeathSpeed = 1.6f;
        const float DeathFade = 0.35f;
        const float HitFlashTicks = 4f;
        // One gap between overlapping flat decals.
        const float ShadowHeight = 0.02f;
        /// <summary>
        /// Decal heights for overlays and for player and enemy strikes; enemy strikes sit above
        /// player ones.
        /// </summary>
        const float OverlayHeight = 0.03f;
        const float PlayerStrikeHeight = 0.04f;
        const float EnemyStrikeHeight = 0.05f;
        /// <summary>
        /// Seconds a line-spell beam stays visible.
        /// </summary>
        const float BeamLife = 0.2f;
        /// <summary>
        /// Peak height of a boss leap. The shadow shrinks to half size at this height.
        /// </summary>
        const float LeapHeight = 7f;
        const float PillarHeight = 3.4f;
        /// <summary>
        /// Ticks over which an enemy blends from its previous pose into a new phase.
        /// </summary>
        const float PhaseBlendTicks = 6f;
        /// <summary>
        /// Tint indices passed to FxDrawer. TintPlayer shares index 0 with TintWhite.
        /// </summary>
        const int TintWhite = 0;
        const int TintFire = 1;
        const int TintFrost = 2;
        const int TintShock = 3;
        const int TintGold = 4;
        const int TintBoss = 5;
        const int TintHeal = 6;
        const int TintPlayer = 0;
        /// <summary>
        /// Colour of enemy telegraphs and hazards.
        /// </summary>
        static Color DangerColor => Palette.Danger;
        static readonly Color PlayerColor = new Color(0.4f, 0.9f, 1f);
        static readonly Color BossColor = new Color(0.72f, 0.42f, 1f);
        static readonly Color SlowTint = new Color(0.62f, 0.82f, 1f);
        /// <summary>
        /// Rotation that turns a cube onto one of its corners; Shard applies it first.
        /// </summary>
        static readonly Quaternion OnCorner = Quaternion.Euler(35.264f, 0f, 45f);

        /// <summary>
        /// Death ghost pool: enemy type, position and facing packed as (x, y, fx, fy), scale, elite
        /// flag and age in seconds. float.MaxValue marks a free slot.
        /// </summary>
        readonly int[] _ghostType = new int[MaxGhosts];
        readonly Vector4[] _ghostPose = new Vector4[MaxGhosts];
        readonly float[] _ghostScale = new float[MaxGhosts];
        readonly bool[] _ghostElite = new bool[MaxGhosts];
        readonly float[] _ghostAge = new float[MaxGhosts];
        /// <summary>
        /// Line-spell beams as (x, y, dirX, dirY), with their ages and the width captured at cast
        /// time.
        /// </summary>
        readonly Vector4[] _beam = new Vector4[MaxBeams];
        readonly float[] _beamAge = new float[MaxBeams];
        readonly float[] _beamWidth = new float[MaxBeams];
        /// <summary>
        /// Grenades as (fromX, fromY, toX, toY), with their ages. Each flies its arc in 0.4
        /// seconds.
        /// </summary>
        readonly Vector4[] _grenade = new Vector4[MaxGrenades];
        readonly float[] _grenadeAge = new float[MaxGrenades];
        /// <summary>
        /// Preview shapes that World.SpellPreview fills for the targeted spell.
        /// </summary>
        readonly Shape[] _preview = new Shape[World.MaxPreviewShapes];

        // Per-hero state, read through the focused hero.
        float TrailDebt { get => _trailDebts[_cur]; set => _trailDebts[_cur] = value; }
        float ThornAge { get => _thornAges[_cur]; set => _thornAges[_cur] = value; }
        bool DecoyReady { get => _decoyReadies[_cur]; set => _decoyReadies[_cur] = value; }

        /// <summary>
        /// Triangle and instance counts from the crowd's last pass, or zero before Init.
        /// </summary>
        public int CrowdTriangles => _crowd == null ? 0 : _crowd.Triangles;
        public int CrowdInstances => _crowd == null ? 0 : _crowd.Drawn;

        /// <summary>
        /// Creates the decoy property block. Init calls it once.
        /// </summary>
        void InitArsenal()
        {
            _decoyProps = new MaterialPropertyBlock();
            InitThreats();
        }

        /// <summary>
        /// Marks every flash and arc slot expired. It resets trail debt, thorn age and decoy state
        /// for all four hero slots, not only the focused one.
        /// </summary>
        void ClearArsenal()
        {
            for (int i = 0; i < MaxFlashes; i++) _flashAge[i] = float.MaxValue;
            for (int i = 0; i < MaxArcs; i++) _arcAge[i] = float.MaxValue;
            _emberDebt = 0f;
            for (int h = 0; h < 4; h++)
            {
                // MaxValue keeps the thorn pulse at zero until a thorn burst resets the age.
                _thornAges[h] = float.MaxValue;
                _trailDebts[h] = 0f;
                _decoyReadies[h] = false;
            }
        }

        /// <summary>
        /// A uniform draw from this view's effect generator; the emission chances in this file go
        /// through it.
        /// </summary>
        float Chance() => _fxRng.NextFloat();

        /// <summary>
        /// Spawns the firing effect of one weapon, chosen by e.Data. Weapons without a case here
        /// show nothing.
        /// </summary>
        void OnWeaponFired(World w, SimEvent e)
        {
            switch (e.Data)
            {
                case Weapons.Nova:
                    {
                        // Nova: a growing frost flash the size of e.Value, a bloom motif and a
                        // ring of frost streaks.
                        var shape = Shape.Circle(e.Pos, e.Value);
                        AddFlash(in shape, 0.30f, true, TintFrost);
                        _fx.AddMotif(EffectMotif.Bloom, GroundMath.ToWorld(e.Pos, 0.08f), e.Value, 0.50f, TintFrost, 0f);
                        Burst(e.Pos, e.Value * 0.9f, 12, 0.30f, 0.7f, 0.30f, TintFrost);
                        break;
                    }
                case Weapons.Epines:
                    {
                        // Restarting the age brightens the thorn ward in DrawThorns for ThornPulse
                        // seconds.
                        ThornAge = 0f;
                        // Aux.X above 0.5 acts as a flag; only then is there a flash and a burst
                        // over e.Value.
                        if (e.Aux.X > 0.5f)
                        {
                            var shape = Shape.Circle(e.Pos, e.Value);
                            AddFlash(in shape, 0.28f, false, FxDrawer.TintThorn);
                            Burst(e.Pos, e.Value * 0.9f, 14, 0.5f, ShotHeight, ThornPulse, FxDrawer.TintThorn);
                        }
                        break;
                    }
                case Weapons.Drone:
                    {
                        // Straight down the shot, at the muzzle the mesh says.
                        var at = GroundMath.ToWorld(e.Pos + e.Aux * (DroneMuzzle.z * DroneScale),
                            DroneHeight + DroneMuzzle.y * DroneScale);
                        // The point above is e.Aux scaled by the muzzle's forward offset times
                        // DroneScale, 0.27 × 0.85 ≈ 0.23 along the shot, at 1.5 − 0.092 × 0.85 ≈
                        // 1.42 high.
                        _fx.AddGlint(at, 0.7f, 0.12f, TintWhite);
                        _fx.AddFlare(at, 0.9f, 0.1f, TintWhite);
                        break;
                    }
                case Weapons.Missiles:
                    // Missiles get a single fire spark at shot height.
                    AddSpark(GroundMath.ToWorld(e.Pos, ShotHeight), 1.1f, 0.12f, TintFire);
                    break;
            }
        }


        /// <summary>
        /// Effects for an elemental reaction. The low byte of e.Data is the ReactionKind, and
        /// e.Value is Overload's radius.
        /// </summary>
        void OnReaction(SimEvent e)
        {
            var kind = (ReactionKind)(byte)e.Data;
            switch (kind)
            {
                case ReactionKind.Vaporize:
                    // Eight rising sparks spaced 0.785 rad apart on a ring of radius 0.45 at
                    // height 0.7, with a fire spark in the middle.
                    for (int k = 0; k < 8; k++)
                    {
                        float ang = k * 0.785f;
                        AddSpark(
                            GroundMath.ToWorld(e.Pos.X + Mathf.Cos(ang) * 0.45f,
                                e.Pos.Y + Mathf.Sin(ang) * 0.45f, 0.7f),
                            0.75f, 0.38f, TintWhite, 2.4f);
                    }
                    AddSpark(GroundMath.ToWorld(e.Pos, ShotHeight), 1.5f, 0.14f, TintFire);
                    break;
                case ReactionKind.Overload:
                    {
                        var shape = Shape.Circle(e.Pos, e.Value);
                        AddFlash(in shape, 0.26f, false, TintFire);
                        Burst(e.Pos, e.Value * ShotHeight, 12, 0.5f, 1f, 0.22f, TintFire);
                        AddSpark(GroundMath.ToWorld(e.Pos, 0.7f), 2.4f, 0.16f, TintShock);
                        break;
                    }
                // Every other reaction kind gets a small shock burst and one frost spark.
                default:
                    Burst(e.Pos, 0.7f, 8, ShotHeight, 0.55f, 0.2f, TintShock);
                    AddSpark(GroundMath.ToWorld(e.Pos, ShotHeight), 1.3f, 0.12f, TintFrost);
                    break;
            }
        }

        void OnFrozen(SimEvent e)
        {
            Burst(e.Pos, 0.55f, 8, 0.6f, 0.5f, 0.28f, TintFrost);
        }

        void OnDecoyPlaced()
        {
            // Captures the hero's current pose for the hologram. DecoyReady then lets DrawDecoy
            // draw it until ClearArsenal resets the flag.
            _hero.Snapshot();
            DecoyReady = true;
        }

        /// <summary>
        /// Writes into the next flash slot and overwrites the oldest once all 32 are busy. The age
        /// starts at zero, so DrawFlashes shows the flash at full opacity on the next pass.
        /// </summary>
        void AddFlash(in Shape shape, float life, bool grow, int tint = 0)
        {
            int i = _flashNext;
            _flashNext = (_flashNext + 1) % MaxFlashes;
            _flashShape[i] = shape;
            _flashTint[i] = tint;
            _flashAge[i] = 0f;
            _flashLife[i] = life;
            _flashGrow[i] = grow;
        }

        void AddArc(Vec2 from, Vec2 to)
        {
            // Arcs use a 64-slot ring buffer the same way, and every new arc also gets a shock
            // spark at its far end.
            int i = _arcNext;
            _arcNext = (_arcNext + 1) % MaxArcs;
            _arc[i] = new Vector4(from.X, from.Y, to.X, to.Y);
            _arcAge[i] = 0f;
            AddSpark(GroundMath.ToWorld(to, ShotHeight), 0.7f, 0.10f, TintShock);
        }

        /// <summary>
        /// The shared pools: zones, flashes and arcs.
        /// </summary>
        void DrawSharedArsenal(World w, float alpha, float dt)
        {
            // Zones first, then flashes, then arcs. The zone step also drains the shared batch it
            // filled.
            DrawZones(w, alpha, dt);
            DrawFlashes(dt);
            DrawArcs(dt);
        }

        /// <summary>A hero's own arsenal props. Blades, thorns and drones
        /// stop while that hero is dead; missiles, discs and the decoy keep going.</summary>
        void DrawArsenal(World w, Vec2 hero, float alpha, float dt)
        {
            // w.Player here is the hero the caller selected with UseHero, so each call draws that
            // hero's own props.
            if (!w.Player.Dead)
            {
                DrawBlades(w, hero, alpha);
                DrawThorns(w, hero, dt);
                DrawDrones(w, alpha);
            }
            DrawMissiles(w, alpha, dt);
            DrawDiscs(w, alpha);
            DrawDecoy(w, alpha);
        }

        // ------------------------------------------------------------- kit FX

        void DrawZones(World w, float alpha, float dt)
        {
            // With no zones the ember debt is dropped, so no backlog bursts out when the next zone
            // appears.
            int zones = w.ZoneCount;
            if (zones == 0) { _emberDebt = 0f; return; }

            // Render time in ticks. The sim's last two ticks are Tick − 1 and Tick, and alpha
            // blends between them, so tick 100 with alpha 0.25 gives 99.25.
            float now = w.Tick - 1 + alpha;
            for (int z = 0; z < zones; z++)
            {
                // Opacity fades in over 4 ticks from the start and out over the last 18 ticks. A
                // zone started at 190 and ending at 200 has opacity 0.5 × 0.5 = 0.25 at now 191.
                float op =
                    Mathf.Clamp01((w.ZoneEnd[z] - now) / ZoneFadeTicks) *
                    Mathf.Clamp01((now - w.ZoneStart[z] + 1f) / 4f);
                // Kit zones are drawn by DrawKitZones. Zero opacity keeps them out of this batch
                // and out of the embers.
                if (KitZone(w.ZoneKinds[z])) op = 0f;
                _zoneOpacity[z] = op;
                // Insertion sort by opacity, highest first. Each zone shifts fainter entries right
                // until it meets one at least as bright, so equal opacities keep their index
                // order.
                int slot = z;
                for (; slot > 0 && _zoneOpacity[_zoneOrder[slot - 1]] < op; slot--)
                    _zoneOrder[slot] = _zoneOrder[slot - 1];
                _zoneOrder[slot] = z;
            }
            for (int ordered = 0; ordered < zones; ordered++)
            {
                int z = _zoneOrder[ordered];
                // Zones below 0.01 opacity are left out of the batch.
                if (_zoneOpacity[z] > 0.01f)
                    Push(ZoneMatrix(in w.ZoneShape[z], _zoneOpacity[z],
                        ZoneStyle(w.ZoneKinds[z], w.ZoneHit[z].Element)));
            }
            // The zone matrices are drawn four times from the same batch, once per material from
            // mask to fringe. The count is reset first because DrawBatch does not clear it, and
            // nothing pushes between the four draws.
            int zoneCount = _batchCount;
            _batchCount = 0;
            DrawBatch(_slab, _assets.ZoneMask, false, zoneCount);
            DrawBatch(_slab, _assets.ZoneFill, false, zoneCount);
            DrawBatch(_slab, _assets.ZoneEdge, false, zoneCount);
            DrawBatch(_slab, _assets.ZoneFringe, false, zoneCount);

            // Embers over burning zones, capped per second.
            _emberDebt += dt * Mathf.Min(120f, 4f * zones);
            // The debt grows by 4 embers per zone per second, capped at 120 per second, so 3 zones
            // over a 0.05 s frame add 0.6.
            while (_emberDebt >= 1f)
            {
                _emberDebt -= 1f;
                // Picks a random zone; Min guards against a draw of exactly 1. A pick that is not
                // fire, or is below half opacity, spends the debt without an ember, so embers
                // follow the share of burning zones.
                int z = Mathf.Min(zones - 1, (int)(Chance() * zones));
                if (w.ZoneHit[z].Element != Element.Fire || _zoneOpacity[z] < 0.5f) continue;
                Vec2 p = PointIn(in w.ZoneShape[z]);
                float life = _zoneOpacity[z];
                _fx.AddFlame(GroundMath.ToWorld(p, ShadowHeight),
                    (0.6f + 0.45f * Chance()) * life, 0.45f + 0.3f * Chance(), TintFire);
                // About three embers in ten also throw a rising spark.
                if (Chance() < 0.3f)
                    AddSpark(GroundMath.ToWorld(p, 0.4f), 0.16f + 0.12f * Chance(),
                        0.45f + 0.3f * Chance(), TintFire, 1.6f + Chance());
            }
        }

        /// <summary>
        /// Zone kinds that DrawKitZones draws instead of the shared slab pass.
        /// </summary>
        static bool KitZone(ZoneKind kind) =>
            kind == ZoneKind.Needles || kind == ZoneKind.Curtain ||
            kind == ZoneKind.SpearLane || kind == ZoneKind.Crucifix;

        /// <summary>
        /// Style code for the zone material, checked in order: ice 2, poison 3, tremor 4, then
        /// fire, candles and plague cross 1, otherwise 0. An ice tremor zone therefore gets 2.
        /// </summary>
        static float ZoneStyle(ZoneKind kind, Element element)
        {
            if (element == Element.Ice) return 2f;
            if (element == Element.Poison) return 3f;
            if (kind == ZoneKind.Tremor) return 4f;
            return element == Element.Fire || kind == ZoneKind.Candles
                || kind == ZoneKind.PlagueCross ? 1f : 0f;
        }

        /// <summary>One matrix for all four zone silhouettes.</summary>
        static Matrix4x4 ZoneMatrix(in Shape s, float opacity, float style)
        {
            // Builds an instance matrix whose x axis is the zone's length along its direction and
            // whose z axis is its width across, at ZoneHeight. m11 holds a power value and m01 the
            // style code, in place of a plain y scale and shear.
            Vec2 c = s.Center;
            Vec2 d = Vec2.UnitX;
            float length, width;
            // Shell is 2 for lanes and 1 for circles and segments; it forms the base of the power
            // value.
            float shell = 1f;
            switch (s.Kind)
            {
                case ShapeKind.Lane:
                    d = s.Dir;
                    length = s.HalfLength * 2f;
                    width = s.HalfWidth * 2f;
                    shell = 2f;
                    break;
                case ShapeKind.Segment:
                    // A segment is drawn as a capsule, centred between its ends and as long as the
                    // axis plus both caps. From (0,0) to (4,0) with radius 1 it is centred at
                    // (2,0), 6 long and 2 wide, or 6.2 by 2.2 after the margin.
                    Vec2 axis = s.End - s.Center;
                    float len = axis.Length;
                    c = (s.Center + s.End) * 0.5f;
                    // A zero-length segment falls back to the x axis.
                    d = axis.NormalizedOr(Vec2.UnitX);
                    length = len + s.Radius * 2f;
                    width = s.Radius * 2f;
                    break;
                default:
                    // Circles and every other kind use a square with the radius's diameter.
                    length = width = s.Radius * 2f;
                    break;
            }
            length += ZoneMargin;
            width += ZoneMargin;
            // Power rises with opacity: a lane at full opacity gets 2 + 0.9 = 2.9, a circle at
            // half opacity 1.45.
            float power = shell + 0.9f * Mathf.Clamp01(opacity);
            return new Matrix4x4
            {
                m00 = d.X * length, m20 = d.Y * length,
                m11 = power, m01 = style,
                m02 = -d.Y * width, m22 = d.X * width,
                m03 = c.X, m13 = ZoneHeight, m23 = c.Y,
                m33 = 1f,
            };
        }

        /// <summary>
        /// Random point in a shape, used for embers and glyphs. Lanes sample their rectangle
        /// evenly; circles and segment caps use a square-root radius so points spread evenly over
        /// the disc's area instead of crowding the centre.
        /// </summary>
        Vec2 PointIn(in Shape s)
        {
            switch (s.Kind)
            {
                case ShapeKind.Lane:
                    Vec2 o = new Vec2(-s.Dir.Y, s.Dir.X);
                    return s.Center + s.Dir * ((Chance() * 2f - 1f) * s.HalfLength)
                                    + o * ((Chance() * 2f - 1f) * s.HalfWidth);
                case ShapeKind.Segment:
                    return Vec2.Lerp(s.Center, s.End, Chance())
                         + Vec2.FromAngle(Chance() * (float)(2 * Math.PI)) * (s.Radius * Mathf.Sqrt(Chance()));
                default:
                    return s.Center + Vec2.FromAngle(Chance() * (float)(2 * Math.PI)) * (s.Radius * Mathf.Sqrt(Chance()));
            }
        }

        /// <summary>
        /// Draws each live flash and then ages it, so a new flash draws once at full opacity before
        /// its age moves. A dt of zero holds every flash in place.
        /// </summary>
        void DrawFlashes(float dt)
        {
            for (int i = 0; i < MaxFlashes; i++)
            {
                if (_flashAge[i] >= _flashLife[i]) continue;
                // u runs from 0 to 1 over the flash's life, and opacity falls linearly from 1 to
                // 0.
                float u = _flashAge[i] / _flashLife[i];
                float opacity = 1f - u;
                // The comfort flash setting scales the fill but not the outline opacity.
                float fill = opacity * Comfort.Flash;
                var shape = _flashShape[i];
                var color = SoftColor(_flashTint[i]);
                DrawShape(in shape, color, 1f, fill, opacity, PlayerStrikeHeight, true);
                // A growing flash adds a 0.4-wide ring whose outer radius is the shape's radius
                // times 1 − opacity², so it is three quarters of the way out at half life.
                if (_flashGrow[i])
                {
                    // A ring expanding out to the shape's own radius.
                    float radius = shape.Radius * (1f - opacity * opacity);
                    var bloom = Shape.Ring(shape.Center, Mathf.Max(0f, radius - 0.4f), radius);
                    DrawShape(in bloom, color, 1f, 0.6f, opacity, PlayerStrikeHeight, true);
                }
                _flashAge[i] += dt;
            }
        }


        /// <summary>
        /// Draws the orbiting blades, or the crown in their place while the Couronne card is held.
        /// Nothing is drawn while the Lames weapon is at level 0.
        /// </summary>
        void DrawBlades(World w, Vec2 hero, float alpha)
        {
            if (w.WeaponLevel(Weapons.Lames) == 0) return;
            // BladeAngle is the current tick's angle. Stepping back by the share of one tick's
            // turn (1/60 s at the current rate and spin) not yet reached gives the interpolated
            // angle, so alpha 1 leaves it unchanged.
            float angle = w.BladeAngle - (1f - alpha) * Arsenal.BladeTurnRate * (1f / 60f) * w.WeaponRate * w.BladeSpin;

            if (w.Has(Card.Couronne))
            {
                // The crown is drawn as a soft ring that pulses with the effect clock; no blades
                // or blade shadows are drawn with it.
                var crown = w.CrownShape(hero);
                float pulse = 0.5f + 0.5f * Mathf.Sin(_time * 9f);
                DrawShape(in crown, SoftColor(TintWhite), 1f, 0.15f + 0.15f * pulse, 1f, PlayerStrikeHeight, true);
                // Six sigils orbit the rim, each with two trailing echoes.
                {
                    // Sigils ride the middle of the crown's band at 60% of its width. Six of them
                    // sit 60 degrees apart and turn at 1.5 times the blade angle.
                    float r = (crown.Inner + crown.Radius) * 0.5f;
                    float size = (crown.Radius - crown.Inner) * 0.6f;
                    for (int k = 0; k < 6; k++)
                    {
                        for (int trail = 2; trail >= 0; trail--)
                        {
                            // Each echo lags 0.09 rad behind the one in front and is drawn first,
                            // so the sharpest sigil lands on top.
                            float ga = angle * 1.5f + k * Mathf.PI * 2f / 6f - trail * 0.09f;
                            Vec2 at = hero + Vec2.FromAngle(ga) * r;
                            _fx.SpinnerNow(EffectMotif.Sigil,
                                GroundMath.ToWorld(at, 0.4f), size, TintWhite,
                                -_time * 18f - trail * 0.5f, trail * 0.33f, k * 0.17f);
                        }
                    }
                }
                // The crown skips the blade echoes and shadows below.
                return;
            }

            int count = w.BladeCountNow;
            // The drawn radius uses the PlayerVisual factor; the hitbox pass uses the sim's
            // radius.
            float radius = w.BladeRadiusNow * PlayerVisual;
            // This dt is an angle, not a frame time: 1.2 times the blades' turn per tick, used as
            // the gap between echoes.
            float dt = Arsenal.BladeTurnRate / 60f * w.WeaponRate * 1.2f;
            // Trailing echoes behind each blade.
            for (int j = 0; j < count; j++)
                for (int trail = 2; trail >= 0; trail--)
                {
                    // BladePos places blade j around the hero at the given angle; the echoes sit
                    // one and two gaps behind it.
                    Vec2 p = w.BladePos(j, hero, angle - trail * dt);
                    _fx.SpinnerNow(EffectMotif.Sigil, GroundMath.ToWorld(p, ShotHeight),
                        radius * 1.05f, TintWhite, -_time * 20f - trail * 0.6f,
                        trail * 0.36f, j * 0.29f);
                }
            for (int j = 0; j < count; j++)
            {
                Vec2 p = w.BladePos(j, hero, angle);
                // Shadows at 60% of the blade radius are batched after all echoes and drawn in one
                // flush.
                PushShadow(p.X, p.Y, radius * 0.6f);
            }
            Flush(_slab, _assets.BlobShadow, false);
        }

        /// <summary>
        /// A ward motif at the thorn radius, bright after a thorn burst and fading to its resting
        /// level over ThornPulse seconds. A radius of zero or less means no thorns and no ward.
        /// </summary>
        void DrawThorns(World w, Vec2 hero, float dt)
        {
            float inter = w.ThornRadiusNow;
            if (inter <= 0f) return;
            // The pulse is 1 right after a burst and 0 once ThornAge reaches ThornPulse. After
            // ClearArsenal the age is MaxValue, so it stays at 0.
            float pulse = Mathf.Clamp01(1f - ThornAge / ThornPulse);
            _fx.MotifNow(EffectMotif.Ward, GroundMath.ToWorld(hero, 0.06f), inter, 0f, FxDrawer.TintThorn,
                0.3f, pulse);
            // The age stops growing once the pulse has ended.
            if (ThornAge < ThornPulse) ThornAge += dt;
        }

        /// <summary>
        /// Draws each drone as its mesh with rotor spinners and an eye flare, or as primitives when
        /// the mesh or its material is missing, then draws their shadows.
        /// </summary>
        void DrawDrones(World w, float alpha)
        {
            int count = w.DroneCountNow;
            if (count == 0) return;
            Mesh prefab = _assets.DroneMesh;
            if (prefab == null || _assets.DroneMaterial == null)
            {
                DrawPlainDrones(w, alpha, count);
                return;
            }
            var rp = new RenderParams(_assets.DroneMaterial)
            {
                worldBounds = _bounds,
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
            };
            for (int i = 0; i < count; i++)
            {
                // Position blends the previous and current tick by alpha, like every moving entity
                // here.
                float x = MathUtil.Lerp(w.DronePrevX[i], w.DroneX[i], alpha);
                float y = MathUtil.Lerp(w.DronePrevY[i], w.DroneY[i], alpha);
                var aim = new Vector3(w.DroneAimX[i], 0f, w.DroneAimY[i]);
                // A zero aim leaves the body unrotated instead of handing LookRotation a zero
                // direction.
                Quaternion body = aim.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(aim, Vector3.up) : Quaternion.identity;
                // Velocity in units per second from one tick's movement at 60 ticks per second.
                Vector3 velocity = new Vector3(w.DroneX[i] - w.DronePrevX[i], 0f,
                    w.DroneY[i] - w.DronePrevY[i]) * 60f;
                // Turning the velocity into body space splits it into a forward part and a
                // sideways part. Each tilts the body 3 degrees per unit per second, clamped at 15,
                // so moving forward at 4 units/s gives 12 degrees.
                Vector3 local = Quaternion.Inverse(body) * velocity;
                float sway = Mathf.Sin(_time * 2.3f + i * 1.7f);
                // The body leans into its own motion, plus a slow sway.
                Quaternion lean = Quaternion.Euler(Mathf.Clamp(local.z * 3f, -15f, 15f) + 2f * sway,
                    0f, Mathf.Clamp(-local.x * 3f, -15f, 15f) + 3f * sway);

                // The height bobs 0.07 around DroneHeight, with a phase per drone so they do not
                // bob together.
                Matrix4x4 drone = Matrix4x4.TRS(
                    GroundMath.ToWorld(x, y, DroneHeight + 0.07f * Mathf.Sin(_time * 3f + i * 2.1f)),
                    body * lean, Vector3.one * DroneScale);
                // DroneLocal is applied first, placing the mesh in its own frame before the
                // drone's world matrix.
                Graphics.RenderMesh(in rp, prefab, 0, drone * _assets.DroneLocal);

                // Rotor spinners at the mesh's own rotor anchors.
                for (int side = -1; side <= 1; side += 2)
                {
                    // Rotor anchors are mirrored by side, −1 then +1, and sent through the drone
                    // matrix so they follow its lean and scale. The two rotors spin in opposite
                    // directions.
                    var rotor = drone.MultiplyPoint3x4(new Vector3(
                        side * DroneRotor.x, DroneRotor.y, DroneRotor.z));
                    _fx.SpinnerNow(EffectMotif.Sigil, rotor, 0.08075f,
                        TintWhite, -side * _time * 40f, 0.5f, i * 0.3f + (side + 1) * 0.25f);
                }
                // The eye flare sits at the mesh's eye anchor and flickers slightly per drone.
                _fx.FlareNow(drone.MultiplyPoint3x4(DroneEye), 0.55f + 0.08f * Mathf.Sin(_time * 9f + i), TintWhite, 0f);
            }
            // Shadows are pushed in a second loop, so the batch holds only shadows when it is
            // flushed.
            for (int i = 0; i < count; i++)
                PushShadow(MathUtil.Lerp(w.DronePrevX[i], w.DroneX[i], alpha),
                    MathUtil.Lerp(w.DronePrevY[i], w.DroneY[i], alpha), 0.30f);
            Flush(_slab, _assets.BlobShadow, false);
        }

        /// <summary>
        /// Primitive drones: body spheres, rotor discs and turret spheres, each set in its own pass
        /// because one Flush draws one mesh with one material.
        /// </summary>
        void DrawPlainDrones(World w, float alpha, int count)
        {
            // Body.
            for (int i = 0; i < count; i++)
            {
                float x = MathUtil.Lerp(w.DronePrevX[i], w.DroneX[i], alpha);
                float y = MathUtil.Lerp(w.DronePrevY[i], w.DroneY[i], alpha);
                var aim = new Vector3(w.DroneAimX[i], 0f, w.DroneAimY[i]);
                Quaternion rot = aim.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(aim, Vector3.up) : Quaternion.identity;
                Vector3 p = GroundMath.ToWorld(x, y, DroneHeight + 0.07f * Mathf.Sin(_time * 3f + i * 2.1f));
                // Bodies are spheres 0.4 across, turned toward the aim and drawn lit.
                Push(Matrix4x4.TRS(p, rot, new Vector3(0.4f, 0.4f, 0.4f)));
            }
            Flush(_sphere, _assets.Drone, true);
            // Flat rotor discs.
            for (int i = 0; i < count; i++)
            {
                float x = MathUtil.Lerp(w.DronePrevX[i], w.DroneX[i], alpha);
                float y = MathUtil.Lerp(w.DronePrevY[i], w.DroneY[i], alpha);
                Vector3 p = GroundMath.ToWorld(x, y, 1.48f + 0.07f * Mathf.Sin(_time * 3f + i * 2.1f));
                // Flat cylinders 0.66 across and 0.04 thick, just below the body's centre height.
                Push(Matrix4x4.TRS(p, Quaternion.identity, new Vector3(0.66f, 0.04f, 0.66f)));
            }
            Flush(_cylinder, _assets.Blade, false);

            // Turret, pushed out along the aim.
            for (int i = 0; i < count; i++)
            {
                float x = MathUtil.Lerp(w.DronePrevX[i], w.DroneX[i], alpha);
                float y = MathUtil.Lerp(w.DronePrevY[i], w.DroneY[i], alpha);
                // The turret sphere sits 0.19 along the aim.
                Vector3 p = GroundMath.ToWorld(x + w.DroneAimX[i] * 0.19f,
                    y + w.DroneAimY[i] * 0.19f, DroneHeight + 0.07f * Mathf.Sin(_time * 3f + i * 2.1f));
                Push(Matrix4x4.TRS(p, Quaternion.identity, new Vector3(0.15f, 0.15f, 0.15f)));
            }
            Flush(_sphere, _assets.Beam, false);

            // Shadows here are 0.22 in radius, smaller than the mesh drone's 0.30.
            for (int i = 0; i < count; i++)
                PushShadow(MathUtil.Lerp(w.DronePrevX[i], w.DroneX[i], alpha),
                    MathUtil.Lerp(w.DronePrevY[i], w.DroneY[i], alpha), 0.22f);
            Flush(_slab, _assets.BlobShadow, false);
        }

        /// <summary>
        /// Draws each of the focused hero's missiles as a bolt and flare, with smoke and a streak
        /// behind it when the trail debt allows, then their shadows. With no missiles the debt is
        /// cleared.
        /// </summary>
        void DrawMissiles(World w, float alpha, float dt)
        {
            int count = w.MissileCount;
            if (count == 0) { TrailDebt = 0f; return; }

            // Trail debt grows by 40 per second, but at most one emission is taken per frame, so
            // each missile puffs at most once per frame and the remainder carries forward.
            TrailDebt += dt * 40f;
            bool emit = TrailDebt >= 1f;
            if (emit) TrailDebt -= 1f;

            // Missile body length in world units: 0.5 scaled by PlayerVisual.
            const float bodyLength = 0.5f * PlayerVisual;
            for (int i = 0; i < count; i++)
            {
                float x = MathUtil.Lerp(w.MissilePrevX[i], w.MissileX[i], alpha);
                float y = MathUtil.Lerp(w.MissilePrevY[i], w.MissileY[i], alpha);
                var aim = new Vector3(w.MissileDirX[i], 0f, w.MissileDirY[i]);

                Vector3 at = GroundMath.ToWorld(x, y, ShotHeight);
                // A zero direction falls back to world forward.
                Vector3 dir = aim.sqrMagnitude > 1e-6f ? aim.normalized : Vector3.forward;
                // The bolt is centred half a body ahead of the missile point and stretched to 2.6
                // bodies. The golden-ratio fraction of the index gives each missile its own phase.
                _fx.BoltNow(at + dir * (bodyLength * 0.5f), dir, bodyLength * 2.6f,
                    0.62f, TintFire, i * 0.618f % 1f);
                _fx.FlareNow(at, 1.1f, TintFire, 0f);

                if (emit)
                {
                    // Smoke and a backward-flying streak start one body length behind the point.
                    _fx.AddSmoke(at - dir * bodyLength, Vector3.up * 0.6f, 0.38f, 0.45f, FxDrawer.TintSmoke);
                    _fx.AddStreak(at - dir * bodyLength, -dir * 3f + Vector3.up, 0.16f, 0.2f,
                        TintFire, 5f, 0f);
                }
            }
            for (int i = 0; i < count; i++)
                PushShadow(MathUtil.Lerp(w.MissilePrevX[i], w.MissileX[i], alpha),
                    MathUtil.Lerp(w.MissilePrevY[i], w.MissileY[i], alpha), 0.14f);
            Flush(_slab, _assets.BlobShadow, false);
        }

        /// <summary>
        /// Draws active discs as spinning capstans with echoes and a rim glint, then their shadows.
        /// A disc radius of zero or less draws nothing.
        /// </summary>
        void DrawDiscs(World w, float alpha)
        {
            float radius = w.DiscRadiusNow * PlayerVisual;
            if (radius <= 0f) return;
            int live = 0;
            for (int i = 0; i < World.MaxDiscs; i++)
            {
                if (!w.DiscActive[i]) continue;
                live++;
                // Echoes smeared back along its own travel.
                float dx = w.DiscX[i] - w.DiscPrevX[i];
                // dx and dy are one tick's travel. The echoes trail back by 0.9 and 1.8 of it and
                // are drawn farthest first.
                float dy = w.DiscY[i] - w.DiscPrevY[i];
                float x = MathUtil.Lerp(w.DiscPrevX[i], w.DiscX[i], alpha);
                float y = MathUtil.Lerp(w.DiscPrevY[i], w.DiscY[i], alpha);
                // Yaw spins with the effect clock at 26 rad/s, offset per disc.
                float yaw = -_time * 26f - i * 1.3f;
                const int echoes = 3;
                for (int trail = echoes - 1; trail >= 0; trail--)
                {
                    Vector3 at = GroundMath.ToWorld(x - dx * trail * 0.9f, y - dy * trail * 0.9f, ShotHeight);
                    _fx.SpinnerNow(EffectMotif.Capstan, at, radius * 1.05f, TintWhite,
                        yaw + trail * 0.5f, trail * 0.38f, i * 0.31f);
                }
                // A glint rides the rim at the spin angle, slightly above shot height.
                Vector3 hot = GroundMath.ToWorld(x + Mathf.Cos(yaw) * radius,
                    y + Mathf.Sin(yaw) * radius, 0.82f);
                _fx.GlintNow(hot, radius * 1.1f, TintWhite, 0.3f,
                    (i * 0.23f + _time) % 1f);
            }
            // With no active disc the shadow loop is skipped.
            if (live == 0) return;
            for (int i = 0; i < World.MaxDiscs; i++)
            {
                if (!w.DiscActive[i]) continue;
                PushShadow(MathUtil.Lerp(w.DiscPrevX[i], w.DiscX[i], alpha),
                    MathUtil.Lerp(w.DiscPrevY[i], w.DiscY[i], alpha), radius * 0.7f);
            }
            Flush(_slab, _assets.BlobShadow, false);
        }

        /// <summary>Lightning as five jittered beam segments per arc, fading with age.</summary>
        void DrawArcs(float dt)
        {
            // Each live arc becomes five beam segments from its start to its end at shot height.
            for (int i = 0; i < MaxArcs; i++)
            {
                if (_arcAge[i] >= ArcLife) continue;
                float age = _arcAge[i];
                // Life runs from 1 to 0 over ArcLife. The beam's width grows with it, and its fade
                // argument with 1 − life.
                float life = 1f - age / ArcLife;
                Vector3 a = GroundMath.ToWorld(_arc[i].x, _arc[i].y, ShotHeight);
                Vector3 b = GroundMath.ToWorld(_arc[i].z, _arc[i].w, ShotHeight);
                Vector3 span = b - a;
                float length = span.magnitude;
                // The age advances before the length check, so arcs too short to draw still
                // expire.
                _arcAge[i] += dt;
                // Arcs shorter than 0.05 units are not drawn; the enemy strike height constant
                // serves here as a length.
                if (length < EnemyStrikeHeight) continue;

                // A horizontal unit vector across the arc, used for sideways jitter.
                Vector3 across = Vector3.Cross(Vector3.up, span / length);
                // The jitter reaches 13% of the arc's length, at most 0.5. A 2-unit arc bends up
                // to 0.26 sideways and half that upward.
                float offset = Mathf.Min(0.5f, length * 0.13f);
                // The seed changes each time the age crosses a multiple of 0.045 s, so the bolt
                // re-forms in steps rather than every frame. The index term keeps two arcs from
                // matching.
                float seed = i * 7.31f + Mathf.Floor(_arcAge[i] / HazardHeight) * 3.17f;
                float height = 0.05f + 0.07f * life;
                Vector3 prev = a;
                for (int s = 1; s <= ArcSegments; s++)
                {
                    Vector3 p = Vector3.Lerp(a, b, s / (float)ArcSegments);
                    // Only the inner joints move; the last segment ends exactly on the target.
                    if (s < ArcSegments)
                        p += across * (offset * Jitter(seed, s)) + Vector3.up * (offset * 0.5f * Jitter(seed, s + 11));
                    _fx.BeamNow(prev, p, height * 4f, 1f - life, TintShock, i * 0.21f);
                    prev = p;
                }
            }
        }

        /// <summary>
        /// Deterministic pseudo-random value in [−1, 1) from a seed and an index, taken as the
        /// fractional part of a large-amplitude sine. The same inputs give the same value, which
        /// keeps a bolt's shape still between seed steps.
        /// </summary>
        static float Jitter(float seed, int index)
        {
            float n = Mathf.Sin(seed * 12.9898f + index * 78.233f) * 43758.5453f;
            return (n - Mathf.Floor(n)) * 2f - 1f;
        }

        /// <summary>
        /// Draws the decoy's marker ring while the decoy is active, and its hologram once a
        /// snapshot exists.
        /// </summary>
        void DrawDecoy(World w, float alpha)
        {
            if (!w.DecoyActive) return;
            // Ticks until the decoy ends, measured at the interpolated render time.
            float left = w.Player.DecoyUntil - (w.Tick - 1 + alpha);
            // The fade falls to zero over the last 12 ticks.
            float fade = Mathf.Clamp01(left / ChestAppearTicks);

            var at = w.Player.DecoyPos;
            // The marker shrinks as the decoy's time runs out.
            float hp = Mathf.Clamp01(left / 120f);
            // Remaining ticks over 120 set the ring's size. At 60 ticks left it spans 0.8 to 0.92;
            // from 120 ticks up it stays at 1.05 to 1.17.
            var shape = Shape.Ring(at, 0.55f + 0.5f * hp, 0.67f + 0.5f * hp);
            DrawShape(in shape, SoftColor(TintWhite), 1f, ThornPulse, fade, PlayerStrikeHeight, true);

            // Without a snapshot there is no pose to draw.
            if (!DecoyReady) return;
            _decoyProps.SetFloat(IdFade, fade);
            _decoyProps.SetFloat(IdPhase, _time * 0.5f);
            var rp = new RenderParams(_assets.Hologram)
            {
                worldBounds = _bounds,
                matProps = _decoyProps,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
            };
            // The hologram is drawn at ground level at the decoy's position, with shadows off.
            _hero.DrawSnapshot(rp, GroundMath.ToWorld(at, 0f));
        }

        /// <summary>
        /// Hitbox discs for blades, missiles and discs at the sim's own radii, drawn in one batch
        /// with the projectile hitbox material.
        /// </summary>
        void DrawArsenalHitboxes(World w, Vec2 hero, float alpha)
        {
            // Blade angle stepped back by the unreached share of one tick's turn at the weapon
            // rate.
            float angle = w.BladeAngle - (1f - alpha) * Arsenal.BladeTurnRate * (1f / 60f) * w.WeaponRate;
            for (int i = 0; i < w.BladeCountNow; i++)
            {
                Vec2 p = w.BladePos(i, hero, angle);
                PushDisc(p.X, p.Y, w.BladeRadiusNow);
            }
            for (int i = 0; i < w.MissileCount; i++)
                PushDisc(MathUtil.Lerp(w.MissilePrevX[i], w.MissileX[i], alpha),
                    MathUtil.Lerp(w.MissilePrevY[i], w.MissileY[i], alpha), Arsenal.MissileRadius);
            for (int i = 0; i < World.MaxDiscs; i++)
                if (w.DiscActive[i])
                    PushDisc(MathUtil.Lerp(w.DiscPrevX[i], w.DiscX[i], alpha),
                        MathUtil.Lerp(w.DiscPrevY[i], w.DiscY[i], alpha), w.DiscRadiusNow);
            Flush(_slab, _assets.HitboxProjectile, false);
        }

        // ------------------------------------------------------- second heroes

        static int HymnTint(int hymn)
        {
            // Maps a hymn to its tint: war to fire, guard to steel, wind to wind. Any other value,
            // including no hymn, gives the song tint.
            switch (hymn)
            {
                case Harmo.HymnWar: return TintFire;
                case Harmo.HymnGuard: return FxDrawer.TintSteel;
                case Harmo.HymnWind: return FxDrawer.TintWind;
                default: return TintSong;
            }
        }

        /// <summary>One effect per committed action.</summary>
        bool OnChampionAction(World w, in SimEvent e)
        {
            // Effects for the second heroes' actions. Returns true when the act was handled, and
            // false for unknown acts or a ScrollCut with no length; OnHeroAction sends it every
            // act it does not handle itself.
            Vector3 p = GroundMath.ToWorld(e.Pos, 0.55f);
            Vector3 at = GroundMath.ToWorld(e.Pos, 0.07f);
            // Aux flattened to a direction. Several cases below instead treat e.Aux as a target
            // point.
            Vector3 d = Flat(e.Aux);

            switch ((HeroAct)(byte)e.Data)
            {
                case HeroAct.ScrollCut:
                    {
                        // ScrollCut runs from e.Pos to e.Aux. Eleven ink puffs along the line
                        // drift forward and up, later ones living longer, and four fast streaks
                        // run along it.
                        Vector3 from = GroundMath.ToWorld(e.Pos, 0.35f), to = GroundMath.ToWorld(e.Aux, 0.35f);
                        Vector3 run = to - from; float len = run.magnitude;
                        if (len >= 0.001f)
                        {
                            run /= len;
                            for (int k = 0; k <= 10; k++)
                            {
                                Vector3 q = Vector3.Lerp(from, to, k / 10f);
                                _fx.AddSmoke(q, run * 1.5f + Vector3.up * 0.4f, e.Value * 1.1f,
                                    0.5f + ThornPulse * k / 10f, TintInk);
                            }
                            for (int k = 0; k < 4; k++)
                                _fx.AddStreak(Vector3.Lerp(from, to, k / 3f), run * 30f, 0.5f, 0.22f, TintInk, 5f, 0f);
                            _hero.OnCast();
                            return true;
                        }
                        // A cut under 0.001 long falls through and returns false, with no effect
                        // and no cast pose.
                        break;
                    }
                case HeroAct.InkSink:
                    // InkSink: an ink blot, a ground ring twice e.Value across and an ink spray.
                    _fx.AddImpact(p, e.Value * 0.9f, ThornPulse, TintInk);
                    _fx.AddRing(at, e.Value * 2f, 0.4f, TintInk, true);
                    _fx.Spray(p, 10, 6f, 0.32f, 0.45f, TintInk, 0.6f);
                    _hero.OnCast();
                    return true;
                case HeroAct.Scoreboard:
                    {
                        // e.Value packs two fields: its low three bits are the hymn index, and a
                        // value of 8 or more marks a death. A value of 9 gives hymn 1 with the
                        // death flag.
                        int hymnIndex = (int)e.Value & 7; bool death = e.Value >= 8f;
                        int pageTint = death ? TintGold : TintInk; Vector3 front = GroundMath.ToWorld(e.Aux, 0.5f);
                        _fx.AddImpact(GroundMath.ToWorld(e.Pos, 1.1f), 2.2f, 0.3f, pageTint);
                        _fx.AddRing(at, 3.5f, 0.35f, pageTint, true);
                        // Hymn 0 throws a page from the hero toward e.Aux as streaks and a slash;
                        // any other hymn puts a ring and an impact at e.Aux instead.
                        if (hymnIndex == 0)
                        {
                            Vector3 cast = GroundMath.ToWorld(e.Pos, 0.5f), path = front - cast;
                            float pageLen = path.magnitude;
                            if (pageLen > 0.001f)
                            {
                                path /= pageLen;
                                for (int k = 0; k < 8; k++)
                                    _fx.AddStreak(Vector3.Lerp(cast, front, k / 7f), path * 45f, 0.9f, 0.3f, pageTint, 4f, 0f);
                                _fx.AddSlash(cast + path * 1.5f, path, 3.84f, 0.9f, 0.3f, pageTint, false);
                            }
                        }
                        else
                        {
                            _fx.AddRing(GroundMath.ToWorld(e.Aux, 0.07f), 6f, 0.5f, pageTint, true);
                            _fx.AddImpact(front, 2.6f, 0.3f, pageTint);
                        }
                        // A death adds a gold spray and a stronger shake.
                        if (death) _fx.Spray(GroundMath.ToWorld(e.Pos, 1.3f), 12, 7f, 0.3f, 0.5f, TintGold, ShotHeight);
                        _shake = Mathf.Max(_shake, death ? 0.16f : 0.1f);
                        _hero.OnCast();
                        return true;
                    }

                case HeroAct.SoundWave:
                    {
                        // SoundWave: a cone wave of reach e.Value with a 35-degree spread along
                        // the facing, and three notes thrown into it.
                        const float spread = 35f * Mathf.Deg2Rad;
                        _fx.AddWave(at, d, e.Value, spread, 0.42f, TintSong);
                        Vector3 tangent = new Vector3(-d.z, 0f, d.x);
                        for (int k = 0; k < 3; k++)
                        {
                            // The notes fan out left, centre and right across the cone with random
                            // sideways and speed jitter, and all rise at 1.2.
                            float sideways = (k - 1) * 0.55f * Mathf.Sin(spread) + (_fx.Chance() - 0.5f) * 0.3f;
                            Vector3 dir = (d + tangent * sideways).normalized * (e.Value * (1.6f + 0.5f * _fx.Chance()))
                                + Vector3.up * 1.2f;
                            _fx.AddBit(FxSprite.Note, p + Vector3.up * 0.4f, dir,
                                0.5f, 0.55f, TintSong,
                                (_fx.Chance() - 0.5f) * 5f, 3f, 0f);
                        }
                        _hero.OnCast();
                        return true;
                    }
                case HeroAct.Hymn:
                    {
                        // Hymn: e.Value picks the hymn and with it the tint of the hearth motif,
                        // the flare and six rising notes.
                        int hymn = HymnTint((int)e.Value);
                        _fx.AddMotif(EffectMotif.Hearth, at, w.AuraRadiusNow, 0.5f, hymn, 1f);
                        _fx.AddFlare(GroundMath.ToWorld(e.Pos, 1.4f), 2f, ThornPulse, hymn);
                        for (int k = 0; k < 6; k++)
                        {
                            float a = k * Mathf.PI * 2f / 6f + _fx.Chance();
                            var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                            _fx.AddBit(FxSprite.Note, GroundMath.ToWorld(e.Pos, 1f) + dir * 0.5f, dir * 2.5f + Vector3.up * 3f,
                                0.45f, 0.7f, hymn,
                                (_fx.Chance() - 0.5f) * 4f, 2f, 0f);
                        }
                        _hero.OnCast();
                        return true;
                    }
                case HeroAct.SwingCall:
                    // SwingCall: two half-circle waves, the inner gold one at 60% of the reach,
                    // and ten notes flung outward, every third one gold.
                    _fx.AddWave(at, Vector3.forward, e.Value, Mathf.PI,
                        0.6f, TintSong);
                    _fx.AddWave(at + Vector3.up * 0.01f, Vector3.forward, e.Value * 0.6f,
                        Mathf.PI, 0.45f, TintGold);
                    _fx.AddFlare(GroundMath.ToWorld(e.Pos, 1.2f), 2.2f, 0.22f, TintSong);
                    for (int k = 0; k < 10; k++)
                    {
                        float a = k * Mathf.PI * 2f / 10f + _fx.Chance() * 0.4f;
                        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        _fx.AddBit(FxSprite.Note, GroundMath.ToWorld(e.Pos, 0.9f) + dir * 0.6f,
                            dir * (5f + 2f * _fx.Chance()) + Vector3.up * 3.5f, 0.55f, 0.75f,
                            k % 3 == 0 ? TintGold : TintSong,
                            (_fx.Chance() - 0.5f) * 6f, 2.5f, 4f);
                    }
                    _shake = Mathf.Max(_shake, 0.1f);
                    _hero.OnCast();
                    return true;
                // BeatPad and Resonance only show a small mark over the hero, without a cast pose.
                case HeroAct.BeatPad:
                    _fx.AddWave(at, Vector3.forward, 1.4f, Mathf.PI, 0.3f, TintGold);
                    _fx.AddBit(FxSprite.Note, GroundMath.ToWorld(e.Pos, 2.1f), Vector3.up * 2.2f,
                        0.55f + 0.06f * e.Value, 0.45f, TintGold, 0f, 4f, 0f);
                    _fx.AddGlint(GroundMath.ToWorld(e.Pos, 2.1f), 0.9f, 0.2f, TintGold);
                    return true;
                case HeroAct.Resonance:
                    _fx.AddSmoke(GroundMath.ToWorld(e.Pos, 1.8f), Vector3.up * 0.6f, 0.45f, 0.35f, FxDrawer.TintSmoke);
                    _fx.AddBit(FxSprite.Note, GroundMath.ToWorld(e.Pos, 2.1f), new Vector3(0.6f, 1.5f, 0f),
                        0.45f, 0.5f, FxDrawer.TintSmoke, 5f, 1f, 9f);
                    return true;
                case HeroAct.LeashSnap:
                    {
                        // LeashSnap also plays the shot pose on this hero's puppet, if it has one.
                        if (_puppets[_cur] != null) _puppets[_cur].OnShot();

                        // Two crossing lashes, alternating chirality.
                        bool flip = _slashFlip[_cur] = !_slashFlip[_cur];
                        // The lash direction turns with the effect clock. The steel lash runs the
                        // opposite way with the opposite chirality.
                        var lash = new Vector3(Mathf.Cos(_time * 7f), 0f, Mathf.Sin(_time * 7f));
                        _fx.AddSlash(p, lash, e.Value, 1.4f, 0.2f, TintThread, flip);
                        _fx.AddSlash(p, -lash, e.Value * 0.8f, 1.2f, 0.18f, FxDrawer.TintSteel, !flip);
                        return true;
                    }
                case HeroAct.Snare:
                    {
                        // A tether from the hero to the lure.
                        Vector3 here = GroundMath.ToWorld(e.Pos, 0.8f);
                        // Six streaks are laid from hero to lure only when the two are more than
                        // 0.001 apart; the cast pose plays either way.
                        Vector3 there = GroundMath.ToWorld(e.Aux, 0.8f);
                        Vector3 along = there - here;
                        float len = along.magnitude;
                        if (len > 0.001f)
                        {
                            along /= len;
                            for (int k = 0; k < 6; k++)
                                _fx.AddStreak(Vector3.Lerp(here, there, k / 5f), along * 30f,
                                    0.45f, 0.25f, TintThread, 5f, 0f);
                        }
                        _hero.OnCast();
                        return true;
                    }
                case HeroAct.Lure:
                    {
                        // Lure: glints at the hero and the lure, and steel rings twice e.Value
                        // across at both.
                        Vector3 heroAt = GroundMath.ToWorld(e.Pos, 0.9f);
                        Vector3 lureAt = GroundMath.ToWorld(e.Aux, 0.9f);
                        _fx.AddGlint(heroAt, 2f, 0.3f, TintThread);
                        _fx.AddGlint(lureAt, 2.2f, 0.3f, TintThread);
                        _fx.AddRing(GroundMath.ToWorld(e.Pos, 0.07f), e.Value * 2f, 0.35f, FxDrawer.TintSteel, true);
                        _fx.AddRing(GroundMath.ToWorld(e.Aux, 0.07f), e.Value * 2f, 0.35f, FxDrawer.TintSteel, true);
                        _shake = Mathf.Max(_shake, 0.06f);
                        _hero.OnCast();
                        return true;
                    }
                // EnsoCast, BalladEmit and HordeBanner show their marks without a cast pose.
                case HeroAct.EnsoCast:
                    _fx.AddMotif(EffectMotif.Reticle, at, 1.6f, 0.45f, TintWhite, 1f);
                    _fx.AddImpact(GroundMath.ToWorld(e.Pos, ShotHeight), 1.6f, 0.2f, TintWhite);
                    _fx.Spray(GroundMath.ToWorld(e.Pos, 0.6f), 8, 5f, 0.25f, 0.3f, TintWhite, 0.9f);
                    return true;
                case HeroAct.BalladEmit:
                    _fx.AddMotif(EffectMotif.Halo, at, 2.2f, 0.7f, TintGold, 0.8f);
                    _fx.AddGlint(GroundMath.ToWorld(e.Pos, 2f), 1.6f, 0.35f, TintGold);
                    for (int k = 0; k < 8; k++)
                    {
                        // Eight gold streaks fall from random points in a 1.6-wide square, 2.6 up.
                        Vector3 from = GroundMath.ToWorld(e.Pos, 2.6f) + new Vector3(_fx.Chance() - 0.5f, 0f,
                            _fx.Chance() - 0.5f) * 1.6f;
                        _fx.AddStreak(from, Vector3.down * (3f + 2f * _fx.Chance()), 0.25f, 0.5f,
                            TintGold, 1f, 0f);
                    }
                    return true;
                case HeroAct.HordeBanner:
                    _fx.AddWave(at, Vector3.forward, 3.5f, Mathf.PI, 0.5f, TintGold);
                    _fx.AddFlare(GroundMath.ToWorld(e.Pos, 1.2f), 2.4f, 0.3f, TintGold);
                    for (int k = 0; k < 10; k++)
                    {
                        float a = k * Mathf.PI * 2f / 10f + _fx.Chance() * 0.5f;
                        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        // HordeBanner's streaks start 3.2 out and fly inward.
                        _fx.AddStreak(GroundMath.ToWorld(e.Pos, ShotHeight) + dir * 3.2f, -dir * 9f + Vector3.up * 2f,
                            0.3f, 0.3f, TintGold, 4f, 0f);
                    }
                    return true;
                case HeroAct.LoopTurn:
                    _fx.AddImpact(p, 1.2f, 0.15f, FxDrawer.TintWhite);
                    _fx.Spray(p, 5, 5f, ThornPulse, 0.3f, FxDrawer.TintDust, 0.4f);
                    return true;
            }
            // No case matched, so the act shows nothing.
            return false;
        }

        /// <summary>The second heroes' own telegraphs: the ink signs and seal,
        /// the violin's aura and beat pad, the thread line and snare, the
        /// turret and the shield ring.</summary>
        void DrawChampion(World w, Vec2 at)
        {
            // w.Player is the focused hero; a dead hero shows no telegraphs.
            var p = w.Player;
            if (p.Dead) return;
            // Marks over the hero float 2.3 above the ground.
            Vector3 above = GroundMath.ToWorld(at, 2.3f);

            switch (w.Kind)
            {
                case HeroKind.Champion:
                    // Champion: each non-zero sign, one per hand, floats left or right above the
                    // head, as a bolt for a stroke and an orb otherwise.
                    for (int hand = 0; hand < 2; hand++)
                    {
                        int sign = hand == 0 ? p.SignA : p.SignB;
                        if (sign == 0) continue;
                        Vector3 s = above + new Vector3(hand == 0 ? -0.45f : 0.45f, 0f, 0f);
                        if (sign == Callig.Stroke)
                            _fx.BoltNow(s + Vector3.right * 0.3f, Vector3.right, 0.7f,
                                0.22f, TintInk, hand * 0.5f);
                        else
                            _fx.OrbNow(s, Vector3.forward, 0.5f, TintInk, hand * 0.5f);
                    }
                    // A seal being drawn: the circle fills in over a third of a second.
                    if (w.PendingSeal >= 0)
                    {
                        // The start time is kept in one field shared by all heroes. The fill
                        // reaches 1 a third of a second after the seal began.
                        if (_ensoSince < 0f) _ensoSince = _time;
                        _fx.MotifNow(EffectMotif.Enso, GroundMath.ToWorld(at, 0.06f), 1.35f, 0f,
                            TintInk, 0.4f, Mathf.Clamp01((_time - _ensoSince) * 3f));
                    }
                    else _ensoSince = -1f;
                    // Ink marks ride the marked, living enemies.
                    {
                        // Ink counts are kept per enemy. Only marks that are non-zero, not yet
                        // expired and on an enemy with health left are drawn.
                        var ink = w.EnemyInk;
                        var inkEnd = w.EnemyInkEnd;
                        for (int i = 0; i < w.EnemyCount; i++)
                        {
                            if (ink[i] == 0 || w.Tick >= inkEnd[i] || w.EnemyHp[i] <= 0f) continue;
                            float ex = w.EnemyX[i];
                            float ey = w.EnemyY[i];
                            // Marks hover 0.9 above twice the enemy's radius.
                            Vector3 over = GroundMath.ToWorld(ex, ey, w.EnemyRadius[i] * 2f + 0.9f);
                            // The marks are centred over the enemy 0.32 apart, so three marks sit
                            // at −0.32, 0 and +0.32.
                            for (int m = 0; m < ink[i]; m++)
                                _fx.OrbNow(over + Vector3.right * ((m - (ink[i] - 1) * 0.5f) * 0.32f),
                                    Vector3.forward, 0.28f, TintInk, m * 0.3f);
                        }
                    }
                    break;

                case HeroKind.Violin:
                    {
                        // Violin: the hymn's hearth aura and the beat pad, both at the feet.
                        Vector3 feet = GroundMath.ToWorld(at, 0.06f);
                        // Aura first, then the beat pad on top.
                        float beat = w.Tick % 45f / 45f;
                        // beat is the position in a 45-tick cycle, from 0 to just under 1. The
                        // aura's strength rises with its cube, from 0.3 at the start of a cycle to
                        // nearly 1 at its end; without a hymn there is no aura.
                        if (p.Hymn != Harmo.HymnNone)
                            _fx.MotifNow(EffectMotif.Hearth, feet, w.AuraRadiusNow, 0f,
                                HymnTint(p.Hymn), 0.1f, 0.3f + 0.7f * beat * beat * beat);
                        // The beat pad sits 0.01 above the aura and turns gold while w.OnBeat is
                        // set.
                        _fx.MotifNow(EffectMotif.OnBeat, feet + Vector3.up * 0.01f, 2.6f, 0f,
                            w.OnBeat ? TintGold : TintSong, 0.7f, beat);
                        // One star per stored resonance.
                        for (int k = 0; k < p.Resonance; k++)
                            _fx.GlintNow(above + Vector3.right * ((k - (p.Resonance - 1) * 0.5f) * 0.4f),
                                0.55f, TintGold, 0.2f, k * 0.21f);
                        break;
                    }

                case HeroKind.Archer:
                    // A live cross line and the puppet's snare ring.
                    if (w.Tick < p.CrossUntil)
                        _fx.BeamNow(GroundMath.ToWorld(p.CrossFrom, 0.9f), GroundMath.ToWorld(p.CrossTo, 0.9f),
                            w.ThreadWidthNow * 0.5f, 0.3f, TintThread, 0.6f);
                    // Archer: the thread line between its two points while it lasts, and the
                    // puppet's snare ring at claw reach.
                    _fx.MotifNow(EffectMotif.Snare,
                        GroundMath.ToWorld(p.PuppetPos, 0.06f), w.ClawReach,
                        0f, TintThread, 0.5f, 0f);
                    break;
            }

            // The turret and shield marks below apply to every hero kind.
            if (w.Tick < p.TurretUntil)
            {
                Vector3 spot = GroundMath.ToWorld(p.TurretPos, 0.9f);
                _fx.OrbNow(spot, Vector3.forward, ShotHeight, TintWhite, 0.1f);
                _fx.MotifNow(EffectMotif.Reticle, GroundMath.ToWorld(p.TurretPos, 0.06f),
                    1.1f, 0f, TintWhite, 0.2f, _time * 0.7f % 1f);
            }

            // A shield above 0.5 shows a heal-tinted ring.
            if (p.Shield > 0.5f)
            {
                var ring = Shape.Ring(at, 0.95f, 1.1f);
                DrawShape(in ring, SoftColor(TintHeal), 1f, 0.15f, ShotHeight, PlayerStrikeHeight, true);
            }
        }

        void HidePuppet(int h)
        {
            // A puppet is hidden, not disposed, so it can be shown again later.
            if (_puppets[h] != null) _puppets[h].SetVisible(false);
        }

        void ResetPuppets()
        {
            // Every slot is reset, hidden and marked unplaced, so its next draw snaps.
            for (int i = 0; i < _puppets.Length; i++)
            {
                _puppetPlaced[i] = false;
                if (_puppets[i] != null) { _puppets[i].Reset(); _puppets[i].SetVisible(false); }
            }
        }

        void DisposePuppets()
        {
            // OnDestroy calls this.
            for (int i = 0; i < _puppets.Length; i++)
                if (_puppets[i] != null) _puppets[i].Dispose();
        }

        /// <summary>The archer's puppet, a second avatar tied to the hero by threads.</summary>
        void DrawPuppet(World w, float dt)
        {
            // Works on the focused hero's slot. The puppet is hidden for other kinds, for a gone
            // hero, and when the puppet model or prefab is missing.
            int h = _cur;
            var p = w.Player;
            if (w.Kind != HeroKind.Archer || p.Gone || _assets.Puppet == null
                || _assets.Puppet.Prefab == null)
            {
                HidePuppet(h);
                return;
            }
            // Created on first use for this slot, sized from the hero's radius.
            if (_puppets[h] == null)
            {
                _puppets[h] = new HeroView(_assets.Puppet, w.Hero.Radius);
                _puppetPlaced[h] = false;
            }
            var puppet = _puppets[h];

            // Eased toward the sim's position; a long jump snaps instead.
            Vector3 target = GroundMath.ToWorld(p.PuppetPos, 0f);
            Vector3 last = _puppetShown[h];
            // Snaps when the puppet was never shown or the target is more than 6 units away (36 is
            // 6 squared).
            bool snap = !_puppetPlaced[h] || (target - last).sqrMagnitude > 36f;
            Vector3 shown = snap
                ? target
                : Vector3.Lerp(last, target, 1f - Mathf.Exp(-dt * 30f));
            _puppetPlaced[h] = true;
            _puppetShown[h] = shown;
            // Velocity of the shown position. A snap or a frozen frame gives zero, instead of a
            // jump or a division by zero.
            Vector3 velocity = snap || dt <= 0f ? Vector3.zero : (shown - last) / dt;
            var moved = new Vector2(velocity.x, velocity.z);
            // Faces its motion above 2 units per second (squared speed 4), otherwise the hero's
            // aim.
            Vector2 faceIt = moved.sqrMagnitude > 4f ? moved.normalized
                : new Vector2(p.AimDir.X, p.AimDir.Y);

            // Alive, the puppet hovers 0.3 above the ground with a small bob; dead, it rests on
            // the floor.
            float hover = p.Dead ? 0f : 0.3f + 0.08f * Mathf.Sin(_time * 4f);
            puppet.SetVisible(true);
            puppet.Invincible = false;
            puppet.Update(shown + Vector3.up * hover, faceIt, moved, 10f,
                w.FireRateNow, false, Vector2.zero, p.Dead, dt);

            // Threads are drawn only for a living hero.
            if (p.Dead) return;
            // Threads from the hero's muzzle to the puppet's chest, head and hand.
            Vector3 muzzle = _hero.Muzzle.sqrMagnitude > 1e-4f ? _hero.Muzzle : shown + Vector3.up * 1.4f;
            // A missing muzzle or chest falls back to fixed heights over the puppet; a muzzle near
            // zero counts as missing.
            Vector3 chest = puppet.Chest != null ? puppet.Chest.position : shown + Vector3.up * 0.9f;

            // The main thread turns steel while the ultimate runs.
            int boost = w.UltActive ? FxDrawer.TintSteel : TintThread;
            _fx.BeamNow(muzzle, chest, w.ThreadWidthNow * 0.5f, 0.2f, boost, 0.3f);
            if (puppet.Head != null)
                _fx.BeamNow(muzzle, puppet.Head.position + Vector3.up * 0.35f, EnemyStrikeHeight, 0.5f,
                    TintThread, 0.1f);
            if (puppet.Hand != null)
                _fx.BeamNow(muzzle, puppet.Hand.position, EnemyStrikeHeight, 0.5f, TintThread,
                    0.7f);
        }

        /// <summary>
        /// Draws an ink zone. A crucifix is a monogram field at its radius; any other zone is a
        /// brush stroke along its lane. Both fade with opacity.
        /// </summary>
        void DrawInkZone(World w, int z, float opacity)
        {
            var s = w.ZoneShape[z];
            // The phase spreads zones by index so they do not animate in step.
            float phase = z * 0.37f % 1f;
            if (w.ZoneKinds[z] == ZoneKind.Crucifix)
            {
                Vector3 c = GroundMath.ToWorld(s.Center, 0.06f);
                _fx.MotifNow(EffectMotif.MonogramField, c, s.Radius, 1f - opacity, TintInk,
                    phase, 0f);
                return;
            }
            var d = new Vector2(s.Dir.X, s.Dir.Y);
            // The stroke's ends are the lane centre minus and plus its direction times half its
            // length.
            Vec2 a = new Vec2(s.Center.X - d.x * s.HalfLength, s.Center.Y - d.y * s.HalfLength);
            Vec2 b = new Vec2(s.Center.X + d.x * s.HalfLength, s.Center.Y + d.y * s.HalfLength);
            _fx.StrokeNow(EffectMotif.Gesture,
                GroundMath.ToWorld(a, 0.06f), GroundMath.ToWorld(b, 0.06f),
                s.HalfWidth * 2f, 1f - opacity, TintInk, phase, 0f);
        }

        /// <summary>
        /// Draws a champion shot. Chain shots are ink bolts; the rest are flares carrying a rocking
        /// note. An element on the hit replaces the default tint.
        /// </summary>
        void DrawChampionShot(World w, int i, float x, float y, Vec2 dir)
        {
            float h = w.ProjRadius[i];
            float phase = i * 0.618f % 1f;
            Vector3 p = GroundMath.ToWorld(x, y, ShotHeight);
            var flat = new Vector3(dir.X, 0f, dir.Y);
            if (w.ProjStyle[i] == ProjectileStyle.Chain)
            {
                int thin = ElementOr(w.ProjHit[i].Element, TintInk);
                _fx.BoltNow(p, flat, h * 6f, h * 2.4f, thin, phase);
                _fx.FlareNow(p, h * 4f, thin, 0f);
            }
            else
            {
                int mark = ElementOr(w.ProjHit[i].Element, TintSong);
                _fx.FlareNow(p, h * 4.5f, mark, 0f);
                _fx.BitNow(FxSprite.Note, p + Vector3.up * 0.1f, h * 3.4f, mark,
                    0.35f * Mathf.Sin(_time * 9f + phase * 20f), phase, 0f);
            }
        }

        /// <summary>
        /// Seal impacts splash ink at radius e.Aux.X. Any other kind passed here explodes in white
        /// and shakes the camera.
        /// </summary>
        void ChampionImpact(StrikeKind kind, in SimEvent e)
        {
            Vector3 p = GroundMath.ToWorld(e.Pos, 0.5f);
            if (kind == StrikeKind.Seal)
            {
                _fx.AddImpact(p, e.Aux.X * 0.9f, 0.22f, TintInk);
                _fx.AddRing(GroundMath.ToWorld(e.Pos, 0.07f), e.Aux.X * 2f, 0.35f, TintInk, true);
                _fx.Spray(p, 8, 6f, 0.3f, 0.4f, TintInk, 0.5f);
            }
            else
            {
                _fx.Explosion(GroundMath.ToWorld(e.Pos, 0.6f), e.Aux.X, FxDrawer.TintWhite, 0.6f);
                _shake = Mathf.Max(_shake, 0.12f);
            }
        }

        // ----------------------------------------------------- crates and bonuses

        static int BonusTint(BonusKind kind)
        {
            // Tint for a bonus kind: spin is frost, storm heal, salt gold, and every other kind
            // fire.
            switch (kind)
            {
                case BonusKind.Spin: return TintFrost;
                case BonusKind.Storm: return TintHeal;
                case BonusKind.Salt: return TintGold;
                default: return TintFire;
            }
        }

        /// <summary>A falling crate that lands and bounces, with sparks around it.</summary>
        void DrawCrates(World w, float now, float dt)
        {
            // The crate model is looked up by name each frame. Without decor or that entry, only
            // the ground mark and sparks are drawn.
            var mdl = _assets.Decor != null ? _assets.Decor.Find("caisse") : null;
            for (int i = 0; i < w.CrateCount; i++)
            {
                float x = w.CrateX[i], y = w.CrateY[i];
                // u is the seconds since the crate's tick over the fall time. At 13.5 ticks that
                // is 0.225 s, so u = 0.5, grow = 0.5 × (1 + 0.5) = 0.75 and the height is 1.25.
                float u = (now - w.CrateTick[i]) * (1f / 60f) / CrateAppearSeconds;
                bool done = u >= 1f;
                // grow eases in with a sine bump that can pass 1 shortly before landing, then
                // becomes exactly 1 once u reaches 1.
                float grow = done ? 1f : Mathf.Max(0f, u) * (1f + 0.5f * Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI));
                float height = done ? 0f : (1f - Mathf.Clamp01(u)) * 2.5f;
                // Crate marks go into the gold list after DrawChests has flushed it, so the flush
                // at the end of DrawEnemyMarks draws them.
                PushMark(_goldMarks, ref _goldCount, _assets.MarkGold, x, y, 0.6f);
                if (mdl != null && grow > 0.01f)
                {
                    // A yaw between −45 and 45 degrees fixed by index and spawn tick, so each
                    // crate keeps its turn from frame to frame.
                    float yaw = (i * 97 + w.CrateTick[i] * 13) % 90 - 45f;
                    var m = Matrix4x4.TRS(GroundMath.ToWorld(x, y, height),
                        Quaternion.Euler(0f, yaw, 0f), Vector3.one * (1.15f * grow));
                    // Each model part renders with its own material and local matrix under the
                    // crate's transform.
                    foreach (var part in mdl.Parts)
                    {
                        var mat = _assets.Decor.Materials[part.Material];
                        var rp = new RenderParams(mat)
                        {
                            worldBounds = _bounds,
                            shadowCastingMode = ShadowCastingMode.On,
                            receiveShadows = true,
                        };
                        Graphics.RenderMesh(in rp, part.Mesh, part.SubMesh, m * part.Local);
                    }
                }
                // About three gold sparks per second per crate, and none while frozen.
                if (dt > 0f && Chance() < dt * 3f)
                {
                    float a = Chance() * 6.2831855f;
                    float r = 0.4f + 0.4f * Chance();
                    AddSpark(GroundMath.ToWorld(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r,
                            0.3f + 0.6f * Chance()), 0.2f, ShotHeight, TintGold, 1.4f);
                }
            }
        }

        /// <summary>
        /// Two bursts: a tight white one and a wider one in the bonus's tint.
        /// </summary>
        void CrateOpened(Vec2 at, BonusKind kind)
        {
            Burst(at, 0.6f, 14, 0.5f, 0.35f, 0.55f, TintWhite);
            Burst(at, 1.4f, 22, 0.9f, 0.5f, ShotHeight, BonusTint(kind));
        }

        /// <summary>Sparks around the hero while a bonus runs, and a ring for Salt.</summary>
        void DrawBonusAura(World w, Vec2 hero, float dt)
        {
            // Sparks only while time moves and the hero lives.
            if (dt <= 0f || w.Player.Dead) return;
            // Walks the bonus kinds from Storm to Pulse by numeric value, so it depends on the
            // enum's order; inactive bonuses are skipped.
            for (int k = (int)BonusKind.Storm; k <= (int)BonusKind.Pulse; k++)
            {
                var kind = (BonusKind)(byte)k;
                if (w.BonusTicksLeft(kind) <= 0) continue;
                // Skips unless the draw falls under dt times the rate, which gives about 26 sparks
                // a second for Salt and 16 for the others.
                if (Chance() > dt * (kind == BonusKind.Salt ? 26f : 16f)) continue;
                float ang = Chance() * 6.2831855f;
                float r = 0.55f + 0.35f * Chance();
                AddSpark(GroundMath.ToWorld(hero.X + Mathf.Cos(ang) * r, hero.Y + Mathf.Sin(ang) * r,
                    0.2f + 1.2f * Chance()), 0.24f, 0.55f, BonusTint(kind), 1.8f);
            }
            int salt = w.BonusTicksLeft(BonusKind.Salt);
            if (salt > 0)
            {
                // Salt's ring brightens with the ticks left over 600; above 600 the fill goes past
                // its 0.6 base.
                float fade = salt / 600f;
                var ring = Shape.Ring(hero, 1f, 1.12f + 0.06f * Mathf.Sin(_time * 6f));
                DrawShape(in ring, SoftColor(TintGold), 1f, 0.3f + 0.3f * fade, 1f, PlayerStrikeHeight, true);
            }
        }

        /// <summary>The showcase's fixed camera, eased in and out.</summary>
        void PlaceShowcase(Vector3 heroPos)
        {
            // The blend moves toward 1 while the showcase is on and back toward 0 after it, at 2.2
            // per real second, so a full change takes about 0.45 s even while the view is frozen.
            _showcase = Mathf.MoveTowards(_showcase, _loop.Showcase ? 1f : 0f,
                Time.unscaledDeltaTime * 2.2f);
            if (_showcase <= 0f) return;
            // Smoothstep of the blend: 0.5 gives 0.5, and 0.25 gives about 0.16.
            float u = _showcase * _showcase * (3f - 2f * _showcase);
            // The camera looks from a fixed offset at a point beside the hero. It blends from
            // wherever the rig just placed the camera, so this has to run after CameraRig.Place.
            var focus = heroPos + new Vector3(-1.15f, 1.02f, 0f);
            var shown = focus + new Vector3(0.38f, 1.05f, -6.1f);
            var tr = _camera.transform;
            var rot = Quaternion.LookRotation(focus - shown);
            tr.SetPositionAndRotation(
                Vector3.Lerp(tr.position, shown, u),
                Quaternion.Slerp(tr.rotation, rot, u));
        }
        /// <summary>
        /// Model for a hero kind from the per-kind table. It falls back to the default hero model
        /// when the table is missing, the index is out of range or the entry is null.
        /// </summary>
        HeroModel ModelOf(HeroKind kind)
        {
            var all = _assets.Heroes;
            int type = (int)kind;
            return all != null && type < all.Length && all[type] != null ? all[type] : _assets.Hero;
        }

        /// <summary>Rebuilds a hero's body when its kind changes.</summary>
        void EnsureHeroView(World w, int h)
        {
            // Disposes a view built for another kind and creates one for the current kind; a view
            // of the right kind is kept.
            var kind = w.Kind;
            if (_heroes[h] != null && _heroKind[h] != kind)
            {
                _heroes[h].Dispose();
                _heroes[h] = null;
            }
            if (_heroes[h] == null)
            {
                _heroes[h] = new HeroView(ModelOf(kind), w.Hero.Radius);
                _heroKind[h] = kind;
                // In the showcase a newly built view starts in its cast pose.
                if (_loop.Showcase) _heroes[h].OnCast();
            }
        }

        /// <summary>
        /// Effect tint per hero kind; any kind not listed uses the player tint.
        /// </summary>
        static int HeroTint(HeroKind kind) => kind switch
        {
            HeroKind.Frost => FxDrawer.TintSteel,
            HeroKind.Cinder => TintGold,
            HeroKind.Storm => FxDrawer.TintSpirit,
            HeroKind.Bulwark => FxDrawer.TintWind,
            HeroKind.Champion => TintInk,
            HeroKind.Violin => TintSong,
            HeroKind.Archer => TintThread,
            _ => TintPlayer,
        };

        /// <summary>
        /// An element's numeric value doubles as its tint index; Element.None keeps the given
        /// default.
        /// </summary>
        static int ElementOr(Element element, int tint) =>
            element == Element.None ? tint : (int)element;

        static Vector3 Flat(Vec2 v) => new Vector3(v.X, 0f, v.Y);

        /// <summary>
        /// Each hero's signature action. Anything not handled here goes to the
        /// second heroes' own switch.
        /// </summary>
        void OnHeroAction(World w, in SimEvent e)
        {
            // The tint and the two heights, 0.55 for the action and 0.07 for ground rings, are
            // shared by all cases.
            int tint = HeroTint(w.Kind);
            Vector3 at = GroundMath.ToWorld(e.Pos, 0.55f);
            Vector3 ground = GroundMath.ToWorld(e.Pos, 0.07f);
            Vector3 dir = Flat(e.Aux);

            switch ((HeroAct)(byte)e.Data)
            {
                case HeroAct.SliceArc:
                    {
                        // Alternating chirality.
                        bool flip = _slashFlip[_cur] = !_slashFlip[_cur];
                        // Two slashes per swing, the white one 72% as wide and slightly higher,
                        // both with the toggled chirality.
                        _fx.AddSlash(at, dir, e.Value, 1.3344641f, 0.24f, tint, flip);
                        _fx.AddSlash(at + Vector3.up * EnemyStrikeHeight, dir, e.Value * 0.72f,
                            1.134464f, 0.2f, FxDrawer.TintWhite, flip);
                        // Three streaks along the sweep's leading edge.
                        Vector3 edge = new Vector3(-dir.z, 0f, dir.x) * (flip ? -1f : 1f);
                        for (int k = 0; k < 3; k++)
                        {
                            // Streaks start at 85% of the reach along three directions between
                            // forward and the edge, and shoot along the edge.
                            Vector3 o = at + (dir * 0.6f - edge * (0.6f - 0.5f * k)).normalized * (e.Value * 0.85f);
                            _fx.AddStreak(o, edge * (12f + 5f * _fx.Chance()) + dir * 4f, 0.3f, 0.14f, tint, 9f, 0f);
                        }
                        _hero.OnShot();
                        break;
                    }
                case HeroAct.CrossCut:
                    // CrossCut reuses the last chirality without toggling it.
                    _fx.AddSlash(at, dir, e.Value, Mathf.PI, 0.32f, tint, _slashFlip[_cur]);
                    _fx.AddSlash(at + Vector3.up * EnemyStrikeHeight, dir, e.Value * 0.7f, Mathf.PI, 0.26f, FxDrawer.TintWhite, _slashFlip[_cur]);
                    _fx.AddRing(ground, e.Value * 2.1f, 0.32f, tint, true);
                    _fx.AddImpact(at, e.Value * 0.7f, 0.18f, tint);
                    _shake = Mathf.Max(_shake, 0.08f);
                    _hero.OnShot();
                    break;
                case HeroAct.Overrun:
                    _fx.AddFlare(at, 1.6f, 0.15f, tint);
                    _fx.AddSlash(at + dir * 0.6f, dir, 1.3f, 0.7f, ArcLife, FxDrawer.TintWhite, _slashFlip[_cur]);
                    _fx.AddStreak(at + dir * 0.4f, dir * 22f, 0.45f, ArcLife, tint, 8f, 0f);
                    break;
                case HeroAct.IceLance:
                    {
                        Vector3 from = GroundMath.ToWorld(e.Pos, 0.6f);
                        Vector3 to = GroundMath.ToWorld(e.Aux, 0.6f);
                        Vector3 chord = to - from;
                        float len = chord.magnitude;
                        // A lance shorter than 0.001 leaves early, with no cast pose.
                        if (len < 1e-3f) break;
                        chord /= len;
                        for (int k = 0; k < 9; k++)
                        {
                            // Nine streaks at even points along the lance, each jittered inside a
                            // 0.7 box, fly along it.
                            Vector3 o = Vector3.Lerp(from, to, k / 8f)
                                + new Vector3(_fx.Chance() - 0.5f, _fx.Chance() * 0.6f, _fx.Chance() - 0.5f) * 0.7f;
                            _fx.AddStreak(o, chord * (16f + 8f * _fx.Chance()), 0.5f, 0.28f, tint, 5f, 0f);
                        }
                        _fx.AddGlint(to, 1.6f, 0.22f, tint);
                        // Only Frost adds the slash and impact at the tip; other heroes leave five
                        // smoke puffs under the lance instead.
                        if (w.Kind == HeroKind.Frost)
                        {
                            _fx.AddSlash(to, chord, 1.6f, 0.5f, 0.2f, tint, _slashFlip[_cur]);
                            _fx.AddImpact(to, 1.4f, ArcLife, tint);
                        }
                        else
                        {
                            for (int k = 0; k < 5; k++)
                                _fx.AddSmoke(Vector3.Lerp(from, to, k / 4f) - Vector3.up * 0.4f,
                                    -chord * 2f + Vector3.up, 0.7f, 0.5f, FxDrawer.TintSmoke);
                        }
                        _hero.OnCast();
                        break;
                    }

                case HeroAct.FanStrike:
                    _fx.AddSlash(at, dir, e.Value, Mathf.PI, 0.3f, tint, false);
                    _fx.AddRing(ground, e.Value * 2f, 0.3f, tint, true);
                    for (int k = 0; k < 6; k++)
                    {
                        float a = k * Mathf.PI * 2f / 6f + _fx.Chance();
                        var out2 = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        _fx.AddSmoke(ground + out2 * e.Value * 0.7f, new Vector3(-out2.z, 0.4f, out2.x) * 4f,
                            0.5f, 0.45f, FxDrawer.TintDust);
                    }
                    _hero.OnCast();
                    break;
                case HeroAct.ChainShot:
                    _fx.AddImpact(at, e.Value * 1.1f, 0.2f, TintGold);
                    _fx.AddRing(ground, e.Value * 2f, 0.28f, TintGold, true);
                    _fx.AddGlint(at + Vector3.up * 0.3f, 1.2f, ThornPulse, TintGold);
                    break;
                case HeroAct.StormArc:
                    {
                        Vector3 p0 = GroundMath.ToWorld(e.Pos, 0.9f);
                        Vector3 p1 = GroundMath.ToWorld(e.Aux, 0.9f);
                        Vector3 chord = p1 - p0;
                        float len = chord.magnitude;
                        _fx.AddGlint(p0, 2f, 0.3f, FxDrawer.TintAstral);
                        _fx.AddGlint(p1, 2.4f, 0.3f, FxDrawer.TintAstral);
                        _fx.AddRing(GroundMath.ToWorld(e.Aux, 0.07f), 3f, 0.3f, FxDrawer.TintAstral, true);
                        if (len > 1e-3f)
                        {
                            chord /= len;
                            for (int k = 0; k < 7; k++)
                            {
                                Vector3 q = Vector3.Lerp(p0, p1, k / 6f);
                                _fx.AddStreak(q, chord * 20f, 0.4f, 0.22f, FxDrawer.TintAstral, 7f, 0f);
                                _fx.AddGlint(q + Vector3.up * (_fx.Chance() - 0.5f), 0.6f,
                                    0.35f + 0.2f * _fx.Chance(), TintGold);
                            }
                        }
                        _hero.OnCast();
                        break;
                    }
                case HeroAct.AftershockSnap:
                    _fx.AddImpact(at, e.Value * 1.1f, 0.22f, FxDrawer.TintAstral);
                    _fx.AddRing(ground, e.Value * 2f, 0.3f, FxDrawer.TintAstral, true);
                    _shake = Mathf.Max(_shake, 0.06f);
                    break;
                case HeroAct.ArcBrand:
                    _fx.AddFlare(at, 1.4f, 0.3f, FxDrawer.TintSpirit);
                    _fx.AddRing(ground, 1.6f, 0.3f, FxDrawer.TintSpirit, true);
                    for (int k = 0; k < 4; k++)
                    {
                        float a = k * Mathf.PI * 2f / 4f + _fx.Chance();
                        var dir3 = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        _fx.AddBit(FxSprite.Rune, at + Vector3.up * 0.3f,
                            dir3 * 2.5f + Vector3.up * (2.5f + _fx.Chance()), 0.32f, 0.8f,
                            FxDrawer.TintPaper, (_fx.Chance() - 0.5f) * 8f, 2.5f, 3f);
                    }
                    break;
                case HeroAct.ReapingSweep:
                    {
                        // The slash sits 0.4 inside e.Aux and faces away from the hero. The
                        // chirality depends on whether e.Value plus the clock falls in the upper
                        // half of a 2-wide cycle.
                        Vector3 c = GroundMath.ToWorld(e.Aux, 0.5f);
                        Vector3 outward = c - at; outward.y = 0f;
                        if (outward.sqrMagnitude < 1e-6f) outward = Vector3.forward;
                        _fx.AddSlash(c - outward.normalized * 0.4f, outward, 0.75f, 0.9f,
                            ArcLife, FxDrawer.TintSpirit, (e.Value + _time) % 2f > 1f);
                        break;
                    }
                case HeroAct.NettleLine:
                    {
                        Vector3 p0 = GroundMath.ToWorld(e.Pos, 0.4f);
                        Vector3 p1 = GroundMath.ToWorld(e.Aux, 0.4f);
                        // A zero-length line gives a zero direction from Unity's normalized, so
                        // its streaks do not move.
                        Vector3 along = (p1 - p0).normalized;
                        for (int k = 0; k < 5; k++)
                            _fx.AddStreak(Vector3.Lerp(p0, p1, k / 4f), along * 18f,
                                0.35f, 0.25f, FxDrawer.TintSpirit, 6f, 0f);
                        break;
                    }
                case HeroAct.CurtainFall:
                    _fx.AddRing(ground, e.Value * 2f, 0.28f, FxDrawer.TintWind, true);
                    for (int k = 0; k < 6; k++)
                    {
                        float a = k * Mathf.PI * 2f / 6f + _fx.Chance();
                        var d3 = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        _fx.AddStreak(at + d3 * 0.4f, new Vector3(-d3.z, 0.1f, d3.x) * 12f + d3 * 5f,
                            0.35f, 0.25f, FxDrawer.TintWind, 6f, 0f);
                    }
                    break;
                default:
                    // Its bool result is not used here.
                    OnChampionAction(w, in e);
                    break;
            }
        }

        /// <summary>
        /// A kit hero's spell: the ultimate gets its own effect, any other
        /// cast a muzzle glint.
        /// </summary>
        void OnKitCast(World w, in SimEvent e)
        {
            // Every kit cast plays the cast pose, and the ultimate also gets UltCast and a shake.
            int tint = HeroTint(w.Kind);
            _hero.OnCast();
            if (e.Data == Spells.R)
            {
                UltCast(w.Kind, e.Pos, tint);
                _shake = Mathf.Max(_shake, 0.12f);
                return;
            }

            // A muzzle near the origin means the hero has no muzzle point, so a point 1.1 above
            // the cast position is used instead.
            Vector3 mz = _hero.Muzzle.sqrMagnitude > 1e-4f ? _hero.Muzzle : GroundMath.ToWorld(e.Pos, 1.1f);
            _fx.AddGlint(mz, 1.3f, 0.2f, tint);
            _fx.AddFlare(mz, 1.6f, 0.18f, tint);
        }

        /// <summary>Each kit hero's ultimate, cast at a point.</summary>
        void UltCast(HeroKind kind, Vec2 pos, int tint)
        {
            // Every ultimate gets an impact 1 unit up. The rest depends on the kind, and any kind
            // not listed gets a ring with rising streaks.
            Vector3 at = GroundMath.ToWorld(pos, 0.08f);
            Vector3 above = GroundMath.ToWorld(pos, 1f);
            _fx.AddImpact(above, 2.2f, 0.22f, tint);
            switch (kind)
            {
                case HeroKind.Frost:
                    // Frost: a half-circle slash, and eight streaks falling from about 6 up on a
                    // 2.2 ring, alternating between the hero's tint and white.
                    _fx.AddSlash(GroundMath.ToWorld(pos, 0.6f), Vector3.forward, 3f, Mathf.PI, 0.35f, tint, false);
                    for (int k = 0; k < 8; k++)
                    {
                        float a = k * Mathf.PI * 2f / 8f;
                        Vector3 o = GroundMath.ToWorld(pos.X + Mathf.Cos(a) * 2.2f,
                            pos.Y + Mathf.Sin(a) * 2.2f, 6f + _fx.Chance());
                        _fx.AddStreak(o, Vector3.down * 30f, 0.7f,
                            ThornPulse, k % 2 == 0 ? tint : FxDrawer.TintWhite, 1f, 0f);
                    }
                    _fx.AddRing(at, 6f, 0.4f, tint, true);
                    break;
                case HeroKind.Cinder:
                    _fx.AddMotif(EffectMotif.Halo, at, 3.2f, 0.7f, TintGold, 1f);
                    for (int k = 0; k < 10; k++)
                    {
                        float a = k * Mathf.PI * 2f / 10f;
                        var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        _fx.AddGlint(above + d * (0.8f + _fx.Chance()) + Vector3.up * _fx.Chance() * 1.5f,
                            0.5f + 0.4f * _fx.Chance(), 0.5f + 0.3f * _fx.Chance(), TintGold);
                    }
                    break;
                case HeroKind.Storm:
                    _fx.AddMotif(EffectMotif.Script, at, 3f, 0.8f, FxDrawer.TintSpirit, 0f);
                    for (int k = 0; k < 10; k++)
                    {
                        float a = k * Mathf.PI * 2f / 10f + _fx.Chance() * 0.5f;
                        var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        _fx.AddBit(FxSprite.Rune, above + d * 0.4f, d * (4f + 2f * _fx.Chance()) + Vector3.up * 3f,
                            0.34f, 0.9f, FxDrawer.TintPaper, (_fx.Chance() - 0.5f) * 8f, 2f, 3f);
                    }
                    break;
                case HeroKind.Bulwark:
                    _fx.AddRing(at, 6f, 0.4f, tint, true);
                    for (int k = 0; k < 14; k++)
                    {
                        float a = k * Mathf.PI * 2f / 14f;
                        var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        _fx.AddBit(FxSprite.Needle, at + d * 1.2f + Vector3.up * 0.4f,
                            new Vector3(-d.z, 0.5f, d.x) * 9f + d * 3f, 0.3f, 0.8f, tint,
                            (_fx.Chance() - 0.5f) * 14f, 1.5f, 0f);
                    }
                    break;
                case HeroKind.Champion:
                    _fx.AddMotif(EffectMotif.Enso, at, 2.4f, 0.8f, TintInk, 1f);
                    _fx.Spray(above, 14, 7f, 0.35f, 0.45f, TintInk, 0.5f);
                    break;
                case HeroKind.Violin:
                    for (int k = 0; k < 8; k++)
                    {
                        float a = k * Mathf.PI * 2f / 8f;
                        var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        _fx.AddBit(FxSprite.Note, above + d * 0.5f, d * 4f + Vector3.up * 4f, 0.55f, 0.8f,
                            k % 2 == 0 ? TintGold : tint, (_fx.Chance() - 0.5f) * 5f, 2f, 4f);
                    }
                    break;
                case HeroKind.Archer:
                    _fx.AddMotif(EffectMotif.Snare, at, 3.4f, 0.7f, tint, 0f);
                    for (int k = 0; k < 6; k++)
                    {
                        float a = k * Mathf.PI * 2f / 6f;
                        _fx.AddGlint(GroundMath.ToWorld(pos.X + Mathf.Cos(a) * 2.4f, pos.Y + Mathf.Sin(a) * 2.4f, 0.3f),
                            0.8f, 0.4f, tint);
                    }
                    break;
                default:
                    _fx.AddRing(at, 6f, 0.45f, tint, true);
                    for (int k = 0; k < 16; k++)
                    {
                        float a = k * Mathf.PI * 2f / 16f;
                        Vector3 o = GroundMath.ToWorld(pos.X + Mathf.Cos(a) * 0.9f, pos.Y + Mathf.Sin(a) * 0.9f, 0.2f);
                        _fx.AddStreak(o, new Vector3(Mathf.Cos(a) * 1.5f, 9f + 4f * _fx.Chance(), Mathf.Sin(a) * 1.5f),
                            0.35f, 0.45f, tint, 3f, 0f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Fall impacts get a large explosion, a ring, eight gold streaks thrown up and a strong
        /// shake. Every other kind passed here, such as Shards, gets a smaller explosion and a
        /// glint.
        /// </summary>
        void KitImpact(StrikeKind kind, in SimEvent e)
        {
            Vector3 at = GroundMath.ToWorld(e.Pos, 0.5f);
            switch (kind)
            {
                case StrikeKind.Fall:
                    _fx.Explosion(at, e.Aux.X, TintGold, 1f);
                    _fx.AddRing(GroundMath.ToWorld(e.Pos, 0.08f), e.Aux.X * 2.6f, 0.5f, FxDrawer.TintAstral, true);
                    for (int k = 0; k < 8; k++)
                    {
                        float a = k * Mathf.PI * 2f / 8f + _fx.Chance() * 0.5f;
                        _fx.AddStreak(at, new Vector3(Mathf.Cos(a) * 9f, 6f + 4f * _fx.Chance(), Mathf.Sin(a) * 9f), 0.45f, 0.5f, TintGold, 2f, 14f);
                    }
                    _shake = Mathf.Max(_shake, 0.22f);
                    break;
                default:
                    _fx.Explosion(at, e.Aux.X, TintGold, 0.3f);
                    _fx.AddGlint(at + Vector3.up * 0.4f, 1.6f, ThornPulse, TintGold);
                    break;
            }
        }

        /// <summary>
        /// Each hero's own telegraph on the ground, drawn only for a living hero.
        /// </summary>
        void DrawKit(World w, Vec2 at)
        {
            // Telegraphs for the focused hero's kind, drawn only while it lives. DrawChampion runs
            // afterwards for every kind.
            var p = w.Player;
            if (p.Dead) return;
            switch (w.Kind)
            {
                case HeroKind.Frost:
                    // Frost while spinning: two slashes half a turn apart circle at 17 rad/s over
                    // a soft ring at the spin radius.
                    if (p.SpinTicks > 0)
                    {
                        // Two blades orbiting the hero while it spins.
                        float radius = w.SpinRadius;
                        float ang = _time * 17f;
                        Vector3 o = GroundMath.ToWorld(at, 0.5f);
                        for (int k = 0; k < 2; k++)
                        {
                            float a = ang + k * Mathf.PI;
                            _fx.SlashNow(o, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)), radius, 1.5f, 0.3f, FxDrawer.TintSteel);
                        }
                        _fx.GroundNow(FxSprite.RingSoft, GroundMath.ToWorld(at, 0.08f),
                            radius * 2f, 0.55f, FxDrawer.TintSteel, 0.3f, 0f);
                    }
                    break;
                case HeroKind.Cinder:
                    // Cinder's ultimate marks its aim point; Bulwark's rings the hero and throws
                    // about ten needles a second.
                    if (w.UltActive)
                        _fx.MotifNow(EffectMotif.Recital, GroundMath.ToWorld(p.UltAim, 0.06f),
                            6f, 0f, TintGold, 0.2f, 0f);
                    break;
                case HeroKind.Bulwark:
                    if (w.UltActive)
                    {
                        _fx.GroundNow(FxSprite.RingSoft, GroundMath.ToWorld(at, 0.07f), 4.8f, 0.45f, FxDrawer.TintWind, 0.6f, 0f);
                        if (Chance() < Time.deltaTime * 10f)
                        {
                            float a = Chance() * 6.2831855f;
                            var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                            _fx.AddBit(FxSprite.Needle, GroundMath.ToWorld(at, 0.4f) + d * 2.4f * ShotHeight,
                                new Vector3(-d.z, 0.3f, d.x) * 7f + Vector3.up, 0.28f, 0.7f, FxDrawer.TintWind,
                                (Chance() - 0.5f) * 12f, 1f, 0f);
                        }
                    }
                    break;
            }
            DrawChampion(w, at);
        }

        /// <summary>
        /// The body's facing: the showcase pose, a spinning Frost hero, or the aim.
        /// </summary>
        Vector2 KitAim(World w, Vector2 aim)
        {
            // During the showcase the body faces a fixed direction.
            if (_showcase > 0.5f) return new Vector2(0.36f, -0.93f);
            // A spinning, living Frost hero turns with the effect clock at 17 rad/s, the same rate
            // as its orbiting slashes. The vector is (sin, cos), so angle 0 faces +Y.
            if (w.Kind == HeroKind.Frost && w.Player.SpinTicks > 0 && !w.Player.Dead)
            {
                float ang = _time * 17f;
                return new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
            }
            return aim;
        }

        /// <summary>
        /// Draws the four kit zone kinds that DrawZones skips, with the same opacity curve.
        /// </summary>
        void DrawKitZones(World w, float alpha, float dt)
        {
            float now = w.Tick - 1 + alpha;
            for (int z = 0; z < w.ZoneCount; z++)
            {
                var kind = w.ZoneKinds[z];
                if (!KitZone(kind)) continue;
                float op =
                    Mathf.Clamp01((w.ZoneEnd[z] - now) / ZoneFadeTicks) *
                    Mathf.Clamp01((now - w.ZoneStart[z] + 1f) / 4f);
                // Crucifix and spear lanes are ink; curtains are scripts with drifting glyphs;
                // needle zones are wind rings with needles and smoke drawn inward.
                if (kind == ZoneKind.Crucifix || kind == ZoneKind.SpearLane)
                {
                    DrawInkZone(w, z, op);
                    continue;
                }
                var s = w.ZoneShape[z];
                float phase = z * 0.37f % 1f;
                Vector3 ctr = GroundMath.ToWorld(s.Center, 0.06f);
                if (kind == ZoneKind.Curtain)
                {
                    _fx.MotifNow(EffectMotif.Script, ctr, s.Radius, 1f - op, FxDrawer.TintSpirit, phase, 0f);
                    // Glyphs drifting up.
                    if (Chance() < dt * 10f)
                    {
                        // About ten glyph streaks a second rise from random points inside the
                        // zone.
                        var q = PointIn(in s);
                        _fx.AddStreak(GroundMath.ToWorld(q, 0.2f), new Vector3(0f, 2.5f + Chance(), 0f), 0.22f, 0.6f, TintHeal, 1f, 0f);
                    }
                    // An occasional glyph that holds still.
                    if (Chance() < dt * 3f)
                        _fx.AddGlint(GroundMath.ToWorld(PointIn(in s), 0.6f + Chance()), 0.5f,
                            0.5f, FxDrawer.TintSpirit);
                }
                else
                {
                    // Needle zone: a ground ring and a column, both fading with opacity.
                    _fx.GroundNow(FxSprite.RingSoft, ctr, s.Radius * 2f, 1f - 0.45f * op, FxDrawer.TintWind, phase, 0f);
                    _fx.ColumnNow(FxSprite.Column, ctr, 4.2f, 4.2f, 1f - op, FxDrawer.TintWind, phase);
                    // Needles flung off the ring, and smoke drawn toward its centre.
                    if (Chance() < dt * 16f)
                    {
                        // About sixteen needles a second are thrown tangentially and slightly
                        // inward, from between 40% and 100% of the radius.
                        float a = Chance() * Mathf.PI * 2f;
                        float r = s.Radius * (0.4f + 0.6f * Chance());
                        var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        Vector3 from = ctr + d * r + Vector3.up * 0.3f;
                        Vector3 dir = new Vector3(-d.z, 0f, d.x) * 7f - d * 3f
                            + Vector3.up * (2f + 2f * Chance());
                        _fx.AddBit(FxSprite.Needle, from, dir, 0.26f + 0.1f * Chance(), ShotHeight, FxDrawer.TintWind, (Chance() - 0.5f) * 14f, ShotHeight, 0f);
                    }
                    if (Chance() < dt * 6f)
                    {
                        // About six smoke puffs a second drift toward the centre and up.
                        Vector3 pt = GroundMath.ToWorld(PointIn(in s), 0.3f);
                        Vector3 dirToCenter = ctr - pt; dirToCenter.y = 0f;
                        _fx.AddSmoke(pt, dirToCenter * 1.2f + Vector3.up * 1.5f, 0.4f, 0.5f, FxDrawer.TintDust);
                    }
                }
            }
        }

        /// <summary>A falling strike's target, with a bolt sliding down toward it.</summary>
        void DrawFalling(World w, int s, float fill)
        {
            // sh is the strike's target shape. Holy Fall strikes also draw a halo that fills along
            // with the strike.
            var sh = w.StrikeShape[s];
            bool holy = w.StrikeKinds[s] == StrikeKind.Fall;
            float phase = s * 0.61803f % 1f;
            Vector3 floor = GroundMath.ToWorld(sh.Center, 0.06f);
            if (holy)
                _fx.MotifNow(EffectMotif.Halo, floor, sh.Radius, 0f, TintGold, phase, fill);

            // The bolt slides from 15 up and off to one side down to the target on fill squared,
            // so it starts slow and speeds up. Non-holy strikes use three quarters of the drop and
            // the scale.
            float f2 = fill * fill;
            Vector3 tail = floor + new Vector3(-4f, 15f, 4f) * (holy ? 1f : 0.75f);
            Vector3 at = Vector3.Lerp(tail, floor, f2);
            Vector3 unit = (floor - tail).normalized;
            float scale = holy ? 1.5f : 0.75f;
            _fx.BoltNow(at, unit, scale * 5f, scale * 1.3f, TintGold, phase);
            _fx.FlareNow(at, scale * 3f, TintGold, 0f);
            _fx.StarNow(at, scale * 1.8f, TintGold, phase);
        }

        /// <summary>Returns false for the plain shots, which keep their default bolt.</summary>
        bool DrawKitShot(World w, int i, float x, float y, Vec2 dir)
        {
            // Chain and mark-missile shots go to DrawChampionShot, and comets, scatter and swarm
            // shots are drawn here. Any other style returns false, so DrawProjectiles draws its
            // plain bolt.
            var style = w.ProjStyle[i];
            if (style == ProjectileStyle.Chain
                || style == ProjectileStyle.MarkMissile)
            {
                DrawChampionShot(w, i, x, y, dir);
                return true;
            }
            if (style != ProjectileStyle.Comet
                && style != ProjectileStyle.Scatter
                && style != ProjectileStyle.Swarm)
                return false;

            float h = w.ProjRadius[i];
            float phase = i * 0.618f % 1f;
            Vector3 p = GroundMath.ToWorld(x, y, ShotHeight);
            var flat = new Vector3(dir.X, 0f, dir.Y);
            var element = w.ProjHit[i].Element;
            switch (style)
            {
                case ProjectileStyle.Comet:
                    {
                        // Comet: a long bolt, a star and a flare, gold unless the hit carries an
                        // element.
                        int tint = ElementOr(element, TintGold);
                        _fx.BoltNow(p, flat, h * 7f, h * 2f, tint, phase);
                        _fx.StarNow(p, h * 4.4f, tint, phase);
                        _fx.FlareNow(p, h * 6f, tint, 0f);
                        break;
                    }
                case ProjectileStyle.Scatter:
                    {
                        int tint = ElementOr(element, FxDrawer.TintWind);
                        // Pellets: short and bright, with no aura at all.
                        _fx.FanNow(p, h * 2f / 0.84f, tint, phase);
                        _fx.FlareNow(p, h * 3f, tint, 0f);
                        break;
                    }
                default:
                    {
                        // Swarm and any style reaching the default: two slashes set 0.4 radii back
                        // along the direction, the white one above.
                        int tint = ElementOr(element, FxDrawer.TintSteel);
                        Vector3 ahead = GroundMath.ToWorld(x - dir.X * h * 0.4f, y - dir.Y * h * 0.4f, 0.5f);
                        _fx.SlashNow(ahead, flat, h * 1.5f, 1.15f, 0.25f, tint);
                        _fx.SlashNow(ahead + Vector3.up * PlayerStrikeHeight, flat, h * 1.15f, 1f, 0.3f, FxDrawer.TintWhite);
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// The foxes: their own mesh turned along the sim's heading, trotting
        /// with speed and lunging on a bite.
        /// </summary>
        void DrawFoxes(World w, float alpha)
        {
            // No foxes means no work. Without a fox material the hologram material is used.
            if (w.FoxCount == 0) return;
            Mesh mesh = _assets.Fox;
            Material foxMaterial = _assets.FoxMaterial;
            var rp = new RenderParams(foxMaterial != null ? foxMaterial : _assets.Hologram)
            {
                worldBounds = _bounds,
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
            };
            float now = w.Tick - 1 + alpha;
            for (int i = 0; i < w.FoxCount; i++)
            {
                float x = MathUtil.Lerp(w.FoxPrevX[i], w.FoxX[i], alpha);
                float y = MathUtil.Lerp(w.FoxPrevY[i], w.FoxY[i], alpha);
                var facing = new Vec2(w.FoxDirX[i], w.FoxDirY[i]).NormalizedOr(Vec2.UnitY);
                // Pace is the fox's speed over 4 units per second, clamped to 1, so 2 units/s
                // gives 0.5; it scales the bob and the trot pitch.
                float pace = Mathf.Clamp01(new Vec2(w.FoxX[i] - w.FoxPrevX[i],
                    w.FoxY[i] - w.FoxPrevY[i]).Length * 60f / 4f);

                // The bite's lunge lasts 0.18 s.
                float lunge = (now - w.FoxBiteTick[i]) / 60f;
                // The lunge is half a sine over the 0.18 s after the bite tick, peaking at 0.09 s;
                // it pushes the body 0.3 forward and pitches it by up to 8 degrees.
                float strike = lunge >= 0f && lunge < 0.18f
                    ? Mathf.Sin(lunge / 0.18f * Mathf.PI) : 0f;
                // The bob is the absolute value of a sine, so it rises twice per cycle, up to 0.14
                // at full pace.
                float bob = Mathf.Abs(Mathf.Sin(_time * 13f + i * 1.7f)) * 0.14f * pace;

                var flat = new Vector3(facing.X, 0f, facing.Y);
                Vector3 at = GroundMath.ToWorld(x, y, bob) + flat * (strike * 0.3f);
                // Pitch nods down into a bite.
                Quaternion body = Quaternion.LookRotation(flat)
                    * Quaternion.Euler(8f * strike - 6f * pace * Mathf.Sin(_time * 13f + i * 1.7f), 0f, 0f);

                // FoxLocal places the mesh in its own frame before the model matrix. Without a
                // mesh, a glint marks the fox instead.
                if (mesh != null)
                {
                    var model = Matrix4x4.TRS(at, body, Vector3.one * FoxScale);
                    Graphics.RenderMesh(in rp, mesh, 0, model * _assets.FoxLocal);
                }
                // The tail flare pulses around 0.85 and sits behind and above the body.
                float pulse = DroneScale + 0.15f * Mathf.Sin(_time * 21f + i * 2.3f);
                _fx.FlareNow(at - flat * 0.28f + Vector3.up * 0.55f,
                    0.8f * pulse, FxDrawer.TintSpirit, 0f);
                if (mesh == null)
                    _fx.GlintNow(at + Vector3.up * 0.35f, 0.9f, FxDrawer.TintSpirit, 0.2f, i * 0.3f % 1f);
            }
        }

        // ----------------------------------------------------------- threats

        void InitThreats() { }

        /// <summary>
        /// Events that ReadEvents does not handle itself. Kinds without a case here show nothing.
        /// </summary>
        void OnThreatEvent(World w, SimEvent e)
        {
            switch (e.Kind)
            {
                case SimEventKind.WallShatter:
                    Burst(e.Pos, 1.0f, 10, 0.6f, 0.7f, 0.35f, TintGold);
                    break;
                case SimEventKind.BrandClears:
                    for (int k = 0; k < 6; k++)
                    {
                        float a = Chance() * 6.2831855f, r = 0.6f * Chance();
                        AddSpark(GroundMath.ToWorld(e.Pos.X + Mathf.Cos(a) * r,
                            e.Pos.Y + Mathf.Sin(a) * r, 0.4f + Chance()), 0.3f, 0.5f, TintHeal, 2.2f);
                    }
                    break;
                case SimEventKind.OccurrenceCue:
                    // An e.Data of 1 gives a denser burst.
                    Burst(e.Pos, 0.6f, e.Data == 1 ? 16 : 10, 0.4f, 0.6f, 0.4f, TintGold);
                    break;
                case SimEventKind.OccurrenceResolve:
                    for (int k = 0; k < 14; k++)
                    {
                        float a = Mathf.PI * 2f * k / 14f;
                        AddSpark(GroundMath.ToWorld(e.Pos.X + Mathf.Cos(a) * 0.5f,
                            e.Pos.Y + Mathf.Sin(a) * 0.5f, 0.3f), 0.5f, 0.55f, TintGold, 3.5f);
                    }
                    break;
                case SimEventKind.PunishmentStroke:
                    AddSpark(GroundMath.ToWorld(e.Pos, ShotHeight), 0.75f, 0.1f, 0);
                    // Two small sparks sit 0.3 to either side along e.Aux's perpendicular.
                    AddSpark(GroundMath.ToWorld(e.Pos + e.Aux.Perp * 0.3f, 1.05f), 0.3f, ArcLife, 0);
                    AddSpark(GroundMath.ToWorld(e.Pos - e.Aux.Perp * 0.3f, 0.6f), 0.3f, ArcLife, 0);
                    break;
                case SimEventKind.ReedSettles:
                    Burst(e.Pos, 0.7f, 8, 0.2f, 0.5f, 0.22f, 0);
                    break;
                case SimEventKind.MutableSettle:
                    // Only the Redirect settle is shown, as bursts at both of its ends.
                    if ((SettleKind)(byte)e.Data == SettleKind.Redirect)
                    {
                        Burst(e.Pos, 1.0f, 12, 1.4f, ShotHeight, 0.3f, TintBoss);
                        Burst(e.Aux, 1.0f, 12, 1.4f, ShotHeight, 0.3f, TintBoss);
                    }
                    break;
                case SimEventKind.CrystalRaised:
                    Burst(e.Pos, EnemyDefs.All[EnemyDefs.Cristal].Radius, 12, 0.3f, 0.7f, 0.5f, TintBoss);
                    break;
                case SimEventKind.TwinDown:
                    Burst(e.Pos, 0.9f, 14, 1.4f, 1.0f, 0.35f, TintBoss);
                    Burst(e.Pos, 0.4f, 8, 2.4f, 0.7f, 0.3f, TintBoss);
                    _shake = Mathf.Max(_shake, 0.2f);
                    break;
                case SimEventKind.TwinRevived:
                    Burst(e.Pos, 1.6f, 16, 2.2f, 1f, 0.4f, 0);
                    _shake = Mathf.Max(_shake, 0.3f);
                    break;
                case SimEventKind.PillarFalls:
                    Burst(e.Pos, 1.3f, 14, 1.2f, 0.9f, 0.3f, 0);
                    _shake = Mathf.Max(_shake, 0.15f);
                    break;
                case SimEventKind.WardBroken:
                    Burst(e.Pos, 1.4f, 16, ShotHeight, 1.2f, 0.4f, TintBoss);
                    _shake = Mathf.Max(_shake, 0.3f);
                    break;
                case SimEventKind.BeamsStart:
                    for (int k = 0; k < 16; k++)
                    {
                        float a = Mathf.PI * 2f * k / 16f;
                        AddSpark(GroundMath.ToWorld(e.Pos.X + Mathf.Cos(a) * 1.1f,
                            e.Pos.Y + Mathf.Sin(a) * 1.1f, 0.2f), 0.7f, 0.6f, TintBoss, 4f);
                    }
                    break;
            }
        }

        /// <summary>
        /// The threat layers share one render time in ticks. The order matters for the gold marks:
        /// DrawChests flushes the list, DrawCrates adds to it afterwards, and DrawEnemyMarks
        /// flushes those.
        /// </summary>
        void DrawThreats(World w, float alpha, float dt)
        {
            float now = w.Tick - 1 + alpha;
            DrawHazards(w, now, dt);
            DrawOracleBeams(w, alpha);
            DrawFallenTwin(w, dt);
            DrawChests(w, now, dt);
            DrawCrates(w, now, dt);
            DrawCrystals(w, alpha);
        }

        /// <summary>Ground hazards, fading in and out; burning ones throw flames,
        /// the others sparks.</summary>
        void DrawHazards(World w, float now, float dt)
        {
            // w.HazardShape[i] is copied into s, so the shape can be passed by in.
            for (int i = 0; i < w.HazardCount; i++)
            {
                var s = w.HazardShape[i];
                bool burning = w.HazardKinds[i] == HazardKind.Fire;
                // Fades in over 6 ticks and out over the last 30.
                float fade = Mathf.Clamp01((now - w.HazardStart[i] + 1f) / 6f)
                           * Mathf.Clamp01((w.HazardEnd[i] - now) / 30f);
                // Burning hazards pulse in the flash channel; the others hold a faint 0.1.
                float pulse = burning ? 0.3f + 0.12f * Mathf.Sin(_time * 9f + i * 1.7f) : 0.1f;
                // Opacity is 0.85 for fire (DroneScale's value) and 0.65 otherwise.
                DrawShape(in s, DangerColor, 1f, pulse, fade * (burning ? DroneScale : 0.65f), HazardHeight);

                // No particles while frozen or while mostly faded.
                if (dt <= 0f || fade < 0.3f) continue;
                // A rough size: a segment's length, a lane's full length or a circle's radius, not
                // a true area.
                float area = s.Kind == ShapeKind.Segment ? Vec2.Distance(s.Center, s.End)
                    : s.Kind == ShapeKind.Lane ? s.HalfLength * 2f : s.Radius;
                if (!burning)
                {
                    // Non-fire hazards make about 1.5 × (size + 1) frost sparks a second.
                    if (Chance() >= dt * 1.5f * (area + 1f)) continue;
                    AddSpark(GroundMath.ToWorld(RandomPointIn(in s), 0.15f + 0.3f * Chance()),
                        0.2f + 0.1f * Chance(),
                        0.7f, TintFrost, 0.35f);
                    continue;
                }
                // Fire emits dt × 7 × (size + 1) flames per frame on average. Each whole unit of
                // that count always spawns one, and the fraction spawns with that chance, so a
                // count of 2.3 gives two flames and a 30% chance of a third.
                for (float drop = dt * 7f * (area + 1f); drop > 0f; drop--)
                    if (Chance() < drop)
                    {
                        Vec2 hot = RandomPointIn(in s);
                        _fx.AddFlame(GroundMath.ToWorld(hot, ShadowHeight),
                            (0.65f + 0.5f * Chance()) * fade,
                            0.45f + 0.3f * Chance(), TintFire);
                        if (Chance() < 0.3f)
                            AddSpark(GroundMath.ToWorld(hot, 0.4f),
                                0.2f + 0.12f * Chance(), 0.45f, TintFire, 1.9f);
                    }
            }
        }

        /// <summary>
        /// Like PointIn, but the angle and radius draws are taken first for every kind, so a lane
        /// point consumes four draws.
        /// </summary>
        Vec2 RandomPointIn(in Shape s)
        {
            float a = Chance() * Mathf.PI * 2f;
            float r = Mathf.Sqrt(Chance());
            switch (s.Kind)
            {
                case ShapeKind.Lane:
                    return s.Center + s.Dir * (s.HalfLength * (2f * Chance() - 1f))
                        + s.Dir.Perp * (s.HalfWidth * (2f * Chance() - 1f));
                case ShapeKind.Segment:
                    return Vec2.Lerp(s.Center, s.End, Chance()) + new Vec2(Mathf.Cos(a), Mathf.Sin(a)) * (s.Radius * r);
                default:
                    return s.Center + new Vec2(Mathf.Cos(a), Mathf.Sin(a)) * (s.Radius * r);
            }
        }

        /// <summary>The boss's four rotating beams: the warning shape and the beam itself.</summary>
        void DrawOracleBeams(World w, float alpha)
        {
            // Beam angle stepped back by the unreached share of one tick's turn, as the blades do.
            if (!w.BeamsActive) return;
            float angle = w.BeamAngle - (1f - alpha) * w.BeamTurn * (1f / 60f);
            float lit = 0.5f + 0.5f * Mathf.Sin(_time * 18f);
            for (int e = 0; e < World.BeamCount; e++)
            {
                var s = w.BeamShape(e, angle);
                // The warning shape, flickering in the flash channel with the effect clock.
                DrawShape(in s, DangerColor, 1f, ThornPulse + 0.15f * lit, 1f, EnemyStrikeHeight);
                Vec2 d = s.End - s.Center;
                float len = d.Length;
                // A beam shorter than 0.01 keeps its warning but gets no cube.
                if (len < 0.01f) continue;
                // The beam itself: a stretched cube.
                Vec2 via = d * (1f / len);
                Vec2 mid = (s.Center + s.End) * 0.5f;
                Quaternion rot = Quaternion.LookRotation(new Vector3(via.X, 0f, via.Y), Vector3.up);
                // The cube is centred between the ends at height 0.1. It is as long as the beam
                // plus one radius, and its width pulses between 0.7 and 0.9 of the radius.
                Push(Matrix4x4.TRS(GroundMath.ToWorld(mid, 0.1f), rot,
                    new Vector3(s.Radius * (0.7f + 0.2f * lit), 0.08f, len + s.Radius)));
            }
            Flush(_cube, _assets.EnemyBeam, false);
        }

        /// <summary>The boss's partner while it is down: a ring filling with the
        /// revive count.</summary>
        void DrawFallenTwin(World w, float dt)
        {
            // Drawn only during a boss fight while a twin is down; TwinDownType is negative
            // otherwise.
            if (!w.BossActive || w.TwinDownType < 0) return;
            float r = EnemyDefs.All[w.TwinDownType].Radius + 0.3f;
            Vec2 c = w.TwinDownPos;
            var s = Shape.Circle(c, r);
            // Fill shrinks as the revive fraction grows, clamped at 1, so the ring empties as the
            // twin comes back.
            DrawShape(in s, BossColor, 1f - Mathf.Clamp01(w.TwinReviveFraction), 0.12f,
                0.9f, OverlayHeight);
            if (dt > 0f && Chance() < dt * 5f)
            {
                float a = Chance() * 6.2831855f, rr = r * Mathf.Sqrt(Chance());
                AddSpark(GroundMath.ToWorld(c.X + Mathf.Cos(a) * rr, c.Y + Mathf.Sin(a) * rr,
                    0.2f), 0.3f, 0.7f, TintBoss, 1.6f);
            }
        }

        /// <summary>A chest: gold box, pale trim and a gold ground mark.</summary>
        void DrawChests(World w, float now, float dt)
        {
            for (int i = 0; i < w.ChestCount; i++)
            {
                float x = w.ChestX[i], y = w.ChestY[i];
                bool boss = w.ChestBoss[i];
                // u reaches 1 after 12 ticks. The scale eases out from 0.4 to full as 0.4 +
                // 0.6·u·(2 − u), so u = 0.5 gives 0.85, and a boss chest is 1.3 times larger.
                float u = Mathf.Clamp01((now - w.ChestTick[i] + 1f) / ChestAppearTicks);
                float s = (boss ? 1.3f : 1f) * (0.4f + 0.6f * u * (2f - u));
                PushMark(_goldMarks, ref _goldCount, _assets.MarkGold, x, y, 0.6f);

                // The gold and pale parts are lit and cast shadows.
                var gold = Lit(boss ? _assets.ChestBoss : _assets.Chest);
                var pale = Lit(_assets.ChestTrim);
                // Body, lid, two bands and a lock.
                ChestPart(in gold, x, y, s, 0f, 0.2f, 0f, 0.78f, 0.4f, 0.5f);
                ChestPart(in gold, x, y, s, 0f, 0.46f, 0f, 0.82f, 0.13f, 0.54f);
                ChestPart(in pale, x, y, s, -0.24f, 0.27f, 0f, 0.09f, 0.56f, 0.57f);
                ChestPart(in pale, x, y, s, 0.24f, 0.27f, 0f, 0.09f, 0.56f, 0.57f);
                ChestPart(in pale, x, y, s, 0f, 0.36f, -0.27f, 0.13f, 0.15f, 0.07f);

                // About 3.5 gold sparks a second per chest, 6 for a boss chest.
                if (dt > 0f && Chance() < dt * (boss ? 6f : 3.5f))
                {
                    float a = Chance() * 6.2831855f, r = 0.6f * Chance();
                    AddSpark(GroundMath.ToWorld(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r,
                        0.5f + 0.4f * Chance()), 0.22f, 0.7f, TintGold, 1.6f);
                }
            }
            // Draws the chests' gold marks in one pass.
            FlushMarks(_goldMarks, ref _goldCount, _assets.MarkGold);
        }

        /// <summary>
        /// One cube part of a chest. Its offsets, height and size are all multiplied by the chest
        /// scale, so the whole chest grows about its ground point.
        /// </summary>
        void ChestPart(in RenderParams rp, float x, float y, float size, float dx, float height, float dy, float sx, float sy, float sz)
        {
            Graphics.RenderMesh(in rp, _cube, 0,
                Matrix4x4.TRS(GroundMath.ToWorld(x + dx * size, y + dy * size, height * size),
                    Quaternion.identity, new Vector3(sx, sy, sz) * size));
        }

        /// <summary>
        /// The boss's crystals: floating shards on a pedestal, linked to the
        /// boss while it stands, and the boss's ward while they shield it.
        /// </summary>
        void DrawCrystals(World w, float alpha)
        {
            // Drawn only for the Reliquary boss.
            if (!w.BossActive || w.BossType != BossKind.Reliquary) return;
            int bossI = w.FindEnemy(w.BossId);
            // Links and the ward need a standing boss. A missing or airborne boss counts as
            // grounded, so the boss index is valid whenever grounded is false.
            bool grounded = bossI < 0 || w.EnemyAirborne[bossI];
            Vector3 bossAt = Vector3.zero;
            // Links end 2.3 above the interpolated boss.
            if (bossI >= 0)
                bossAt = GroundMath.ToWorld(
                    MathUtil.Lerp(w.EnemyPrevX[bossI], w.EnemyX[bossI], alpha),
                    MathUtil.Lerp(w.EnemyPrevY[bossI], w.EnemyY[bossI], alpha), 2.3f);

            var core = Lit(_assets.Crystal);
            var pillar = Lit(_assets.Pillar);
            var flash = new RenderParams(_assets.Spark)
            {
                worldBounds = _bounds,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
            };
            int linkCount = 0;
            for (int k = 0; k < World.CrystalCount; k++)
            {
                int j = w.FindEnemy(w.CrystalId[k]);
                // Crystal ids that no longer resolve to a crystal enemy are skipped.
                if (j < 0 || w.EnemyType[j] != EnemyDefs.Cristal) continue;
                float x = w.EnemyX[j], y = w.EnemyY[j];
                float r = w.EnemyRadius[j];
                // For 4 ticks after a hit the shards use the spark material as a flash.
                bool hit = w.Tick + alpha - w.EnemyHitTick[j] < HitFlashTicks;
                // Crystals bob 0.08 with an offset per index and are placed at the current tick's
                // position.
                float span = 0.08f * Mathf.Sin(_time * 2.2f + k * 2.1f);
                Vector3 p = GroundMath.ToWorld(x, y, 1.85f + span);
                var mat = hit ? flash : core;
                // Each crystal's two side shards are turned 120 degrees further than the previous
                // crystal's.
                var tilt = Quaternion.Euler(0f, k * 120f, 0f);
                Graphics.RenderMesh(in mat, _cube, 0,
                    Shard(p, Quaternion.identity, r * 0.62f, 1.6f));
                Graphics.RenderMesh(in mat, _cube, 0,
                    Shard(GroundMath.ToWorld(x, y, 1.1f) + tilt * new Vector3(r * 0.5f, 0f, 0f),
                        tilt * Quaternion.Euler(0f, 0f, -24f), r * 0.4f, 0.9f));
                Graphics.RenderMesh(in mat, _cube, 0,
                    Shard(GroundMath.ToWorld(x, y, 0.95f)
                            + tilt * new Vector3(-r * 0.45f, 0f, r * 0.2f),
                        tilt * Quaternion.Euler(14f, 0f, 22f), r * 0.34f, 0.7f));
                // Pedestal: a cylinder twice the radius wide and CrystalBase high.
                Graphics.RenderMesh(in pillar, _cylinder, 0,
                    Matrix4x4.TRS(GroundMath.ToWorld(x, y, 0f), Quaternion.identity,
                        new Vector3(r * 2f, CrystalBase, r * 2f)));
                PushShadow(x, y, r);
                // A link from the crystal to the standing boss.
                if (!grounded)
                {
                    Vector3 chord = bossAt - p;
                    float len = chord.magnitude;
                    // Links shorter than 0.1 are skipped.
                    if (len < 0.1f) continue;
                    float width = 0.07f + 0.03f * Mathf.Sin(_time * 12f + k);
                    // Link matrices are collected here rather than pushed, because _batch still
                    // holds the crystal shadows.
                    _linkBatch[linkCount++] = Matrix4x4.TRS((p + bossAt) * 0.5f,
                        Quaternion.LookRotation(chord / len, Vector3.up),
                        new Vector3(width, width, len));
                }
            }
            // The shadows are flushed first; the links then draw with one RenderMesh each.
            Flush(_slab, _assets.BlobShadow, false);
            if (linkCount > 0)
            {
                var link = new RenderParams(_assets.CrystalLink)
                {
                    worldBounds = _bounds,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = false,
                };
                for (int i = 0; i < linkCount; i++)
                    Graphics.RenderMesh(in link, _cube, 0, _linkBatch[i]);
            }
            // The ward ring around the boss while the crystals shield it.
            if (w.OracleShielded && !grounded)
            {
                float r = w.EnemyRadius[bossI];
                // The x and z of bossAt are the boss's ground position.
                var ring = Shape.Ring(new Vec2(bossAt.x, bossAt.z), r + 0.15f, r + 0.45f);
                DrawShape(in ring, BossColor,
                    1f, 0.3f + 0.2f * Mathf.Sin(_time * 5f), 1f, OverlayHeight);
            }
        }

        /// <summary>A cube stood on its corner, scaled into a shard.</summary>
        static Matrix4x4 Shard(Vector3 center, Quaternion tilt, float width, float height) =>
            Matrix4x4.Translate(center) * Matrix4x4.Rotate(tilt)
            * Matrix4x4.Scale(new Vector3(width, height, width)) * Matrix4x4.Rotate(OnCorner);

        /// <summary>Ground marks for elite and hasted enemies, the hunter's attack
        /// ring, shield plates and broken-armour rings.</summary>
        void DrawEnemyMarks(World w, float alpha, float dt)
        {
            // Enemies with none of the marked traits are skipped, and so are airborne ones.
            for (int i = 0; i < w.EnemyCount; i++)
            {
                int type = w.EnemyType[i];
                // Any affix counts as an elite warning. An elite gets the gold mark even when it
                // is also hasted.
                bool warn = (byte)w.EnemyAffix[i] != 0;
                bool haste = w.EnemyHasted[i];
                bool shielded = type == EnemyDefs.JumeauFeu || type == EnemyDefs.JumeauGivre;
                if (!warn && !haste && !shielded && type != EnemyDefs.Chaman && type != EnemyDefs.PorteBouclier) continue;
                if (w.EnemyAirborne[i]) continue;
                float x = MathUtil.Lerp(w.EnemyPrevX[i], w.EnemyX[i], alpha);
                float y = MathUtil.Lerp(w.EnemyPrevY[i], w.EnemyY[i], alpha);
                float r = w.EnemyRadius[i];
                if (warn)
                {
                    PushMark(_goldMarks, ref _goldCount, _assets.MarkGold, x, y, r + 0.24f);
                    if (dt > 0f && Chance() < dt * 2.5f)
                    {
                        float a = Chance() * 6.2831855f;
                        AddSpark(GroundMath.ToWorld(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r,
                            0.3f + Chance()), 0.2f, 0.6f, TintGold, 1.4f);
                    }
                }
                else if (haste)
                {
                    PushMark(_hasteMarks, ref _hasteCount, _assets.MarkHaste, x, y, r + 0.14f);
                }
                // An unfrozen Chaman shows its attack reach as a thin ring.
                if (type == EnemyDefs.Chaman && !w.IsFrozen(i))
                {
                    float range = EnemyDefs.All[EnemyDefs.Chaman].AttackRadius;
                    var plan = Shape.Ring(new Vec2(x, y), range - 0.1f, range);
                    DrawShape(in plan, DangerColor, 1f, 0.1f + 0.08f * Mathf.Sin(_time * 3f + i),
                        0.28f, OverlayHeight);
                }
                else if (type == EnemyDefs.PorteBouclier && !w.IsArmorBroken(i))
                {
                    PushShieldPlates(x, y, w.EnemyDirX[i], w.EnemyDirY[i], r);
                    // Each shield bearer adds three matrices, so flushing past 1020 keeps the next
                    // three within the 1023 capacity.
                    if (_batchCount > 1020) Flush(_cube, _assets.Shield, false);
                }
                else if (shielded && w.IsArmorBroken(i))
                {
                    // Armour broken: a ring in the player's colour.
                    var br = Shape.Ring(new Vec2(x, y), r + 0.12f, r + 0.42f);
                    // A broken twin's ring in the player's colour shows that its armour is open.
                    DrawShape(in br, PlayerColor, 1f, 0.4f + 0.3f * Mathf.Sin(_time * 10f), 1f,
                        PlayerStrikeHeight);
                }
            }
            // Draws any remaining shield plates, then both mark lists.
            Flush(_cube, _assets.Shield, false);
            FlushMarks(_goldMarks, ref _goldCount, _assets.MarkGold);
            FlushMarks(_hasteMarks, ref _hasteCount, _assets.MarkHaste);
        }

        /// <summary>Three plates partly wrapping the body on its facing side.</summary>
        void PushShieldPlates(float x, float y, float fx, float fy, float radius)
        {
            // The plates sit 0.1 outside the body's radius.
            float ring = radius + 0.1f;
            // Each plate spans the chord of a 40-degree arc, 2·ring·tan(20°), plus 0.02 so
            // neighbours overlap; a ring of 0.7 gives about 0.53.
            float wide = 2f * ring * Mathf.Tan(0.34906584f) + 0.02f;
            // Plate height scales with the radius: 0.85 at radius 0.6.
            float thick = DroneScale * radius / 0.6f;
            for (int k = -1; k <= 1; k++)
            {
                float cos = Mathf.Cos(k * PlateAngle), sin = Mathf.Sin(k * PlateAngle);
                // The facing rotated by −40, 0 and +40 degrees.
                float nx = fx * cos - fy * sin, ny = fx * sin + fy * cos;
                var at = GroundMath.ToWorld(x + nx * ring, y + ny * ring,
                    0.08f + thick * 0.5f);
                Push(Matrix4x4.TRS(at, Quaternion.LookRotation(new Vector3(nx, 0f, ny), Vector3.up),
                    new Vector3(wide, thick, 0.04f)));
            }
        }

        /// <summary>
        /// Adds a ground mark matrix, flushing the list first when all 128 slots are full.
        /// </summary>
        void PushMark(Matrix4x4[] list, ref int count, Material material, float x, float y, float radius)
        {
            if (count == list.Length) FlushMarks(list, ref count, material);
            list[count++] = Matrix4x4.TRS(GroundMath.ToWorld(x, y, MarkHeight),
                Quaternion.identity, new Vector3(radius * 2f, 1f, radius * 2f));
        }

        /// <summary>
        /// Draws a mark list on the slab mesh, instanced when supported, and empties it.
        /// </summary>
        void FlushMarks(Matrix4x4[] list, ref int count, Material material)
        {
            if (count == 0) return;
            var rp = new RenderParams(material)
            {
                worldBounds = _bounds,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
            };
            if (_instancing) Graphics.RenderMeshInstanced(in rp, _slab, 0, list, count, 0);
            else for (int i = 0; i < count; i++) Graphics.RenderMesh(in rp, _slab, 0, list[i]);
            count = 0;
        }

        /// <summary>
        /// Chest pickup hitboxes, drawn in the pickup material.
        /// </summary>
        void DrawThreatHitboxes(World w)
        {
            for (int i = 0; i < w.ChestCount; i++)
                PushDisc(w.ChestX[i], w.ChestY[i], World.ChestRadius);
            Flush(_slab, _assets.HitboxPickup, false);
        }

        public void Init(GameLoop loop, Camera gameCamera, VisualAssets assets)
        {
            // Stores the loop and camera, creates the procedural meshes and drawers, and prepares
            // the focused hero's view.
            _loop = loop;
            _camera = gameCamera;
            // Saved so HideWorld can restore it.
            _cullingMask = gameCamera.cullingMask;
            _assets = assets;
            _instancing = SystemInfo.supportsInstancing;
            _sphere = ShapeMeshes.Sphere(24, 16);
            _cube = ShapeMeshes.Cube();
            _slab = ShapeMeshes.Slab();
            _cylinder = ShapeMeshes.Cylinder(32);
            // A copy of the ground material, so BuildMap's mask and size settings change this copy
            // rather than the shared asset.
            _ground = new Material(_assets.Ground);
            _numbers = new DamageNumbers(_assets.NumberFont, _assets.DamageNumber);
            _fx = new FxDrawer(_assets.Fx);
            // Runs after _fx and _numbers exist, so their Clear calls take effect.
            ClearEffects();
            _crowd = new CrowdDrawer();
            _shapeProps = new MaterialPropertyBlock();

            // The focused hero's view is built now, so events read before the first draw already
            // have a body.
            int focus = loop.World.Focus;
            EnsureHeroView(loop.World, focus);
            _hero = _heroes[focus];
            InitArsenal();
        }

        /// <summary>
        /// A new world drops every effect, ghost, beam, grenade and number of
        /// the last one.
        /// </summary>
        void ClearEffects()
        {
            // Expires every pooled ghost, beam and grenade, clears FxDrawer, the arsenal pools and
            // the damage numbers, and stops the shake.
            if (_fx != null) _fx.Clear();
            for (int i = 0; i < MaxGhosts; i++) _ghostAge[i] = float.MaxValue;
            for (int i = 0; i < MaxBeams; i++) _beamAge[i] = float.MaxValue;
            for (int i = 0; i < MaxGrenades; i++) _grenadeAge[i] = float.MaxValue;
            ClearArsenal();
            if (_numbers != null) _numbers.Clear();
            _shake = 0f;
        }

        void OnDestroy()
        {
            // Releases what this view created: hero and puppet views, numbers, decor, mask
            // texture, platform, grass and FxDrawer.
            for (int i = 0; i < _heroes.Length; i++)
                if (_heroes[i] != null) _heroes[i].Dispose();
            if (_numbers != null) _numbers.Dispose();
            DisposePuppets();
            if (_decor != null) _decor.Dispose();
            if (_maskTex != null) Destroy(_maskTex);
            if (_platform != null) Destroy(_platform);
            if (_grass != null) _grass.Dispose();
            if (_fx != null) _fx.Dispose();
        }

        void LateUpdate()
        {
            // Nothing to draw before Init or while the loop has no world.
            if (_loop == null || _loop.World == null) return;

            var w = _loop.World;
            // A new world: reset the heroes and puppets, drop all effects and
            // rebuild the map.
            if (!ReferenceEquals(w, _world))
            {
                // A new world reference resets the hero and puppet views, hides heroes beyond the
                // team size, drops every effect and calls BuildMap, which skips the heavy rebuild
                // when the size has not changed.
                _world = w;
                for (int h = 0; h < _heroes.Length; h++)
                    if (_heroes[h] != null)
                    {
                        _heroes[h].Reset();
                        _heroes[h].SetVisible(h < w.TeamSize);
                    }
                ResetPuppets();
                ClearEffects();
                BuildMap(w.Config.ArenaHalfSize);
            }
            // HideWorld runs only when the loop's flag changes; while the world is hidden nothing
            // else happens.
            if (_loop.WorldHidden != _hidden) HideWorld(_loop.WorldHidden);
            if (_hidden) return;

            // Interpolation fraction between the last two ticks.
            float alpha = _loop.Alpha;
            // Paused, waiting for a pick, or on the summary with the hero alive:
            // freeze the effects too.
            float dt = _loop.Paused || w.AwaitingChoice
                || _loop.Phase == GamePhase.Summary && !w.Player.Dead
                ? 0f : Time.unscaledDeltaTime;
            // dt is zero while paused, while waiting for a pick, or on the summary with the hero
            // alive, which halts _time, effect ages and random emissions. Otherwise it is unscaled
            // real time.
            _time += dt;

            // The focus is restored however the pass ends.
            int local = w.Focus;
            // DrawWorld moves World.Focus from hero to hero; the finally puts the local focus back
            // even if drawing throws.
            try { DrawWorld(w, local, alpha, dt); }
            finally { w.Focus = local; }
        }

        void HideWorld(bool hidden)
        {
            _hidden = hidden;
            // A culling mask of zero renders no layers, and post-processing is switched off with
            // it when URP camera data is present.
            _camera.cullingMask = hidden ? 0 : _cullingMask;
            var data = _camera.GetComponent<UniversalAdditionalCameraData>();
            if (data != null) data.renderPostProcessing = !hidden;
        }

        void UseHero(World w, int h)
        {
            // Focus is written only when it changes. After this, w.Player, w.Kind and the other
            // per-hero reads in this file refer to hero h.
            if (w.Focus != h) w.Focus = h;
            _cur = h;
            EnsureHeroView(w, h);
            _hero = _heroes[h];
        }

        void DrawWorld(World w, int local, float alpha, float dt)
        {
            // The local hero's interpolated ground position, used for the camera, the spell
            // preview and the hitboxes.
            var hero = Vec2.Lerp(w.Player.PrevPos, w.Player.Pos, alpha);
            // Events are read first so the effects they spawn draw in this same pass; the focus
            // then goes back to the local hero for the camera.
            ReadEvents(w, hero, local);
            UseHero(w, local);

            Vector3 heroPos = GroundMath.ToWorld(hero, 0f);
            PlaceCamera(heroPos, dt);
            // FxDrawer receives the camera and bounds before any immediate-mode effect is queued.
            _fx.Begin(_camera, _bounds);

            DrawGround(w);
            // The decor draw gets a flag that is true when the quality setting is 0.
            if (_decor != null) _decor.Draw(_loop.Settings.O.Quality == 0);
            DrawArena(w);
            // Ground-level layers go down before the heroes: threats, strikes, line beams and
            // grenades, shared pools, then kit zones.
            DrawThreats(w, alpha, dt);
            DrawStrikes(w, alpha);
            DrawSpellEffects(w, dt);
            DrawSharedArsenal(w, alpha, dt);
            DrawKitZones(w, alpha, dt);

            // Every hero of the team.
            for (int h = 0; h < w.TeamSize; h++)
            {
                // Each team hero becomes the focus in turn; a gone hero is hidden along with its
                // puppet.
                UseHero(w, h);
                if (w.Player.Gone) { _hero.SetVisible(false); HidePuppet(h); continue; }
                var shown = Vec2.Lerp(w.Player.PrevPos, w.Player.Pos, alpha);
                DrawHeroRings(w, shown);
                DrawBonusAura(w, shown, dt);
                DrawKit(w, shown);
                DrawArsenal(w, shown, alpha, dt);
                DrawHero(w, shown, GroundMath.ToWorld(shown, 0f), dt);
                // Team rings appear only when there is more than one hero.
                if (w.TeamSize > 1) DrawTeamMark(w, h, shown);
            }
            // Back to the local hero for the spell preview.
            UseHero(w, local);
            // The crowd stats count only the enemy and ghost passes that follow.
            _crowd.ResetStats();
            DrawSpellPreview(w, hero);
            _statusDt = dt;
            DrawEnemyMarks(w, alpha, dt);
            DrawEnemies(w, alpha, hero);
            DrawFoxes(w, alpha);
            DrawGhosts(dt);
            DrawProjectiles(w, alpha);
            DrawEnemyShots(w, alpha, dt);
            DrawGems(w, alpha);
            // Renders every effect queued this pass, including the immediate-mode calls above.
            _fx.Draw(dt, Comfort.Flash);

            _numbers.Draw(_camera, dt);
            // Hitboxes go last so they sit over everything else.
            if (_loop.ShowHitboxes) DrawHitboxes(w, hero, alpha);
        }

        void PlaceCamera(Vector3 heroPos, float dt)
        {
            // Shake is off when the setting says so, and decays linearly.
            Vector3 shakeOffset = Vector3.zero;
            // With shake turned off in the settings the amplitude is zeroed, so it cannot build
            // up.
            if (!_loop.Settings.O.Shake) _shake = 0f;
            if (_shake > 0.001f)
            {
                // The offset is horizontal, built from sums of sines at unrelated frequencies of
                // the effect clock, up to _shake units per axis. It decays by 1.4 per second, so a
                // 0.4 shake ends after about 0.29 s; a frozen dt holds both.
                float t = _time * 97f;
                shakeOffset = new Vector3(
                    Mathf.Sin(t) + Mathf.Sin(t * 1.7f),
                    0f,
                    Mathf.Cos(t * 1.3f) + Mathf.Sin(t * 2.1f)) * (0.5f * _shake);
                _shake = Mathf.Max(0f, _shake - dt * 1.4f);
            }

            // The rig places the camera on the shaken hero point, and the showcase may then blend
            // it away.
            CameraRig.Place(_camera.transform, heroPos + shakeOffset);
            PlaceShowcase(heroPos);
        }

        // ----------------------------------------------------------- reading

        /// <summary>
        /// Reads the frame's events once, each with the hero it is about.
        /// </summary>
        void ReadEvents(World w, Vec2 hero, int local)
        {
            // Chip damage carries bit 8 and gets no spark.
            int hits = 0;
            // Counts this frame's hit sparks. Chip damage, which carries the status bit, is left
            // out.
            for (int i = 0; i < w.EventCount; i++)
                if (w.Events[i].Kind == SimEventKind.Hit && (w.Events[i].Data & HitData.Status) == 0) hits++;
            // Stagger shrinks sparks in busy frames: up to 3 hits draw at full size, then 3 /
            // hits, floored at 0.45. Five hits give 0.6 and ten give 0.45.
            float stagger = hits <= 3 ? 1f : Mathf.Max(0.45f, 3f / hits);
            for (int i = 0; i < w.EventCount; i++)
            {
                var e = w.Events[i];
                // Each event's hero is focused first, so its effects use that hero's view and
                // kind. An index past the team keeps the previous focus.
                if (e.Hero < w.TeamSize) UseHero(w, e.Hero);
                switch (e.Kind)
                {
                    case SimEventKind.Hit:
                        if ((e.Data & HitData.Status) == 0) HitSpark(in e, stagger);
                        // Damage numbers show only for the local hero's hits and only with that
                        // comfort setting on.
                        if (e.Hero == local && Comfort.DamageNumbers) _numbers.Add(e.Pos, e.Value, e.Data);
                        break;

                    case SimEventKind.Death:
                    {
                        // Death Data: the low 8 bits are the enemy type, and any higher bit marks
                        // an elite.
                        int type = e.Data & 255;
                        bool elite = e.Data >> 8 != 0;
                        bool boss = EnemyDefs.All[type].Behavior == EnemyBehavior.Boss;
                        // Burst size is 4 for bosses, 2.2 for elites and 1.1 otherwise; the boss
                        // test comes first.
                        DeathBurst(e.Pos, boss ? 4f : elite ? 2.2f : 1.1f,
                            elite ? TintGold : 0);
                        // A Value above 0.5 asks for a death ghost.
                        if (e.Value > 0.5f) AddGhost(type, e.Pos, e.Aux, elite);
                        break;
                    }

                    case SimEventKind.PlayerHit:
                        // Every hit hero's view gets OnHit, but only the local hero's hits shake
                        // the camera.
                        _hero.OnHit();
                        // The shake is e.Value / 60 clamped to 0.12–0.4, so a hit of 12 gives 0.2
                        // and one of 24 or more gives 0.4.
                        if (e.Hero != local) break;
                        // Shake scales with the hit, bounded.
                        _shake = Mathf.Max(_shake, Mathf.Clamp(e.Value / 60f, 0.12f, 0.4f));
                        break;

                    case SimEventKind.PlayerShot:
                        _hero.OnShot();
                        // MuzzleFlash reads the muzzle of the hero focused above.
                        MuzzleFlash(w, in e);
                        break;

                    case SimEventKind.SpellCast:
                        OnSpellCast(e);
                        break;

                    case SimEventKind.HeroAction:
                        OnHeroAction(w, in e);
                        break;

                    case SimEventKind.StrikeImpact:
                        OnStrikeImpact(w, e);
                        break;

                    case SimEventKind.WeaponFired:
                        OnWeaponFired(w, e);
                        break;

                    case SimEventKind.DesertOilArc:
                    {
                        // An oil arc flashes a fire circle of radius e.Value and explodes at that
                        // radius.
                        var flash = Shape.Circle(e.Pos, e.Value);
                        AddFlash(in flash, 0.24f, false, TintFire);
                        _fx.Explosion(GroundMath.ToWorld(e.Pos, 0.6f), e.Value, TintFire, ShotHeight);
                        break;
                    }

                    case SimEventKind.ChainArc:
                        AddArc(e.Pos, e.Aux);
                        break;
                    case SimEventKind.Reaction:
                        OnReaction(e);
                        break;
                    case SimEventKind.Frozen:
                        OnFrozen(e);
                        break;
                    case SimEventKind.ReedFalls:
                        {
                            var warn = Shape.Circle(e.Pos, e.Value);
                            AddFlash(in warn, 0.28f, true, TintWhite);
                            // A falling reed gets a growing white warning flash, a burst and an
                            // impact at its radius.
                            Burst(e.Pos, e.Value * DroneScale, 14, 0.4f, 0.9f, 0.22f, 0);
                            _fx.AddImpact(GroundMath.ToWorld(e.Pos, ShotHeight), e.Value * 0.9f,
                                0.2f, 0);
                            break;
                        }
                    case SimEventKind.DecoyPlaced:
                        OnDecoyPlaced();
                        break;
                    case SimEventKind.ReedDown:
                        Burst(e.Pos, 1.1f, 14, 0.9f, ShotHeight, 0.35f, TintWhite);
                        break;
                    case SimEventKind.SealTaken:
                        {
                            var snap = Shape.Circle(e.Pos, 3f);
                            AddFlash(in snap, 0.4f, true, TintGold);
                            Burst(e.Pos, 1.6f, 18, 1.1f, 1.1f, 0.45f, TintGold);
                            break;
                        }
                    case SimEventKind.ReedCrack:
                        Burst(e.Pos, 1f, 10, 1.2f, 1.1f, 0.3f, 0);
                        _shake = Mathf.Max(_shake, 0.3f);
                        break;
                    case SimEventKind.CrateOpened:
                        CrateOpened(e.Pos, (BonusKind)(byte)e.Data);
                        break;
                    case SimEventKind.SealCue:
                        Burst(e.Pos, 0.9f, 10, 0.3f, 0.4f, 0.5f, TintGold);
                        break;
                    case SimEventKind.BossCrowned:
                        Burst(e.Pos, 2.5f, 18, 1.4f, 1.6f, 0.45f, 0);
                        _fx.Explosion(GroundMath.ToWorld(e.Pos, 1.4f), 3.5f, TintGold, 1.6f);
                        _shake = Mathf.Max(_shake, 0.4f);
                        break;
                    // Every other kind goes to the threat handler.
                    default:
                        OnThreatEvent(w, e);
                        break;
                }
            }
        }

        void OnSpellCast(SimEvent e)
        {
            // Only the Gunslinger's spells are handled here; every other kind's casts go to
            // OnKitCast.
            if (_world.Kind != HeroKind.Gunslinger)
            {
                OnKitCast(_world, in e);
                return;
            }

            // Spell A is the line: a beam slot records its start, its direction and the line width
            // at this moment.
            if (e.Data == Spells.A)
            {
                int i = _beamNext;
                _beamNext = (_beamNext + 1) % MaxBeams;
                _beam[i] = new Vector4(e.Pos.X, e.Pos.Y, e.Aux.X, e.Aux.Y);
                _beamAge[i] = 0f;
                _beamWidth[i] = _world.LineWidthNow;
                _hero.OnShot();
                BeamCast(in e, _beamWidth[i]);
            }
            else if (e.Data == Spells.E)
            {
                // Spell E lobs a grenade from e.Pos to e.Aux, which DrawSpellEffects then flies.
                int i = _grenadeNext;
                _grenadeNext = (_grenadeNext + 1) % MaxGrenades;
                _grenade[i] = new Vector4(e.Pos.X, e.Pos.Y, e.Aux.X, e.Aux.Y);
                _grenadeAge[i] = 0f;
            }
            else
            {
                // The ultimate: a ring and streaks rising off it.
                Vector3 at = GroundMath.ToWorld(e.Pos, 0.9f);
                // Fourteen streaks start on a circle of radius 0.8 around the cast point and climb
                // at 9 to 13.
                _fx.AddImpact(at, 2.2f, ThornPulse, TintWhite);
                _fx.AddRing(GroundMath.ToWorld(e.Pos, 0.07f), 5f, 0.4f, TintWhite, true);
                for (int k = 0; k < 14; k++)
                {
                    float a = k * (2f * Mathf.PI / 14f);
                    Vector3 o = GroundMath.ToWorld(e.Pos.X + Mathf.Cos(a) * ShotHeight,
                        e.Pos.Y + Mathf.Sin(a) * ShotHeight, 0.2f);
                    _fx.AddStreak(o, new Vector3(Mathf.Cos(a) * 1.5f,
                        9f + 4f * _fx.Chance(), Mathf.Sin(a) * 1.5f),
                        0.35f, 0.45f, TintWhite, 3f, 0f);
                }
            }
        }

        void OnStrikeImpact(World w, SimEvent e)
        {
            var kind = (StrikeKind)(byte)e.Data;
            // Strike kinds without a case get no impact effect here.
            switch (kind)
            {
                case StrikeKind.Fall:
                case StrikeKind.Shards:
                    // Fall and Shards go to KitImpact; Seal and Arc go to ChampionImpact.
                    KitImpact(kind, in e);
                    break;

                case StrikeKind.Seal:
                case StrikeKind.Arc:
                    ChampionImpact(kind, in e);
                    break;

                case StrikeKind.Hand:
                    // Hand and RedRain explode frost-tinted while the Cryo card is held. Several
                    // kinds read the explosion radius from e.Aux.X.
                    _fx.Explosion(GroundMath.ToWorld(e.Pos, 0.6f), e.Aux.X,
                        w.Has(Card.Cryo) ? TintFrost : TintWhite, 1f);
                    _shake = Mathf.Max(_shake, 0.1f);
                    break;

                case StrikeKind.RedRain:
                    _fx.Explosion(GroundMath.ToWorld(e.Pos, 0.5f), e.Aux.X,
                        w.Has(Card.Cryo) ? TintFrost : TintWhite, 0.5f);
                    break;

                case StrikeKind.Passing:
                    _fx.Explosion(GroundMath.ToWorld(e.Pos, 0.6f), e.Aux.X * ShotHeight,
                        TintFire, 0.5f);
                    break;

                case StrikeKind.Hard:
                    _fx.Explosion(GroundMath.ToWorld(e.Pos, 0.6f), e.Aux.X,
                        TintFire, ShotHeight);
                    break;

                case StrikeKind.Mortar:
                    _fx.Explosion(GroundMath.ToWorld(e.Pos, 0.6f), 1.8f, FxDrawer.TintEnemy, 1f);
                    break;

                case StrikeKind.Pincer:
                    _fx.Explosion(GroundMath.ToWorld(e.Pos, 0.4f), 2.8f, FxDrawer.TintEnemy, 0f);
                    for (int k = 0; k < 10; k++)
                    {
                        float a = k * 6.2831855f / 10f;
                        var p = new Vec2(e.Pos.X + Mathf.Cos(a) * 2.4f, e.Pos.Y + Mathf.Sin(a) * 2.4f);
                        _fx.AddSmoke(GroundMath.ToWorld(p, 0.3f),
                            new Vector3(Mathf.Cos(a) * 4f, 1f, Mathf.Sin(a) * 4f),
                            1.4f, 0.8f, FxDrawer.TintDust);
                    }
                    _shake = Mathf.Max(_shake, 0.3f);
                    break;

                case StrikeKind.Toll:
                case StrikeKind.StormCell:
                case StrikeKind.Unpainting:
                case StrikeKind.Curtain:
                    _shake = Mathf.Max(_shake, 0.15f);
                    break;

                case StrikeKind.Blast:
                    _fx.Explosion(GroundMath.ToWorld(e.Pos, 0.6f), e.Aux.X, FxDrawer.TintEnemy, 1f);
                    _shake = Mathf.Max(_shake, 0.12f);
                    break;
            }
        }

        /// <summary>Round bursts: radial streaks with an updraft, and a ground
        /// ring for low emitters.</summary>
        void Burst(Vec2 center, float radius, int count, float height, float size,
            float life, int tint = 0)
        {
            // Streaks start at 0.2 of the radius and fly at 5.5 times the radius plus 2, lifting a
            // little. Each angle is its even share of the circle plus up to 0.6 of a step of
            // jitter.
            Vector3 at = GroundMath.ToWorld(center, height);
            for (int i = 0; i < count; i++)
            {
                float a = (i + 0.6f * _fx.Chance()) * Mathf.PI * 2f / count;
                var dir = new Vector3(Mathf.Cos(a), 0.25f + 0.3f * _fx.Chance(),
                    Mathf.Sin(a));
                _fx.AddStreak(at + dir * (radius * 0.2f), dir * (radius * 5.5f + 2f),
                    size * 0.55f, life * 1.5f, tint, 5f, 0f);
            }
            // A ground ring only for bursts at or below 0.9 high.
            if (height <= 0.9f)
                _fx.AddRing(GroundMath.ToWorld(center, 0.07f), radius * 2.3f, life * 1.5f, tint, true);
        }

        /// <summary>
        /// A still spark's glint is 1.6 times the size and lives 1.4 times as long; a rising one is
        /// a streak at 0.75 of the size.
        /// </summary>
        void AddSpark(Vector3 pos, float size, float life, int tint = 0, float rise = 0f)
        {
            // A rising spark is a streak; a still one a glint.
            if (rise > 0f)
            {
                _fx.AddStreak(pos, new Vector3(0f, rise, 0f), size * 0.75f, life, tint, 0.4f, 0f);
                return;
            }
            _fx.AddGlint(pos, size * 1.6f, life * 1.4f, tint);
        }

        /// <summary>An impact bloom with streaks thrown out from it; a critical
        /// hit gets more streaks and a ring.</summary>
        void HitSpark(in SimEvent e, float scale)
        {
            // The crit flag comes from a bit of e.Data, and the element field of e.Data becomes
            // the tint.
            bool crit = (e.Data & HitData.Crit) != 0;
            int tint = (int)HitData.ElementOf(e.Data);
            Vector3 at = GroundMath.ToWorld(e.Pos, ShotHeight);
            // Size is 2.3 for a crit and 1.35 otherwise, times the frame's stagger, so with ten
            // hits in a frame a normal spark is about 0.61.
            float size = (crit ? 2.3f : 1.35f) * scale;
            _fx.AddImpact(at, size, crit ? 0.2f : 0.14f, tint);
            // Crits throw five streaks and get a ring; normal hits throw two.
            int rays = crit ? 5 : 2;
            for (int i = 0; i < rays; i++)
            {
                float a = _fx.Chance() * Mathf.PI * 2f;
                _fx.AddStreak(at, new Vector3(Mathf.Cos(a), 0.3f + 0.6f * _fx.Chance(),
                    Mathf.Sin(a)) * (9f + 6f * _fx.Chance()), 0.2f * size + 0.1f,
                    0.2f, tint, 5f, 0f);
            }
            if (crit) _fx.AddRing(at, size * 1.5f, 0.2f, tint, false);
        }

        /// <summary>
        /// Impact, ground ring, spray and smoke, all sized from size; above 2 the spray count
        /// doubles to 10.
        /// </summary>
        void DeathBurst(Vec2 at, float size, int tint)
        {
            Vector3 w = GroundMath.ToWorld(at, 0.6f);
            _fx.AddImpact(w, size * 1.7f, 0.24f, tint);
            _fx.AddRing(GroundMath.ToWorld(at, 0.07f), size * 1.8f, 0.3f, tint, true);
            _fx.Spray(w, size > 2f ? 10 : 5, 6f + size * 2f, 0.2f + size * 0.1f, 0.28f, tint, 0.35f);
            _fx.AddSmoke(w, Vector3.up * 1.2f, size * 0.7f, 0.5f, FxDrawer.TintSmoke);
        }

        void MuzzleFlash(World w, in SimEvent e)
        {
            // A muzzle near the origin means none is known, so the shot position at shot height is
            // used.
            Vector3 at = _hero.Muzzle;
            if (at.sqrMagnitude < 1e-4f) at = GroundMath.ToWorld(e.Pos, ShotHeight);
            Vector3 fwd = new Vector3(w.Player.AimDir.X, 0f, w.Player.AimDir.Y);
            int tint = HeroTint(w.Kind);

            // A glint just ahead of the muzzle, a flare, and two streaks fanned randomly sideways.
            _fx.AddGlint(at + fwd * 0.15f, 1.1f, 0.09f, tint);
            _fx.AddFlare(at, 1.4f, 0.1f, tint);

            for (int k = 0; k < 2; k++)
            {
                var side = new Vector3(-fwd.z, 0f, fwd.x) * ((_fx.Chance() - 0.5f) * 3f);
                _fx.AddStreak(at, fwd * 16f + side + Vector3.up * _fx.Chance(), 0.22f, 0.09f, tint, 8f, 0f);
            }

            // Champion adds an ink spray and Violin a gold glint.
            if (w.Kind == HeroKind.Champion)
                _fx.Spray(at, 4, 4f, 0.16f, 0.3f, tint, 0.5f);
            else if (w.Kind == HeroKind.Violin)
                _fx.AddGlint(at + Vector3.up * ThornPulse, 0.6f, ThornPulse, TintGold);
        }

        /// <summary>The line spell's cast: an impact and ring at the muzzle and
        /// streaks thrown sideways along the line.</summary>
        void BeamCast(in SimEvent e, float width)
        {
            // Same muzzle fallback as MuzzleFlash.
            Vector3 muzzle = _hero.Muzzle;
            if (muzzle.sqrMagnitude < 1e-4f) muzzle = GroundMath.ToWorld(e.Pos, ShotHeight);

            Vector3 fwd = new Vector3(e.Aux.X, 0f, e.Aux.Y);
            _fx.AddImpact(muzzle + fwd * 0.4f, 2.4f, 0.2f, 0);
            _fx.AddRing(muzzle, 2.2f, 0.22f, 0, false);

            var side = new Vector3(-fwd.z, 0f, fwd.x);
            // Sixteen streaks start at random points along the line, on a random side 0.3 of the
            // width out, and fly outward and forward.
            for (int k = 0; k < 16; k++)
            {
                float t = _fx.Chance() * Spells.LineLength;
                float s = _fx.Chance() < 0.5f ? -1f : 1f;
                var from = muzzle + fwd * t + side * (s * width * 0.3f);
                _fx.AddStreak(from, side * (s * (6f + 6f * _fx.Chance())) + fwd * 4f + Vector3.up * (2f * _fx.Chance()),
                    0.3f, 0.3f, 0, 5f, 0f);
            }
        }

        void DrawGround(World w)
        {
            // Platform first, then the cloud sea below it, then the grass.
            if (_platform != null)
            {
                var rp = new RenderParams(_ground)
                {
                    worldBounds = _bounds,
                    receiveShadows = true,
                    shadowCastingMode = ShadowCastingMode.Off,
                };
                Graphics.RenderMesh(in rp, _platform, 0, Matrix4x4.identity);
            }
            if (_assets.CloudSea != null)
            {
                // Below the platform, so the mask edge shows clouds.
                const float size = 800f;
                var rp = new RenderParams(_assets.CloudSea)
                {
                    worldBounds = _bounds,
                    receiveShadows = false,
                    shadowCastingMode = ShadowCastingMode.Off,
                };
                // An 800-wide slab at the cloud-sea height from DecorLayout.
                Graphics.RenderMesh(in rp, _slab, 0,
                    Matrix4x4.TRS(new Vector3(0f, DecorLayout.CloudSea, 0f),
                        Quaternion.identity, new Vector3(size, 1f, size)));
            }
            if (_grass != null) _grass.Draw(_camera);
        }

        void DrawArena(World w)
        {
            // Drawn only during an arena fight.
            if (!w.ArenaActive) return;

            // A pulsing boss-coloured ring just outside the arena's radius, then a lit cylinder
            // for each standing pillar.
            var halo = Shape.Ring(w.ArenaCenter, w.ArenaRadius, w.ArenaRadius + 0.5f);
            DrawShape(in halo, BossColor, 1f, 0.35f + 0.15f * Mathf.Sin(_time * 3f), 1f,
                OverlayHeight);
            var pillar = Lit(_assets.Pillar);
            for (int i = 0; i < World.PillarCount; i++)
            {
                if (!w.PillarAlive[i]) continue;
                float d = 2f;
                Graphics.RenderMesh(in pillar, _cylinder, 0,
                    Matrix4x4.TRS(GroundMath.ToWorld(w.PillarX[i], w.PillarY[i], 0f),
                        Quaternion.identity,
                        new Vector3(d, PillarHeight, d)));
            }
        }

        void DrawStrikes(World w, float alpha)
        {
            // Render time in ticks, as in the other layers.
            float now = w.Tick - 1 + alpha;
            for (int i = 0; i < w.StrikeCount; i++)
            {
                float s = w.StrikeStart[i];
                float im = w.StrikeImpact[i];
                float e = w.StrikeEnd[i];

                // Fill runs from 0 at the start to 1 at impact, so start 100, impact 130 and now
                // 115 give 0.5. Max(1) keeps a span of zero or less from dividing by zero.
                float fill = Mathf.Clamp01((now - s) / Mathf.Max(1f, im - s));   // pending
                // The warning fades in over its first 3 ticks.
                float fade = Mathf.Clamp01((now - s + 1f) / 3f);                 // 3-tick warning fade
                float flash = 0f;
                var state = w.StrikeStates[i];
                StrikeKind kind = w.StrikeKinds[i];
                // After forming, opacity fades instead over the last 10 ticks before the end.
                if (state != StrikeState.Forming)                                // landed / aftermath
                {
                    float life = Mathf.Clamp01((e - now) / 10f);
                    fade = life;
                    // On landing the shape is full. Thunder, Nova and Quake flash at a steady
                    // 0.45, and other kinds flash with the remaining life.
                    if (state == StrikeState.Land)
                    {
                        fill = 1f;
                        bool steady = kind == StrikeKind.Thunder || kind == StrikeKind.Nova
                            || kind == StrikeKind.Quake;
                        flash = steady ? 0.45f : life;
                    }
                }
                bool fromPlayer = w.StrikeFromPlayer[i];
                bool bossStrike = kind == StrikeKind.Broadcast || kind == StrikeKind.Sermon
                    || kind == StrikeKind.Choir;
                // Player strikes use their kind's soft tint, the boss's sermon-type strikes the
                // boss colour, and other enemy strikes the danger colour.
                var c = fromPlayer ? SoftColor(StrikeTint(w, kind))
                    : bossStrike ? BossColor
                    : DangerColor;
                // Player strikes sit lower than enemy ones and draw soft.
                DrawShape(in w.StrikeShape[i], c, fill, flash, fade,
                    fromPlayer ? PlayerStrikeHeight : EnemyStrikeHeight, fromPlayer);

                // Fall and Shards also show their falling bolt while forming.
                if (kind == StrikeKind.Fall || kind == StrikeKind.Shards)
                    if (state == StrikeState.Forming)
                        DrawFalling(w, i, fill);
            }
        }

        /// <summary>
        /// Tint for a player strike kind; kinds not listed use the hero's own tint.
        /// </summary>
        static int StrikeTint(World w, StrikeKind kind) => kind switch
        {
            StrikeKind.Fall or StrikeKind.Shards => TintGold,
            StrikeKind.Seal => TintInk,
            StrikeKind.Hard => FxDrawer.TintEmber,
            StrikeKind.Arc => TintThread,
            StrikeKind.Hand or StrikeKind.RedRain
                => w.Has(Card.Cryo) ? TintFrost : TintWhite,
            _ => HeroTint(w.Kind),
        };

        /// <summary>
        /// Ink uses FxDrawer's core colour; every other tint uses its edge colour.
        /// </summary>
        Color SoftColor(int tint) => tint == TintInk
            ? _fx.CoreColor(tint) : _fx.EdgeColor(tint);

        /// <summary>A telegraph shape drawn flat on the floor over its bounding quad.</summary>
        void DrawShape(in Shape s, Color color, float fill, float flash, float opacity,
            float height, bool soft = false)
        {
            // Axis-aligned bounds of the shape on the ground, used to size the slab it is drawn
            // on.
            float minX, maxX, minZ, maxZ;
            switch (s.Kind)
            {
                case ShapeKind.Lane:
                    // A lane's half extent on each axis is its half-length and half-width
                    // projected onto that axis. Direction (0.6, 0.8) with half-length 5 and
                    // half-width 1 gives 0.6·5 + 0.8·1 = 3.8 in x and 0.8·5 + 0.6·1 = 4.6 in z.
                    float hw = Mathf.Abs(s.Dir.X) * s.HalfLength + Mathf.Abs(s.Dir.Y) * s.HalfWidth;
                    float hh = Mathf.Abs(s.Dir.Y) * s.HalfLength + Mathf.Abs(s.Dir.X) * s.HalfWidth;
                    minX = s.Center.X - hw; maxX = s.Center.X + hw;
                    minZ = s.Center.Y - hh; maxZ = s.Center.Y + hh;
                    break;
                case ShapeKind.Segment:
                    // Segments take the box around both ends, grown by the radius.
                    minX = Mathf.Min(s.Center.X, s.End.X) - s.Radius;
                    maxX = Mathf.Max(s.Center.X, s.End.X) + s.Radius;
                    minZ = Mathf.Min(s.Center.Y, s.End.Y) - s.Radius;
                    maxZ = Mathf.Max(s.Center.Y, s.End.Y) + s.Radius;
                    break;
                default:
                    // Circles, rings and any other kind use the square around the radius.
                    minX = s.Center.X - s.Radius; maxX = s.Center.X + s.Radius;
                    minZ = s.Center.Y - s.Radius; maxZ = s.Center.Y + s.Radius;
                    break;
            }

            // Every shape field is sent whatever the kind, with the kind itself in the last slot
            // of _ShapeC.
            _shapeProps.SetVector(IdShapeA, new Vector4(s.Center.X, s.Center.Y, s.Dir.X, s.Dir.Y));
            _shapeProps.SetVector(IdShapeB, new Vector4(s.End.X, s.End.Y, s.Radius, s.Inner));
            _shapeProps.SetVector(IdShapeC, new Vector4(s.HalfAngle, s.HalfLength, s.HalfWidth, (float)(int)s.Kind));
            _shapeProps.SetVector(IdAnim, new Vector4(fill, flash, opacity, soft ? 1f : 0f));
            _shapeProps.SetColor(IdColor, color);

            var rp = new RenderParams(_assets.Telegraph)
            {
                worldBounds = _bounds,
                matProps = _shapeProps,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
            };

            // The slab is centred on the bounds at the requested height and padded by 0.15 on each
            // axis.
            Vector3 center = new Vector3((minX + maxX) * 0.5f, height, (minZ + maxZ) * 0.5f);
            var trs = Matrix4x4.TRS(center, Quaternion.identity,
                new Vector3(maxX - minX + 0.15f, 1f, maxZ - minZ + 0.15f));
            Graphics.RenderMesh(in rp, _slab, 0, trs);
        }

        /// <summary>
        /// Draws the line-spell beams and grenades from their pools and ages them; a dt of zero
        /// holds them.
        /// </summary>
        void DrawSpellEffects(World w, float dt)
        {
            for (int i = 0; i < MaxBeams; i++)
            {
                if (_beamAge[i] >= BeamLife) continue;
                // Life falls from 1 to 0 over 0.2 s, and the lane's flash and opacity both follow
                // it.
                float life = 1f - _beamAge[i] / BeamLife;
                var from = new Vec2(_beam[i].x, _beam[i].y);
                var dir = new Vec2(_beam[i].z, _beam[i].w);
                var s = Shape.Lane(from, dir, Spells.LineLength, _beamWidth[i]);
                DrawShape(in s, PlayerColor, 1f, life, life, PlayerStrikeHeight, true);
                _fx.BeamNow(GroundMath.ToWorld(from, ShotHeight),
                    GroundMath.ToWorld(from + dir * Spells.LineLength, ShotHeight),
                    _beamWidth[i] * 1.5f, 1f - life, 0, i * 0.13f);
                _beamAge[i] += dt;
            }

            const float grenadeLife = 0.4f;
            for (int i = 0; i < MaxGrenades; i++)
            {
                if (_grenadeAge[i] >= grenadeLife) continue;
                float t = _grenadeAge[i] / grenadeLife;
                float x = Mathf.Lerp(_grenade[i].x, _grenade[i].z, t);
                float y = Mathf.Lerp(_grenade[i].y, _grenade[i].w, t);
                // Height blends from shot height at the start to 0.25 at the target, plus an arc
                // of 10·t·(1 − t). At t = 0.5 that is 0.4 + 0.125 + 2.5 ≈ 3.03.
                float h = ShotHeight * (1f - t) + 0.25f * t + 10f * t * (1f - t);
                Vector3 at = GroundMath.ToWorld(x, y, h);
                // A point a little earlier on the same arc gives the bolt's direction.
                float backT = Mathf.Max(0f, t - 0.14f);
                Vector3 back = GroundMath.ToWorld(Mathf.Lerp(_grenade[i].x, _grenade[i].z, backT),
                    Mathf.Lerp(_grenade[i].y, _grenade[i].w, backT),
                    ShotHeight * (1f - backT) + 0.25f * backT + 10f * backT * (1f - backT));
                // The difference from a point 0.14 earlier on the arc, clamped at the start, sets
                // the bolt's direction and length.
                Vector3 delta = at - back;
                if (delta.sqrMagnitude > 1e-4f)
                    _fx.BoltNow(at + delta.normalized * ThornPulse, delta.normalized,
                        delta.magnitude + 0.5f, 0.7f, 0, i * 0.3f);
                _fx.FlareNow(at, 1.6f, 0, 0f);
                _fx.GlintNow(at, 1.3f, 0, 0.15f, (_time * 1.7f + i * 0.3f) % 1f);
                // About forty glints a second trail each grenade.
                if (_fx.Chance() < dt * 40f)
                    _fx.AddGlint(at, 0.5f, 0.3f, 0);
                // Grenade spheres are batched and flushed after the loop; eight at most fit
                // easily.
                Push(Matrix4x4.TRS(at, Quaternion.identity, Vector3.one * 0.3f));
                _grenadeAge[i] += dt;
            }
            Flush(_sphere, _assets.Grenade, false);
        }

        /// <summary>
        /// The targeted spell's range ring and the shapes it would hit, brighter
        /// while it is ready.
        /// </summary>
        void DrawSpellPreview(World w, Vec2 hero)
        {
            int spell = _loop.TargetSpell;
            // No targeted spell, or a dead hero, shows nothing.
            if (spell < 0 || w.Player.Dead) return;
            float reach;
            // SpellPreview fills _preview with the shapes the spell would hit at the aim point,
            // returns their count and sets reach.
            int marks = w.SpellPreview(spell, _loop.Input.AimPoint, _preview, out reach);
            // The preview brightens and shimmers only when the spell's cooldown is zero.
            bool ready = w.SpellCooldownLeft(spell) == 0;
            float shimmer = 0.5f + 0.5f * Mathf.Sin(_time * 7f);
            var tint = SoftColor(HeroTint(w.Kind));
            // A range ring 0.08 wide at reach, when the spell has one.
            if (reach > 0f)
            {
                var span = Shape.Ring(hero, reach - 0.08f, reach);
                DrawShape(in span, tint, 1f, 0.1f, ready ? 0.45f : 0.25f,
                    OverlayHeight, true);
            }
            for (int i = 0; i < marks; i++)
                DrawShape(in _preview[i], tint, 1f, ready ? 0.15f + 0.2f * shimmer : 0f,
                    ready ? 0.7f : 0.3f, PlayerStrikeHeight, true);
        }

        /// <summary>
        /// The ring while the ultimate runs, and the ring of the revive shield.
        /// </summary>
        void DrawHeroRings(World w, Vec2 hero)
        {
            // A pulsing ring around a living hero while the ultimate runs.
            if (w.UltActive && !w.Player.Dead)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(_time * 14f);
                var ring = Shape.Ring(hero, 0.7f, 0.95f + 0.08f * pulse);
                DrawShape(in ring, SoftColor(HeroTint(w.Kind)), 1f, 0.3f + 0.3f * pulse, 1f, PlayerStrikeHeight, true);
            }
            // Ticks of revive shield left; the ring's outer edge grows by 0.5 per 120 ticks.
            int left = w.Player.ReviveShieldUntil - w.Tick;
            if (left > 0 && !w.Player.Dead)
            {
                float tenure = left / 120f;
                var span = Shape.Ring(hero, 1.05f, 1.2f + 0.5f * tenure);
                DrawShape(in span, SoftColor(TintGold), 1f, 0.4f, 1f, PlayerStrikeHeight, true);
            }
        }

        /// <summary>A teammate's ring in its own colour; while down, the revive
        /// hold fills it.</summary>
        void DrawTeamMark(World w, int h, Vec2 at)
        {
            var color = TeamColors.Of(h);
            var p = w.Player;
            // A living teammate gets a plain ring in its team colour.
            if (!p.Dead)
            {
                var span = Shape.Ring(at, 0.78f, 0.92f);
                DrawShape(in span, color, 1f, 0.2f, DroneScale, PlayerStrikeHeight, false);
                return;
            }
            float radius = Coop.ReviveRadius;
            // A downed hero that cannot be revived shows an empty, faint ring at the revive
            // radius.
            if (!w.CanBeRevived(h))
            {
                // Cannot be revived: a faint hollow ring.
                var span = Shape.Ring(at, radius - 0.1f, radius);
                DrawShape(in span, color, 0f, 0f, 0.3f, PlayerStrikeHeight, false);
                return;
            }
            // Otherwise a pulsing ring at the revive radius, with a disc that fills with the
            // revive hold, halfway after 30 ticks.
            float pulse = 0.5f + 0.5f * Mathf.Sin(_time * 6f);
            var hold = Shape.Ring(at, radius - ArcLife, radius);
            DrawShape(in hold, color, 1f, 0.3f * pulse, 0.6f + 0.3f * pulse,
                PlayerStrikeHeight, false);
            float fraction = p.ReviveTicks / 60f;
            if (fraction > 0f)
            {
                var fill = Shape.Circle(at, radius * fraction);
                DrawShape(in fill, color, 0.6f, 0.4f, 0.55f, PlayerStrikeHeight, false);
            }
        }

        /// <summary>
        /// Updates the focused hero's view from sim state, then draws its puppet and, while it is
        /// warded, its glints.
        /// </summary>
        void DrawHero(World w, Vec2 hero, Vector3 heroPos, float dt)
        {
            _hero.SetVisible(true);
            var p = w.Player;
            // Velocity in units per second from one tick's move; zero while dead.
            Vec2 velocity = p.Dead ? Vec2.Zero : (p.Pos - p.PrevPos) * 60f;
            bool leaping = p.LeapTicks > 0;
            // A leap passes its step as the heading, or the aim if the step is zero; otherwise the
            // dash direction is passed.
            Vec2 heading = leaping ? p.LeapStep.NormalizedOr(p.AimDir) : p.DashDir;
            bool warded = p.InvulnerableThisTick && !p.Dead;
            _hero.Invincible = warded;
            // The bool argument is true while dashing or leaping; the non-short-circuit | gives
            // the same result as || here.
            _hero.Update(heroPos, KitAim(w, new Vector2(p.AimDir.X, p.AimDir.Y)),
                new Vector2(velocity.X, velocity.Y), w.MoveSpeedNow, w.FireRateNow,
                p.DashTicksLeft > 0 | leaping, new Vector2(heading.X, heading.Y), p.Dead, dt);
            DrawPuppet(w, dt);
            if (warded) DrawInvincibleSparkles(heroPos, dt);
        }

        /// <summary>A steady flare over an invulnerable hero and sparse glints
        /// around the body.</summary>
        void DrawInvincibleSparkles(Vector3 heroPos, float dt)
        {
            // A flare 0.9 above the feet, with a small pulse.
            var head = heroPos + Vector3.up * 0.9f;
            _fx.FlareNow(head, 2.4f + 0.25f * Mathf.Sin(_time * 16f), 0, 0f);

            // About 28 glints a second while time moves, scattered 0.35 to 0.65 out and up to 1.5
            // high.
            if (dt <= 0f || _fx.Chance() >= dt * 28f) return;
            float a = _fx.Chance() * Mathf.PI * 2f;
            float d = 0.35f + 0.3f * _fx.Chance();
            var pos = heroPos + new Vector3(Mathf.Cos(a) * d, 0.2f + 1.3f * _fx.Chance(),
                Mathf.Sin(a) * d);
            _fx.AddGlint(pos, 0.22f + 0.18f * _fx.Chance(), 0.35f + 0.2f * _fx.Chance(), 0);
        }

        /// <summary>A golden-ratio phase from the stable entity id.</summary>
        static float PhaseOffset(uint id)
        {
            // Fractional part of id times 0.618034, so id 3 gives 1.854 and then 0.854.
            // Neighbouring ids land far apart in [0, 1).
            float u = id * 0.618034f;
            return u - Mathf.Floor(u);
        }

        /// <summary>One affine instance: a yaw from the facing, a uniform scale and a height.</summary>
        static Matrix4x4 Placement(float x, float y, float sin, float cos, float scale, float height = 0f) =>
            new Matrix4x4
            {
                m00 = cos * scale, m02 = sin * scale,
                m11 = scale,
                m20 = -sin * scale, m22 = cos * scale,
                m03 = x, m13 = height, m23 = y,
                m33 = 1f,
            };

        /// <summary>A status tints the enemy itself.</summary>
        Color StatusTint(World w, int i, Color tint, bool frozen, float time)
        {
            // A frozen enemy returns its tint times FrozenTint and skips every other status.
            if (frozen) return tint * FrozenTint;
            int chill = w.EnemyChill[i];
            // Chill deepens with its stacks, blending 0.35 plus 0.13 per stack of the slow tint,
            // so 2 stacks blend 61%. A slow with no chill uses the full slow tint.
            if (chill > 0)
                tint *= Color.Lerp(Color.white, SlowTint, 0.35f + 0.13f * chill);
            else if (w.EnemySlowTicks[i] > 0)
                tint *= SlowTint;
            // Burn and shock both pulse on the time argument, which carries a per-enemy offset.
            if (w.EnemyBurn[i] > 0)
                tint *= Color.Lerp(Color.white, BurnTint, 0.6f + ThornPulse * Mathf.Sin(time * 11f));
            if (w.EnemyShock[i] > 0)
                tint *= Color.Lerp(Color.white, ShockTint, 0.5f + 0.5f * Mathf.Sin(time * 23f));
            return tint;
        }

        /// <summary>Status particles for burning and shocked enemies.</summary>
        void StatusSparks(World w, int i, float x, float y, float radius, bool frozen, float dt)
        {
            // No particles while frozen or while time is stopped. The rates rise with the burn and
            // shock stacks.
            if (dt <= 0f | frozen) return;
            int burn = w.EnemyBurn[i];
            int shock = w.EnemyShock[i];
            // Burn: about 1.5 + stacks sparks a second, rising from inside the body radius.
            if (burn > 0 && Chance() < dt * (1.5f + burn))
            {
                float a = Chance() * 6.2831855f, r = radius * Chance();
                AddSpark(GroundMath.ToWorld(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r,
                    0.5f + Chance() * ShotHeight), 0.24f + 0.12f * Chance(), 0.4f, TintFire, 1.8f);
            }
            // Shock: about 1 + stacks still sparks a second on the body's edge.
            if (shock > 0 && Chance() < dt * (1f + shock))
            {
                float a = Chance() * 6.2831855f;
                AddSpark(GroundMath.ToWorld(x + Mathf.Cos(a) * radius, y + Mathf.Sin(a) * radius,
                    0.4f + Chance() * 1.1f), 0.22f, 0.09f, TintShock);
            }
        }

        void DrawEnemies(World w, float alpha, Vec2 hero)
        {
            // idle is absolute seconds for the animation clocks; now is render time in ticks for
            // phase timing.
            float idle = (w.Tick + alpha) * (1f / 60f);
            float now = w.Tick - 1 + alpha;
            float heroR = w.Hero.Radius;

            int types = EnemyDefs.All.Length;
            // One crowd pass per enemy type, and each pass scans every enemy for that type.
            for (int t = 0; t < types; t++)
            {
                var model = _assets.Enemies[t];
                if (model == null) continue;
                var def = EnemyDefs.All[t];
                var tint = _assets.EnemyTints[t];
                var move = model.Clip(CrowdAnim.Move);
                var wind = model.Clip(CrowdAnim.Attack);
                var rest = model.Clip(CrowdAnim.Idle);
                var jump = model.Clip(CrowdAnim.Jump);
                var daze = model.Clip(CrowdAnim.Stun);
                // authored is the clip's ground speed at this type's size, and walk speeds the
                // clip up to match the sim. A speed of 3 against an authored 2 gives 1.5, clamped
                // to 0.7–1.5; a clip without ground speed plays at 1.
                float authored = move.GroundSpeed * model.ScaleForRadius(def.Radius);
                float walk = authored > 0.01f
                    ? Mathf.Clamp(def.Speed / authored, 0.7f, MaxMoveRate) : 1f;
                bool isBoss = def.Behavior == EnemyBehavior.Boss;
                // Enemies that close in to hit blend toward their attack pose near the hero.
                bool lunger = def.Behavior == EnemyBehavior.Lunge
                    || def.Behavior == EnemyBehavior.Stalk;

                _crowd.Begin(model, _bounds, false, !isBoss);
                for (int i = 0; i < w.EnemyCount; i++)
                {
                    if (w.EnemyType[i] != t) continue;

                    // Interpolated position; the facing is the sim's current direction.
                    float x = MathUtil.Lerp(w.EnemyPrevX[i], w.EnemyX[i], alpha);
                    float y = MathUtil.Lerp(w.EnemyPrevY[i], w.EnemyY[i], alpha);
                    float r = w.EnemyRadius[i];

                    // One offset per enemy, so a crowd does not move in step.
                    float off = PhaseOffset(w.EnemyId[i]);
                    float fx = w.EnemyDirX[i], fy = w.EnemyDirY[i];

                    float dvx = w.EnemyX[i] - w.EnemyPrevX[i];
                    float dvy = w.EnemyY[i] - w.EnemyPrevY[i];
                    // Moving means a speed above 20% of the type's speed; slower enemies play the
                    // idle clip.
                    bool moving = Mathf.Sqrt(dvx * dvx + dvy * dvy) * 60f
                        > def.Speed * 0.2f;
                    bool stunned = w.IsFrozen(i);

                    // A frozen enemy holds a single move frame chosen by its offset.
                    float row = stunned ? move.RowAt(off * move.Length)
                        : moving ? move.RowAt(idle * walk + off * move.Length)
                                 : rest.RowAt(idle + off * rest.Length);
                    float pose = row;
                    float strike = row;
                    float blend = 0f;
                    float scale = model.ScaleForRadius(r);
                    float hop = 0f;
                    // The hit flash fades over 4 ticks and is scaled by the comfort flash setting.
                    float fade = Mathf.Clamp01(1f - (w.Tick + alpha - w.EnemyHitTick[i]) / HitFlashTicks) * Comfort.Flash;
                    var phase = w.EnemyPhaseOf[i];
                    float since = now - w.EnemyPhaseStart[i];
                    // span is progress through the current phase, from 0 to 1; arrive is progress
                    // through the phase's first 6 ticks.
                    float span = Mathf.Clamp01(since / Mathf.Max(1f,
                        (float)(w.EnemyPhaseEnd[i] - w.EnemyPhaseStart[i])));
                    float arrive = Mathf.Clamp01(since / PhaseBlendTicks);

                    // The branch order matters: frozen comes first, then lungers, then windup,
                    // then the phase switch.
                    if (stunned)
                        fade = Mathf.Max(fade, 0.22f);
                    else if (lunger)
                    {
                        float hz = hero.X - x, hq = hero.Y - y;
                        // d is the gap between the two bodies beyond touching, less 0.1, over 0.4
                        // and clamped; blend is one minus its smoothstep. A 0.3 gap gives d = 0.5
                        // and blend 0.5, and a gap of 0.1 or less gives 1.
                        float d = Mathf.Clamp01((Mathf.Sqrt(hz * hz + hq * hq) - r - heroR
                            - 0.1f) / 0.4f);
                        blend = 1f - d * d * (3f - 2f * d);
                        strike = wind.RowAt(idle + off * wind.Length);
                    }
                    else if (phase == EnemyPhase.Windup)
                    {
                        // strike is the attack clip's first frame, and blend starts at 1 and falls
                        // to 0 over the first 6 ticks of the phase.
                        strike = wind.RowAt(0f);
                        blend = 1f - arrive;
                    }
                    else
                    {
                        blend = 1f - arrive;
                        // Only bosses have an attack here, and the twin reads the twin's own
                        // current attack.
                        var act = isBoss
                            ? (w.EnemyId[i] == w.TwinId ? w.TwinCurrent : w.BossCurrent)
                            : BossAttack.None;
                        // Underground mid-burrow: not drawn at all.
                        if (act == BossAttack.Burrow && phase == EnemyPhase.Act
                            && w.EnemyAirborne[i])
                            continue;
                        // Barrage and Stampede bosses, and vacuum-type enemies, count as casting.
                        bool casting = act == BossAttack.Barrage
                            || act == BossAttack.Stampede
                            || def.Behavior == EnemyBehavior.Vacuum;
                        switch (phase)
                        {
                            case EnemyPhase.Act:
                                if (def.Behavior == EnemyBehavior.Circling)
                                {
                                    // Circling enemies in their act phase grow by up to 25% and
                                    // flash faster as the phase goes on.
                                    pose = rest.RowAt(idle * 2.5f);
                                    scale *= 1f + 0.25f * span;
                                    fade = Mathf.Max(fade, 0.35f
                                        + 0.35f * Mathf.Sin(span * span * 60f));
                                }
                                else if (act == BossAttack.Leap)
                                {
                                    // A leap plays the jump clip, casting acts loop the move clip
                                    // faster, and any other act plays the attack clip up to its
                                    // hit frame on span squared.
                                    pose = jump.RowAt(idle);
                                    // The hop is a parabola peaking at 28 × 0.25 = 7 at mid-phase,
                                    // which is LeapHeight, so the shadow is at half size at the
                                    // top.
                                    hop = 28f * span * (1f - span);
                                }
                                else if (casting)
                                    pose = move.RowAt(idle * 2.2f);
                                else
                                    pose = wind.RowAt(model.AttackHit * span * span);
                                break;
                            case EnemyPhase.Recover:
                                // Recovery idles after a leap or a cast, and otherwise plays the
                                // rest of the attack clip from the hit frame.
                                if (act == BossAttack.Leap | casting)
                                    pose = rest.RowAt(idle);
                                else
                                    pose = wind.RowAt(Mathf.Lerp(model.AttackHit, wind.Length, span));
                                break;
                            case EnemyPhase.Hover:
                                pose = move.RowAt(idle * 3f);
                                break;
                            case EnemyPhase.Channel:
                                pose = wind.RowAt(Mathf.Repeat(idle * 1.2f, wind.Length));
                                break;
                            default:
                                // Every other phase plays the stun clip from the phase start, with
                                // a faint flicker.
                                pose = daze.RowAt(since * (1f / 60f));
                                fade = Mathf.Max(fade, 0.12f + 0.1f * Mathf.Sin(idle * 10f));
                                break;
                        }
                    }

                    // Elites are brightened before the status tints are applied.
                    var color = StatusTint(w, i, (byte)w.EnemyAffix[i] != 0 ? tint * EliteTint : tint, stunned, idle + off * 7f);
                    StatusSparks(w, i, x, y, r, stunned, _statusDt);

                    var placement = Placement(x, y, fx, fy, scale, hop);
                    // Per-instance data: pose row, strike row and blend in one vector; colour with
                    // the flash fade in w in the other.
                    _crowd.Add(in placement,
                        new Vector4(pose, strike, blend, 0f),
                        new Vector4(color.r, color.g, color.b, fade));

                    // The shadow shrinks as the body rises.
                    PushShadow(x, y, r * (1f - 0.5f * Mathf.Clamp01(hop / LeapHeight)));

                    // Shadows are flushed whenever the batch is full.
                    if (_batchCount == BatchSize)
                        Flush(_slab, _assets.BlobShadow, false);
                }
                // Ends this type's crowd pass.
                _crowd.End();
            }
            // Draws the remaining shadows of all types.
            Flush(_slab, _assets.BlobShadow, false);
        }

        void AddGhost(int type, Vec2 pos, Vec2 facing, bool elite)
        {
            // Types without a model get no ghost.
            if (type < 0 || type >= _assets.Enemies.Length) return;
            if (_assets.Enemies[type] == null) return;

            // A zero facing falls back to +Y. Ghosts reuse the 128-slot ring and overwrite the
            // oldest.
            var f = facing.NormalizedOr(Vec2.UnitY);
            int i = _ghostNext;
            _ghostNext = (_ghostNext + 1) % MaxGhosts;
            _ghostType[i] = type;
            _ghostPose[i] = new Vector4(pos.X, pos.Y, f.X, f.Y);
            // An elite's ghost is sized for 1.3 times the type's radius.
            _ghostScale[i] = _assets.Enemies[type].ScaleForRadius(EnemyDefs.All[type].Radius
                * (elite ? 1.3f : 1f));
            _ghostElite[i] = elite;
            _ghostAge[i] = 0f;
        }

        /// <summary>The death clip, played out once in place.</summary>
        void DrawGhosts(float dt)
        {
            // One crowd pass per model for its ghosts.
            for (int t = 0; t < _assets.Enemies.Length; t++)
            {
                var model = _assets.Enemies[t];
                if (model == null) continue;
                var tint = _assets.EnemyTints[t];
                var clip = model.Clip(CrowdAnim.Death);
                // The death clip plays at 1.6 times speed, so a 1.6-second clip lasts one second.
                float duration = clip.Length / DeathSpeed;

                _crowd.Begin(model, _bounds, false, true);
                for (int i = 0; i < MaxGhosts; i++)
                {
                    if (_ghostType[i] != t || _ghostAge[i] >= duration) continue;
                    float age = _ghostAge[i];
                    var pose = _ghostPose[i];
                    // done rises from 0 to 1 over the last 0.35 s, and the flash fade falls to 0
                    // within the first 0.12 s.
                    float done = Mathf.Clamp01((age - (duration - DeathFade)) / DeathFade);
                    float fade = Mathf.Clamp01(1f - age / 0.12f);
                    var color = _ghostElite[i] ? tint * EliteTint : tint;
                    var placement = Placement(pose.x, pose.y, pose.z, pose.w, _ghostScale[i], 0f);
                    _crowd.Add(in placement,
                        new Vector4(clip.RowAt(age * DeathSpeed), 0f, 0f, done),
                        new Vector4(color.r, color.g, color.b, fade));
                }
                _crowd.End();
            }
            // Every used slot keeps ageing, even past its clip; free slots stay at MaxValue.
            for (int i = 0; i < MaxGhosts; i++)
                if (_ghostAge[i] < float.MaxValue) _ghostAge[i] += dt;
        }

        void PushShadow(float x, float y, float radius)
        {
            // The shadow decal is 2.6 times the radius across, at shadow height.
            float d = radius * 2.6f;
            Push(Matrix4x4.TRS(GroundMath.ToWorld(x, y, ShadowHeight),
                Quaternion.identity, new Vector3(d, 1f, d)));
        }

        void DrawProjectiles(World w, float alpha)
        {
            for (int i = 0; i < w.ProjectileCount; i++)
            {
                float x = MathUtil.Lerp(w.ProjPrevX[i], w.ProjX[i], alpha);
                float y = MathUtil.Lerp(w.ProjPrevY[i], w.ProjY[i], alpha);
                float r = w.ProjRadius[i];
                var dir = new Vec2(w.ProjVelX[i], w.ProjVelY[i]).NormalizedOr(Vec2.UnitY);

                // Kit and champion styles draw themselves and skip the default bolt.
                if (DrawKitShot(w, i, x, y, dir)) continue;

                // The trail grows with the distance travelled.
                float range = w.ProjStyle[i] == ProjectileStyle.Curse ? 12f
                    : w.Hero.Range;
                // Distance travelled so far: curse shots count out of 12 and the rest out of the
                // hero's range, so a fresh shot has none.
                float trail = Mathf.Max(0f, range - w.ProjRangeLeft[i]);
                var bolt = GroundMath.ToWorld(new Vec2(x, y) + dir * r, ShotHeight);
                var flatDir = new Vector3(dir.X, 0f, dir.Y);
                int element = (int)w.ProjHit[i].Element;
                if (w.ProjStyle[i] == ProjectileStyle.Curse)
                {
                    _fx.NeedleNow(bolt, flatDir,
                        Mathf.Min(r * 18f, trail + r * 3f), r * 3.6f, element, i * 0.618f % 1f);
                    _fx.GlintNow(bolt, r * 4.5f, element, 0.3f,
                        (_time * 3f + i * 0.37f) % 1f);
                }
                else
                {
                    _fx.BoltNow(bolt, flatDir, Mathf.Min(r * 14f, trail + r * 3f),
                        r * 3.45f, element, i * 0.618f % 1f);
                    _fx.FlareNow(bolt - flatDir * r, r * 7f, element, 0f);
                }
            }
        }

        /// <summary>
        /// Draws enemy shots as orbs with trailing streaks, then their shadows.
        /// </summary>
        void DrawEnemyShots(World w, float alpha, float dt)
        {
            for (int i = 0; i < w.EnemyShotCount; i++)
            {
                float x = MathUtil.Lerp(w.ShotPrevX[i], w.ShotX[i], alpha);
                float y = MathUtil.Lerp(w.ShotPrevY[i], w.ShotY[i], alpha);
                var at = GroundMath.ToWorld(x, y, ShotHeight);
                var fwd = new Vector3(w.ShotX[i] - w.ShotPrevX[i], 0f, w.ShotY[i] - w.ShotPrevY[i]);
                float speed = fwd.magnitude;
                // A shot that did not move has no direction.
                fwd = speed > 1e-5f ? fwd / speed : Vector3.zero;
                float size = w.ShotRadius[i];
                _fx.OrbNow(at, fwd, size * 2f, FxDrawer.TintEnemy, i * 0.37f % 1f);

                if (dt <= 0f || speed <= 1e-5f) continue;

                // About 30 streaks a second trail each moving shot.
                if (Chance() < dt * 30f)
                {
                    var side = new Vector3(-fwd.z, 0f, fwd.x) * ((Chance() - 0.5f) * size * 1.4f);
                    _fx.AddStreak(at - fwd * size + side, -fwd * (2f + 2f * Chance())
                        + Vector3.up * (0.6f * Chance()), 0.2f + 0.12f * Chance(), 0.22f + 0.12f * Chance(), FxDrawer.TintEnemy, 6f, 0f);
                }
            }

            for (int i = 0; i < w.EnemyShotCount; i++)
            {
                PushShadow(MathUtil.Lerp(w.ShotPrevX[i], w.ShotX[i], alpha),
                    MathUtil.Lerp(w.ShotPrevY[i], w.ShotY[i], alpha),
                    w.ShotRadius[i] * ShotHeight);
                if (_batchCount == BatchSize) Flush(_slab, _assets.BlobShadow, false);
            }
            Flush(_slab, _assets.BlobShadow, false);
        }

        void DrawGems(World w, float alpha)
        {
            // One spin shared by every gem: 120 degrees a second on a diagonal tilt.
            var spin = Quaternion.Euler(0f, _time * 120f, 0f) * Quaternion.Euler(45f, 0f, 45f);

            for (int i = 0; i < w.GemCount; i++)
            {
                float x = MathUtil.Lerp(w.GemPrevX[i], w.GemX[i], alpha);
                float y = MathUtil.Lerp(w.GemPrevY[i], w.GemY[i], alpha);
                Push(Matrix4x4.TRS(GroundMath.ToWorld(x, y, 0.35f),
                    spin, new Vector3(0.22f, 0.22f, 0.22f)));
                // Flushed whenever the batch is full.
                if (_batchCount == BatchSize) Flush(_cube, _assets.Gem, false);
            }
            Flush(_cube, _assets.Gem, false);
        }

        void DrawHitboxes(World w, Vec2 hero, float alpha)
        {
            // The pickup radius goes first, under everything else.
            PushDisc(hero.X, hero.Y, w.Hero.PickupRadius);
            Flush(_slab, _assets.HitboxPickup, false);

            for (int i = 0; i < w.EnemyCount; i++)
            {
                if (w.EnemyAirborne[i]) continue;
                PushDisc(MathUtil.Lerp(w.EnemyPrevX[i], w.EnemyX[i], alpha),
                    MathUtil.Lerp(w.EnemyPrevY[i], w.EnemyY[i], alpha),
                    w.EnemyRadius[i]);
                // Enemy, shot and pillar discs share the enemy hitbox material and flush whenever
                // the batch is full.
                if (_batchCount == BatchSize) Flush(_slab, _assets.HitboxEnemy, false);
            }
            for (int i = 0; i < w.EnemyShotCount; i++)
            {
                PushDisc(MathUtil.Lerp(w.ShotPrevX[i], w.ShotX[i], alpha),
                    MathUtil.Lerp(w.ShotPrevY[i], w.ShotY[i], alpha),
                    w.ShotRadius[i]);
                if (_batchCount == BatchSize) Flush(_slab, _assets.HitboxEnemy, false);
            }
            // The arena's pillars count as obstacles.
            if (w.ArenaActive)
                for (int i = 0; i < World.PillarCount; i++)
                    if (w.PillarAlive[i])
                        PushDisc(w.PillarX[i], w.PillarY[i], World.PillarRadius);
            Flush(_slab, _assets.HitboxEnemy, false);

            for (int i = 0; i < w.ProjectileCount; i++)
            {
                PushDisc(MathUtil.Lerp(w.ProjPrevX[i], w.ProjX[i], alpha),
                    MathUtil.Lerp(w.ProjPrevY[i], w.ProjY[i], alpha),
                    w.ProjRadius[i]);
                if (_batchCount == BatchSize) Flush(_slab, _assets.HitboxProjectile, false);
            }
            Flush(_slab, _assets.HitboxProjectile, false);

            // Arsenal and threat hitboxes follow, then the hero's own disc.
            DrawArsenalHitboxes(w, hero, alpha);
            DrawThreatHitboxes(w);

            // The hero's own box last, over the bolts.
            if (!w.Player.Dead)
            {
                PushDisc(hero.X, hero.Y, w.Hero.Radius);
                Flush(_slab, _assets.HitboxHero, false);
            }
        }

        /// <summary>A flat disc at overlay height.</summary>
        void PushDisc(float x, float y, float radius)
        {
            // A slab scaled to the diameter in x and z, flat in y, at overlay height.
            Push(Matrix4x4.TRS(
                GroundMath.ToWorld(x, y, OverlayHeight),
                Quaternion.identity,
                new Vector3(radius * 2f, 1f, radius * 2f)));
        }

        /// <summary>
        /// No bounds check: pushing a 1024th matrix without a flush throws.
        /// </summary>
        void Push(Matrix4x4 m) => _batch[_batchCount++] = m;

        void Flush(Mesh mesh, Material material, bool lit)
        {
            // The count is reset before drawing, so the batch is empty again whatever the draw
            // does.
            int n = _batchCount;
            _batchCount = 0;
            DrawBatch(mesh, material, lit, n);
        }

        void DrawBatch(Mesh mesh, Material material, bool lit, int count)
        {
            // Nothing to draw at a count of zero.
            if (count == 0) return;
            // Lit draws cast and receive shadows; the others do neither.
            var rp = lit ? Lit(material) : new RenderParams(material)
            {
                worldBounds = _bounds,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
            };
            if (_instancing)
            {
                // The whole filled prefix of _batch goes out in one instanced call.
                Graphics.RenderMeshInstanced(in rp, mesh, 0, _batch, count, 0);
                return;
            }
            for (int i = 0; i < count; i++)
                Graphics.RenderMesh(in rp, mesh, 0, _batch[i]);
        }

        /// <summary>
        /// Render parameters for draws that cast and receive shadows within the map bounds.
        /// </summary>
        RenderParams Lit(Material material) => new RenderParams(material)
        {
            worldBounds = _bounds,
            shadowCastingMode = ShadowCastingMode.On,
            receiveShadows = true,
        };

        /// <summary>Sets the draw bounds and rebuilds the ground mask, platform,
        /// decor and grass when the map size changes.</summary>
        void BuildMap(float half)
        {
            // Bounds are refreshed on every call: 340 by 140 by 340 around the origin, whatever
            // the map size.
            float platformPad = 320f;
            _bounds = new Bounds(Vector3.zero,
                new Vector3(platformPad + 20f, 140f, platformPad + 20f));

            // Everything after this is rebuilt only when the half-size changes.
            if (Mathf.Approximately(half, _mapHalf)) return;
            _mapHalf = half;

            if (_maskTex != null) Destroy(_maskTex);
            _maskTex = null;
            var mask = new GroundMask(half);
            // A baked mask is used when the assets carry one for this exact half-size; otherwise a
            // 512 texture is generated and owned by this view.
            bool baked = _assets.GroundMask != null &&
                Mathf.Approximately(_assets.GroundMaskHalf, half);
            if (!baked) _maskTex = mask.Build(512);
            _ground.SetTexture("_Mask", baked ? _assets.GroundMask : (Texture)_maskTex);
            _ground.SetFloat("_MaskExtent", mask.Extent);
            _ground.SetFloat("_Half", half);

            if (_platform != null) Destroy(_platform);
            // The platform, decor and grass are rebuilt from the new mask and layouts, each
            // disposing the old one first.
            _platform = ShapeMeshes.Platform(mask.Platform, 3f);
            if (_decor != null) _decor.Dispose();
            _decor = new DecorDrawer(_assets.Decor, DecorLayout.Build(half));
            if (_grass != null) _grass.Dispose();
            _grass = new GrassField(_assets.Grass, mask, MapLayout.Build(half));
        }
    }

}
