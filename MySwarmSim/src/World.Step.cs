/*
 * Holds the whole match state as preallocated parallel arrays and advances it one tick at a time.
 * The constructor caps the team size, gives each member its setup and stats, seeds a main and a
 * separate crate random stream, builds the spatial grid and decor, then initialises members in two
 * passes. Each Step fills _inputs and calls Advance. Advance handles players leaving and freezes
 * the world while any card choice is open. Otherwise it runs player and weapon updates, then the
 * world systems in a fixed order, increments Tick and prepares the next offers. Per-member work
 * runs after Use(i) selects that member, and Advance restores the focused member with Use(_focus).
 * ComputeHash folds the simulated state into one 32-bit value for sync checks.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim
{
    /// <summary>
    /// L'état complet et mutable de la partie.
    /// Tout est en tableaux pré-alloués de capacité fixe : aucun cycle de vie d'entité, zéro
    /// allocation, zéro GC en jeu.
    /// </summary>
    public sealed partial class World
    {
        // Terrain.
        public readonly float[] PillarX = new float[PillarCount];
        public readonly float[] PillarY = new float[PillarCount];
        public readonly bool[] PillarAlive = new bool[PillarCount];

        /// <summary>
        /// Scratch buffers with one slot per card, kept out of the simulated state.
        /// </summary>
        [Transient] private readonly int[] _candidates = new int[Cards.All.Length];
        [Transient] private readonly float[] _weights = new float[Cards.All.Length];

        // Statuts, parallèles aux ennemis. byte = stacks. Tous pré-alloués : aucun ennemi ne porte
        // d'objet, le monde reste des tableaux.
        public readonly byte[] EnemyBurn = new byte[MaxEnemies];
        public readonly byte[] EnemyChill = new byte[MaxEnemies];
        public readonly byte[] EnemyShock = new byte[MaxEnemies];
        public readonly float[] EnemyBurnHit = new float[MaxEnemies];   // dernier dégât de brûlure, pour l'affichage
        /// <summary>
        /// EnemyBurnEnd and EnemyBurnNext are absolute tick numbers, compared against the world
        /// tick rather than counted down.
        /// </summary>
        public readonly int[] EnemyBurnEnd = new int[MaxEnemies];       // fin du statut Brûlure
        public readonly int[] EnemyBurnNext = new int[MaxEnemies];      // prochain tick de dégât
        public readonly int[] EnemyChillEnd = new int[MaxEnemies];
        public readonly int[] EnemyFrozenUntil = new int[MaxEnemies];
        /// <summary>
        /// The freeze and chill-immunity ends are also absolute ticks. The hash mixes
        /// EnemyFrozenUntil and EnemyArmorBreakEnd, but not the chill or burn end ticks.
        /// </summary>
        public readonly int[] EnemyChillImmuneUntil = new int[MaxEnemies];
        public readonly int[] EnemyShockEnd = new int[MaxEnemies];
        public readonly int[] EnemyArmorBreakEnd = new int[MaxEnemies];
        public readonly int[] EnemyArcReady = new int[MaxEnemies];      // rechargement de l'étincelle
        public readonly float[] EnemyArmor = new float[MaxEnemies];
        public readonly byte[] EnemyBurnOwner = new byte[MaxEnemies];

        // Les cibles de l'arc, pré-allouées : aucun tableau par tir.
        [Transient] private readonly int[] _arcTargets = new int[3];
        [Transient] private readonly float[] _arcDistances = new float[3];

        // ==== CAISSES ===============================================================
        // Pré-alloué, jamais de List : 3 emplacements.

        public readonly float[] CrateX = new float[MaxCrates];
        public readonly float[] CrateY = new float[MaxCrates];
        public readonly BonusKind[] CrateBonus = new BonusKind[MaxCrates];
        public readonly int[] CrateTick = new int[MaxCrates];
        /// <summary>
        /// The first crate is due at CrateFirstTicks. This counter is mixed into the hash, so peers
        /// must agree on it.
        /// </summary>
        private int _nextCrateTick = CrateFirstTicks;

        public readonly float[] ChestX = new float[MaxChests];
        public readonly float[] ChestY = new float[MaxChests];
        public readonly bool[] ChestBoss = new bool[MaxChests];
        public readonly int[] ChestTick = new int[MaxChests];

        // Divisions en attente, à faire naître en fin de mise à jour.
        private readonly int[] _splitType = new int[MaxSplits];
        private readonly float[] _splitX = new float[MaxSplits];
        private readonly float[] _splitY = new float[MaxSplits];
        /// <summary>
        /// Enemy arrays are parallel and indexed by slot. The hash reads only slots 0 to EnemyCount
        /// - 1, so those are the live ones.
        /// </summary>
        public readonly float[] EnemyX = new float[MaxEnemies];
        public readonly float[] EnemyY = new float[MaxEnemies];
        public readonly float[] EnemyPrevX = new float[MaxEnemies];
        public readonly float[] EnemyPrevY = new float[MaxEnemies];
        public readonly float[] EnemyHp = new float[MaxEnemies];
        public readonly float[] EnemyMaxHp = new float[MaxEnemies];
        public readonly float[] EnemyRadius = new float[MaxEnemies];
        public readonly float[] EnemySpeed = new float[MaxEnemies];
        public readonly float[] EnemyContactDamage = new float[MaxEnemies];
        public readonly int[] EnemyType = new int[MaxEnemies];       // index dans la table d'espèces
        public readonly uint[] EnemyId = new uint[MaxEnemies];
        public readonly int[] EnemyHitTick = new int[MaxEnemies];
        public readonly EnemyPhase[] EnemyPhaseOf = new EnemyPhase[MaxEnemies];
        public readonly int[] EnemyPhaseStart = new int[MaxEnemies];
        public readonly int[] EnemyPhaseEnd = new int[MaxEnemies];   // fin de phase, en ticks absolus
        public readonly int[] EnemyCooldown = new int[MaxEnemies];
        public readonly int[] EnemySlowTicks = new int[MaxEnemies];
        public readonly float[] EnemyDirX = new float[MaxEnemies];
        public readonly float[] EnemyDirY = new float[MaxEnemies];
        public readonly bool[] EnemyAirborne = new bool[MaxEnemies];
        // AFFIXES. None est la valeur de chaque espèce de base.
        public readonly Affix[] EnemyAffix = new Affix[MaxEnemies];
        public readonly bool[] EnemyBlocked = new bool[MaxEnemies];
        public readonly bool[] EnemyHasted = new bool[MaxEnemies];
        public readonly float[] EnemyFromX = new float[MaxEnemies];
        public readonly float[] EnemyFromY = new float[MaxEnemies];
        public readonly float[] EnemyToX = new float[MaxEnemies];
        public readonly float[] EnemyToY = new float[MaxEnemies];
        // Contact déjà imputé par ce coup, pour ne pas le marteler chaque tick.
        public readonly byte[] EnemyAttackHit = new byte[MaxEnemies];
        // À QUI foncer : index DANS l'équipe.
        public readonly byte[] EnemyTarget = new byte[MaxEnemies];
        /// <summary>
        /// Ids start at 1, which leaves 0 free for "no enemy", the value FoxTarget uses for no
        /// target.
        /// </summary>
        private uint _nextEnemyId = 1;

        // Ennemis nés de la division, mis en attente pour ne pas modifier le tableau pendant la
        // boucle de mise à jour.
        [Transient] private readonly float[] _newX = new float[MaxEnemies];
        [Transient] private readonly float[] _newY = new float[MaxEnemies];
        [Transient] private float _killXp = 1f;

        // Tirs ennemis, tableau à part des projectiles des joueurs.
        public readonly float[] ShotX = new float[MaxEnemyShots];
        public readonly float[] ShotY = new float[MaxEnemyShots];
        public readonly float[] ShotPrevX = new float[MaxEnemyShots];
        public readonly float[] ShotPrevY = new float[MaxEnemyShots];
        public readonly float[] ShotVelX = new float[MaxEnemyShots];
        public readonly float[] ShotVelY = new float[MaxEnemyShots];
        public readonly float[] ShotRadius = new float[MaxEnemyShots];
        public readonly float[] ShotDamage = new float[MaxEnemyShots];
        public readonly float[] ShotRangeLeft = new float[MaxEnemyShots];
        /// <summary>
        /// Shots are tied to their shooter by EnemyId, not by slot index.
        /// </summary>
        public readonly uint[] ShotOwner = new uint[MaxEnemyShots]; // EnemyId du tireur

        // Renards : un tableau à part.
        public readonly float[] FoxX = new float[MaxFoxes];
        public readonly float[] FoxY = new float[MaxFoxes];
        public readonly float[] FoxPrevX = new float[MaxFoxes];
        public readonly float[] FoxPrevY = new float[MaxFoxes];
        public readonly float[] FoxDirX = new float[MaxFoxes];
        public readonly float[] FoxDirY = new float[MaxFoxes];
        public readonly byte[] FoxOwner = new byte[MaxFoxes]; // index joueur, pour le crédit des dégâts
        public readonly uint[] FoxTarget = new uint[MaxFoxes]; // EnemyId visé, 0 = aucun
        public readonly int[] FoxBiteReady = new int[MaxFoxes];
        public readonly int[] FoxRushTicks = new int[MaxFoxes];

        // Charge du renard.
        public readonly float[] FoxRushX = new float[MaxFoxes];
        public readonly float[] FoxRushY = new float[MaxFoxes];
        public readonly int[] FoxBiteTick = new int[MaxFoxes];
        public readonly float[] GemX = new float[MaxGems];
        public readonly float[] GemY = new float[MaxGems];
        public readonly float[] GemPrevX = new float[MaxGems]; // rendu : aspiration glissée, pas d'épinglage brut
        public readonly float[] GemPrevY = new float[MaxGems];
        public readonly float[] GemValue = new float[MaxGems];
        public readonly bool[] GemAttracted = new bool[MaxGems];
        public readonly byte[] GemOwner = new byte[MaxGems];

        // Dangers du terrain, tableaux pré-alloués.
        public readonly Shape[] HazardShape = new Shape[MaxHazards];
        public readonly HazardKind[] HazardKinds = new HazardKind[MaxHazards];
        // Début et fin de vie, en ticks du monde.
        public readonly int[] HazardStart = new int[MaxHazards];
        public readonly int[] HazardEnd = new int[MaxHazards];
        public readonly float[] HazardDamage = new float[MaxHazards];

        public readonly uint[] CrystalId = new uint[CrystalCount];

        // Projectiles des joueurs.
        public readonly float[] ProjX = new float[MaxProjectiles];
        public readonly float[] ProjY = new float[MaxProjectiles];
        public readonly float[] ProjPrevX = new float[MaxProjectiles];
        public readonly float[] ProjPrevY = new float[MaxProjectiles];
        public readonly float[] ProjVelX = new float[MaxProjectiles];
        public readonly float[] ProjVelY = new float[MaxProjectiles];
        public readonly float[] ProjRadius = new float[MaxProjectiles];
        public readonly Hit[] ProjHit = new Hit[MaxProjectiles];
        public readonly float[] ProjRangeLeft = new float[MaxProjectiles];
        public readonly int[] ProjPierceLeft = new int[MaxProjectiles];
        public readonly int[] ProjBounces = new int[MaxProjectiles];
        public readonly ProjectileStyle[] ProjStyle = new ProjectileStyle[MaxProjectiles];
        public readonly bool[] ProjReturning = new bool[MaxProjectiles];
        public readonly int[] ProjHover = new int[MaxProjectiles];
        public readonly byte[] ProjOwner = new byte[MaxProjectiles];
        private readonly uint[] _projHits = new uint[32768];
        private readonly int[] _projHitCount = new int[MaxProjectiles];

        [Transient] private readonly StatSheet _sheetBefore = new StatSheet();
        [Transient] private readonly StatSheet _sheetAfter = new StatSheet();
        [Transient] private readonly LineKind[] _lineKinds = new LineKind[StatSheet.MaxRows];
        [Transient] private readonly int[] _lineBefore = new int[StatSheet.MaxRows];

        // ==== STRIKES ===========================================================
        // Capacité fixe, aucune allocation.
        public readonly Shape[] StrikeShape = new Shape[MaxStrikes];
        public readonly StrikeKind[] StrikeKinds = new StrikeKind[MaxStrikes];
        public readonly StrikeState[] StrikeStates = new StrikeState[MaxStrikes];
        public readonly int[] StrikeStart = new int[MaxStrikes];
        public readonly int[] StrikeImpact = new int[MaxStrikes];
        public readonly int[] StrikeEnd = new int[MaxStrikes];
        public readonly float[] StrikeDamage = new float[MaxStrikes];
        public readonly Hit[] StrikeHit = new Hit[MaxStrikes];
        public readonly bool[] StrikeFromPlayer = new bool[MaxStrikes];
        public readonly byte[] StrikeOwner = new byte[MaxStrikes];
        public readonly uint[] StrikeSource = new uint[MaxStrikes];

        /// <summary>
        /// The value starts at -1. The hash mixes it plus one, so -1 contributes 0.
        /// </summary>
        public int TwinDownType = -1;
        private int _nextType = -1;
        [Transient] private readonly uint[] _chain = new uint[Arsenal.ArcMaxTargets];

        // ==== ZONES =============================================================
        //
        // Une ZONE est un élément qui PERSISTE plusieurs ticks.
        [Transient] private readonly int[] _missileTargets = new int[Arsenal.SwarmMissiles];
        [Transient] private readonly float[] _missileDistances = new float[Arsenal.SwarmMissiles];
        public readonly Shape[] ZoneShape = new Shape[MaxZones];
        public readonly ZoneKind[] ZoneKinds = new ZoneKind[MaxZones];
        public readonly int[] ZoneStart = new int[MaxZones];
        public readonly int[] ZoneEnd = new int[MaxZones];
        public readonly Hit[] ZoneHit = new Hit[MaxZones];
        public readonly byte[] ZoneOwner = new byte[MaxZones];
        /// <summary>
        /// The constructor raises this to at least 1 from Config.StartWave.
        /// </summary>
        public int Wave = 1;

        // Sorties de la frame en cours, jamais lues par la logique : c'est le contrat qui empêche
        // le rendu de devenir une règle du jeu.
        [Transient] public readonly SimEvent[] Events = new SimEvent[MaxEvents];
        /// <summary>
        /// Per-enemy scratch buffer, outside the simulated state.
        /// </summary>
        [Transient] private readonly int[] _scratch = new int[MaxEnemies];

        public World(SimConfig config, HeroStats hero = null)
        {
            // A null config is replaced by a default SimConfig, and everything below reads that.
            Config = config ?? new SimConfig();
            // The team is capped at Coop.MaxPlayers. Team and _inputs are both sized to the capped
            // value, so Step never reads more inputs than that.
            TeamSize = Math.Min(Config.TeamSize, Coop.MaxPlayers);
            Team = new Member[TeamSize];
            _inputs = new InputFrame[TeamSize];
            for (int i = 0; i < TeamSize; i++)
            {
                HeroStats stats = hero;
                // Member 0 gets the passed stats object itself, and every other member gets its
                // own copy, so changes to one member's stats do not reach the others. When hero is
                // null, each member falls back to its kit's stats.
                if (i > 0 && hero != null) { stats = new HeroStats(); stats.CopyFrom(hero); }
                // Member 0 takes its setup from Config itself and member i from Config.Allies[i -
                // 1], so Allies needs at least TeamSize - 1 entries.
                Team[i] = new Member(i, i == 0 ? Config : Config.Allies[i - 1], stats);
            }
            Rng = new Rng(Config.Seed);
            float half = Config.ArenaHalfSize;
            // The grid covers the whole arena square in cells 2 units wide and has room for
            // MaxEnemies entries.
            _grid = new SpatialGrid(-half, -half, half, half, 2f, MaxEnemies);
            Decor = Config.Decor ? MapLayout.Field(half) : DecorField.Empty;
            // Crates draw from their own Rng, seeded from Config.Seed, so crate draws leave the
            // main Rng stream untouched.
            _crateRng = new Rng(Config.Seed * 2654435761u + 797310u);
            _maxEnemyRadius = EnemyDefs.MaxRadius;
            for (int i = 0; i < TeamSize; i++)
            {
                Use(i);
                // Stats are recomputed before Hp and DashCharges read Hero.MaxHp and
                // Hero.DashMaxCharges. Without this, a member would start with values from stale
                // stats.
                RecomputeHero();
                Player.Pos = StartPos(i, TeamSize);
                Player.PrevPos = Player.Pos;
                Player.AimDir = Vec2.UnitY;
                Player.Hp = Hero.MaxHp;
                Player.DashCharges = Hero.DashMaxCharges;
                Player.Level = 1;
                Player.ChargesE = 1;
                InitUnlocks();
            }
            // Loadouts and start cards are granted only after every member has a position, HP,
            // level and unlocks from the first pass.
            for (int i = 0; i < TeamSize; i++)
            {
                Use(i);
                InitLoadout();
                GrantStartCards();
            }
            Wave = Math.Max(1, Config.StartWave);
            Focus = 0;
        }

        /// <summary>Un tick à l'entrée donnée, pour les tests qui pilotent un seul héros.</summary>
        public void Step(in InputFrame input)
        {
            // Only the first hero is driven. Every other member gets a default input for this
            // tick.
            _inputs[0] = input;
            for (int i = 1; i < TeamSize; i++) _inputs[i] = default;
            Advance();
        }

        /// <summary>Un tick avec une entrée par joueur.</summary>
        public void Step(InputFrame[] inputs)
        {
            // The array must hold at least TeamSize frames, and extra entries are ignored.
            for (int i = 0; i < TeamSize; i++) _inputs[i] = inputs[i];
            Advance();
        }

        /// <summary>Un CHOIX est ouvert devant au moins un joueur.</summary>
        public bool AwaitingChoice
        {
            get
            {
                for (int i = 0; i < TeamSize; i++) if (Team[i].OfferCount > 0) return true;
                return false;
            }
        }

        private void Advance()
        {
            // A finished match ignores input and leaves Tick unchanged.
            if (Over) return;
            for (int i = 0; i < TeamSize; i++)
                if (_inputs[i].Left && !Team[i].Player.Gone) Leave(i);
            // Leaving can end the match, in which case nothing else runs this tick.
            if (Over) { Use(_focus); return; }
            if (AwaitingChoice)
            {
                // Chacun pour soi : le monde reste gelé, l'un appuyant ne décide pas pour les autres.
                for (int i = 0; i < TeamSize; i++)
                {
                    Use(i);
                    if (OfferCount == 0) continue;
                    InputFrame input = _inputs[i];
                    // Reroll wins over Banish, which wins over Pick. Banish and Pick are 1-based,
                    // so Pick = 2 calls ChooseCard(1). A value of 0 or above OfferCount does
                    // nothing this tick.
                    if (input.Reroll) Reroll();
                    else if (input.Banish >= 1 && input.Banish <= OfferCount) Banish(input.Banish - 1);
                    else if (input.Pick >= 1 && input.Pick <= OfferCount) ChooseCard(input.Pick - 1);
                }
                Use(_focus);
                // Returning here skips every world system and the Tick increment, so time stays
                // frozen until all offers are closed.
                return;
            }

            // La mort d'un joueur n'arrête pas le monde.
            for (int i = 0; i < TeamSize; i++)
                if (Team[i].Active) { Use(i); UpdatePlayer(in _inputs[i]); }

            // Weapons run for every member that is not Gone, including dead ones.
            for (int i = 0; i < TeamSize; i++)
                if (!Team[i].Player.Gone) { Use(i); UpdateWeapons(); }

            // World systems run in this fixed order, after all members have moved and fired.
            // Reordering them changes results and therefore the hash.
            UpdateZones();
            if (TeamSize > 1) UpdateRevives();
            if (Config.SpawnerEnabled) UpdateSpawner();
            UpdateArena();
            UpdateStatuses();
            UpdateEnemies();
            UpdateProjectiles();
            UpdateEnemyShots();
            UpdateStrikes();
            UpdateHazards();
            ApplyContactDamage();
            UpdateGems();
            UpdateChests();
            UpdateCrates();
            // Dead enemies are removed first, and only then are the queued splits spawned.
            RemoveDeadEnemies();
            SpawnSplits();
            // Tick rises only after every system has run. While they run, Now already equals the
            // value Tick takes here.
            Tick++;
            // Offers are prepared per member after the tick has advanced.
            for (int i = 0; i < TeamSize; i++) { Use(i); NextOffer(); }
            Use(_focus);
        }

        /// <summary>
        /// Only the count is reset. Old entries stay in the array and are overwritten by later Emit
        /// calls.
        /// </summary>
        public void ClearEvents() => EventCount = 0;

        private void Emit(SimEventKind kind, Vec2 pos, float value = 0f, int data = 0, Vec2 aux = default)
        {
            // When the buffer is full, the event is dropped and counted in DroppedEvents rather
            // than growing the array.
            if (EventCount >= Events.Length) { DroppedEvents++; return; }
            ref SimEvent e = ref Events[EventCount++];
            e.Kind = kind;
            e.Pos = pos;
            e.Value = value;
            e.Data = data;
            e.Aux = aux;
            // The event is tagged with whichever member the last Use call selected.
            e.Hero = (byte)_m.Index;
        }

        /// <summary>
        /// Example: during the tick that takes Tick from 41 to 42, Now is 42.
        /// </summary>
        private int Now => Tick + 1;

        private Vec2 ClampToArena(Vec2 p, float radius)
        {
            // Example: with ArenaHalfSize 20 and radius 0.5, each axis is clamped to the range
            // -19.5 to 19.5, so the whole circle stays inside the arena.
            float limit = Config.ArenaHalfSize - radius;
            return new Vec2(MathUtil.Clamp(p.X, -limit, limit), MathUtil.Clamp(p.Y, -limit, limit));
        }

        // ==================== Hash de synchro ====================

        /// <summary>Hash all world-affecting state: positions, cooldowns, RNG stream state.</summary>
        public uint ComputeHash()
        {
            // These are the 32-bit FNV offset basis and prime. The order of every Mix call is part
            // of the result, so all peers must run identical code.
            uint h = 2166136261u;
            Mix(ref h, (uint)Tick);
            Mix(ref h, Rng.StateHash);
            Mix(ref h, (uint)Kills);
            Mix(ref h, (uint)EnemyCount);
            // Enemy state is mixed in several separate passes over the live slots. Moving a field
            // between passes changes the hash.
            for (int i = 0; i < EnemyCount; i++)
            {
                Mix(ref h, EnemyX[i]);
                Mix(ref h, EnemyY[i]);
                Mix(ref h, EnemyHp[i]);
            }
            Mix(ref h, (uint)ProjectileCount);
            for (int i = 0; i < ProjectileCount; i++)
            { Mix(ref h, ProjX[i]); Mix(ref h, ProjY[i]); Mix(ref h, (uint)ProjOwner[i]); }
            Mix(ref h, (uint)GemCount);
            for (int i = 0; i < GemCount; i++) { Mix(ref h, GemX[i]); Mix(ref h, GemY[i]); }

            Mix(ref h, (uint)Wave);
            Mix(ref h, (uint)WaveTick);
            Mix(ref h, (uint)StrikeCount);
            for (int i = 0; i < StrikeCount; i++)
            {
                Mix(ref h, (uint)StrikeImpact[i]);
                Mix(ref h, StrikeShape[i].Center.X);
                Mix(ref h, StrikeShape[i].Center.Y);
            }
            Mix(ref h, (uint)EnemyShotCount);
            for (int i = 0; i < EnemyShotCount; i++) { Mix(ref h, ShotX[i]); Mix(ref h, ShotY[i]); }

            for (int i = 0; i < EnemyCount; i++)
            {
                Mix(ref h, (uint)EnemyPhaseOf[i]);
                Mix(ref h, (uint)EnemyPhaseEnd[i]);
                Mix(ref h, (uint)EnemyTarget[i]);
            }
            for (int i = 0; i < EnemyCount; i++)
            {
                // The three stack counts are packed into one word: burn in bits 0 to 7, chill in
                // bits 8 to 15 and shock in bits 16 to 23.
                Mix(ref h, (uint)((EnemyBurn[i] | ((uint)EnemyChill[i] << 8)) | ((uint)EnemyShock[i] << 16)));
                Mix(ref h, (uint)EnemyFrozenUntil[i]);
                Mix(ref h, (uint)EnemyArmorBreakEnd[i]);
            }

            Mix(ref h, (uint)ZoneCount);
            Mix(ref h, (uint)(BossActive ? 1 : 0));
            Mix(ref h, (uint)BossStage);
            Mix(ref h, ArenaRadius);
            for (int i = 0; i < EnemyCount; i++) { Mix(ref h, (uint)EnemyAffix[i]); Mix(ref h, EnemyDirX[i]); Mix(ref h, EnemyDirY[i]); }
            Mix(ref h, (uint)ChestCount);
            for (int i = 0; i < ChestCount; i++) { Mix(ref h, ChestX[i]); Mix(ref h, ChestY[i]); }

            Mix(ref h, (uint)HazardCount);
            for (int i = 0; i < HazardCount; i++) { Mix(ref h, (uint)HazardEnd[i]); }
            Mix(ref h, (uint)BossType);
            Mix(ref h, (uint)CrystalsAlive);
            Mix(ref h, BeamAngle);
            Mix(ref h, (uint)(BeamsActive ? 1 : 0));
            Mix(ref h, TwinId);
            // The offset lets -1 mix as 0.
            Mix(ref h, (uint)(TwinDownType + 1));
            Mix(ref h, (uint)TwinReviveAt);
            Mix(ref h, (uint)EliteKills);
            Mix(ref h, (uint)CrateCount);
            Mix(ref h, (uint)_nextCrateTick);
            for (int i = 0; i < CrateCount; i++) { Mix(ref h, CrateX[i]); Mix(ref h, CrateY[i]); Mix(ref h, (uint)CrateBonus[i]); }
            // Members are mixed in team order, after all world state.
            for (int i = 0; i < TeamSize; i++) MixMember(ref h, Team[i]);
            return h;
        }

        private static void MixMember(ref uint h, Member m)
        {
            PlayerState p = m.Player;
            Mix(ref h, p.Pos.X);
            Mix(ref h, p.Pos.Y);
            Mix(ref h, p.Hp);
            // Dead is bit 0 and Gone is bit 1, so a member that is both dead and gone mixes 3.
            Mix(ref h, (uint)((p.Dead ? 1 : 0) | (p.Gone ? 2 : 0)));
            Mix(ref h, (uint)p.DownSince);
            Mix(ref h, (uint)p.ReviveTicks);
            Mix(ref h, p.Xp);
            Mix(ref h, (uint)p.Level);
            for (int c = 0; c < m.CardLevel.Length; c++) Mix(ref h, (uint)m.CardLevel[c]);
            Mix(ref h, (uint)m.OfferCount);
            // Only the live offer entries are mixed, so stale values beyond OfferCount cannot
            // change the hash.
            for (int c = 0; c < m.OfferCount; c++) Mix(ref h, (uint)m.Offer[c]);

            Mix(ref h, (uint)p.CooldownA);
            Mix(ref h, (uint)p.CooldownE);
            Mix(ref h, (uint)p.CooldownR);
            Mix(ref h, (uint)p.OverdriveTicks);
            for (int w = 0; w < Weapons.Count; w++) Mix(ref h, m.WeaponTimer[w]);
            Mix(ref h, m.TrailDistance);
            Mix(ref h, m.TrailFrom.X); Mix(ref h, m.TrailFrom.Y);
            Mix(ref h, m.BladeAngle);
            Mix(ref h, m.DronePhase);
            Mix(ref h, (uint)m.MissileCount);
            for (int i = 0; i < m.MissileCount; i++) { Mix(ref h, m.MissileX[i]); Mix(ref h, m.MissileY[i]); }
            // Every drone and disc slot is mixed, whatever its state.
            for (int i = 0; i < MaxDrones; i++) { Mix(ref h, m.DroneX[i]); Mix(ref h, m.DroneY[i]); }
            for (int i = 0; i < MaxDiscs; i++)
            {
                Mix(ref h, (uint)(m.DiscActive[i] ? 1 : 0));
                Mix(ref h, m.DiscX[i]); Mix(ref h, m.DiscY[i]);
            }
            Mix(ref h, (uint)p.ChargesE);
            Mix(ref h, (uint)p.ShotCount);
            Mix(ref h, (uint)p.SpellCasts);
            Mix(ref h, (uint)p.FluxStacks);
            Mix(ref h, (uint)p.CollectorStacks);
            Mix(ref h, (uint)p.DecoyUntil);
            Mix(ref h, (uint)p.PendingChests);
            Mix(ref h, (uint)p.PendingBossChests);
            Mix(ref h, (uint)p.SlowUntil);
            // Rerolls, banishes and revives are packed 8 bits apart into one word.
            Mix(ref h, (uint)(m.RerollsLeft | (m.BanishesLeft << 8) | (m.RevivesLeft << 16)));
            Mix(ref h, (uint)p.ReviveShieldUntil);
            Mix(ref h, (uint)p.SpeedUntil);
            Mix(ref h, (uint)p.ShieldUntil);
            Mix(ref h, (uint)p.RageUntil);
            Mix(ref h, (uint)p.DashGraceUntil);
        }

        private static void Mix(ref uint h, uint v)
        {
            // One FNV-1a step per 32-bit word rather than per byte: XOR in the value, then
            // multiply by the prime, with uint overflow wrapping.
            h = (h ^ v) * 16777619u;
        }

        private static void Mix(ref uint h, float v)
        {
            // The float's exact bit pattern is mixed, so 0 and -0 hash differently, as do two NaNs
            // with different bits.
            Mix(ref h, (uint)System.BitConverter.SingleToInt32Bits(v));
        }
    }
}
