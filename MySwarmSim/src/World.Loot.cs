/*
 * Manages the experience gems and the floor hazards. A gem stays where it dropped until a hero's
 * pickup radius reaches it. It then belongs to that hero and flies to them at a fixed speed until
 * collected, which gives XP. Hazards last until their end tick, and then slow or hurt any hero
 * inside them once a grace period has passed. Gems are removed by swapping in the last entry.
 * Hazards are removed by shifting the rest down, which keeps them oldest-first.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim;

public sealed partial class World
{
    public void SpawnGem(Vec2 pos, float value)
    {
        // At the cap, the value joins the last gem.
        if (GemCount >= MaxGems)
        {
            // No slot is added here, so the total XP on the floor is still kept.
            GemValue[GemCount - 1] += value;
            return;
        }

        int i = GemCount++;
        GemX[i] = pos.X; GemY[i] = pos.Y;
        GemPrevX[i] = pos.X; GemPrevY[i] = pos.Y;
        GemValue[i] = value;
        GemAttracted[i] = false;
        GemOwner[i] = 0;
    }

    private void UpdateGems()
    {
        // The fixed distance a claimed gem moves each tick.
        float speed = 0.26666668f;
        for (int i = GemCount - 1; i >= 0; i--)
        {
            float x = GemX[i];
            float y = GemY[i];
            GemPrevX[i] = x;
            GemPrevY[i] = y;

            // A gem whose owner is no longer active becomes free again and can be claimed anew
            // this tick.
            if (GemAttracted[i] && !Team[GemOwner[i]].Active)
            {
                GemAttracted[i] = false;
            }

            // Anyone's pickup range claims it; nearest wins.
            if (!GemAttracted[i])
            {
                // Once claimed, a gem stays with its owner even if another hero comes nearer.
                int taker = GemTaker(x, y);
                if (taker < 0)
                {
                    continue;
                }

                GemAttracted[i] = true;
                GemOwner[i] = (byte)taker;
            }

            // Use sets Player to the owner, so the movement, the collection event and GainXp all
            // apply to that hero.
            Use(GemOwner[i]);
            var c = Player.Pos;
            float dx = c.X - x;
            float dy = c.Y - y;
            float distance = MathF.Sqrt(dx * dx + dy * dy);
            // The speed is added so a gem within one step is collected rather than overshooting.
            // Example: with collect distance 0.5, a gem at 0.7 is taken now, and one at 0.9 moves
            // to about 0.63.
            if (distance <= GemCollectDistance + speed)
            {
                float value = GemValue[i];
                RemoveGemAt(i);
                Emit(SimEventKind.GemCollected, c, value);
                OnGemCollected();
                GainXp(value);
            }
            else
            {
                GemX[i] = x + dx / distance * speed;
                GemY[i] = y + dy / distance * speed;
            }
        }
    }

    /// <summary>The nearest active hero whose pickup radius reaches the
    /// point; -1 if none.</summary>
    private int GemTaker(float x, float y)
    {
        int best = -1;
        float bestDistSq = float.MaxValue;
        for (int i = 0; i < TeamSize; i++)
        {
            var m = Team[i];
            if (!m.Active)
            {
                continue;
            }

            float dx = m.Player.Pos.X - x;
            float dy = m.Player.Pos.Y - y;
            float distSq = dx * dx + dy * dy;
            // Distances are compared squared to skip the square root. Because of >=, a tie keeps
            // the hero with the lower index.
            if (distSq > m.Hero.PickupRadius * m.Hero.PickupRadius || distSq >= bestDistSq)
            {
                continue;
            }

            bestDistSq = distSq;
            best = i;
        }

        return best;
    }

    private void RemoveGemAt(int i)
    {
        int last = --GemCount;
        if (i == last)
        {
            return;
        }

        GemX[i] = GemX[last];
        GemY[i] = GemY[last];
        GemPrevX[i] = GemPrevX[last];
        GemPrevY[i] = GemPrevY[last];
        GemValue[i] = GemValue[last];
        GemAttracted[i] = GemAttracted[last];
        GemOwner[i] = GemOwner[last];
    }

    /// <summary>Adds a floor hazard lasting the given ticks; when the list
    /// is full the oldest goes.</summary>
    public void AddHazard(HazardKind kind, in Shape shape, int ticks, float damage)
    {
        // Since removal shifts the entries, index 0 is always the oldest hazard.
        if (HazardCount >= MaxHazards)
        {
            RemoveHazardAt(0);
        }

        int i = HazardCount++;
        HazardShape[i] = shape;
        HazardKinds[i] = kind;
        HazardStart[i] = Now;
        HazardEnd[i] = Now + ticks;
        HazardDamage[i] = damage;
    }

    private void UpdateHazards()
    {
        // Expired hazards are dropped before the overlap checks, so a hazard ending this tick
        // harms no one.
        int tick = Now;
        for (int i = HazardCount - 1; i >= 0; i--)
        {
            if (tick >= HazardEnd[i])
            {
                RemoveHazardAt(i);
            }
        }

        // Each active hero standing in a hazard past its grace is slowed
        // or hurt.
        for (int t = 0; t < TeamSize; t++)
        {
            if (!Team[t].Active)
            {
                continue;
            }

            Use(t);
            if (Player.InvulnerableThisTick)
            {
                continue;
            }

            for (int i = 0; i < HazardCount; i++)
            {
                // A hazard does nothing during its first HazardGraceTicks ticks, measured from its
                // start.
                if (tick >= HazardStart[i] + HazardGraceTicks
                    && Collision.Overlaps(HazardShape[i], Player.Pos, Hero.Radius))
                {
                    if (HazardKinds[i] == HazardKind.Frost)
                    {
                        // The slow is renewed every tick the hero stands inside, so it ends two
                        // ticks after they leave.
                        Player.SlowUntil = Tick + 2; // ticked frost
                    }
                    else if (tick >= Player.HazardHitReady
                        && DamagePlayer(HazardDamage[i]))
                    {
                        // One HazardHitReady per hero covers all hazards, so overlapping damage
                        // hazards hurt at most once per delay. The delay starts only if
                        // DamagePlayer returns true.
                        Player.HazardHitReady = tick + HazardHitDelayTicks;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shifts the later entries down one place rather than swapping, so the hazards stay in
    /// insertion order.
    /// </summary>
    private void RemoveHazardAt(int i)
    {
        HazardCount--;
        for (int j = i; j < HazardCount; j++)
        {
            HazardShape[j] = HazardShape[j + 1];
            HazardKinds[j] = HazardKinds[j + 1];
            HazardStart[j] = HazardStart[j + 1];
            HazardEnd[j] = HazardEnd[j + 1];
            HazardDamage[j] = HazardDamage[j + 1];
        }
    }
}
