/*
 * Handles what happens when an enemy dies, removes dead enemies, and moves the enemies' shots.
 * Enemies and shots are each kept in parallel arrays with a live count, and every field of one
 * entry sits at the same index in each array. KillEnemy only sets HP to zero and raises the death
 * effects, so the enemy keeps its slot. RemoveDeadEnemies later fills each dead slot with the last
 * entry. Loops that remove entries run from the end, because a swapped-in entry has then already
 * been visited this pass.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim;

public sealed partial class World
{
    /// <summary>
    /// Marks enemy i dead without freeing its slot. With reward it also counts the kill, drops XP,
    /// and runs the kill and champion hooks.
    /// </summary>
    private void KillEnemy(int i, bool reward)
    {
        // A call with no reward on an enemy that is already at zero HP does nothing. A rewarded
        // call always goes ahead.
        if (EnemyHp[i] <= 0 && !reward)
        {
            return;
        }

        // Setting HP to zero is what lets RemoveDeadEnemies compact this slot later. Any loop that
        // skips HP <= 0 also ignores the enemy from here on.
        EnemyHp[i] = 0;
        var pos = new Vec2(EnemyX[i], EnemyY[i]);
        var type = EnemyType[i];
        bool isCrystal = type == 12;

        if (reward)
        {
            if (!isCrystal)
            {
                Kills++;
            }

            bool champion = EnemyAffix[i] != default;
            // Example: a champion (any non-default affix) with definition Xp 4 gives 20. A
            // non-boss then scales that by XpMultiplier(Wave) / CountFactor(Players).
            var xp = EnemyDefs.All[type].Xp * (champion ? 5f : 1f);
            // Scaled by wave and team size; the boss keeps its flat XP.
            if (EnemyDefs.All[type].Behavior != EnemyBehavior.Boss)
            {
                xp *= Difficulty.XpMultiplier(Wave) / Coop.CountFactor(Players);
            }

            if (xp > 0f)
            {
                // The gem's value is the scaled XP times _killXp. An XP of zero or less drops no
                // gem.
                SpawnGem(pos, xp * _killXp);
            }

            OnKill(i, pos);
            if (champion)
            {
                OnEliteDeath(i, pos);
            }
        }

        // The last integer packs the enemy type in its low bits with the affix byte shifted up 8
        // bits. For example, type 3 with affix 2 gives 3 | 512 = 515.
        Emit(SimEventKind.Death, pos, reward ? 1f : 0f,
            type | ((byte)EnemyAffix[i] << 8),
            new Vec2(EnemyDirX[i], EnemyDirY[i]));
        // This goes by EnemyId, not by index, because compaction will move other enemies into this
        // slot.
        CancelStrikesOf(EnemyId[i]);

        if (isCrystal)
        {
            OnCrystalDeath(pos);
        }

        if (BossActive && IsBoss(i))
        {
            OnBossPartDeath(i, pos);
        }
    }

    /// <summary>
    /// Removes every enemy at zero HP by moving the last live enemy into its slot. Array order is
    /// not kept, so an index is valid only until the next compaction.
    /// </summary>
    private void RemoveDeadEnemies()
    {
        for (int i = EnemyCount - 1; i >= 0; i--)
        {
            if (EnemyHp[i] > 0)
            {
                continue;
            }

            int last = --EnemyCount;
            if (i != last)
            {
                EnemyX[i] = EnemyX[last];
                EnemyY[i] = EnemyY[last];
                EnemyPrevX[i] = EnemyPrevX[last];
                EnemyPrevY[i] = EnemyPrevY[last];
                EnemyHp[i] = EnemyHp[last];
                EnemyMaxHp[i] = EnemyMaxHp[last];
                EnemyRadius[i] = EnemyRadius[last];
                EnemySpeed[i] = EnemySpeed[last];
                EnemyContactDamage[i] = EnemyContactDamage[last];
                EnemyType[i] = EnemyType[last];
                EnemyId[i] = EnemyId[last];
                EnemyHitTick[i] = EnemyHitTick[last];
                EnemyPhaseOf[i] = EnemyPhaseOf[last];
                EnemyPhaseStart[i] = EnemyPhaseStart[last];
                EnemyPhaseEnd[i] = EnemyPhaseEnd[last];
                EnemyCooldown[i] = EnemyCooldown[last];
                EnemySlowTicks[i] = EnemySlowTicks[last];
                EnemyDirX[i] = EnemyDirX[last];
                EnemyDirY[i] = EnemyDirY[last];
                EnemyAirborne[i] = EnemyAirborne[last];
                EnemyAffix[i] = EnemyAffix[last];
                EnemyFromX[i] = EnemyFromX[last];
                EnemyFromY[i] = EnemyFromY[last];
                EnemyToX[i] = EnemyToX[last];
                EnemyToY[i] = EnemyToY[last];
                EnemyAttackHit[i] = EnemyAttackHit[last];
                EnemyTarget[i] = EnemyTarget[last];
                EnemyBlocked[i] = EnemyBlocked[last];
                EnemyHasted[i] = EnemyHasted[last];
                // Any new per-enemy array must also be copied here. If it is not, the moved enemy
                // keeps the dead enemy's value in that array.
                MoveStatus(i, last);
                MoveWeaponMarks(i, last);
            }
        }
    }

    /// <summary>
    /// Returns the new shot's index, or -1 when all MaxEnemyShots slots are in use. Prev is set to
    /// the spawn point so the first sweep starts there. The owner starts at 0.
    /// </summary>
    public int SpawnEnemyShot(Vec2 pos, Vec2 velocity, float radius, float damage, float range)
    {
        if (EnemyShotCount >= MaxEnemyShots)
        {
            return -1;
        }

        int i = EnemyShotCount++;
        ShotX[i] = pos.X;
        ShotY[i] = pos.Y;
        ShotPrevX[i] = pos.X;
        ShotPrevY[i] = pos.Y;
        ShotVelX[i] = velocity.X;
        ShotVelY[i] = velocity.Y;
        ShotRadius[i] = radius;
        ShotDamage[i] = damage;
        ShotRangeLeft[i] = range;
        ShotOwner[i] = 0;
        return i;
    }

    private void UpdateEnemyShots()
    {
        for (int i = EnemyShotCount - 1; i >= 0; i--)
        {
            var position = new Vec2(ShotX[i], ShotY[i]);
            var velocity = new Vec2(ShotVelX[i], ShotVelY[i]);
            // The shot moves at its speed per tick but never past its remaining range. With range
            // left 0.1 and a per-tick speed of 0.5, it moves 0.1 and is then removed.
            float step = MathF.Min(velocity.Length * Dt, ShotRangeLeft[i]);
            var next = position + velocity.NormalizedOr(Vec2.UnitX) * step;
            ShotPrevX[i] = position.X;
            ShotPrevY[i] = position.Y;
            bool alive = true;

            // Shots are swept — one drifting between snapshots must still be
            // caught the tick it crosses the hero, and be *seen* where it hit.
            for (int h = 0; h < TeamSize && alive; h++)
            {
                if (!Team[h].Active)
                {
                    continue;
                }

                // Use(h) points Player and Hero at hero h for the checks below.
                Use(h);
                // The shot is spent only when DamagePlayer returns true. Otherwise it flies on and
                // may still hit a later hero. On a hit, next is pulled back to the contact point.
                if (Collision.SweepCircles(position, next, ShotRadius[i], Player.PrevPos,
                        Player.Pos, Hero.Radius, out float shotAt) && DamagePlayer(ShotDamage[i]))
                {
                    alive = false;
                    next = Vec2.Lerp(position, next, shotAt);
                    EnemyDealtDamage(ShotOwner[i]);
                }
            }

            // A twin's shot that crosses the other, grounded twin breaks its
            // armour and stops there.
            if (alive && BossActive && BossType == BossKind.Jumeaux
                && ShotOwner[i] != 0 && ShotOwner[i] == TwinId)
            {
                // The boss is looked up by id, and -1 (not found) skips the armour check.
                int servitor = FindEnemy(BossId);
                if (servitor >= 0 && !EnemyAirborne[servitor] && Collision.SweepCircles(position,
                        next, ShotRadius[i], new Vec2(EnemyPrevX[servitor], EnemyPrevY[servitor]),
                        new Vec2(EnemyX[servitor], EnemyY[servitor]),
                        EnemyRadius[servitor], out float armourAt))
                {
                    BreakArmor(servitor);
                    alive = false;
                    next = Vec2.Lerp(position, next, armourAt);
                }
            }

            if (alive)
            {
                // A shot leaving the arena ring is stopped by its wall.
                if (ArenaActive)
                {
                    float inner = ArenaRadius * ArenaRadius;
                    // Only a shot that starts inside the ring and ends outside it is stopped. A
                    // shot already outside, or moving inward, is left alone.
                    if ((position - ArenaCenter).LengthSq <= inner
                        && (next - ArenaCenter).LengthSq > inner)
                    {
                        alive = false;
                    }
                }

                // Pillars stop whatever crosses them.
                if (alive && SweepPillars(position, next, ShotRadius[i], out float hitAt))
                {
                    alive = false;
                    next = Vec2.Lerp(position, next, hitAt);
                }
            }

            ShotX[i] = next.X;
            ShotY[i] = next.Y;
            ShotRangeLeft[i] -= step;
            // The shot dies once its range is used up (the 1e-5 absorbs float drift) or when it
            // leaves the arena.
            if (ShotRangeLeft[i] <= 1e-5f || !InArena(next))
            {
                alive = false;
            }

            if (!alive)
            {
                RemoveEnemyShotAt(i);
            }
        }
    }

    private void RemoveEnemyShotAt(int i)
    {
        // Swap-remove: the last shot takes slot i. When i is already the last, only the count
        // drops.
        int last = --EnemyShotCount;
        if (i == last)
        {
            return;
        }

        ShotX[i] = ShotX[last]; ShotY[i] = ShotY[last];
        ShotPrevX[i] = ShotPrevX[last]; ShotPrevY[i] = ShotPrevY[last];
        ShotVelX[i] = ShotVelX[last]; ShotVelY[i] = ShotVelY[last];
        ShotRadius[i] = ShotRadius[last]; ShotDamage[i] = ShotDamage[last];
        ShotRangeLeft[i] = ShotRangeLeft[last]; ShotOwner[i] = ShotOwner[last];
    }
}
