using System;
using MySwarm.Core;

namespace MySwarm.Sim;

public sealed partial class World
{
    /// <summary>
    /// Counts and sizes are in world units, angles are in radians, and every *Ticks, *Windup,
    /// *Recover and *Gap value is a tick count at the fixed step Dt (60 ticks per second).
    /// </summary>
    public const int PillarCount = 6;
    public const float PillarRadius = 1f;
    public const float PillarRingRadius = 10.5f;
    public const float BossArenaRadius = 15f;
    public const float BossArenaStartRadius = 24f;
    /// <summary>
    /// The arena shrinks from BossArenaStartRadius to BossArenaRadius over this many ticks, as
    /// UpdateArena applies it.
    /// </summary>
    public const int BossArenaCloseTicks = 120;
    public const float BossReinforcement = 0.35f;
    public const float BossChargeSpeed = 30f;
    public const int BossStunTicks = 240;
    public const float BossStunDamageTaken = 2f;
    public const float BossSpawnDistance = 6.5f;
    public const int BossIntroTicks = 120;
    public const float SweepDamage = 20f;
    public const float SweepRadius = 6.5f;
    public const float SweepHalfAngle = 1.0471976f;
    public const int SweepWindup = 54;
    public const int SweepRecover = 42;
    public const float LeapDamage = 24f;
    public const float LeapRadius = 4f;
    public const int LeapWindup = 72;
    public const int LeapRecover = 48;
    public const float ChargeDamage = 28f;
    public const float ChargeMaxLength = 22f;
    public const int ChargeWindup = 60;
    public const int ChargeRecover = 60;
    public const float RingDamage = 18f;
    public const float RingWidth = 3f;
    public const float RingFirst = 2.5f;
    public const int RingWindup = 66;
    public const int RingGap = 48;
    public const int RingRecover = 48;
    /// <summary>
    /// These are the Colosse's idle cooldowns after each attack, per stage, before Paced shortens
    /// them by rank.
    /// </summary>
    private const int BossPauseStage1 = 66;
    private const int BossPauseStage2 = 36;
    private const float BossStage2Speed = 1.25f;
    /// <summary>
    /// Past 5400 ticks (90 seconds) of fight, BossDamageScale adds 10% more damage for each further
    /// 1200 ticks.
    /// </summary>
    private const int EnrageAfterTicks = 5400;
    private const int EnrageStepTicks = 1200;

    public bool BossActive;
    public BossKind BossType;
    public int BossRank;
    public uint BossId;
    public float BossMaxHp;
    public int BossStage;
    public int BossFightTicks;
    public BossAttack BossCurrent;
    public bool BossVulnerable;
    public bool ArenaActive;
    public Vec2 ArenaCenter;
    public float ArenaRadius;
    public BossAttack BossForcedAttack;
    /// <summary>
    /// This is the previous attack, whose pick weight is zeroed so the Colosse never repeats an
    /// attack twice running unless BossForcedAttack says so.
    /// </summary>
    private BossAttack _bossLast;
    /// <summary>
    /// The start and end of the current Leap or Charge path are shared by the two attacks and set
    /// in BeginBossAttack. Windup and Dash interpolate between them.
    /// </summary>
    private Vec2 _bossFrom;
    private Vec2 _bossTo;
    /// <summary>
    /// This is the pillar index the planned charge stops against, or -1 when the charge ends at the
    /// arena edge or at full length.
    /// </summary>
    private int _bossChargePillar;
    /// <summary>
    /// This is false during the first Rings windup and true once the second, outer-offset pair has
    /// been queued.
    /// </summary>
    private bool _bossSecondRings;

    public const float BossCrowdShare = 0.15f;
    public const int OfferSize = 3;
    public const int MaxOfferSize = 4;
    public const int MaxPassives = 6;
    public const int RareGuaranteeEvery = 4;
    public const float AffinityWeight = 2.5f;

    public int UntrackedHits;

    public const int MaxCrates = 3;
    public const float CrateRadius = 0.6f;
    private const int CrateFirstTicks = 2400;
    private const int CrateEveryMinTicks = 2100;
    private const int CrateEveryMaxTicks = 3300;
    private const float CrateNear = 10f;
    private const float CrateFar = 24f;
    private const float CrateClearance = 1.5f;
    public int CrateCount;
    private Rng _crateRng;

    public const int MaxChests = 16;
    public const float ChestRadius = 0.6f;
    private const int MaxSplits = 96;
    public int ChestCount;
    public int EliteKills;
    public int BossKills;
    private float _eliteMeter;
    private bool _eliteOwed;
    private int _splitCount;

    private const float ContactSlack = 0.05f;
    private const float MaxSeparationPush = 0.25f;
    private const float BlockSlack = 0.04f;
    private const float SlideFactor = 0.6f;
    private const float RetreatFactor = 0.7f;
    private const float ShotViewMargin = 0.5f;
    public int EnemyCount;
    private const float DecorLook = 2.5f;

    public const int MaxEnemyShots = 512;
    public int EnemyShotCount;
    public const int MaxFoxes = 48;
    public int FoxCount;

    private const float GemFlySpeed = 16f;
    private const float GemCollectDistance = 0.4f;
    public int GemCount;

    public const int MaxHazards = 24;
    public const int HazardHitDelayTicks = 30;
    public const int HazardGraceTicks = 18;
    public const float FrostSlow = 0.6f;
    public int HazardCount;

    public const int CrystalCount = 3;
    public const float CrystalRingRadius = 9f;
    public const float OracleShieldFactor = 0.2f;
    public const int OracleStunTicks = 300;
    public const float OracleKeepNear = 6f;
    public const float OracleKeepFar = 10f;
    public const float OracleCastMargin = 0.6f;
    public const float SpiralDamage = 10f;
    public const float SpiralShotSpeed = 7.5f;
    public const float SpiralShotRadius = 0.3f;
    public const float SpiralShotRange = 34f;
    public const int SpiralWindup = 42;
    public const int SpiralTicks = 184;
    public const int SpiralInterval = 8;
    public const int SpiralArmsStage1 = 3;
    public const int SpiralArmsStage2 = 4;
    public const float SpiralStep = 0.34906584f;
    public const int BeamCount = 4;
    public const float BeamDamage = 13f;
    public const float BeamHalfWidth = 0.45f;
    public const float BeamLength = 30f;
    public const int BeamWindup = 66;
    public const int BeamTicks = 210;
    public const float BeamTurnStage1 = 0.41887903f;
    public const float BeamTurnStage2 = 0.5934119f;
    public const float SalvoDamage = 10f;
    public const float SalvoShotSpeed = 9f;
    public const float SalvoSpread = 0.2617994f;
    public const float BlinkRingRadius = 4.5f;
    public const float BlinkArc = 1.0471976f;
    public const int BlinkWindup = 48;
    public const int SalvoDelay = 12;
    public const int SalvoVolleys = 3;
    public const int SalvoGap = 24;
    public const int SalvoShots = 5;
    private const int OracleRecover = 36;
    private const int OraclePauseStage1 = 60;
    private const int OraclePauseStage2 = 40;
    public int CrystalsAlive;
    public bool BeamsActive;
    public float BeamAngle;
    private float _beamTurn;
    private float _spiralAngle;
    private float _spiralTurn;
    private int _oracleNext;
    private int _oracleVolleys;

    private const float FanSpread = 12f;
    public const int MaxPreviewShapes = 12;
    private const int HitMemory = 16;
    public int ProjectileCount;
    private const float MaxEnemyStep = 0.75f;
    public const int MaxCardLines = 4;
    private const float ZoneHitsPerSecond = 2f;

    private const int GroupIntervalTicks = 60;
    private const int FormationIntervalTicks = 600;
    private const int FormationFromWave = 2;
    private const float FormationShare = 0.5f;
    private const float GroupSpread = 1.5f;
    private const float WallSpacing = 1.3f;
    public const float SpawnClearance = 1.5f;
    private float _formationBudget;
    public int FormationsSpawned;
    private int _spawnTurn;

    public const int MaxStrikes = 256;
    public const int StrikeLingerTicks = 10;
    public int StrikeCount;

    public readonly Member[] Team;
    public readonly int TeamSize;

    [Transient] private Member _m;
    [Transient] private int _focus;

    [Transient] private readonly InputFrame[] _inputs;

    public const float TwinArmor = 100f;
    public const int TwinBreakTicks = 360;
    public const int TwinReviveTicks = 600;
    public const float TwinReviveHp = 0.4f;
    public const float TwinXp = 120f;
    public const float TwinChargeDamage = 26f;
    public const float TwinChargeSpeed = 26f;
    public const float TwinChargeMaxLength = 18f;
    public const int TwinChargeWindup = 54;
    public const int TwinChargeRecover = 48;
    public const float TwinTrailDamage = 8f;
    public const int TwinTrailTicks = 300;
    public const float TwinSlamDamage = 22f;
    public const float TwinSlamRadius = 6f;
    public const float TwinSlamHalfAngle = 0.87266463f;
    public const int TwinSlamWindup = 48;
    public const int TwinSlamRecover = 36;
    public const float TwinVolleyDamage = 12f;
    public const float TwinVolleySpeed = 9f;
    public const float TwinVolleySpread = 0.2443461f;
    public const int TwinVolleyShots = 5;
    public const int TwinVolleyWindup = 36;
    public const int TwinVolleyGap = 20;
    public const int TwinVolleyRecover = 36;
    public const float TwinLineDamage = 24f;
    public const float TwinLineHalfWidth = 1f;
    public const float TwinLineLength = 20f;
    public const int TwinLineWindup = 60;
    public const int TwinLineRecover = 36;
    public const int TwinFrostTicks = 240;
    public const float TwinKeepNear = 7f;
    public const float TwinKeepFar = 11f;
    private const int TwinPauseStage1 = 66;
    private const int TwinPauseStage2 = 42;
    private const float TwinStage2Speed = 1.2f;
    public uint TwinId;
    public float TwinMaxHp;
    public BossAttack TwinCurrent;
    public Vec2 TwinDownPos;
    public int TwinReviveAt;
    private BossAttack _fireLast;
    private BossAttack _frostLast;
    private int _frostNext;
    private int _frostVolleys;

    public const int MaxMissiles = 16;
    public const int MaxDrones = 3;
    public const int MaxDiscs = 2;
    public const int MaxZones = 128;
    public const int ZoneIntervalTicks = 30;
    public int ZoneCount;

    public const int MaxEnemies = 1024;
    public const int MaxProjectiles = 2048;
    public const int MaxGems = 4096;
    public const int MaxEvents = 4096;
    private const float Dt = 1f / 60f;

    [Transient] public readonly SimConfig Config;
    public Rng Rng;
    public int Tick;
    public int Kills;
    public int WaveTick;
    private float _spawnBudget;

    [Transient] public int EventCount;
    [Transient] public int DroppedEvents;
    [Transient] public readonly DecorField Decor;
    private readonly SpatialGrid _grid;
    [Transient] private readonly float _maxEnemyRadius;

    /// <summary>
    /// Wave 0 also counts as a boss wave, because 0 % 10 is 0.
    /// </summary>
    public static bool IsBossWave(int wave)
    {
        return wave % 10 == 0;
    }

    /// <summary>
    /// The boss kind cycles through enum values 0, 1, 2 every ten waves. Waves 10, 20 and 30 give
    /// 0, 1 and 2, and wave 40 gives 0 again.
    /// </summary>
    public static BossKind BossKindOf(int wave)
    {
        return (BossKind)(Math.Max(0, wave / 10 - 1) % 3);
    }

    /// <summary>
    /// Rank counts completed three-boss cycles. Waves 10 to 39 give rank 0, and wave 40 gives (4 -
    /// 1) / 3 = 1.
    /// </summary>
    public static int BossRankOf(int wave)
    {
        return Math.Max(0, wave / 10 - 1) / 3;
    }

    /// <summary>
    /// This shortens a boss pause by rank with a floor of 1 tick. At rank 1 a 66-tick pause becomes
    /// (int)(66 / 1.15) = 57.
    /// </summary>
    private int Paced(int ticks)
    {
        return Math.Max(1, (int)(ticks / (1f + BossCrowdShare * BossRank)));
    }

    /// <summary>
    /// Rings become available in stage 2 or on any rank above the first cycle.
    /// </summary>
    private bool BossAllAttacks => BossStage == 2 || BossRank > 0;

    /// <summary>
    /// This returns 0 when no boss is active, its id no longer resolves to a live slot, or
    /// BossMaxHp is not positive.
    /// </summary>
    public float BossHpFraction
    {
        get
        {
            int boss = BossActive ? FindEnemy(BossId) : -1;
            if (boss >= 0 && !(BossMaxHp <= 0f))
                return EnemyHp[boss] / BossMaxHp;
            return 0f;
        }
    }

    public void StartBossFight()
    {
        StartBossFight(BossKindOf(Wave));
    }

    /// <summary>
    /// This sets up the arena, pillars and crowd cap before spawning the boss, then verifies the
    /// spawn. If no boss-behaviour enemy can be found, the arena and pillars are torn down and the
    /// fight never becomes active.
    /// </summary>
    public void StartBossFight(BossKind kind)
    {
        Vec2 center = TeamCenter;
        // The arena centre is clamped so the fully closed arena of radius BossArenaRadius fits
        // inside the world bounds.
        float limit = Config.ArenaHalfSize - BossArenaRadius;
        ArenaCenter = new Vec2(MathUtil.Clamp(center.X, -limit, limit), MathUtil.Clamp(center.Y, -limit, limit));
        ArenaRadius = BossArenaStartRadius;
        ArenaActive = true;

        for (int p = 0; p < PillarCount; p++)
        {
            // Six pillars sit every 60 degrees on a ring around ArenaCenter. They are only alive
            // for the Colosse.
            Vec2 at = ArenaCenter + Vec2.FromAngle(60f * p * 0.017453292f) * PillarRingRadius;
            PillarX[p] = at.X;
            PillarY[p] = at.Y;
            PillarAlive[p] = kind == BossKind.Colosse;
        }

        int bossParts;
        switch (kind)
        {
            case BossKind.Jumeaux:
                bossParts = 2;
                break;
            case BossKind.Oracle:
                bossParts = 4;
                break;
            default:
                bossParts = 1;
                break;
        }
        // Existing enemies are culled, farthest first, to the boss's crowd share minus its own
        // body count. For example, with an AliveCap of 200 an Oracle leaves room for (int)(200 *
        // 0.15) - 4 = 26 others.
        int room = (int)(AliveCap * BossCrowdShare) - bossParts;
        while (EnemyCount > 0 && EnemyCount > room)
            RemoveFarthestEnemy();

        BossType = kind;
        BossRank = BossRankOf(Wave);
        BossStage = 1;
        BossFightTicks = 0;
        BossCurrent = BossAttack.None;
        BossVulnerable = false;
        BeamsActive = false;
        // Twin state is cleared before spawning so a previous fight's twin id cannot be found by
        // the checks below.
        TwinId = 0u;
        TwinDownType = -1;
        _bossLast = BossAttack.None;

        // When the team centre needed no clamping, ArenaCenter equals it and the direction falls
        // back to +Y. The boss then spawns 6.5 units above the team.
        Vec2 dir = (ArenaCenter - center).NormalizedOr(Vec2.UnitY);
        if (kind == BossKind.Jumeaux)
        {
            SpawnTwins(dir);
        }
        else
        {
            int spawned = SpawnEnemy(kind == BossKind.Oracle ? 11 : 5, ArenaCenter + dir * BossSpawnDistance);
            if (spawned >= 0)
            {
                BossId = EnemyId[spawned];
                BossMaxHp = EnemyHp[spawned];
                // The cooldown doubles as an intro delay, because the Chase phase only begins an
                // attack once it is 0.
                EnemyCooldown[spawned] = BossIntroTicks;
            }
        }

        int boss = FindEnemy(BossId);
        // BossId may be left over from an earlier fight if the spawn failed. The behaviour check
        // rejects a slot that is not a boss.
        if (boss < 0 || EnemyDefs.All[EnemyType[boss]].Behavior != EnemyBehavior.Boss)
        {
            ArenaActive = false;
            for (int p = 0; p < PillarCount; p++)
                PillarAlive[p] = false;
            return;
        }

        BossActive = true;
        if (kind == BossKind.Oracle)
            SummonCrystals();
        Emit(SimEventKind.BossSpawned, new Vec2(EnemyX[boss], EnemyY[boss]), 0f, Wave, default(Vec2));
    }

    /// <summary>
    /// This picks the living enemy with the largest squared distance from the team centre. Starting
    /// best at -1 lets an enemy at distance 0 still be chosen. Its pending strikes are cancelled
    /// before it is zeroed and compacted away.
    /// </summary>
    private void RemoveFarthestEnemy()
    {
        int farthest = -1;
        float best = -1f;
        Vec2 center = TeamCenter;
        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] <= 0f)
                continue;
            float dx = EnemyX[i] - center.X;
            float dy = EnemyY[i] - center.Y;
            float d2 = dx * dx + dy * dy;
            if (d2 > best)
            {
                best = d2;
                farthest = i;
            }
        }
        if (farthest < 0)
            return;
        CancelStrikesOf(EnemyId[farthest]);
        EnemyHp[farthest] = 0f;
        RemoveDeadEnemies();
    }

    /// <summary>
    /// This runs every tick. It counts fight time while a boss is active, closes the arena ring,
    /// and in team play keeps downed members inside the shrinking arena.
    /// </summary>
    private void UpdateArena()
    {
        if (BossActive)
        {
            BossFightTicks++;
            if (BossType == BossKind.Jumeaux)
                UpdateTwins();
        }
        if (!ArenaActive)
            return;
        if (ArenaRadius > BossArenaRadius)
            ArenaRadius = MathF.Max(BossArenaRadius, ArenaRadius - (BossArenaStartRadius - BossArenaRadius) / BossArenaCloseTicks);
        if (TeamSize == 1)
            return;

        // Player reads through the member chosen by Use. The loop therefore switches to each
        // downed member and restores the original selection afterwards.
        int current = _m.Index;
        for (int t = 0; t < TeamSize; t++)
        {
            if (Team[t].Player.Dead && !Team[t].Player.Gone)
            {
                Use(t);
                // Dashing is passed as true so downed members are not pushed off boss bodies. Only
                // world, decor, pillar and arena limits apply. PrevPos is matched so the move is
                // not treated as travel.
                Player.Pos = ConstrainHero(Player.Pos, true);
                Player.PrevPos = Player.Pos;
            }
        }
        Use(current);
    }

    public float BossDamageScale()
    {
        float scale = Difficulty.DamageMultiplier(Wave);
        if (BossFightTicks >= EnrageAfterTicks)
            scale *= 1f + 0.1f * (1 + (BossFightTicks - EnrageAfterTicks) / EnrageStepTicks);
        return scale;
    }

    private Vec2 UpdateBoss(int i, Vec2 pos, Vec2 toHero, float dist, float speed)
    {
        // Enemy types 11, 13 and 14 have their own controllers. Every other boss type falls
        // through to the Colosse logic.
        switch (EnemyType[i])
        {
            case 11:
                return UpdateOracle(i, pos, toHero, dist, speed);
            case 13:
                return UpdateTwinFire(i, pos, toHero, dist, speed);
            case 14:
                return UpdateTwinFrost(i, pos, toHero, dist, speed);
            default:
                return UpdateColosse(i, pos, toHero, dist, speed);
        }
    }

    /// <summary>
    /// This is the Colosse phase machine. It returns the boss's new position for this tick. Chase
    /// walks toward the hero and starts an attack when the cooldown is 0. Windup holds or flies the
    /// leap arc. Dash moves along the charge line. Stunned and Recover wait for EnemyPhaseEnd and
    /// then return to Chase through EndBossAttack.
    /// </summary>
    private Vec2 UpdateColosse(int i, Vec2 pos, Vec2 toHero, float dist, float speed)
    {
        int now = Now;
        float radius = EnemyRadius[i];
        // Stage 2 is entered once at half health and never reverted. It speeds movement, shortens
        // pauses and unlocks Rings.
        if (BossStage == 1 && EnemyHp[i] <= BossMaxHp * 0.5f)
        {
            BossStage = 2;
            Emit(SimEventKind.BossStage, pos, 0f, 2, default(Vec2));
        }

        switch (EnemyPhaseOf[i])
        {
            case EnemyPhase.Chase:
            {
                if (dist > 1e-06f)
                {
                    EnemyDirX[i] = toHero.X;
                    EnemyDirY[i] = toHero.Y;
                }
                if (EnemyCooldown[i] == 0)
                {
                    BeginBossAttack(i, pos, toHero, dist);
                    return pos;
                }
                float maxStep = speed * (BossStage == 2 ? BossStage2Speed : 1f) * Dt;
                // The step is limited to the gap between the two bodies' edges and never goes
                // negative. The boss stops at touching distance instead of overlapping the hero.
                float step = MathF.Max(0f, MathF.Min(maxStep, dist - radius - Hero.Radius));
                Vec2 next = pos + toHero * step;
                float x = next.X;
                float y = next.Y;
                // Pillars are pushed out first and the arena clamp is applied last, so the boss
                // always ends inside the ring.
                PushOutOfPillars(ref x, ref y, radius);
                return ClampToBossArena(new Vec2(x, y), radius);
            }
            case EnemyPhase.Windup:
            {
                if (BossCurrent == BossAttack.Leap)
                {
                    // This is the progress through the windup, from 0 to 1. The boss follows a
                    // straight lerp from take-off to landing point, and touches down with Recover
                    // once the windup ends.
                    float t = MathUtil.Clamp01((float)(now - EnemyPhaseStart[i]) / (EnemyPhaseEnd[i] - EnemyPhaseStart[i]));
                    if (now >= EnemyPhaseEnd[i])
                    {
                        EnemyAirborne[i] = false;
                        SetPhase(i, EnemyPhase.Recover, LeapRecover);
                    }
                    return Vec2.Lerp(_bossFrom, _bossTo, t);
                }
                if (now < EnemyPhaseEnd[i])
                    return pos;
                if (BossCurrent == BossAttack.Charge)
                {
                    // The charge travels 0.5 units per tick for ChargeTicks ticks. The hit mask is
                    // cleared so each target can be struck once per charge.
                    SetPhase(i, EnemyPhase.Dash, ChargeTicks(Vec2.Distance(_bossFrom, _bossTo)));
                    EnemyAttackHit[i] = 0;
                }
                else if (BossCurrent == BossAttack.Rings && !_bossSecondRings)
                {
                    _bossSecondRings = true;
                    // The second pair starts where the first pair's inner ring ends. First rings
                    // cover 2.5 to 5.5 and 8.5 to 11.5, and the second cover 5.5 to 8.5 and 11.5
                    // to 14.5, filling the gaps.
                    AddRings(i, pos, RingFirst + RingWidth, RingGap);
                    SetPhase(i, EnemyPhase.Windup, RingGap);
                }
                else
                {
                    // This is reached after a Sweep or after the second Rings windup. Rings use
                    // their own recover and everything else uses SweepRecover.
                    SetPhase(i, EnemyPhase.Recover, BossCurrent == BossAttack.Rings ? RingRecover : SweepRecover);
                }
                return pos;
            }
            case EnemyPhase.Dash:
            {
                float t = MathUtil.Clamp01((float)(now - EnemyPhaseStart[i]) / (EnemyPhaseEnd[i] - EnemyPhaseStart[i]));
                Vec2 next = Vec2.Lerp(_bossFrom, _bossTo, t);
                // Hits are tested along the segment from the current position to this tick's
                // position, so a fast charge cannot skip over a target.
                ChargeHits(i, pos, next, radius, ChargeDamage * BossDamageScale());
                if (now >= EnemyPhaseEnd[i])
                {
                    // A charge planned to stop on a live pillar breaks it and stuns the boss for
                    // BossStunTicks, with BossVulnerable set for the stun's length.
                    if (_bossChargePillar >= 0 && PillarAlive[_bossChargePillar])
                    {
                        PillarAlive[_bossChargePillar] = false;
                        Emit(SimEventKind.PillarBroken, new Vec2(PillarX[_bossChargePillar], PillarY[_bossChargePillar]), 0f, _bossChargePillar, default(Vec2));
                        BossVulnerable = true;
                        SetPhase(i, EnemyPhase.Stunned, BossStunTicks);
                    }
                    else
                    {
                        SetPhase(i, EnemyPhase.Recover, ChargeRecover);
                    }
                }
                return next;
            }
            case EnemyPhase.Stunned:
                if (now >= EnemyPhaseEnd[i])
                {
                    BossVulnerable = false;
                    EndBossAttack(i);
                }
                return pos;
            default:
                if (now >= EnemyPhaseEnd[i])
                    EndBossAttack(i);
                return pos;
        }
    }

    /// <summary>
    /// At 0.5 units per tick, a full 22-unit charge takes 44 ticks. A zero-length charge still
    /// takes 1 tick.
    /// </summary>
    private static int ChargeTicks(float length)
    {
        return Math.Max(1, (int)MathF.Ceiling(length / 0.5f));
    }

    private void EndBossAttack(int i)
    {
        SetPhase(i, EnemyPhase.Chase, 0);
        EnemyCooldown[i] = Paced(BossStage == 2 ? BossPauseStage2 : BossPauseStage1);
        BossCurrent = BossAttack.None;
    }

    /// <summary>
    /// This picks an attack by weighted roll and applies the cooldown-free setup. Sweep is only
    /// weighted within 6 units, Charge is favoured from 4 units out, and Rings need BossAllAttacks.
    /// Whatever was used last gets weight 0.
    /// </summary>
    private void BeginBossAttack(int i, Vec2 pos, Vec2 toHero, float dist)
    {
        float sweepWeight = dist <= 6f ? 3f : 0f;
        float leapWeight = 2f;
        float chargeWeight = dist >= 4f ? 3f : 1f;
        float ringsWeight = BossAllAttacks ? 3f : 0f;
        if (_bossLast == BossAttack.Sweep)
            sweepWeight = 0f;
        if (_bossLast == BossAttack.Leap)
            leapWeight = 0f;
        if (_bossLast == BossAttack.Charge)
            chargeWeight = 0f;
        if (_bossLast == BossAttack.Rings)
            ringsWeight = 0f;

        // This is a worked roll at distance 5, stage 1, rank 0, after a Leap. The weights are
        // sweep 3, leap 0, charge 3 and rings 0, for a total of 6. A roll of 4.2 gives 1.2 after
        // sweep and still 1.2 after leap, then goes below 0 after charge, so Charge is picked.
        float roll = Rng.NextFloat() * (sweepWeight + leapWeight + chargeWeight + ringsWeight);
        BossAttack attack;
        if ((roll -= sweepWeight) < 0f)
            attack = BossAttack.Sweep;
        else if ((roll -= leapWeight) < 0f)
            attack = BossAttack.Leap;
        else if ((roll -= chargeWeight) < 0f)
            attack = BossAttack.Charge;
        else
            attack = ringsWeight > 0f ? BossAttack.Rings : BossAttack.Charge;

        // A forced attack overrides the roll once and is then cleared. It is still recorded as the
        // last attack, so it is excluded from the next roll.
        if (BossForcedAttack != BossAttack.None)
        {
            attack = BossForcedAttack;
            BossForcedAttack = BossAttack.None;
        }
        BossCurrent = attack;
        _bossLast = attack;

        float scale = BossDamageScale();
        float radius = EnemyRadius[i];
        uint id = EnemyId[i];
        // If the hero stands on the boss's centre, the previous facing is kept instead of a zero
        // direction.
        Vec2 dir = dist > 1e-06f ? toHero : new Vec2(EnemyDirX[i], EnemyDirY[i]);
        EnemyDirX[i] = dir.X;
        EnemyDirY[i] = dir.Y;

        Shape shape;
        switch (attack)
        {
            case BossAttack.Sweep:
                SetPhase(i, EnemyPhase.Windup, SweepWindup);
                shape = Shape.Sector(pos, dir, SweepRadius, SweepHalfAngle);
                AddStrike(StrikeKind.BossSweep, in shape, SweepWindup, SweepDamage * scale, false, id, StrikeLingerTicks);
                return;
            case BossAttack.Leap:
                _bossFrom = pos;
                // The landing point is the current member's position at the moment the leap
                // starts, kept inside the arena. The hero can step out of the telegraphed circle
                // during the windup.
                _bossTo = ClampToBossArena(Player.Pos, radius);
                EnemyAirborne[i] = true;
                SetPhase(i, EnemyPhase.Windup, LeapWindup);
                shape = Shape.Circle(_bossTo, LeapRadius);
                AddStrike(StrikeKind.BossLeap, in shape, LeapWindup, LeapDamage * scale, false, id, StrikeLingerTicks);
                return;
            case BossAttack.Charge:
                float length = ChargeLength(pos, dir, radius, ChargeMaxLength, out _bossChargePillar);
                _bossFrom = pos;
                _bossTo = pos + dir * length;
                SetPhase(i, EnemyPhase.Windup, ChargeWindup);
                shape = Shape.Capsule(_bossFrom, _bossTo, radius);
                // The charge strike carries 0 damage and only telegraphs the lane. Damage is dealt
                // by ChargeHits during Dash. The strike lingers for the dash duration plus the
                // usual linger.
                AddStrike(StrikeKind.BossCharge, in shape, ChargeWindup, 0f, false, id, ChargeTicks(length) + StrikeLingerTicks);
                return;
            default:
                _bossSecondRings = false;
                SetPhase(i, EnemyPhase.Windup, RingWindup);
                AddRings(i, pos, RingFirst, RingWindup);
                return;
        }
    }

    /// <summary>
    /// This queues two concentric rings of width RingWidth, with one ring width of space between
    /// them. With inner 2.5 they span 2.5 to 5.5 and 8.5 to 11.5. Both resolve after the given
    /// delay.
    /// </summary>
    private void AddRings(int i, Vec2 center, float inner, int delay)
    {
        float damage = RingDamage * BossDamageScale();
        for (int r = 0; r < 2; r++)
        {
            float from = inner + r * 2f * RingWidth;
            Shape shape = Shape.Ring(center, from, from + RingWidth);
            AddStrike(StrikeKind.BossRing, in shape, delay, damage, false, EnemyId[i], StrikeLingerTicks);
        }
    }

    /// <summary>
    /// The charge length is the shortest of the maximum length, the distance to the arena edge
    /// (shrunk by the body radius), and the distance to the first live pillar the body would touch.
    /// Pillar reports which pillar ended it, or -1 when none did. Without an arena, only the world
    /// bounds limit it.
    /// </summary>
    private float ChargeLength(Vec2 pos, Vec2 dir, float radius, float maxLength, out int pillar)
    {
        pillar = -1;
        float length = maxLength;
        if (ArenaActive)
        {
            float exit = RayCircleExit(pos, dir, ArenaCenter, MathF.Max(ArenaRadius - radius, 0.01f));
            if (exit < length)
                length = exit;
            for (int p = 0; p < PillarCount; p++)
            {
                if (PillarAlive[p]
                    && RayCircleEnter(pos, dir, new Vec2(PillarX[p], PillarY[p]), radius + PillarRadius, out float hit)
                    && hit < length)
                {
                    length = hit;
                    pillar = p;
                }
            }
        }
        else
        {
            length = Vec2.Distance(pos, ClampToArena(pos + dir * length, radius));
        }
        return MathF.Max(length, 0f);
    }

    /// <summary>
    /// This treats dir as a unit vector and solves |offset + t*dir| = radius, returning the far
    /// root. From inside the circle that is the distance to the edge ahead. It returns 0 when the
    /// line misses or only grazes the circle.
    /// </summary>
    private static float RayCircleExit(Vec2 origin, Vec2 dir, Vec2 center, float radius)
    {
        Vec2 offset = origin - center;
        float b = Vec2.Dot(offset, dir);
        float c = offset.LengthSq - radius * radius;
        float disc = b * b - c;
        if (disc <= 0f)
            return 0f;
        return MathF.Max(0f, -b + MathF.Sqrt(disc));
    }

    /// <summary>
    /// This returns the near root of the same equation for a ray starting outside the circle. Rays
    /// moving away never hit. If the origin is already inside, it reports a hit at t = 0 only when
    /// heading toward the centre, so a boss overlapping a pillar cannot charge through it.
    /// </summary>
    private static bool RayCircleEnter(Vec2 origin, Vec2 dir, Vec2 center, float radius, out float t)
    {
        Vec2 offset = origin - center;
        float b = Vec2.Dot(offset, dir);
        float c = offset.LengthSq - radius * radius;
        t = 0f;
        if (c <= 0f)
            return b < 0f;
        if (b >= 0f)
            return false;
        float disc = b * b - c;
        if (disc < 0f)
            return false;
        t = -b - MathF.Sqrt(disc);
        return true;
    }

    /// <summary>
    /// The world bounds are applied first, then the arena ring. A point beyond the ring is pulled
    /// onto its edge minus the body radius, along the line from the centre.
    /// </summary>
    private Vec2 ClampToBossArena(Vec2 p, float radius)
    {
        p = ClampToArena(p, radius);
        if (!ArenaActive)
            return p;
        Vec2 offset = p - ArenaCenter;
        float max = MathF.Max(ArenaRadius - radius, 0f);
        if (!(offset.LengthSq > max * max))
            return p;
        return ArenaCenter + offset.NormalizedOr(Vec2.UnitY) * max;
    }

    /// <summary>
    /// Constraints are applied in a fixed order: world bounds, decor, boss bodies, pillars, then
    /// the arena ring. Because the ring is applied last, the hero always ends inside the arena even
    /// if an earlier push moved them out. A dash passes through boss bodies but not pillars or the
    /// ring.
    /// </summary>
    private Vec2 ConstrainHero(Vec2 pos, bool dashing)
    {
        pos = ClampToArena(pos, Hero.Radius);
        float x = pos.X;
        float y = pos.Y;
        if (Decor.PushOut(ref x, ref y, Hero.Radius))
            pos = new Vec2(x, y);

        if (BossActive && !dashing)
        {
            pos = KeepOutOf(pos, FindEnemy(BossId));
            if (BossType == BossKind.Jumeaux)
                pos = KeepOutOf(pos, FindEnemy(TwinId));
            if (BossType == BossKind.Oracle)
            {
                for (int c = 0; c < CrystalCount; c++)
                    pos = KeepOutOf(pos, FindEnemy(CrystalId[c]));
            }
        }

        if (ArenaActive)
        {
            float px = pos.X;
            float py = pos.Y;
            PushOutOfPillars(ref px, ref py, Hero.Radius);
            pos = new Vec2(px, py);
            Vec2 offset = pos - ArenaCenter;
            float max = ArenaRadius - Hero.Radius;
            if (offset.LengthSq > max * max)
                pos = ArenaCenter + offset.NormalizedOr(Vec2.UnitY) * max;
        }
        return pos;
    }

    /// <summary>
    /// This skips missing, airborne and dashing enemies so the hero is not shoved by a leap or
    /// charge in flight. Otherwise the hero is placed exactly on the contact circle, or above the
    /// enemy if the two centres coincide.
    /// </summary>
    private Vec2 KeepOutOf(Vec2 pos, int enemy)
    {
        if (enemy < 0 || EnemyAirborne[enemy] || EnemyPhaseOf[enemy] == EnemyPhase.Dash)
            return pos;
        Vec2 center = new Vec2(EnemyX[enemy], EnemyY[enemy]);
        float minDist = EnemyRadius[enemy] + Hero.Radius;
        Vec2 offset = pos - center;
        if (!(offset.LengthSq < minDist * minDist))
            return pos;
        return ClampToArena(center + offset.NormalizedOr(Vec2.UnitY) * minDist, Hero.Radius);
    }

    private void PushOutOfPillars(ref float x, ref float y, float radius)
    {
        if (!ArenaActive)
            return;
        for (int p = 0; p < PillarCount; p++)
        {
            if (!PillarAlive[p])
                continue;
            float dx = x - PillarX[p];
            float dy = y - PillarY[p];
            float minDist = PillarRadius + radius;
            float d2 = dx * dx + dy * dy;
            if (d2 >= minDist * minDist)
                continue;
            if (d2 < 1e-08f)
            {
                // An exact overlap with the pillar centre has no direction, so the body is pushed
                // out along +X.
                x = PillarX[p] + minDist;
            }
            else
            {
                float d = MathF.Sqrt(d2);
                x = PillarX[p] + dx / d * minDist;
                y = PillarY[p] + dy / d * minDist;
            }
        }
    }

    /// <summary>
    /// This returns the earliest fraction of the move from p0 to p1 at which the body touches any
    /// live pillar. The value 2 stands for no hit, and only hits at or below 1 lie within the move.
    /// </summary>
    private bool SweepPillars(Vec2 p0, Vec2 p1, float radius, out float t)
    {
        t = 2f;
        if (!ArenaActive)
            return false;
        for (int p = 0; p < PillarCount; p++)
        {
            if (!PillarAlive[p])
                continue;
            Vec2 pillar = new Vec2(PillarX[p], PillarY[p]);
            if (Collision.SweepCircles(p0, p1, radius, pillar, pillar, PillarRadius, out float hit) && hit < t)
                t = hit;
        }
        return t <= 1f;
    }

    private void OnBossPartDeath(int i, Vec2 pos)
    {
        // A twin's death can be absorbed by TwinFalls. Only a death that it does not absorb ends
        // the fight.
        if (BossType == BossKind.Jumeaux && TwinFalls(i, pos))
            return;
        EndBossFight(pos);
    }

    /// <summary>
    /// This tears down all fight state, kills every remaining enemy, clears enemy shots and
    /// strikes, and drops the rewards. It then fully heals active members and advances to the next
    /// wave with fresh spawn budgets.
    /// </summary>
    private void EndBossFight(Vec2 pos)
    {
        BossActive = false;
        BossVulnerable = false;
        BossCurrent = BossAttack.None;
        TwinCurrent = BossAttack.None;
        TwinDownType = -1;
        BeamsActive = false;
        HazardCount = 0;
        ArenaActive = false;
        for (int p = 0; p < PillarCount; p++)
            PillarAlive[p] = false;
        BossKills++;

        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] > 0f)
                KillEnemy(i, true);
        }
        CrystalsAlive = 0;
        _splitCount = 0;
        ClearEnemyStrikes();
        EnemyShotCount = 0;

        if (BossType == BossKind.Jumeaux)
            SpawnGem(pos, TwinXp);
        SpawnChest(pos, true);
        for (int t = 0; t < TeamSize; t++)
        {
            if (Team[t].Active)
                Team[t].Player.Hp = Team[t].Hero.MaxHp;
        }

        // The event carries the defeated wave's number, because the wave is incremented after it.
        Emit(SimEventKind.BossDefeated, pos, 0f, Wave, default(Vec2));
        Wave++;
        WaveTick = 0;
        _spawnBudget = 0f;
        _formationBudget = 0f;
    }

    public int OfferLimit => Setup.FourthCard ? MaxOfferSize : OfferSize;

    /// <summary>
    /// Banishment is per member, so this answers for the member currently selected.
    /// </summary>
    public bool IsBanished(int card)
    {
        return _m.Banished[card];
    }

    public bool Has(int card)
    {
        return CardLevel[card] > 0;
    }

    public int WeaponLevel(int weapon)
    {
        return CardLevel[Card.Weapon[weapon]];
    }

    public bool Evolved(int weapon)
    {
        return EvolutionOf(weapon) >= 0;
    }

    /// <summary>
    /// This returns the first evolution card owned, in the order listed for the weapon, or -1 if
    /// none is owned.
    /// </summary>
    public int EvolutionOf(int weapon)
    {
        int[] evolutions = Card.Evolutions[weapon];
        for (int e = 0; e < evolutions.Length; e++)
        {
            if (CardLevel[evolutions[e]] > 0)
                return evolutions[e];
        }
        return -1;
    }

    /// <summary>
    /// This finds the first weapon, by index, whose current evolution is tied to the given stat
    /// card. It returns that evolution, or -1 if no weapon's evolution uses the stat.
    /// </summary>
    public int EvolutionUsing(int stat)
    {
        for (int weapon = 0; weapon < Weapons.Count; weapon++)
        {
            int evolution = EvolutionOf(weapon);
            if (evolution >= 0 && Card.StatOf(evolution) == stat)
                return evolution;
        }
        return -1;
    }

    public bool IsUnlocked(int card)
    {
        CardDef def = Cards.All[card];
        // A card is open by default only when it is neither locked nor level-gated. Otherwise the
        // current member must have unlocked it.
        return !def.Locked && def.UnlockLevel == 0 || _m.Unlocked[card];
    }
}
