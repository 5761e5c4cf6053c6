/*
 * Advances the current player by one tick: timers, aim, dash charges and regen, then the dash,
 * leap or walk move, spell updates and auto fire. A dash press spends a charge and, with cards,
 * grants Tempo shots and places a decoy. Dashing, leaping and the revive shield make the move
 * phasing, and every invulnerability source is folded into InvulnerableThisTick. AutoAttack fires
 * by hero kind and reports whether anything fired, which stops the fire loop.
 */
namespace MySwarm.Sim;

using MySwarm.Core;

// The player's own update and auto attack.

public sealed partial class World
{
    //
    // Player
    //

    /// <summary>True while the Leurre decoy stands.</summary>
    public bool DecoyActive => Tick < Player.DecoyUntil;

    private void UpdatePlayer(in InputFrame input)
    {
        ref PlayerState p = ref Player;
        p.PrevPos = p.Pos;
        if (p.ContactImmunityTicks > 0) p.ContactImmunityTicks--;
        // Collector stacks are dropped all at once when their window ends.
        if (p.CollectorStacks > 0 && Tick >= p.CollectorEnd) p.CollectorStacks = 0;

        // If the aim point lies on the hero, the previous aim direction is kept.
        p.AimDir = (input.AimPoint - p.Pos).NormalizedOr(p.AimDir);

        // Dash charges recharge.
        if (p.DashCharges < Hero.DashMaxCharges)
        {
            // The timer only counts down below full charges. After a charge is gained it restarts
            // while still below the maximum, and is set to 0 once full.
            p.DashRechargeTicks--;
            if (p.DashRechargeTicks <= 0)
            {
                p.DashCharges++;
                p.DashRechargeTicks = p.DashCharges < Hero.DashMaxCharges ? Hero.DashCooldownTicks : 0;
            }
        }

        float regen = Hero.Regen +
                      AuraRegenNow;
        if (regen > 0f) HealPlayer(regen * Dt);

        // Clamping to length 1 keeps analog or diagonal input from exceeding full speed.
        Vec2 move = input.Move.ClampLength(1f);

        // A dash can only start when she is neither dashing nor leaping and has a charge.
        if ((input.Pressed & Buttons.Dash) != 0 && p.DashTicksLeft == 0 &&
            p.LeapTicks == 0 && p.DashCharges > 0)
        {
            // If she was already below maximum, the running recharge timer is left as it is rather
            // than restarted.
            if (p.DashCharges >= Hero.DashMaxCharges)
                p.DashRechargeTicks = Hero.DashCooldownTicks; // full -> start timer
            p.DashCharges--;
            p.DashTicksLeft = Hero.DashTicks;
            p.DashDir = move.NormalizedOr(p.AimDir);
            p.DashFrom = p.Pos;
            if (Has(Card.Tempo)) p.TempoShots = Synergy.TempoShots;
            if (Has(Card.Leurre))
            {
                p.DecoyPos = p.Pos;
                p.DecoyUntil = Tick + Lasting(Synergy.DecoyTicks);
                Emit(SimEventKind.HeroAction, p.Pos, p.DecoyUntil - Tick,(byte)HeroActionKind.Decoy);
            }
            Emit(SimEventKind.Dash, p.Pos, 0f, 0);
        }

        bool isDashing = p.DashTicksLeft > 0;
        bool isLeaping = p.LeapTicks > 0;
        // Phasing moves are passed to ConstrainHero as such.
        bool phasing = isDashing || isLeaping ||
                       Tick < p.ReviveShieldUntil;
        p.InvulnerableThisTick = phasing || Tick < p.DashGraceUntil ||
                                 Tick < p.ShieldUntil || Tick < p.GuardUntil;

        Vec2 step;
        bool dashEnded = false;
        if (p.DashTicksLeft > 0)
        {
            // The dash covers DashDistance evenly over DashTicks ticks.
            step = p.DashDir * (Hero.DashDistance / Hero.DashTicks);
            p.DashTicksLeft--;
            dashEnded = p.DashTicksLeft == 0;
        }
        else if (isLeaping)
        {
            step = p.LeapStep;
            p.LeapTicks--;
        }
        else
        {
            step = move * (MoveSpeedNow * Dt);
        }

        Vec2 from = p.Pos;
        p.Pos = ConstrainHero(p.Pos + step, phasing);
        // OnDashEnd runs after the final dash step has placed her.
        if (dashEnded) OnDashEnd();
        if (Kind == HeroKind.Danseur && UltActive)
            DanceGusts(Vec2.Distance(from, p.Pos));

        UpdateSpells(input);
        if (Kind == HeroKind.Invocatrice) UpdateFoxes(input.AimPoint);

        p.FireCooldown -= Dt;
        // No auto attack while she dashes, leaps or spins.
        bool spinning = isDashing || isLeaping || p.SpinTicks > 0;
        // The loop can fire several shots in one tick when the cooldown is deep below zero, and
        // each shot adds 1/FireRateNow. If nothing fires, the cooldown is pinned at 0 so she
        // shoots as soon as possible.
        if (!spinning && !Config.HoldFire)
            while (p.FireCooldown <= 0f)
            {
                if (!AutoAttack()) { p.FireCooldown = 0f; break; }
                p.FireCooldown += 1f / FireRateNow;
            }
        // Time spent not firing, while spinning or holding fire, cannot bank shots.
        if (p.FireCooldown < 0f) p.FireCooldown = 0f;
    }

    /// <summary>One auto shot for whatever she is. Returns false when there is none.</summary>
    private bool AutoAttack()
    {
        // Slash and PuppetClaw may report no shot; Invocatrice never auto-fires.
        switch (Kind)
        {
            case HeroKind.Sabreur:
                return Slash();
            case HeroKind.Astromancienne:
                FireShot(ProjectileStyle.Star);
                return true;
            case HeroKind.Danseur:
                FireShot(ProjectileStyle.Fan);
                return true;
            case HeroKind.Invocatrice:
                // The foxes fight.
                return false;
            case HeroKind.Calligraphe:
                FireShot(ProjectileStyle.Ink);
                return true;
            case HeroKind.Harmoniste:
                FireShot(ProjectileStyle.Note);
                return true;
            case HeroKind.Marionnettiste:
                return PuppetClaw();
            default:
                FireShot(ProjectileStyle.Bolt);
                return true;
        }
    }
}
