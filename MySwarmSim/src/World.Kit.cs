using System;
using MySwarm.Core;

namespace MySwarm.Sim;

public sealed partial class World
{
    /// <summary>The Echo's share of a spell, overdrive included.</summary>
    private float EchoShare => Synergy.EchoShare;

    private void UpdateKit(in InputFrame input, int maxCharges)
    {
        ref var player = ref Player;

        // Kit-specific updates run first, before this tick's spells.
        switch (Kind)
        {
            case HeroKind.Sabreur: UpdateSpin(); break;
            case HeroKind.Astromancienne: UpdateRain(input.AimPoint); break;
        }

        UpdateChampion(input.AimPoint);

        if ((input.Pressed & Buttons.SpellA) != 0 && player.CooldownA == 0
            && player.LeapTicks == 0)
        {
            // The cooldown is set before the cast.
            player.CooldownA = SpellCooldownTotal(Spells.A);
            bool echo = CountSpell(Spells.A);
            var landing = CastKitA(input.AimPoint, 1f);
            if (echo)
            {
                // The Echo repeats the spell at the landing the cast returned.
                ScheduleEcho(Spells.A, landing);
            }

            Emit(SimEventKind.KitSpell, player.Pos, echo ? 1f : 0f, Spells.A, landing);
        }

        // While the return window is open, the Astromancienne's E blinks back and spends no
        // charge, taking priority over a normal E.
        if ((input.Pressed & Buttons.SpellE) != 0
            && Tick < player.ReturnUntil
            && Kind == HeroKind.Astromancienne)
        {
            BlinkBack();
        }
        else if ((input.Pressed & Buttons.SpellE) != 0 && player.ChargesE > 0
            && player.LeapTicks == 0)
        {
            // The recharge starts only when E is spent from full charges: with 2 charges, the
            // first use starts it and the second doesn't restart it.
            if (player.ChargesE >= maxCharges)
            {
                player.CooldownE = SpellCooldownTotal(Spells.E);
            }

            player.ChargesE--;
            bool echo = CountSpell(Spells.E);
            var eAim = CastKitE(input.AimPoint, echo);
            Emit(SimEventKind.KitSpell, player.Pos, echo ? 1f : 0f, Spells.E, eAim);
        }

        if ((input.Pressed & Buttons.SpellR) != 0 && player.CooldownR == 0 && CanCastR())
        {
            player.CooldownR = SpellCooldownTotal(Spells.R);
            bool echo = CountSpell(Spells.R);
            // True when the kit handles the ultimate itself, so no overdrive window opens.
            if (CastKitR(input.AimPoint, echo))
            {
                // The cast itself stands in for the overdrive window.
                Emit(SimEventKind.KitSpell, player.Pos, echo ? 1f : 0f, Spells.R, player.AimDir);
            }
            else
            {
                int ticks = Lasting(HeroKits.UltTicks(Kind) + UltExtraTicks());
                // With the Echo's 0.6 share, a 600-tick overdrive becomes 960.
                if (echo)
                {
                    // An echoed overdrive lasts longer by the Echo's share.
                    ticks += (int)MathF.Round(ticks * EchoShare);
                }

                player.OverdriveTicks = ticks;
                player.UltAim = ClampToArena(input.AimPoint, 0f);
                player.GustDistance = 0f;
                Emit(SimEventKind.KitSpell, player.Pos, echo ? 1f : 0f, Spells.R, player.AimDir);
            }
        }
    }

    /// <summary>The extra overdrive ticks a kit's duration card grants.</summary>
    private int UltExtraTicks() => Kind switch
    {
        HeroKind.Sabreur when Has(Card.SabLameDuree) => Synergy.OverdriveExtraTicks,
        HeroKind.Astromancienne when Has(Card.AstroPluieDuree) => Synergy.OverdriveExtraTicks,
        HeroKind.Danseur when Has(Card.DanseBalDuree) => Synergy.OverdriveExtraTicks,
        HeroKind.Marionnettiste when Has(Card.MarAcier) => Synergy.OverdriveExtraTicks,
        _ => 0,
    };

    /// <summary>Sort A's effect; the spell's full face. Returns the landing.</summary>
    private Vec2 CastKitA(Vec2 aim, float share) => Kind switch
    {
        HeroKind.Sabreur => Lunge(aim, share, true),
        HeroKind.Astromancienne => Has(Card.TechMeteores) ? CastMeteorLine(aim, share) : CastMeteor(aim, share),
        HeroKind.Invocatrice => FoxRush(aim, share),
        HeroKind.Calligraphe => CastTrait(aim, share, true),
        HeroKind.Harmoniste => CastChord(aim, share, true),
        HeroKind.Marionnettiste => CastRecall(share, true),
        _ => Glide(aim, share, true),
    };

    /// <summary>Sort E's effect per kit; returns the point it aims at.</summary>
    private Vec2 CastKitE(Vec2 aim, bool echo) => Kind switch
    {
        HeroKind.Sabreur => StartSpin(echo),
        HeroKind.Astromancienne => Blink(aim, echo),
        HeroKind.Invocatrice => CastSanctuary(aim, echo),
        HeroKind.Calligraphe => CastPoint(aim, echo ? 1f + EchoShare : 1f),
        HeroKind.Harmoniste => CastHymn(),
        HeroKind.Marionnettiste => CastSwap(echo),
        _ => CastTornado(aim, echo),
    };

    /// <summary>The Echo's free repeat of Sort A at the stored aim, at the
    /// Echo's share.</summary>
    private void KitEcho()
    {
        ref var player = ref Player;
        // Only a stored Sort A is echoed.
        if (player.EchoSpell != Spells.A)
        {
            // …else a buffered E would play as another A at no cost.
            return;
        }

        switch (Kind)
        {
            case HeroKind.Sabreur: Lunge(player.EchoAim, EchoShare, false); break;
            // The Echo is always a single meteor, even with the meteor-line card.
            case HeroKind.Astromancienne: CastMeteor(player.EchoAim, EchoShare); break;
            case HeroKind.Invocatrice: FoxRush(player.EchoAim, EchoShare); break;
            case HeroKind.Calligraphe: CastTrait(player.EchoAim, EchoShare, false); break;
            case HeroKind.Harmoniste: CastChord(player.EchoAim, EchoShare, false); break;
            case HeroKind.Marionnettiste: CastRecall(EchoShare, false); break;
            default: Glide(player.EchoAim, EchoShare, false); break;
        }
    }

    /// <summary>A point toward the cursor, at most the range away, kept
    /// inside the arena.</summary>
    private Vec2 Reach(Vec2 aim, float range) => ClampToArena(
        Player.Pos + (aim - Player.Pos).ClampLength(range), 0f);

    /// <summary>Hits every live grounded enemy the shape overlaps; returns
    /// how many were hit.</summary>
    private int HitIn(in Shape shape, in Hit hit, Vec2 pushFrom)
    {
        return HitIn(shape, hit, pushFrom, out _);
    }

    /// <summary>As above, also summing the damage dealt.</summary>
    private int HitIn(in Shape shape, in Hit hit, Vec2 pushFrom, out float dealt)
    {
        // HitEnemy only zeroes HP; removal waits for RemoveDeadEnemies, so indices stay stable
        // through the loop and each enemy is hit at most once per call.
        int caught = 0;
        dealt = 0f;
        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] <= 0 || EnemyAirborne[i])
            {
                continue;
            }

            var c = new Vec2(EnemyX[i], EnemyY[i]);
            if (Collision.Overlaps(shape, c, EnemyRadius[i]))
            {
                // Knockback points away from pushFrom.
                dealt += HitEnemy(i, hit, c, c - pushFrom);
                caught++;
            }
        }

        return caught;
    }

    /// <summary>Whether the shape holds any live grounded enemy right now.</summary>
    private bool AnyIn(in Shape shape)
    {
        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] > 0 && !EnemyAirborne[i]
                && Collision.Overlaps(shape, new Vec2(EnemyX[i], EnemyY[i]), EnemyRadius[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Adds the kit's card element to a hit: frost for the
    /// Astromancienne's or the Danseur's card, burn for the Invocatrice's.</summary>
    private void KitShotElement(ref Hit hit)
    {
        // Frost is checked first; burn applies only without it.
        bool frost = Kind == HeroKind.Astromancienne && Has(Card.AstroEtoileGivre)
            || Kind == HeroKind.Danseur && Has(Card.DanseVentGlace);
        bool burn = Kind == HeroKind.Invocatrice && Has(Card.InvocBraise);
        if (frost)
        {
            hit.Element = Element.Givre;
            hit.Stacks = 1;
            return;
        }

        if (!burn)
        {
            return;
        }

        hit.Element = Element.Feu;
        hit.Stacks = 1;
    }

    /// <summary>The auto-attack's hit, counted; a tempo shot makes it crit.</summary>
    private Hit AutoHit()
    {
        ref var player = ref Player;
        // The count is bumped first, so the first shot is number 1. Each call can spend a tempo
        // shot, so a swing under the ultimate spends up to two.
        var hit = ShotHit(0, ++player.ShotCount);
        if (player.TempoShots > 0)
        {
            hit.Crit = CritMode.Always;
            player.TempoShots--;
        }

        return hit;
    }

    /// <summary>The slash's reach: the hero's range, longer with the card.</summary>
    public float SlashReach => Hero.Range * (Has(Card.SabAllonge) ? Synergy.KitReachBonus : 1f);

    /// <summary>The auto-attack's sweep: a 65° cone, every third swing a
    /// wider circle with more damage and knockback, healing per foe and
    /// damage; under the ultimate it also looses wave projectiles. Returns
    /// whether a swing was thrown.</summary>
    private bool Slash()
    {
        ref var player = ref Player;

        // With no foe in the aimed cone, turn to the nearest one in reach;
        // with none at all, no swing.
        float reach = SlashReach;
        var direction = player.AimDir;
        // 1.134464 rad is 65°.
        var cone = Shape.Sector(player.Pos, direction, reach, 1.134464f);
        if (!AnyIn(cone))
        {
            // With no foe in reach there is no swing and the combo does not advance.
            int near = NearestEnemy(player.Pos, reach);
            if (near < 0)
            {
                return false;
            }

            // Only the swing turns; AimDir is unchanged.
            direction = (new Vec2(EnemyX[near], EnemyY[near]) - player.Pos).NormalizedOr(direction);
            cone = Shape.Sector(player.Pos, direction, reach, 1.134464f);
        }

        // The combo steps go 0, 1, 2, and step 2 is the third swing.
        bool third = player.ComboStep >= 2;
        var hit = AutoHit();
        var shape = cone;
        if (third)
        {
            // Reach 3 gives a circle of radius 3.36.
            shape = Shape.Circle(player.Pos, reach * 1.12f);
            hit.Base *= 1.8f;
            hit.Knockback = MathF.Max(hit.Knockback, TwinStage2Speed);
        }

        int caught = HitIn(shape, hit, player.Pos, out float dealt);
        // 0.5 per foe for up to 4 foes, plus 3.5% of the damage: 5 foes and 200 damage heal 2 + 7
        // = 9, or 18 with the card.
        float healed = (0.5f * System.Math.Min(caught, 4)
            + 0.035f * dealt) * (Has(Card.SabSaignee) ? 2f : 1f);
        HealPlayer(healed);
        player.ComboStep = third ? 0 : player.ComboStep + 1;
        Emit(SimEventKind.HeroSwing, player.Pos,
            third ? reach * 1.12f : reach, third ? 1 : 0,
            direction);

        if (UltActive)
        {
            var wave = AutoHit();
            wave.Base *= TwinStage2Speed;
            wave.Origin = DamageSource.SortR;
            if (Has(Card.SabLameFoudre))
            {
                wave.Element = Element.Foudre;
                wave.Stacks = 1;
            }

            // Under the ultimate, a third swing fans three waves at −25°, 0° and +25°.
            int count = third ? 3 : 1;
            for (int k = 0; k < count; k++)
            {
                var dir = count == 1
                    ? direction
                    : direction.Rotated((k - 1) * 25f * (MathF.PI / 180f));
                int p = SpawnProjectile(player.Pos + dir * 0.6f, dir * 22f, 0.9f, wave,
                    TwinKeepFar, 999);
                // SpawnProjectile returns -1 when full, so the style is only set on a real
                // projectile.
                if (p >= 0)
                {
                    ProjStyle[p] = ProjectileStyle.Wave;
                }
            }

            Emit(SimEventKind.HeroAction, player.Pos, count, 11, direction);
        }

        return true;
    }
}
