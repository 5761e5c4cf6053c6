/*
 * Runs the Oracle boss. Each tick, UpdateOracle moves her through Chase, Windup, Channel and any
 * other phase (Recover, Stunned). When her cooldown reaches zero, BeginOracleAttack picks a
 * spiral, a rotating beam fan or a salvo and telegraphs it with strikes. The Windup branch then
 * releases the attack, and Channel fires shots or turns the fan and damages team members standing
 * in a ray. Falling to half health moves her to stage two once and raises crystals. While any
 * crystal stands she is shielded, and breaking the last one cancels her strikes and stuns her. The
 * fields _oracleNext, _oracleVolleys, _spiralAngle, _spiralTurn, _beamTurn and BeamAngle carry
 * attack timing and geometry from one tick to the next.
 */
namespace MySwarm.Sim;

using System;
using MySwarm.Core;

// The Oracle boss script.

public sealed partial class World
{
    /// <summary>True while any of the Oracle's crystals still stands.</summary>
    public bool OracleShielded => BossActive && BossType == BossKind.Oracle && CrystalsAlive > 0;

    /// <summary>The <paramref name="k">k-th</paramref> ray of the Oracle's beam fan.</summary>
    public Shape BeamShape(int k) => BeamShape(k, BeamAngle);

    /// <summary>How fast, and which way, the Oracle's fan turns.</summary>
    public float BeamTurn => _beamTurn;

    /// <summary>The <paramref name="k">k-th</paramref> ray at angle <paramref name="angle"/>.</summary>
    public Shape BeamShape(int k, float angle)
    {
        // If the boss cannot be found, the ray is anchored at the arena centre and her body radius
        // is taken as 1.
        int bi = FindEnemy(BossId);
        Vec2 c = bi >= 0 ? new Vec2(EnemyX[bi], EnemyY[bi]) : ArenaCenter;
        // Rays sit a quarter turn apart, so ray 0 points at angle, ray 1 at angle plus 90 degrees,
        // ray 2 at plus 180, and so on.
        Vec2 dir = Vec2.FromAngle(angle + k * MathF.PI * 0.5f);
        // The capsule starts half a width beyond her body, so its rounded cap reaches back exactly
        // to her edge and does not cover her.
        float src = (bi >= 0 ? EnemyRadius[bi] : 1f) + BeamHalfWidth;
        // Inside an active arena the ray stops where it leaves the arena circle; otherwise it has
        // the fixed BeamLength.
        float till = ArenaActive
            ? RayCircleExit(c, dir, ArenaCenter, ArenaRadius) : BeamLength;
        // The Max keeps the capsule at least 0.1 long even when the exit point falls before the
        // start, as when she stands right at the wall.
        return Shape.Capsule(c + dir * src, c + dir * MathF.Max(till, src + 0.1f), BeamHalfWidth);
    }

    /// <summary>Raises any crystal not already up. Called when stage two begins.</summary>
    private void SummonCrystals()
    {
        // Crystal k sits on the ring at 90 + 120k degrees, which gives 90, 210 and 330 for the
        // first three.
        for (int k = 0; k < CrystalCount; k++)
        {
            // A crystal that is still alive keeps its slot and id, so re-summoning only fills the
            // gaps.
            if (FindEnemy(CrystalId[k]) >= 0) continue;
            Vec2 at = ArenaCenter + Vec2.FromAngle((90f + 120f * k) * (MathF.PI / 180f))
                * CrystalRingRadius;
            int i = SpawnEnemy(12, at);
            // A failed spawn stores 0 in the slot and emits no event.
            CrystalId[k] = i >= 0 ? EnemyId[i] : 0u;
            if (i >= 0) Emit(SimEventKind.CrystalSummoned, at, 0f, k);
        }
        // The recount covers both surviving and newly raised crystals, so CrystalsAlive matches
        // what FindEnemy can find.
        CountCrystals();
    }

    /// <summary>Recounts the live ones.</summary>
    private void CountCrystals()
    {
        // Liveness is decided only by looking each stored id up, so a dead crystal drops out
        // without any separate flag.
        int n = 0;
        for (int k = 0; k < CrystalCount; k++)
            if (FindEnemy(CrystalId[k]) >= 0) n++;
        CrystalsAlive = n;
    }

    /// <summary>A crystal just died. When the last goes, the Oracle is stunned.</summary>
    private void OnCrystalDeath(Vec2 pos)
    {
        // The count taken before the recount makes the stun fire only on the step from some
        // crystals to none; a call when none were counted does nothing more.
        int before = CrystalsAlive;
        CountCrystals();
        Emit(SimEventKind.CrystalBroken, pos, CrystalsAlive, 0);
        // Past this point the death has broken the last crystal while the Oracle fight is on.
        if (before == 0 || CrystalsAlive > 0 || !BossActive || BossType != BossKind.Oracle) return;

        int bi = FindEnemy(BossId);
        if (bi < 0) return;
        // Pending telegraphs are cancelled, the beams are switched off and she is grounded from a
        // salvo lift-off. Stunned is handled by the default branch of UpdateOracle, so
        // EndOracleAttack runs once OracleStunTicks have passed.
        CancelStrikesOf(BossId);
        BeamsActive = false;
        EnemyAirborne[bi] = false;
        BossCurrent = BossAttack.None;
        SetPhase(bi, EnemyPhase.Stunned, OracleStunTicks);
        Emit(SimEventKind.BossStunned, new Vec2(EnemyX[bi], EnemyY[bi]), 300f, 0);
    }

    /// <summary>One fired shot that remembers the boss it came from.</summary>
    private void OracleShot(int i, Vec2 origin, Vec2 velocity, float damage)
    {
        // The shot records the boss's id as its owner; if the spawn fails, nothing is recorded.
        int si = SpawnEnemyShot(origin, velocity, SpiralShotRadius, damage, SpiralShotRange);
        if (si >= 0) ShotOwner[si] = EnemyId[i];
    }

    /// <summary>
    /// Returns the boss's new position for this tick, for the caller to apply.
    /// </summary>
    private Vec2 UpdateOracle(int i, Vec2 pos, Vec2 toHero, float dist, float speed)
    {
        int now = Now;
        float r = EnemyRadius[i];

        // One-way half-health transition, even if a burst crosses it in a single tick.
        if (BossStage == 1 && EnemyHp[i] <= BossMaxHp * 0.5f)
        {
            // The stage is set before the crystals are summoned, so the half-health check can
            // never fire again.
            BossStage = 2;
            Emit(SimEventKind.PhaseChange, pos, 0f, 2);
            SummonCrystals();
        }

        switch (EnemyPhaseOf[i])
        {
            case EnemyPhase.Chase:
            {
                // Her facing updates only while the hero is not on top of her; otherwise the last
                // direction is kept.
                if (dist > 1e-6f) { EnemyDirX[i] = toHero.X; EnemyDirY[i] = toHero.Y; }
                if (EnemyCooldown[i] == 0) return BeginOracleAttack(i, pos, toHero, dist);
                // Keep at distance rather than rolling onto her.
                float sgn = dist > OracleKeepFar ? 1f : dist < OracleKeepNear ? -1f : 0f;
                // When she is farther than OracleKeepFar she steps towards the hero, when nearer
                // than OracleKeepNear she backs off, and in between she holds still.
                return ClampToBossArena(pos + toHero * (sgn * speed * Dt), r);
            }
            case EnemyPhase.Windup:
            {
                // She waits until the windup ends; BossCurrent, set by BeginOracleAttack, then
                // chooses the release.
                if (now < EnemyPhaseEnd[i]) return pos;
                switch (BossCurrent)
                {
                    case BossAttack.Spiral:
                        // The first spiral volley fires on the very next tick.
                        _oracleNext = now + 1;
                        SetPhase(i, EnemyPhase.Channel, SpiralTicks);
                        break;
                    case BossAttack.Beams:
                        BeamsActive = true;
                        // Anyone standing in it when it forms can be hit at once.
                        for (int k = 0; k < TeamSize; k++) Team[k].Player.BeamHitReady = now;
                        SetPhase(i, EnemyPhase.Channel, BeamTicks);
                        break;
                    // Salvo release: she lands, the volley count resets and the first volley waits
                    // SalvoDelay within an 84-tick channel.
                    default:
                        EnemyAirborne[i] = false;
                        _oracleVolleys = 0;
                        _oracleNext = now + SalvoDelay;
                        SetPhase(i, EnemyPhase.Channel, 84);
                        break;
                }
                Emit(SimEventKind.BossAttackRelease, pos, 0f, (byte)BossCurrent);
                return pos;
            }
            case EnemyPhase.Channel:
            {
                // The damage scale is read once per tick and applied to every attack below.
                float s = BossDamageScale();
                if (BossCurrent == BossAttack.Spiral)
                {
                    if (now >= _oracleNext)
                    {
                        // Adding the interval to the previous due time, rather than to now, keeps
                        // the cadence fixed even if a tick runs late.
                        _oracleNext += SpiralInterval;
                        int n = BossStage == 2 ? SpiralArmsStage2 : SpiralArmsStage1;
                        for (int k = 0; k < n; k++)
                        {
                            // The arms are spread evenly around the circle, so with 4 arms the
                            // shots leave at the spiral angle plus 0, 90, 180 and 270 degrees,
                            // each starting at her edge.
                            Vec2 d = Vec2.FromAngle(_spiralAngle + MathF.PI * 2f * k / n);
                            OracleShot(i, pos + d * r, d * SpiralShotSpeed, SpiralDamage * s);
                        }
                        Emit(SimEventKind.EnemyShotFired, pos, 0f, EnemyType[i],
                            Vec2.FromAngle(_spiralAngle));
                        // The spiral turns by plus or minus SpiralStep per volley, in the
                        // direction chosen at attack start.
                        _spiralAngle += _spiralTurn;
                    }
                }
                else if (BossCurrent == BossAttack.Beams)
                {
                    // The fan keeps turning every channel tick, and BeamShape reads BeamAngle
                    // live.
                    BeamAngle += _beamTurn * Dt;
                    // Use switches Player to each team member in turn; the saved index is restored
                    // afterwards, so the caller sees the same current player.
                    int keep = _m.Index;
                    for (int ti = 0; ti < TeamSize; ti++)
                    {
                        if (!Team[ti].Active) continue;
                        Use(ti);
                        // After a hit, a member cannot be hit by a beam again for 30 ticks.
                        if (now < Player.BeamHitReady) continue;
                        for (int k = 0; k < BeamCount; k++)
                        {
                            Shape beam = BeamShape(k);
                            if (!Collision.Overlaps(in beam, Player.Pos, Hero.Radius)) continue;
                            // Each member takes at most one ray hit per check. If DamagePlayer
                            // returns false, no cooldown is set and the other rays are skipped.
                            if (!DamagePlayer(BeamDamage * s)) break;
                            Player.BeamHitReady = now + 30;
                            break;
                        }
                    }
                    Use(keep);
                }
                else
                {
                    // A salvo fires SalvoVolleys volleys, SalvoGap ticks apart, and each volley is
                    // re-aimed at the hero.
                    if (_oracleVolleys < SalvoVolleys && now >= _oracleNext)
                    {
                        _oracleNext += SalvoGap;
                        _oracleVolleys++;
                        Vec2 f = dist > 1e-6f
                            ? toHero : new Vec2(EnemyDirX[i], EnemyDirY[i]);
                        EnemyDirX[i] = f.X; EnemyDirY[i] = f.Y;
                        for (int k = 0; k < SalvoShots; k++)
                        {
                            // The k - 2 offset centres the fan on shot 2, so five shots would fly
                            // at -2, -1, 0, +1 and +2 spreads.
                            Vec2 d = f.Rotated((k - 2f) * SalvoSpread);
                            OracleShot(i, pos + d * r, d * SalvoShotSpeed, SalvoDamage * s);
                        }
                        Emit(SimEventKind.EnemyShotFired, pos, 0f, EnemyType[i], f);
                    }
                }
                // Every attack's channel ends here; BeamsActive is cleared even when no beams were
                // firing.
                if (now >= EnemyPhaseEnd[i])
                {
                    BeamsActive = false;
                    SetPhase(i, EnemyPhase.Recover, OracleRecover);
                }
                return pos;
            }
            // Recover and Stunned both fall through to here and leave by EndOracleAttack.
            default:
                if (now >= EnemyPhaseEnd[i]) EndOracleAttack(i);
                return pos;
        }
    }

    /// <summary>Back to chasing, with a pause before the next attack.</summary>
    private void EndOracleAttack(int i)
    {
        SetPhase(i, EnemyPhase.Chase, 0);
        // The pause is passed through Paced and is taken from stage two's value once stage two is
        // reached.
        EnemyCooldown[i] = Paced(BossStage == 2 ? OraclePauseStage2 : OraclePauseStage1);
        BossCurrent = BossAttack.None;
        BeamsActive = false;
    }

    /// <summary>Picks the next attack, never the last one twice, and telegraphs it.</summary>
    private Vec2 BeginOracleAttack(int i, Vec2 pos, Vec2 toHero, float dist)
    {
        // Each attack weighs 3, salvo only when BossAllAttacks is set, and the last attack weighs
        // 0. For example, after a spiral with all attacks allowed, the roll falls in [0, 6): below
        // 3 picks beams, otherwise salvo.
        float spiralWeight = 3f;
        float beamWeight = 3f;
        float salvoWeight = BossAllAttacks ? 3f : 0f;
        if (_bossLast == BossAttack.Spiral) spiralWeight = 0f;
        if (_bossLast == BossAttack.Beams) beamWeight = 0f;
        if (_bossLast == BossAttack.Salvo) salvoWeight = 0f;

        float roll = Rng.NextFloat() * (spiralWeight + beamWeight + salvoWeight);
        BossAttack pick;
        // The roll walks down the weights, subtracting each one until it goes negative.
        if ((roll -= spiralWeight) < 0f) pick = BossAttack.Spiral;
        else if ((roll -= beamWeight) < 0f) pick = BossAttack.Beams;
        else pick = salvoWeight > 0f ? BossAttack.Salvo
            : beamWeight > 0f ? BossAttack.Beams : BossAttack.Spiral;

        // A forced attack overrides the roll and is used once; the Rng draw above still happens.
        if (BossForcedAttack != BossAttack.None)
        {
            pick = BossForcedAttack;
            BossForcedAttack = BossAttack.None;
        }
        BossCurrent = pick;
        _bossLast = pick;

        float r = EnemyRadius[i];
        uint id = EnemyId[i];
        // She faces the hero, or keeps her last direction if the hero is on top of her.
        Vec2 face = dist > 1e-6f ? toHero : new Vec2(EnemyDirX[i], EnemyDirY[i]);
        EnemyDirX[i] = face.X; EnemyDirY[i] = face.Y;
        float facing = DetMath.Atan2(face.Y, face.X);

        switch (pick)
        {
            case BossAttack.Spiral:
            {
                int arms = BossStage == 2 ? SpiralArmsStage2 : SpiralArmsStage1;
                // The start is offset by half the gap between arms, so the hero direction falls
                // midway between two arms.
                _spiralAngle = facing + MathF.PI / arms;
                _spiralTurn = (Rng.Chance(0.5f) ? 1f : -1f) * SpiralStep;
                SetPhase(i, EnemyPhase.Windup, SpiralWindup);
                // A telegraph circle around her marks the spiral for SpiralWindup ticks.
                AddStrike(StrikeKind.OracleSpiral, Shape.Circle(pos, r + OracleCastMargin), SpiralWindup, 0f, false, id,
                    StrikeLingerTicks);
                Emit(SimEventKind.BossAttackStart, pos, 42f, (byte)pick);
                return pos;
            }
            case BossAttack.Beams:
            {
                // Rays start 45 degrees off her facing, so the hero direction falls midway between
                // two rays at the start.
                BeamAngle = facing + MathF.PI / 4f;
                _beamTurn = (Rng.Chance(0.5f) ? 1f : -1f)
                    * (BossStage == 2 ? BeamTurnStage2 : BeamTurnStage1);
                SetPhase(i, EnemyPhase.Windup, BeamWindup);
                for (int k = 0; k < BeamCount; k++)
                    AddStrike(StrikeKind.OracleBeam, BeamShape(k), BeamWindup, 0f, false, id, StrikeLingerTicks);
                Emit(SimEventKind.BossAttackStart, pos, 66f, (byte)pick);
                return pos;
            }
            default:
            {
                // Salvo: she lifts off and lands on the ring, away from the player.
                Vec2 away = (ArenaCenter - Player.Pos).NormalizedOr(Vec2.UnitY);
                // The landing point is on BlinkRingRadius, away from the player, turned by up to
                // 60 degrees either way and clamped into the arena. If the player stands at the
                // centre, the direction falls back to UnitY.
                Vec2 landing = ClampToBossArena(ArenaCenter
                    + away.Rotated(Rng.Range(-MathF.PI / 3f, MathF.PI / 3f)) * BlinkRingRadius, r);
                Emit(SimEventKind.BossAttackStart, pos, 48f, (byte)pick, landing);
                EnemyAirborne[i] = true;
                SetPhase(i, EnemyPhase.Windup, BlinkWindup);
                AddStrike(StrikeKind.OracleSalvo, Shape.Circle(landing, r + OracleCastMargin), BlinkWindup, 0f, false, id,
                    StrikeLingerTicks);
                // Returning the landing point moves her there this tick; she stays airborne until
                // the salvo releases.
                return landing;
            }
        }
    }
}
