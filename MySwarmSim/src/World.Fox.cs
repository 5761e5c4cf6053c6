using System;
using MySwarm.Core;

namespace MySwarm.Sim;

public sealed partial class World
{
    /// <summary>
    /// How many foxes the hero's pack should hold: her projectile count,
    /// more while the ultimate runs, capped at 12.
    /// </summary>
    public int FoxesWanted => Kind == HeroKind.Invocatrice && !Player.Dead && !Player.Gone
        ? System.Math.Min(12, System.Math.Max(0, Hero.Projectiles + (UltActive ? 4 + (Has(Card.InvocMeuteTaille) ? Synergy.PackExtraFoxes : 0) : 0)))
        : 0;

    /// <summary>
    /// Runs for the current hero only. All heroes' foxes share the arrays and are told apart by the
    /// owner byte.
    /// </summary>
    private void UpdateFoxes(Vec2 aim)
    {
        ref var player = ref Player;
        byte owner = (byte)_m.Index;

        int mine = 0;
        for (int i = 0; i < FoxCount; i++)
        {
            if (FoxOwner[i] == owner)
            {
                mine++;
            }
        }

        int target = FoxesWanted;
        // Over the carry cap (a card change) - the extras go.
        for (int i = FoxCount - 1; i >= 0 && mine > target; i--)
        {
            // Removes the highest-index foxes first; the slot swapped in from the end was already
            // passed.
            if (FoxOwner[i] == owner)
            {
                RemoveFoxAt(i);
                mine--;
            }
        }

        // The 48-fox cap is shared by the whole team, so one hero's pack can end up short of
        // FoxesWanted.
        while (mine < target && FoxCount < MaxFoxes)
        {
            int i = FoxCount++;
            // A new fox appears around the hero, its first bite staggered.
            var formation = Player.Pos + Vec2.FromAngle(mine * 2.4f) * 0.8f;
            // Spawn spots step 2.4 rad apart at radius 0.8 from the hero. Prev is set to the same
            // spot, so the fox doesn't slide in from a stale position.
            FoxX[i] = formation.X; FoxY[i] = formation.Y;
            FoxPrevX[i] = formation.X; FoxPrevY[i] = formation.Y;
            FoxDirX[i] = Player.AimDir.X; FoxDirY[i] = Player.AimDir.Y;
            FoxOwner[i] = owner; FoxTarget[i] = 0;
            // First bites are staggered 4 ticks apart: the third fox can bite at Tick + 8 at the
            // earliest.
            FoxBiteReady[i] = Tick + mine * 4;
            FoxRushTicks[i] = 0;
            FoxBiteTick[i] = -1000;
            mine++;
            Emit(SimEventKind.HeroSwing, formation, 0f, 7);
        }

        if (mine == 0)
        {
            return;
        }

        // At most this far from her - an anchor at the cursor would pull the
        // whole pack across the screen after every shot.
        var anchor = Player.Pos + (aim - Player.Pos).ClampLength(6.2999997f);
        // Prey is picked within 9 of the hero but only dropped beyond 11, so a foe near the edge
        // isn't swapped every tick.
        const float Leash = 9f;

        // k is the fox's slot among this hero's foxes, used for the idle circle.
        int k = 0;
        for (int i = 0; i < FoxCount; i++)
        {
            if (FoxOwner[i] != owner)
            {
                continue;
            }

            var pos = new Vec2(FoxX[i], FoxY[i]);
            FoxPrevX[i] = pos.X; FoxPrevY[i] = pos.Y;

            // A fox mid-rush just runs its lane.
            if (FoxRushTicks[i] > 0)
            {
                // A rushing fox moves its fixed per-tick step, neither chasing nor biting; k still
                // advances so the idle slots stay put.
                FoxRushTicks[i]--;
                pos = ClampToArena(pos + new Vec2(FoxRushX[i], FoxRushY[i]), 0);
                FoxX[i] = pos.X; FoxY[i] = pos.Y;
                k++;
                continue;
            }

            // Prey is held by id, because enemy indices shift on removal; 0 means none.
            int prey = FoxTarget[i] == 0 ? -1 : FindEnemy(FoxTarget[i]);
            if (prey >= 0 && (EnemyHp[prey] <= 0 || EnemyAirborne[prey]
                || Vec2.Distance(Player.Pos, new Vec2(EnemyX[prey], EnemyY[prey])) > Leash + 2f))
            {
                prey = -1;
            }

            if (prey < 0)
            {
                prey = FoxPrey(i, pos, anchor, Leash);
            }

            FoxTarget[i] = prey >= 0 ? EnemyId[prey] : 0u;

            // Idle foxes circle the hero at radius 1.6, evenly spaced (4 foxes are 90° apart),
            // turning 0.02 rad per tick.
            var destination = prey >= 0
                ? new Vec2(EnemyX[prey], EnemyY[prey])
                : Player.Pos + Vec2.FromAngle(k * (MathF.PI * 2f / mine) + Tick * 0.02f) * 1.6f;
            // The chase stops at contact distance; an idle fox has reach 0 and moves right onto
            // its slot.
            float reach = prey >= 0 ? EnemyRadius[prey] + SpiralShotRadius + MaxSeparationPush : 0f;
            var step = destination - pos;
            float stepLength = step.Length;
            if (stepLength > reach)
            {
                // At most 0.2 per tick, never past the reach: 1.0 away with reach 0.7 moves 0.2,
                // while 0.75 away moves 0.05.
                float go = MathF.Min(0.20000002f, stepLength - reach) / stepLength;
                pos = ClampToArena(pos + step * go, 0);
            }

            // Keeps the old facing when already on the spot, avoiding a divide by near zero.
            if (stepLength > 1e-3f)
            {
                FoxDirX[i] = step.X / stepLength;
                FoxDirY[i] = step.Y / stepLength;
            }

            FoxX[i] = pos.X; FoxY[i] = pos.Y;

            // Bite when in reach and ready: an auto-hit dealt as invocation
            // damage, stronger while the ultimate runs.
            if (prey >= 0 && Tick >= FoxBiteReady[i])
            {
                var victim = new Vec2(EnemyX[prey], EnemyY[prey]);
                // The bite range is measured from the position after this tick's move.
                if (Vec2.Distance(pos, victim) <= EnemyRadius[prey] + SpiralShotRadius + 0.5f)
                {
                    var bite = AutoHit();
                    bite.Type = DamageType.Invocation;
                    if (UltActive)
                    {
                        bite.Base *= WallSpacing;
                        if (Has(Card.InvocMeuteFoudre))
                        {
                            bite.Element = Element.Foudre;
                            bite.Stacks = 1;
                        }
                    }
                    HitEnemy(prey, bite, victim, victim - pos);
                    // The next bite comes 60 / rate ticks later, at least 1: a rate of 2 gives 30
                    // ticks.
                    FoxBiteReady[i] = Tick + System.Math.Max(1,
                        (int)MathF.Round(60f / FoxRate(pos, out bool charged)));
                    if (charged)
                    {
                        // A charged bite heals a little.
                        HealPlayer(1f);
                    }

                    FoxBiteTick[i] = Tick;
                    // One per bite; carries the fox's spot.
                    Emit(SimEventKind.HeroAction, pos, 0f, 8, victim);
                }
            }

            k++;
        }
    }

    /// <summary>
    /// The fox's pick: a live grounded foe within the leash around the hero,
    /// nearest to the fox and the focus, avoiding foes her other foxes
    /// already chase.
    /// </summary>
    private int FoxPrey(int fox, Vec2 pos, Vec2 focus, float leash)
    {
        // The leash is measured from the hero, not the fox. Ties keep the lower index, and -1
        // means no prey.
        var center = Player.Pos;
        byte owner = FoxOwner[fox];
        int best = -1;
        float bestCost = float.MaxValue;
        for (int e = 0; e < EnemyCount; e++)
        {
            if (EnemyHp[e] <= 0 || EnemyAirborne[e])
            {
                continue;
            }

            var ep = new Vec2(EnemyX[e], EnemyY[e]);
            if (Vec2.Distance(center, ep) > leash + EnemyRadius[e])
            {
                continue;
            }

            // Each sibling already on this foe adds 3: 2 from the fox, 3 from the focus and one
            // sibling costs 8.
            float cost = Vec2.Distance(pos, ep) + Vec2.Distance(focus, ep);
            for (int j = 0; j < FoxCount; j++)
            {
                if (j != fox && FoxOwner[j] == owner && FoxTarget[j] == EnemyId[e])
                {
                    cost += 3f;
                }
            }

            if (cost < bestCost)
            {
                bestCost = cost;
                best = e;
            }
        }

        return best;
    }

    /// <summary>
    /// Sends each of the hero's foxes charging through the aimed point,
    /// hitting everything on its lane; returns the aimed point.
    /// </summary>
    private Vec2 FoxRush(Vec2 aim, float share)
    {
        // The aim point, at most 9 from the hero and inside the arena; it is returned as the
        // Echo's landing.
        var dest = Reach(aim, 9f);
        byte owner = (byte)_m.Index;
        // The frost card turns the rush to frost.
        bool frost = Has(Card.InvocRueeGivre);
        // An Echo at share 0.6 deals 30 × 0.6 = 18, or 25.2 with the damage card.
        var hit = Hit.Spell(30f * (Has(Card.InvocRueeDegats) ? Synergy.KitDamageBonus : 1f) * share,
            DamageType.Invocation, frost ? Element.Givre : Element.None, frost ? 2 : 0, DamageSource.SortA);

        for (int i = 0; i < FoxCount; i++)
        {
            if (FoxOwner[i] != owner)
            {
                continue;
            }

            var start = new Vec2(FoxX[i], FoxY[i]);
            // A fox already on the point charges along the hero's aim.
            var direction = (dest - start).NormalizedOr(Player.AimDir);
            // Overshoots the point by 3.
            float distance = Vec2.Distance(dest, start) + 3f;
            var shape = Shape.Lane(start, direction, distance, TwinStage2Speed);
            // The whole lane is hit now, at cast; the 12-tick run below only moves the fox.
            HitIn(shape, hit, start);
            FoxRushTicks[i] = 12;
            // An even split over the 12 rush ticks: a distance of 9 gives 0.75 per tick.
            FoxRushX[i] = direction.X * distance / 12f;
            FoxRushY[i] = direction.Y * distance / 12f;
            FoxDirX[i] = direction.X; FoxDirY[i] = direction.Y;
            FoxTarget[i] = 0;

            if (Has(Card.TechKamikaze))
            {
                // Kamikaze: a burst where the fox lands, then a long wait
                // before its next bite.
                var landing = ClampToArena(start + direction * distance, 0);
                var burst = Hit.Spell(50f * share, DamageType.Invocation, Element.None, 0, DamageSource.SortA);
                AddPlayerStrike(StrikeKind.Calligraphe, Shape.Circle(landing, Sized(2.5f)),
                    12, burst, StrikeLingerTicks);
                // No bite until the 12 rush ticks plus 120 more have passed.
                FoxBiteReady[i] = Tick + 12 + 120;
            }

            Emit(SimEventKind.HeroAction, start, distance, 9, start + direction * (distance));
        }

        return dest;
    }

    /// <summary>
    /// Removes all of the hero's foxes.
    /// </summary>
    private void DismissFoxes()
    {
        byte owner = (byte)_m.Index;
        // Backwards, so the swap-removal never skips a fox.
        for (int i = FoxCount - 1; i >= 0; i--)
        {
            if (FoxOwner[i] == owner)
            {
                RemoveFoxAt(i);
            }
        }
    }

    /// <summary>
    /// Swap-removal, so order is not kept. Every fox array must be copied here.
    /// </summary>
    private void RemoveFoxAt(int f)
    {
        int last = --FoxCount;
        if (f == last)
        {
            return;
        }

        FoxX[f] = FoxX[last]; FoxY[f] = FoxY[last];
        FoxPrevX[f] = FoxPrevX[last]; FoxPrevY[f] = FoxPrevY[last];
        FoxDirX[f] = FoxDirX[last]; FoxDirY[f] = FoxDirY[last];
        FoxOwner[f] = FoxOwner[last]; FoxTarget[f] = FoxTarget[last];
        FoxBiteReady[f] = FoxBiteReady[last]; FoxRushTicks[f] = FoxRushTicks[last];
        FoxRushX[f] = FoxRushX[last]; FoxRushY[f] = FoxRushY[last];
        FoxBiteTick[f] = FoxBiteTick[last];
    }
}
