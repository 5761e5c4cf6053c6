/*
 * Implements hero spells. Some casts hit their shapes at once (lunge, glide, spin, blink bursts),
 * some place delayed player strikes (meteor, rain bolts), and some leave lasting zones (flame,
 * tornado, sanctuary). Casts take an aim point and return the point they resolve at. A share
 * argument scales damage, and an echo flag lengthens a duration by EchoShare. Moves are handed to
 * UpdatePlayer through LeapTicks and LeapStep, and card checks change damage, element, size or
 * duration. Per-tick helpers (UpdateSpin, UpdateRain, PullTornado, TendSanctuary, SteerStar,
 * DanceGusts) advance effects that outlive the cast.
 */
namespace MySwarm.Sim;

using System;
using MySwarm.Core;

// Hero spell behaviours.

public sealed partial class World
{
    /// <summary>Sabreuse's Sabre Y: a forward lunge that cuts as it goes.</summary>
    private Vec2 Lunge(Vec2 aim, float share, bool move)
    {
        ref PlayerState p = ref Player;
        Vec2 dir = (aim - p.Pos).NormalizedOr(p.AimDir);
        // Reach is clamped to 2.8..7, so an aim 1 unit away lunges 2.8 and an aim 10 away lunges
        // 7.
        float danglerReach = MathUtil.Clamp(Vec2.Distance(aim, p.Pos), 2.8f, 7f);
        float damage = 40f * (Has(Card.SabFenteDegats) ? Synergy.KitDamageBonus : 1f) * share;

        // The lane runs 1 unit past the end point and is 2 wide.
        Shape lane = Shape.Lane(p.Pos, dir, danglerReach + 1f, 2f);
        // The kill count is taken before the hit, so ChainLunge can tell which kills this lunge
        // made.
        int kills0 = KillsBy[(int)DamageSource.SortA];
        Hit hit = Hit.Spell(damage, DamageType.Zone, Element.None, 0, DamageSource.SortA);
        HitIn(lane, hit, p.Pos);

        if (move) ChainLunge(kills0);

        if (Has(Card.SabFenteFeu))
        {
            // It burns where it touched.
            Hit burn = Hit.Spell(damage * 0.1f, DamageType.Zone, Element.Feu,
                1, DamageSource.SortA);
            // The flame covers the same lane, at a tenth of the lunge damage, for 180 ticks scaled
            // by Lasting.
            AddZone(ZoneKind.Flame, lane, Lasting(180), burn);
        }

        Vec2 end = p.Pos + dir * danglerReach;
        if (move)
        {
            // The move is spread over LeapTicks steps of a tenth of the reach, which UpdatePlayer
            // applies; the returned end point does not depend on move.
            p.LeapTicks = StrikeLingerTicks;
            p.LeapStep = dir * (danglerReach / 10f);
            p.AimDir = dir;
        }
        Emit(SimEventKind.HeroAction, p.Pos, danglerReach,(byte)HeroActionKind.Lunge, end);
        return end;
    }

    /// <summary>Sabreuse's Sabre E.</summary>
    private Vec2 StartSpin(bool echo)
    {
        ref PlayerState p = ref Player;
        // In integer math LeapWindup * 2 / 2 is LeapWindup, and the card gives LeapWindup * 3 / 2,
        // so 40 becomes 60.
        int spinTicks = LeapWindup * (Has(Card.SabTourbillonDuree) ? 3 : 2) / 2;
        if (echo) spinTicks += (int)MathF.Round(spinTicks * EchoShare);
        p.SpinTicks = spinTicks;
        // The first pulse lands at once; UpdateSpin adds the rest.
        SpinHit();
        return p.Pos;
    }

    /// <summary>Spin size, cards included.</summary>
    public float SpinRadius => Sized(SlashReach + 0.6f);

    private void SpinHit()
    {
        bool frost = Has(Card.SabTourbillonGivre);
        Hit hit = Hit.Spell(BeamDamage, DamageType.Zone,
            frost ? Element.Givre : Element.None, frost ? 1 : 0,
            DamageSource.SortE);
        float spinLeft = SpinRadius;
        Shape disc = Shape.Circle(Player.Pos, spinLeft);
        int hitCount = HitIn(disc, hit, Player.Pos);
        // The number of targets hit is passed to CycloneTick.
        CycloneTick(hitCount);
        Emit(SimEventKind.SpinPulse, Player.Pos, spinLeft, 3);
    }

    private void UpdateSpin()
    {
        ref PlayerState p = ref Player;
        if (p.SpinTicks <= 0) return;
        p.SpinTicks--;
        // Pulses land when the remaining count is a multiple of 12 but not at 0. With 60 ticks
        // they land at 48, 36, 24 and 12, which makes five hits counting the opening one.
        if (p.SpinTicks > 0 && p.SpinTicks % 12 == 0 && !p.Dead) SpinHit();
    }

    /// <summary>Astromancienne's meteor radius under the Ray card.</summary>
    public float MeteorRadiusNow => Sized(3.2f
        * (Has(Card.AstroMeteoreRayon) ? Synergy.KitAreaBonus : 1f));

    /// <summary>Astromancienne's E. Marking before the fall.</summary>
    private Vec2 CastMeteor(Vec2 aim, float share)
    {
        Vec2 target = Reach(aim, 12f);
        Hit hit = Hit.Spell(85f * share, DamageType.Zone, Element.None, 0, DamageSource.SortA);
        hit.Knockback = 1f;
        // The radius is fixed at cast time, and the strike lands after a delay with knockback 1.
        AddPlayerStrike(StrikeKind.Meteor, Shape.Circle(target, MeteorRadiusNow),
            OraclePauseStage2, hit, StrikeLingerTicks);
        return target;
    }

    /// <summary>The Comet card leaving a ring of fire where the meteor fell.</summary>
    private void MeteorCrater(in Shape blast)
    {
        // Only with the Comet card does the fall leave a burning ring centred on the blast.
        if (!Has(Card.AstroComete)) return;
        Shape ring = Shape.Circle(blast.Center, blast.Radius * MaxEnemyStep);
        Hit burn = Hit.Spell(10.2f, DamageType.Zone,
            Element.Feu, 1, DamageSource.SortA);
        AddZone(ZoneKind.Flame, ring, Lasting(180), burn);
    }

    /// <summary>Danseuse's E. A burst under the feet that slows what it hits.</summary>
    private void BlinkBurst(Vec2 center, float share)
    {
        float slamRadius = Sized(2.6f);
        Shape slam = Shape.Circle(center, slamRadius);
        int slowTicks = Lasting(120);
        Hit hit = Hit.Spell(30f * share, DamageType.Zone, Element.None, 0, DamageSource.SortE);
        // Enemies are walked directly rather than through HitIn so each one hit can also be
        // slowed; dead and airborne enemies are skipped.
        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] <= 0f) continue;
            if (EnemyAirborne[i]) continue;
            Vec2 epos = new(EnemyX[i], EnemyY[i]);
            if (!Collision.Overlaps(in slam, epos, EnemyRadius[i])) continue;
            HitEnemy(i, hit, epos, epos - center);
            // A longer existing slow is never shortened.
            if (EnemySlowTicks[i] < slowTicks) EnemySlowTicks[i] = slowTicks;
        }
    }

    /// <summary>The Danseuse blink: a burst where she leaves, a brief guard where she lands.</summary>
    private Vec2 Blink(Vec2 aim, bool echo)
    {
        ref PlayerState p = ref Player;
        Vec2 from = p.Pos;
        Vec2 to = ConstrainHero(Reach(aim, 8f), false);

        BlinkBurst(from, 1f);
        p.Pos = to;
        // PrevPos is set equal to Pos, so anything comparing the two sees no travel for the jump.
        p.PrevPos = to;
        // The 15-tick guard counts towards InvulnerableThisTick.
        p.GuardUntil = Tick + 15;
        // Tech: a second press within the window brings her back.
        if (Has(Card.TechRetour))
        {
            p.ReturnPos = from;
            p.ReturnUntil = Tick + 180;
        }
        Emit(SimEventKind.HeroAction, from, Sized(2.6f),(byte)HeroActionKind.Blink, to);

        // Sillage and echo: one more burst at the landing each.
        int beats = (Has(Card.AstroSillage) ? 1 : 0) + (echo ? 1 : 0);
        for (int b = 0; b < beats; b++)
        {
            BlinkBurst(to, b == 0 && Has(Card.AstroSillage) ? 1f : EchoShare);
            Emit(SimEventKind.SpinPulse, to, Sized(2.6f), 6);
        }
        return to;
    }

    /// <summary>Astromancienne's rain bolt radius.</summary>
    public float RainRadiusNow => Sized(1.7f);

    private void UpdateRain(Vec2 aim)
    {
        ref PlayerState p = ref Player;
        if (!UltActive || p.Dead) return;
        p.UltAim = ClampToArena(aim, 0f);

        // One bolt falls every 15 ticks of OverdriveTicks.
        if (p.OverdriveTicks % 15 != 0) return;
        // With a crowd on the disc the bolt picks one of them; with nobody
        // there it falls at random near the aim.
        int crowd = 0;
        // This is a squared distance, so the disc has radius 6.
        float aoi = 36f;
        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] <= 0f || EnemyAirborne[i]) continue;
            float dxr = EnemyX[i] - p.UltAim.X;
            float dyr = EnemyY[i] - p.UltAim.Y;
            if (dxr * dxr + dyr * dyr <= aoi) crowd++;
        }
        Vec2 target;
        if (crowd > 0)
        {
            // The pick is uniform among the counted enemies. The second pass repeats the same
            // filter, so pick 1 out of 3 lands on the second matching enemy.
            int pick = Rng.NextInt(crowd);
            target = p.UltAim;
            for (int i = 0; i < EnemyCount; i++)
            {
                if (EnemyHp[i] <= 0f || EnemyAirborne[i]) continue;
                float dxr = EnemyX[i] - p.UltAim.X;
                float dyr = EnemyY[i] - p.UltAim.Y;
                if (dxr * dxr + dyr * dyr > aoi) continue;
                if (pick-- == 0) { target = new Vec2(EnemyX[i], EnemyY[i]); break; }
            }
        }
        else
        {
            // With nobody on the disc, the bolt falls up to 6 units from the aim at a random
            // angle, clamped into the arena.
            target = ClampToArena(p.UltAim
                + Vec2.FromAngle(Rng.Range(0f, MathF.PI * 2f)) * Rng.Range(0f, 6f), 0f);
        }

        bool tinted = Has(Card.AstroOrage);
        Hit hit = Hit.Spell(30f, DamageType.Zone,
            tinted ? Element.Foudre : Element.None, tinted ? 1 : 0,
            DamageSource.SortR);
        // The bolt lands after HazardGraceTicks as a delayed player strike.
        AddPlayerStrike(StrikeKind.MeteorFall, Shape.Circle(target, RainRadiusNow),
            HazardGraceTicks, hit, StrikeLingerTicks);
    }

    /// <summary>A star's small burst where it lands.</summary>
    private void StarBurst(Vec2 center, in Hit hit)
    {
        float burstRadius = Sized(1.6f);
        Shape burst = Shape.Circle(center, burstRadius);
        HitIn(burst, hit, center);
        Emit(SimEventKind.SpinPulse, center, burstRadius, 4);
    }

    /// <summary>Bends a star a little towards the nearest enemy close by.</summary>
    private void SteerStar(int i, Vec2 pos)
    {
        int target = NearestEnemy(pos, 4f);
        if (target < 0) return;
        Vec2 vel = new(ProjVelX[i], ProjVelY[i]);
        float speed = vel.Length;
        Vec2 want = (new Vec2(EnemyX[target], EnemyY[target]) - pos)
            .NormalizedOr(vel.NormalizedOr(Vec2.UnitX));
        Vec2 heading = vel.NormalizedOr(want);
        // The turn fraction is 0.1, so heading (1,0) towards want (0,1) blends to about (0.9,0.1),
        // a turn of roughly 6 degrees per call, with speed kept.
        float turn = MathF.Min(1f, 0.10000001f);
        Vec2 steered = (heading + (want - heading) * turn).NormalizedOr(heading) * speed;
        ProjVelX[i] = steered.X;
        ProjVelY[i] = steered.Y;
    }

    /// <summary>Danseuse's glide: a sliding cut. Double Pas hands a dash charge back.</summary>
    private Vec2 Glide(Vec2 aim, float share, bool move)
    {
        ref PlayerState p = ref Player;
        Vec2 dir = (aim - p.Pos).NormalizedOr(p.AimDir);
        // Reach is clamped to 2.8..7 as for the lunge; the lane is narrower at 1.6.
        float glideReach = MathUtil.Clamp(Vec2.Distance(aim, p.Pos), 2.8f, 7f);
        float damage = 35f * (Has(Card.DanseGlisseDegats) ? Synergy.KitDamageBonus : 1f) * share;

        Shape lane = Shape.Lane(p.Pos, dir, glideReach + 1f, 1.6f);
        Hit hit = Hit.Spell(damage, DamageType.Zone, Element.None, 0, DamageSource.SortA);
        HitIn(lane, hit, p.Pos);

        Vec2 end = p.Pos + dir * glideReach;
        if (move)
        {
            // The glide moves her over 8 ticks in equal steps.
            p.LeapTicks = 8;
            p.LeapStep = dir * (glideReach / 8f);
            p.AimDir = dir;
            if (Has(Card.DanseDoublePas) && p.DashCharges < Hero.DashMaxCharges)
            {
                p.DashCharges++;
                // Reaching full charges sets the recharge timer to 0, which is the state
                // UpdatePlayer keeps when full.
                if (p.DashCharges >= Hero.DashMaxCharges) p.DashRechargeTicks = 0;
            }
        }
        Emit(SimEventKind.HeroAction, p.Pos, glideReach, (byte)HeroActionKind.Lunge, end);
        return end;
    }

    /// <summary>Danseuse's Dance E ring, under the Storm card.</summary>
    public float TornadoRadiusNow => Sized(4f
        * (Has(Card.DanseOuragan) ? Synergy.KitAreaBonus : 1f));

    /// <summary>Danseuse's Dance E. A slow vortex at the aim.</summary>
    private Vec2 CastTornado(Vec2 aim, bool echo)
    {
        Vec2 target = Reach(aim, 10f);
        // It lasts 150 ticks, plus 60 with the Ouragan card; an echo adds the EchoShare fraction
        // before Lasting scales the total.
        int ticks = 150 + (Has(Card.DanseOuragan) ? 60 : 0);
        if (echo) ticks += (int)MathF.Round(ticks * EchoShare);
        bool fired = Has(Card.DanseTornadeFeu);
        Hit hit = Hit.Spell(14f, DamageType.Zone,
            fired ? Element.Feu : Element.None, fired ? 1 : 0,
            DamageSource.SortE);
        AddZone(ZoneKind.Tornado, Shape.Circle(target, TornadoRadiusNow), Lasting(ticks), hit);
        return target;
    }

    /// <summary>Pulls chasing enemies towards the centre.</summary>
    private void PullTornado(int z)
    {
        Shape disc = ZoneShape[z];
        float step = 0.075f;
        for (int i = 0; i < EnemyCount; i++)
        {
            // Only living, grounded, chasing enemies inside the disc are pulled.
            if (EnemyHp[i] <= 0f || EnemyAirborne[i] || EnemyPhaseOf[i] != EnemyPhase.Chase)
                continue;
            // Steady kinds hold their ground.
            if (EnemyDefs.All[EnemyType[i]].Steady) continue;
            Vec2 epos = new(EnemyX[i], EnemyY[i]);
            if (!Collision.Overlaps(in disc, epos, EnemyRadius[i])) continue;
            Vec2 d = disc.Center - epos;
            float dist = d.Length;
            // The pull stops 0.8 from the centre, and the step is capped so it never crosses that
            // mark: an enemy 0.85 away moves 0.05.
            if (dist <= 0.8f) continue;
            Vec2 np = ClampToArena(epos + d * (MathF.Min(step, dist - 0.8f) / dist), EnemyRadius[i]);
            EnemyX[i] = np.X;
            EnemyY[i] = np.Y;
        }
    }

    /// <summary>A gust every couple of strides while the dance is on; the Orage card makes it lightning.</summary>
    private void DanceGusts(float moved)
    {
        ref PlayerState p = ref Player;
        if (p.Dead) return;
        p.GustDistance += moved;
        // A gust fires for every 2 units moved and the remainder carries over, so 5 units in one
        // tick gives two gusts and keeps 1.
        while (p.GustDistance >= 2f)
        {
            p.GustDistance -= 2f;
            bool frost = Has(Card.DanseOrage);
            float gustRadius = Sized(2.4f);
            // The gust deals 0.8 times hero damage and turns to Foudre with the DanseOrage card.
            Hit hit = Hit.Spell(Hero.Damage * 0.8f, DamageType.Zone,
                frost ? Element.Foudre : Element.None, frost ? 1 : 0,
                DamageSource.SortR);
            Shape burst = Shape.Circle(p.Pos, gustRadius);
            HitIn(burst, hit, p.Pos);
            Emit(SimEventKind.SpinPulse, p.Pos, gustRadius, StrikeLingerTicks);
        }
    }

    /// <summary>Invocatrice's E radius under the Zone card.</summary>
    public float SanctuaryRadiusNow => Sized(3.2f
        * (Has(Card.InvocSanctRayon) ? Synergy.KitAreaBonus : 1f));

    private Vec2 CastSanctuary(Vec2 aim, bool echo)
    {
        // With the InvocSanctMobile card the sanctuary is placed at her feet instead of at the
        // aim.
        Vec2 target = Has(Card.InvocSanctMobile) ? Player.Pos : Reach(aim, 9f);
        int ticks = TwinBreakTicks;
        if (echo) ticks += (int)MathF.Round(ticks * EchoShare);
        Hit hit = Hit.Spell(7f, DamageType.Zone, Element.None, 0, DamageSource.SortE);
        AddZone(ZoneKind.Sanctuary, Shape.Circle(target, SanctuaryRadiusNow), Lasting(ticks), hit);
        return target;
    }

    /// <summary>Heals the heroes inside and slows the enemies inside.</summary>
    private void TendSanctuary(int z)
    {
        Shape disc = ZoneShape[z];
        for (int i = 0; i < TeamSize; i++)
        {
            ref PlayerState m = ref Team[i].Player;
            if (m.Dead || m.Gone) continue;
            if (!Collision.Overlaps(in disc, m.Pos, Team[i].Hero.Radius)) continue;
            // Each call heals every living, present hero touching the disc by 2.5.
            HealHero(i, 2.5000002f);
        }
        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] <= 0f || EnemyAirborne[i]) continue;
            if (!Collision.Overlaps(in disc, new Vec2(EnemyX[i], EnemyY[i]), EnemyRadius[i])) continue;
            // Enemies inside keep at least 32 slow ticks while the zone is tended.
            if (EnemySlowTicks[i] < 32) EnemySlowTicks[i] = 32;
        }
    }
}
