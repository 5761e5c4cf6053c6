/*
 * Gathers the squad-level, card-effect, twin-boss and weapon pieces of the world simulation, all
 * working on the shared Team array, the current hero's Player state and the parallel enemy arrays
 * indexed by slot. Squad helpers find heroes, take a hero out for good and run the hold-to-revive
 * gauge, calling Use(i) before anything that acts through Player. The twin fight spawns a fire
 * twin (type 13, tracked by BossId) and a frost twin (type 14, tracked by TwinId). It moves each
 * twin through Chase, Windup, then Dash or Channel, and Recover phases, lets the charge and the
 * frost line break the other twin's armor, and reforms a fallen twin while its partner still
 * stands. Weapon properties derive counts and sizes from levels and cards, and UpdateWeapons runs
 * the per-tick weapon updates, which gate their shots through WeaponReady timers.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim;

public sealed partial class World
{
    /// <summary>
    /// The live squad's centroid, falling back to the first hero's position if nobody's up.
    /// </summary>
    public Vec2 TeamCenter
    {
        get
        {
            // Sums the positions of active heroes only; n counts them, so downed or gone heroes
            // are left out of the average.
            float sx = 0, sy = 0; int n = 0;
            for (int i = 0; i < TeamSize; i++)
                if (Team[i].Active) { sx += Team[i].Player.Pos.X; sy += Team[i].Player.Pos.Y; n++; }
            // With nobody active it falls back to Team[0]'s position whether or not that hero is
            // up, so it never divides by zero.
            return n > 0 ? new Vec2(sx / n, sy / n) : Team[0].Player.Pos;
        }
    }

    /// <summary>Index of the nearest <b>living</b> hero to a point, or −1 if the squad is down.</summary>
    public int NearestHero(float x, float y)
    {
        // Comparing squared distances avoids a square root, and the strict less-than keeps the
        // lower index on a tie.
        int best = -1; float bestSq = float.MaxValue;
        for (int i = 0; i < TeamSize; i++)
        {
            Member m = Team[i];
            if (!m.Active) continue;
            float dx = m.Player.Pos.X - x, dy = m.Player.Pos.Y - y, sq = dx * dx + dy * dy;
            if (sq < bestSq) { bestSq = sq; best = i; }
        }
        // Stays −1 only when no hero is Active.
        return best;
    }

    /// <summary>
    /// Walks a hero out for good: marked gone and dead, with its pending revive, offers,
    /// level-ups and chests dropped, and its missiles and discs cleared.
    /// </summary>
    private void Leave(int hero)
    {
        Member m = Team[hero];
        // Gone is what UpdateRevives checks to skip a hero, so setting Dead alone would leave this
        // hero revivable.
        m.Player.Gone = true;
        m.Player.Dead = true;

        // Every pending counter is zeroed so a departed hero keeps no revive progress, offers,
        // level-ups or chest rewards.
        m.Player.ReviveTicks = 0;
        m.OfferCount = 0;
        m.Player.PendingLevelUps = 0;
        m.Player.PendingChests = 0;
        m.Player.PendingBossChests = 0;

        // Missiles and both disc slots are cleared on the member itself, so nothing it fired keeps
        // flying after it leaves.
        m.MissileCount = 0;
        m.DiscActive[0] = m.DiscActive[1] = false;
        // DismissFoxes takes no hero index, so it runs after Use(hero).
        Use(hero);

        DismissFoxes();

        Emit(SimEventKind.HeroDied, m.Player.Pos, 0, 0, default);
    }

    /// <summary>
    /// A downed hero is revived by a teammate holding revive inside its circle for 60 ticks;
    /// the gauge resets whenever nobody helps. Gone heroes are skipped.
    /// </summary>
    private void UpdateRevives()
    {
        for (int i = 0; i < TeamSize; i++)
        {
            Member m = Team[i];
            // Only heroes that are down and can still come back are considered.
            if (!m.Player.Dead || m.Player.Gone) continue;
            bool help = false;

            // Help only counts once the hero has been down for Coop.ReviveDelayTicks; before that
            // help stays false and the gauge is held at zero.
            if (Tick - m.Player.DownSince >= Coop.ReviveDelayTicks)
                for (int j = 0; j < TeamSize && !help; j++)
                {
                    // A helper must be another Active hero holding Revive in this tick's input;
                    // the !help loop condition stops at the first one in range.
                    if (j == i || !Team[j].Active || !_inputs[j].Revive) continue;
                    // 6.25 is a squared distance, so helpers within 2.5 units count.
                    help = (Team[j].Player.Pos - m.Player.Pos).LengthSq <= 6.25f;
                }

            // Any tick without a helper in range drops the gauge back to zero instead of pausing
            // it.
            if (!help) { m.Player.ReviveTicks = 0; continue; }
            // The pre-increment counts this tick, so with a hold of N ticks the revive lands on
            // the Nth assisted tick in a row.
            if (++m.Player.ReviveTicks >= Coop.ReviveHoldTicks)
            {
                // Raise works through Player rather than Team[i], so Use(i) must come first.
                Use(i);
                Raise();
            }
        }
    }

    /// <summary>Back up, half-health and a short shield so they don't walk straight back
    /// into what killed them.</summary>
    private void Raise()
    {
        // Writes go through the ref straight into the stored state rather than into a local copy.
        ref PlayerState p = ref Player;
        p.Dead = false;
        p.ReviveTicks = 0;
        // Health comes back as the ReviveHpShare fraction of max HP, not full.
        p.Hp = Hero.MaxHp * Synergy.ReviveHpShare;
        // The shield end is an absolute tick: now plus the shield length.
        p.ReviveShieldUntil = Tick + Synergy.ReviveShieldTicks;
        // Also covers the remainder of the current tick.
        p.InvulnerableThisTick = true;
        // Dash state is reset to full charges with no dash or recharge under way.
        p.DashTicksLeft = 0;
        p.DashCharges = Hero.DashMaxCharges;
        p.DashRechargeTicks = 0;
        // Matching PrevPos to Pos means the revive tick registers no movement.
        p.PrevPos = p.Pos;
        Emit(SimEventKind.HeroRevived, p.Pos, TwinXp, 0, default);
    }

    /// <summary>Whether that hero can be revived right now: down, not gone, and down long enough.</summary>
    public bool CanBeRevived(int hero)
    {
        PlayerState p = Team[hero].Player;
        // Uses the same delay rule as UpdateRevives, so the two agree on when help starts to
        // count.
        return p.Dead && !p.Gone && (Tick - p.DownSince) >= Coop.ReviveDelayTicks;
    }

    /// <summary>The revivable hero within the circle of <paramref name="hero"/>, or −1.</summary>
    public int ReviveTarget(int hero)
    {
        // A hero that isn't Active can't revive anyone.
        if (!Team[hero].Active) return -1;
        Vec2 me = Team[hero].Player.Pos;
        // Returns the first revivable teammate in index order within 2.5 units, which is not
        // necessarily the nearest one.
        for (int j = 0; j < TeamSize; j++)
            if (j != hero && CanBeRevived(j) && (Team[j].Player.Pos - me).LengthSq <= 6.25f)
                return j;
        return -1;
    }

    /// <summary>On a critical shot: the Mire trims the Techno's A cooldown, and the Rafale
    /// gains a stack and refreshes its timer.</summary>
    private void OnShotCrit()
    {
        ref PlayerState p = ref Player;
        // Only the Techno kind benefits from the Mire; the cooldown drops by 30 and is floored at
        // zero.
        if (Kind == HeroKind.Techno && Has(Card.TechMire))
            p.CooldownA = Math.Max(0, p.CooldownA - 30);
        if (Has(Card.FusionRafale))
        {
            // If the Rafale window has run out the count restarts from zero before adding one, and
            // the total caps at 15. Example: 4 stacks inside the window become 5, while 4 stacks
            // after it expired become 1.
            p.RafaleStacks = Math.Min(15, (Tick < p.RafaleUntil ? p.RafaleStacks : 0) + 1);
            // Each crit pushes the window out to 180 ticks from now.
            p.RafaleUntil = Tick + 180;
        }
    }

    /// <summary>The ram: on a moving tick, every grounded non-boss foe in contact takes a
    /// shoving hit. The incoming damage is halved either way.</summary>
    private float Ram(float worst)
    {
        ref PlayerState p = ref Player;
        // A squared step of 0.0001 is under 0.01 units of movement: the hero counts as standing
        // still and deals no ram damage, but still takes the halved damage.
        if ((p.Pos - p.PrevPos).LengthSq <= 0.0001f) return worst * 0.5f;
        // Ram damage grows with armor: 20 plus Hero.Armor, as zone damage credited to the Belier
        // source.
        Hit rammed = Hit.Spell(20f + Hero.Armor, DamageType.Zone, Element.None, 0, DamageSource.Belier);
        // Ram hits never crit and shove by 2.
        rammed.Crit = CritMode.Never;
        rammed.Knockback = 2f;
        for (int i = 0; i < EnemyCount; i++)
        {
            // Dead, airborne and boss foes are skipped.
            if (EnemyHp[i] <= 0 || EnemyAirborne[i] || IsBoss(i)) continue;
            // Contact means the two circles are within ContactSlack of touching; the test below
            // compares squared distances.
            float reach = EnemyRadius[i] + Hero.Radius + ContactSlack;
            var at = new Vec2(EnemyX[i], EnemyY[i]);
            if ((at - p.Pos).LengthSq > reach * reach) continue;
            // The last argument, pointing from the hero to the foe, gives the hit its direction.
            HitEnemy(i, rammed, at, at - p.Pos);
            // One Halo rune event per rammed foe, pointing away from the hero, or along the aim
            // when the foe sits exactly on the hero.
            Emit(SimEventKind.RuneCast, at, 0, (byte)RuneKind.Halo, (at - p.Pos).NormalizedOr(p.AimDir));
        }
        // worst is the incoming damage, and both return paths halve it.
        return worst * 0.5f;
    }

    /// <summary>The Tourelle: placed at the hero's feet for a limited time.</summary>
    private void PlaceTurret()
    {
        ref PlayerState p = ref Player;
        p.TurretPos = p.Pos;
        // Lasting scales the 480-tick base duration; the event below reports the resulting length.
        p.TurretUntil = Tick + Lasting(480);
        // A reset timer means the turret builds up from empty before its first shot.
        p.TurretTimer = 0;
        Emit(SimEventKind.RuneCast, p.Pos, p.TurretUntil - Tick, (byte)RuneKind.Tourelle, default);
    }

    private void UpdateTurret()
    {
        ref PlayerState p = ref Player;
        // An expired turret or a dead owner stops firing; the stored position is kept.
        if (Tick >= p.TurretUntil || p.Dead) return;

        // Each tick adds the hero's fire rate times Dt and a shot fires at 1. For example, adding
        // 0.25 per tick gives one shot every fourth tick.
        p.TurretTimer += FireRateNow * Dt;
        if (p.TurretTimer < 1) return;
        int target = NearestEnemy(p.TurretPos, Hero.Range);
        // With nothing in range the timer is held at exactly 1, so the first foe to come into
        // range is shot on the next tick.
        if (target < 0) { p.TurretTimer = 1; return; }
        // Subtracting 1 instead of zeroing keeps the overflow, so fractional rates average out
        // over time.
        p.TurretTimer -= 1;

        // Aims from the turret, not the hero; UnitX is the fallback when the foe sits on the
        // turret.
        Vec2 aim = (new Vec2(EnemyX[target], EnemyY[target]) - p.TurretPos).NormalizedOr(Vec2.UnitX);
        int pierce = PierceNow;
        // Turret shots also advance the hero's ShotCount.
        Hit hit = ShotHit(pierce, ++p.ShotCount);
        hit.Origin = DamageSource.Tourelle;
        // The bolt starts 0.6 units out along the aim and uses the hero's projectile speed, radius
        // and range.
        int spawned = SpawnProjectile(p.TurretPos + aim * 0.6f, aim * Hero.ProjectileSpeed,
            Hero.ProjectileRadius, hit, Hero.Range, PierceNow);
        // A negative index means nothing spawned, so the style is only set on success.
        if (spawned >= 0) ProjStyle[spawned] = ProjectileStyle.Bolt;
    }

    /// <summary>The chained Fente: a lunge that killed resets the A cooldown, up to three
    /// links in a row.</summary>
    private void ChainLunge(int killsBefore)
    {
        ref PlayerState p = ref Player;
        if (!Has(Card.TechFenteChaine)) return;
        // killsBefore is the swing kill tally taken before the lunge; a higher count now means the
        // lunge killed something.
        if (KillsBy[(int)DamageSource.Swing] > killsBefore && p.FenteChain < 3)
        {
            // At most three links: once FenteChain reaches 3, the next call takes the else branch
            // and resets it, even after a kill.
            p.FenteChain += 1;
            // Zeroing the A cooldown lets the next lunge go at once.
            p.CooldownA = 0;
        }
        else p.FenteChain = 0;
    }

    /// <summary>The Cyclone: pulls chasing foes within reach a step closer, and heals 1 per
    /// foe touched.</summary>
    private void CycloneTick(int touched)
    {
        if (!Has(Card.TechCyclone)) return;
        ref PlayerState p = ref Player;
        // Reach is the sized 5-unit base, plus each foe's radius in the check below.
        float arc = Sized(5f);
        // The most a foe moves in one tick.
        const float pulled = 0.90000004f;
        for (int i = 0; i < EnemyCount; i++)
        {
            // Only living, grounded foes in the Chase phase are pulled, and Steady types are
            // skipped.
            if (EnemyHp[i] <= 0 || EnemyAirborne[i] || EnemyPhaseOf[i] != EnemyPhase.Chase) continue;
            if (EnemyDefs.All[EnemyType[i]].Steady) continue;
            var at = new Vec2(EnemyX[i], EnemyY[i]);
            Vec2 toward = p.Pos - at;
            float dist = toward.Length;
            // Foes already within TwinStage2Speed of the hero stay put, which also keeps dist
            // above zero for the division below.
            if (dist > arc + EnemyRadius[i] || dist <= TwinStage2Speed) continue;
            // The step is the smaller of 0.9 and dist minus TwinStage2Speed, so a foe never ends
            // up nearer than that. Example: at dist 3 with TwinStage2Speed 1.5, min(0.9, 1.5) =
            // 0.9 leaves it at 2.1.
            Vec2 next = ClampToArena(at + toward * (MathF.Min(pulled, dist - TwinStage2Speed) / dist), EnemyRadius[i]);
            EnemyX[i] = next.X;
            EnemyY[i] = next.Y;
        }
        // Healing uses the caller's touched count, not the number of foes pulled.
        HealPlayer(1f * touched);
    }

    /// <summary>Meteor line: three casts along the aim, spaced apart and landing one after another.</summary>
    private Vec2 CastMeteorLine(Vec2 aim, float share)
    {
        ref PlayerState p = ref Player;
        // Reach picks the line's middle point 12 units along the aim.
        Vec2 center = Reach(aim, 12f);
        // The line runs from the hero through that center, falling back to AimDir when the center
        // lands on the hero.
        Vec2 along = (center - p.Pos).NormalizedOr(p.AimDir);
        // Each mark is 80% of the current meteor radius.
        float radius = MeteorRadiusNow * 0.8f;
        for (int i = 0; i < 3; i++)
        {
            // Offsets of (i − 1) × 3.2 put the marks at −3.2, 0 and +3.2 units around the center,
            // each clamped into the arena.
            Vec2 markAt = ClampToArena(center + along * ((i - 1) * 3.2f), 0);
            // Damage is 51 scaled by share, the fraction passed in by the caller.
            Hit hit = Hit.Spell(51.000004f * share, DamageType.Zone, Element.None, 0, DamageSource.SortA);
            hit.Knockback = 1f;
            // Delays grow by 8 ticks per mark, so they land in order from nearest to farthest.
            AddPlayerStrike(StrikeKind.Meteor, Shape.Circle(markAt, radius), OraclePauseStage2 + i * 8, hit, StrikeLingerTicks);
        }
        return center;
    }

    /// <summary>Blink's return: pop back to where the cast began.</summary>
    private void BlinkBack()
    {
        ref PlayerState p = ref Player;
        Vec2 apex = p.Pos;
        // The stored return point is passed through ConstrainHero before the hero is placed there.
        Vec2 origin = ConstrainHero(p.ReturnPos, false);
        // Clearing ReturnUntil ends the return window so it can't fire twice.
        p.ReturnUntil = 0;

        BlinkBurst(apex, 1);           // the before is marked as well as the after
        p.Pos = origin;
        // PrevPos matches the new Pos, so the jump back doesn't count as movement this tick, for
        // example in the Ram check.
        p.PrevPos = origin;
        // A 15-tick guard follows the arrival.
        p.GuardUntil = Tick + 15;
        BlinkBurst(origin, 1);
        // The action event carries both ends: apex as the position and origin as the vector.
        Emit(SimEventKind.HeroAction, apex, Sized(2.6f), (byte)HeroActionKind.BlinkReturn, origin);
        Emit(SimEventKind.RuneCast, origin, Sized(2.6f), (byte)RuneKind.ReturnKind, default);
    }

    /// <summary>The fox's firing rate: faster under the Horlogerie, and doubled under the Lien
    /// while the fox stands in its owner's sanctuary.</summary>
    private float FoxRate(Vec2 pos, out bool linked)
    {
        // The Lien only applies when the card is held and the fox is inside one of its owner's
        // sanctuaries.
        linked = Has(Card.TechLien) && InOwnSanctuary(pos);
        // The multipliers stack: with both cards and inside a sanctuary the rate is 1.35 × 2 = 2.7
        // times FireRateNow.
        return FireRateNow * (Has(Card.FusionHorlogerie) ? 1.35f : 1f) * (linked ? 2f : 1);
    }

    private bool InOwnSanctuary(Vec2 pos)
    {
        // A zone counts only if it is a sanctuary owned by the current member's index and it
        // overlaps a SpiralShotRadius circle around the position.
        for (int i = 0; i < ZoneCount; i++)
            if (ZoneKinds[i] == ZoneKind.Sanctuary && ZoneOwner[i] == _m.Index
                && Collision.Overlaps(ZoneShape[i], pos, SpiralShotRadius)) return true;
        return false;
    }

    /// <summary>The Errante's tornado drifts toward the cursor by a fixed step each tick.</summary>
    private void WanderTornado(int z)
    {
        if (!Has(Card.TechErrante)) return;
        Shape tornado = ZoneShape[z];
        Vec2 step = Player.Cursor - tornado.Center;
        // About a fifteenth of a unit per tick.
        float speed = 0.06666667f;
        // Within one step of the cursor the tornado stays put rather than overshooting.
        if (step.Length <= speed) return;
        Vec2 next = ClampToArena(tornado.Center + step.NormalizedOr(Vec2.UnitX) * speed, 0f);
        // The zone is rebuilt as a circle at the new center, keeping its old radius.
        ZoneShape[z] = Shape.Circle(next, tornado.Radius);
    }

    /// <summary>The second twin's share of its max HP, 0 when it isn't up.</summary>
    public float TwinHpFraction => BossActive
        && FindEnemy(TwinId) is int i && i >= 0
        && TwinMaxHp > 0 ? EnemyHp[i] / TwinMaxHp : 0f;

    /// <summary>The remaining share of a fallen twin's 600-tick reform delay, 0 when none is down.</summary>
    public float TwinReviveFraction => TwinDownType < 0 ? 0f : MathUtil.Clamp01((TwinReviveAt - Now) / 600f);

    private void SpawnTwins(Vec2 side)
    {
        // The fire twin (type 13) spawns 6.5 units out along side turned by 0.5 radians, and the
        // frost twin (type 14) 9 units out turned the other way.
        int bi = SpawnEnemy(13, ArenaCenter + side.Rotated(0.5f) * 6.5f);
        int fi = SpawnEnemy(14, ArenaCenter + side.Rotated(-0.5f) * 9f);
        // If either spawn fails, the ids and maxima are left untouched.
        if (bi < 0 || fi < 0) return;

        // Ids are stored rather than slot indices and resolved through FindEnemy whenever they are
        // needed.
        BossId = EnemyId[bi];
        // Max HP is taken from the freshly spawned twin's HP.
        BossMaxHp = EnemyHp[bi];
        TwinId = EnemyId[fi];
        TwinMaxHp = EnemyHp[fi];
        EnemyArmor[bi] = TwinArmor;
        EnemyArmor[fi] = TwinArmor;
        // The fire twin waits out the boss intro, while the frost twin gets a fixed 153-tick first
        // cooldown.
        EnemyCooldown[bi] = BossIntroTicks;
        EnemyCooldown[fi] = 153;
        TwinCurrent = BossAttack.None;
        // −1 means no twin is down.
        TwinDownType = -1;
        // Clearing the last attacks makes the frost twin's first pick a coin flip and lifts the
        // fire twin's repeat rules.
        _fireLast = _frostLast = BossAttack.None;
    }

    private void UpdateTwins()
    {
        // Stage 2 starts once the twins' combined HP falls to half their combined max, with a twin
        // that can't be found counting as 0. Example: maxima of 1000 and 800 give a threshold of
        // 900, reached at 500 + 400.
        if (BossStage == 1)
        {
            int bi = FindEnemy(BossId);
            int fi = FindEnemy(TwinId);
            if ((bi >= 0 ? EnemyHp[bi] : 0) + (fi >= 0 ? EnemyHp[fi] : 0) <= 0.5f * (BossMaxHp + TwinMaxHp))
            {
                // Nothing here sets the stage back once it reaches 2.
                BossStage = 2;
                Emit(SimEventKind.BossIntroStarted, ArenaCenter, 0, 2, default);
            }
        }

        // The reform: once the delay is up, the fallen twin comes back at its spot at 40%.
        if (TwinDownType < 0 || Now < TwinReviveAt) return;
        int type = TwinDownType;
        // Cleared before spawning, so a failed spawn drops the reform instead of retrying it.
        TwinDownType = -1;
        int index = SpawnEnemy(type, TwinDownPos);
        if (index < 0) return;
        // The twin comes back with TwinReviveHp of its max HP.
        EnemyHp[index] = EnemyMaxHp[index] * TwinReviveHp;
        EnemyArmor[index] = TwinArmor;
        // Waits 120 ticks before its first attack.
        EnemyCooldown[index] = 120;
        // The reformed twin has a new id, so the matching id field is updated and any attack it
        // had under way is cleared.
        if (type == 13) { BossId = EnemyId[index]; BossCurrent = BossAttack.None; }
        else { TwinId = EnemyId[index]; TwinCurrent = BossAttack.None; }
        Emit(SimEventKind.TwinRevived, TwinDownPos, 0, type, default);
    }

    /// <summary>Breaks a twin's armor for a while, announcing it when it wasn't already broken.</summary>
    private void BreakArmor(int j)
    {
        // was is true when the armor is intact before this break.
        bool was = !IsArmorBroken(j);
        // Max keeps a longer break that is already running instead of shortening it.
        EnemyArmorBreakEnd[j] = Math.Max(EnemyArmorBreakEnd[j], Tick + TwinBreakTicks);
        if (was) Emit(SimEventKind.ArmorBroken, new Vec2(EnemyX[j], EnemyY[j]), TwinBreakTicks, EnemyType[j], default);
    }

    /// <summary>Back to chasing, with a shorter gap between attacks in the second stage.</summary>
    private void EndTwinAttack(int i, bool fire)
    {
        SetPhase(i, EnemyPhase.Chase, 0);
        // Paced adjusts the pause, and stage 2 uses its own pause constant.
        EnemyCooldown[i] = Paced(BossStage == 2 ? TwinPauseStage2 : TwinPauseStage1);
        // fire picks BossCurrent to clear, otherwise TwinCurrent.
        if (fire) BossCurrent = BossAttack.None; else TwinCurrent = BossAttack.None;
    }

    /// <summary>The fire twin: chases the hero, then charges or slams.</summary>
    private Vec2 UpdateTwinFire(int i, Vec2 pos, Vec2 toHero, float dist, float speed)
    {
        int tick = Now;
        float radius = EnemyRadius[i];
        switch (EnemyPhaseOf[i])
        {
            case EnemyPhase.Chase:
            {
                // Facing follows the hero except when the two overlap.
                if (dist > 1e-6f) { EnemyDirX[i] = toHero.X; EnemyDirY[i] = toHero.Y; }
                // The attack begins on the tick the cooldown reaches zero, and that tick is spent
                // without moving.
                if (EnemyCooldown[i] == 0) { BeginFireAttack(i, pos, toHero, dist); return pos; }
                float gap = speed * (BossStage == 2 ? TwinStage2Speed : 1f) * Dt;
                // The step stops at contact (dist minus both radii) and never goes negative, so
                // the twin doesn't push into the hero.
                float step = MathF.Max(0, MathF.Min(gap, dist - radius - Hero.Radius));
                return ClampToBossArena(pos + toHero * step, radius);
            }
            case EnemyPhase.Windup:
                // Holds still until the windup ends.
                if (tick < EnemyPhaseEnd[i]) return pos;
                if (BossCurrent == BossAttack.TwinCharge)
                {
                    Vec2 start = new(EnemyFromX[i], EnemyFromY[i]);
                    Vec2 end = new(EnemyToX[i], EnemyToY[i]);
                    // The dash length in ticks comes from the planned path length and
                    // TwinChargeSpeed.
                    SetPhase(i, EnemyPhase.Dash, TravelTicks(Vec2.Distance(start, end), TwinChargeSpeed));
                    Emit(SimEventKind.EnemyDash, pos, 0, EnemyType[i], new Vec2(EnemyDirX[i], EnemyDirY[i]));
                }
                else SetPhase(i, EnemyPhase.Recover, TwinSlamRecover);
                Emit(SimEventKind.BossAttackStarted, pos, 0, (byte)BossCurrent, default);
                return pos;
            case EnemyPhase.Dash:
            {
                Vec2 start = new(EnemyFromX[i], EnemyFromY[i]);
                Vec2 end = new(EnemyToX[i], EnemyToY[i]);
                // t is the elapsed fraction of the dash phase, clamped to 0..1.
                float t = MathUtil.Clamp01((float)(tick - EnemyPhaseStart[i]) / (EnemyPhaseEnd[i] - EnemyPhaseStart[i]));
                Vec2 next = Vec2.Lerp(start, end, t);
                // Damage is applied along this tick's segment from pos to next.
                ChargeHits(i, pos, next, radius, TwinChargeDamage * BossDamageScale());

                // Charging through the other twin breaks its armor, once per charge.
                int twin = FindEnemy(TwinId);
                // EnemyBlocked is the once-per-charge flag, cleared in BeginFireAttack; the sweep
                // treats the frost twin as standing still.
                if (!EnemyBlocked[i] && twin >= 0
                    && Collision.SweepCircles(pos, next, radius, new Vec2(EnemyX[twin], EnemyY[twin]),
                        new Vec2(EnemyX[twin], EnemyY[twin]), EnemyRadius[twin], out _))
                {
                    EnemyBlocked[i] = true;
                    BreakArmor(twin);
                }

                if (tick >= EnemyPhaseEnd[i])
                {
                    // When the dash ends, the whole path from start to end becomes a fire hazard.
                    AddHazard(HazardKind.Fire, Shape.Capsule(start, end, radius), TwinTrailTicks, TwinTrailDamage * BossDamageScale());
                    SetPhase(i, EnemyPhase.Recover, TwinChargeRecover);
                }
                return next;
            }
            default:
                // Recover, and any other phase, ends here.
                if (tick >= EnemyPhaseEnd[i]) EndTwinAttack(i, fire: true);
                return pos;
        }
    }

    private void BeginFireAttack(int i, Vec2 pos, Vec2 toHero, float dist)
    {
        // Charge weighs 3 at 4 units or more and 1 closer in; slam weighs 3 within 5.5 units and 0
        // beyond.
        float wCharge = dist >= 4f ? 3f : 1f;
        float wSlam = dist <= 5.5f ? 3f : 0;
        // The fire twin never slams twice in a row.
        if (_fireLast == BossAttack.TwinSlam) wSlam = 0;
        // After a charge, a possible slam becomes certain. Example: at 5 units after a charge,
        // weights 3 and 3 become 0 and 3; at 8 units the slam weight is 0, so it charges.
        if (_fireLast == BossAttack.TwinCharge && wSlam > 0) wCharge = 0;
        // The roll falls in [0, total), and anything below the charge weight picks the charge.
        float roll = Rng.NextFloat() * (wCharge + wSlam);
        BossAttack attack = roll < wCharge ? BossAttack.TwinCharge : BossAttack.TwinSlam;
        // A forced attack is consumed only if it is a fire attack; frost attacks are left for
        // BeginFrostAttack.
        if (BossForcedAttack is BossAttack.TwinCharge or BossAttack.TwinSlam)
        {
            attack = BossForcedAttack;
            BossForcedAttack = BossAttack.None;
        }
        BossCurrent = attack;
        _fireLast = attack;
        float scale = BossDamageScale();

        float radius = EnemyRadius[i];
        uint me = EnemyId[i];
        // Falls back to the stored facing when on top of the hero.
        Vec2 dir = dist > 1e-6f ? toHero : new Vec2(EnemyDirX[i], EnemyDirY[i]);
        EnemyDirX[i] = dir.X;
        EnemyDirY[i] = dir.Y;

        if (attack == BossAttack.TwinCharge)
        {
            int lead = TwinChargeWindup;
            // ChargeLength limits the run to at most TwinChargeMaxLength from the current
            // position.
            float length = ChargeLength(pos, dir, radius, TwinChargeMaxLength, out _);
            Vec2 end = pos + dir * length;
            EnemyFromX[i] = pos.X; EnemyFromY[i] = pos.Y;
            EnemyToX[i] = end.X; EnemyToY[i] = end.Y;
            // Hit and block flags are reset for the new charge.
            EnemyAttackHit[i] = 0;
            EnemyBlocked[i] = false;
            SetPhase(i, EnemyPhase.Windup, lead);
            int travel = TravelTicks(length, TwinChargeSpeed);
            // This strike is a zero-damage telegraph, since ChargeHits deals the damage during the
            // Dash. It lingers for the travel time plus the usual linger.
            AddStrike(StrikeKind.RuinCharge, Shape.Capsule(pos, end, radius), lead, 0,
                false, me, travel + StrikeLingerTicks);
            Emit(SimEventKind.BossWindup, pos, lead, (byte)attack, default);
        }
        else
        {
            int lead = TwinSlamWindup;
            Vec2 facing = dir;
            SetPhase(i, EnemyPhase.Windup, lead);
            // The slam's strike carries the damage: a sector facing the hero, with damage scaled
            // at cast time.
            AddStrike(StrikeKind.RuinSlam, Shape.Sector(pos, facing, TwinSlamRadius, TwinSlamHalfAngle), lead,
                TwinSlamDamage * scale, false, me, StrikeLingerTicks);
            Emit(SimEventKind.BossWindup, pos, lead, (byte)attack, default);
        }
    }

    /// <summary>The frost twin: keeps its distance, then fires volleys or casts a line.</summary>
    private Vec2 UpdateTwinFrost(int i, Vec2 pos, Vec2 toHero, float dist, float speed)
    {
        int tick = Now;
        float radius = EnemyRadius[i];
        switch (EnemyPhaseOf[i])
        {
            case EnemyPhase.Chase:
            {
                if (dist > 1e-6f) { EnemyDirX[i] = toHero.X; EnemyDirY[i] = toHero.Y; }
                if (EnemyCooldown[i] == 0) { BeginFrostAttack(i, pos, toHero, dist); return pos; }
                // Moves toward the hero beyond TwinKeepFar, backs away inside TwinKeepNear, and
                // holds its distance in between.
                float radial = dist > TwinKeepFar ? 1f : dist < TwinKeepNear ? -1f : 0f;
                float step = speed * (BossStage == 2 ? TwinStage2Speed : 1f) * Dt;
                return ClampToBossArena(pos + toHero * (radial * step), radius);
            }
            case EnemyPhase.Windup:
                if (tick < EnemyPhaseEnd[i]) return pos;
                if (TwinCurrent == BossAttack.TwinVolley)
                {
                    // _frostVolleys and _frostNext are single fields, not per enemy; the first
                    // volley fires on the next tick.
                    _frostVolleys = 0; _frostNext = tick + 1;
                    // The channel lasts FrostVolleys × TwinVolleyGap ticks, one gap per volley.
                    SetPhase(i, EnemyPhase.Channel, FrostVolleys * TwinVolleyGap);
                }
                else SetPhase(i, EnemyPhase.Recover, TwinLineRecover);
                Emit(SimEventKind.BossAttackStarted, pos, 0, (byte)TwinCurrent, default);
                return pos;
            case EnemyPhase.Channel:
            {
                // Fires when the next volley is due and the count isn't used up.
                if (_frostVolleys < FrostVolleys && tick >= _frostNext)
                {
                    _frostNext += TwinVolleyGap;
                    _frostVolleys++;
                    // Each volley re-aims at the hero's current direction.
                    Vec2 dir = dist > 1e-6f ? toHero : new Vec2(EnemyDirX[i], EnemyDirY[i]);
                    EnemyDirX[i] = dir.X; EnemyDirY[i] = dir.Y;
                    float damage = TwinVolleyDamage * BossDamageScale();
                    for (int k = 0; k < TwinVolleyShots; k++)
                    {
                        // The (k − 2) offset fans the shots around the aim; with five shots they
                        // sit at −2, −1, 0, 1 and 2 spread steps.
                        Vec2 spreadDir = dir.Rotated((k - 2f) * TwinVolleySpread);
                        int spawned = SpawnEnemyShot(pos + spreadDir * radius, spreadDir * TwinVolleySpeed, SpiralShotRadius, damage, SpiralShotRange);
                        // Each spawned shot records the twin's id as its owner.
                        if (spawned >= 0) ShotOwner[spawned] = EnemyId[i];
                    }
                    Emit(SimEventKind.EnemyShotFired, pos, 0, EnemyType[i], dir);
                }
                // Recover starts when the channel ends, even if fewer volleys fired.
                if (tick >= EnemyPhaseEnd[i]) SetPhase(i, EnemyPhase.Recover, TwinVolleyRecover);
                return pos;
            }
            default:
                if (tick >= EnemyPhaseEnd[i]) EndTwinAttack(i, fire: false);
                return pos;
        }
    }

    /// <summary>Volleys per Frost attack: three in the second stage, two before it.</summary>
    private int FrostVolleys => BossStage == 2
        ? 3
        : 2;

    /// <summary>Alternates between the volley and the line; the first pick is a coin flip.</summary>
    private void BeginFrostAttack(int i, Vec2 pos, Vec2 toHero, float dist)
    {
        // Attacks alternate strictly; only when the last attack is None, as after spawning, is the
        // pick a 50/50 roll.
        BossAttack attack = _frostLast == BossAttack.TwinVolley ? BossAttack.TwinLine
            : _frostLast == BossAttack.TwinLine ? BossAttack.TwinVolley
            : Rng.Chance(0.5f) ? BossAttack.TwinVolley : BossAttack.TwinLine;
        // Forced fire attacks are left for BeginFireAttack.
        if (BossForcedAttack is BossAttack.TwinVolley or BossAttack.TwinLine)
        {
            attack = BossForcedAttack;
            BossForcedAttack = BossAttack.None;
        }
        TwinCurrent = attack;
        _frostLast = attack;

        float radius = EnemyRadius[i];
        uint me = EnemyId[i];
        Vec2 dir = dist > 1e-6f ? toHero : new Vec2(EnemyDirX[i], EnemyDirY[i]);
        EnemyDirX[i] = dir.X;
        EnemyDirY[i] = dir.Y;

        if (attack == BossAttack.TwinVolley)
        {
            SetPhase(i, EnemyPhase.Windup, TwinVolleyWindup);
            AddStrike(StrikeKind.TwinVolley, Shape.Circle(pos, radius + 0.6f), TwinVolleyWindup, 0, false, me, StrikeLingerTicks);
            Emit(SimEventKind.BossWindup, pos, TwinVolleyWindup, (byte)attack, default);
            return;
        }

        // With an active arena, the line runs to where the ray leaves the arena circle; otherwise
        // it has a fixed length.
        float reach = ArenaActive ? RayCircleExit(pos, dir, ArenaCenter, ArenaRadius) : TwinLineLength;
        // The capsule starts at the twin's edge, and its end is at least radius + 0.1 out so it
        // never collapses.
        Shape line = Shape.Capsule(pos + dir * radius, pos + dir * MathF.Max(reach, radius + 0.1f), TwinLineHalfWidth);
        SetPhase(i, EnemyPhase.Windup, TwinLineWindup);
        AddStrike(StrikeKind.TwinLine, line, TwinLineWindup, TwinLineDamage * BossDamageScale(), false, me, StrikeLingerTicks);
        Emit(SimEventKind.BossWindup, pos, TwinLineWindup, (byte)attack, default);
    }

    /// <summary>The frost line breaks the fire twin's armor if it crosses it, and leaves frost behind.</summary>
    private void OnTwinLine(in Shape line)
    {
        int boss = FindEnemy(BossId);
        // An airborne fire twin is missed by the line.
        if (boss >= 0 && !EnemyAirborne[boss]
            && Collision.Overlaps(line, new Vec2(EnemyX[boss], EnemyY[boss]), EnemyRadius[boss]))
            BreakArmor(boss);
        // The frost left behind deals no damage of its own.
        AddHazard(HazardKind.Frost, line, TwinFrostTicks, 0);
    }

    /// <summary>A twin falling while the other still stands is scheduled to reform after
    /// 600 ticks; returns false when it was the last one.</summary>
    private bool TwinFalls(int i, Vec2 pos)
    {
        bool fire = EnemyType[i] == 13;
        // A falling fire twin checks for the frost twin and the other way round; if the partner is
        // gone, it returns false and schedules nothing.
        if (FindEnemy(fire ? TwinId : BossId) < 0) return false;
        TwinDownType = EnemyType[i];
        TwinDownPos = pos;
        // The reform time is an absolute tick.
        TwinReviveAt = Now + TwinReviveTicks;
        if (fire) BossCurrent = BossAttack.None; else TwinCurrent = BossAttack.None;
        Emit(SimEventKind.TwinDown, pos, TwinReviveTicks, EnemyType[i], default);
        return true;
    }

    /// <summary>
    /// Overcadence applies only during the ult with Surcadence, and both factors multiply;
    /// Horlogerie alone gives 1.35.
    /// </summary>
    public float WeaponRate => (UltActive && Has(Card.Surcadence) ? Synergy.OvercadenceRate : 1f) * (Has(Card.FusionHorlogerie) ? 1.35f : 1f);

    /// <summary>
    /// Level 0 or the Couronne means no blades; Valse gives a fixed count; otherwise the count is
    /// looked up at level − 1.
    /// </summary>
    public int BladeCountNow => WeaponLevel(0) == 0 || Has(Card.Couronne) ? 0 : Has(Card.Valse) ? Arsenal.ValseBlades : Arsenal.BladeCount[WeaponLevel(0) - 1];
    public float BladeSpin => Has(Card.Furie) ? Arsenal.FurieRate : 1;
    public float BladeOrbitNow => Sized(Arsenal.BladeOrbit);
    public float BladeRadiusNow => Sized(Arsenal.BladeRadius);
    /// <summary>
    /// Blades are spaced evenly around the orbit, so four blades sit 90° apart; Math.Max(1, …)
    /// avoids dividing by zero when there are no blades.
    /// </summary>
    public Vec2 BladePos(int blade, Vec2 center, float angle) =>
        center + Vec2.FromAngle(angle + blade * (2f * MathF.PI) / Math.Max(1, BladeCountNow)) * BladeOrbitNow;

    /// <summary>The Couronne's ring: the blade orbit itself, widened to both sides.</summary>
    public Shape CrownShape(Vec2 center)
    {
        // The ring spans half on each side of the orbit, 2 × half wide in all.
        float half = Sized(Arsenal.CrownHalfWidth);
        return Shape.Ring(center, BladeOrbitNow - half, BladeOrbitNow + half);
    }

    public int DroneCountNow => WeaponLevel(5) == 0 ? 0 : Has(Card.Escadrille) ? Arsenal.SquadronDrones : 1;

    public float DiscRadiusNow
    {
        get
        {
            int level = WeaponLevel(6);
            // The radius comes from a per-level table with the Guillotine multiplier applied, and
            // unlike thorns it isn't passed through Sized.
            return level == 0 ? 0 : Arsenal.DiscRadius[level - 1] * (Has(Card.Guillotine) ? Arsenal.GuillotineRadius : 1f);
        }
    }

    public float ThornRadiusNow => WeaponLevel(7) == 0 ? 0 : Sized(Arsenal.ThornRadius[WeaponLevel(7) - 1]);

    /// <summary>Clears every hero's weapon marks on an enemy slot.</summary>
    private void ResetWeaponMarks(int i)
    {
        for (int wi = 0; wi < TeamSize; wi++) { Member tm = Team[wi];
            // Half of int.MinValue reads as far in the past but leaves headroom, so subtracting it
            // from a non-negative tick stays within int range.
            tm.EnemyBladeTick[i] = int.MinValue / 2;
            tm.EnemyZoneTick[i] = int.MinValue / 2;
            tm.EnemyDiscStamp[0][i] = tm.EnemyDiscStamp[1][i] = 0;
            tm.EnemyInk[i] = 0; }
    }

    /// <summary>
    /// Copies every hero's per-enemy marks from slot from into slot to, leaving slot from as it
    /// was.
    /// </summary>
    private void MoveWeaponMarks(int to, int from)
    {
        for (int wi = 0; wi < TeamSize; wi++) { Member tm = Team[wi];
            tm.EnemyBladeTick[to] = tm.EnemyBladeTick[from];
            tm.EnemyZoneTick[to] = tm.EnemyZoneTick[from];
            tm.EnemyDiscStamp[0][to] = tm.EnemyDiscStamp[0][from];
            tm.EnemyDiscStamp[1][to] = tm.EnemyDiscStamp[1][from];
            // The ink mark and its end move together.
            tm.EnemyInk[to] = tm.EnemyInk[from];
            tm.EnemyInkEnd[to] = tm.EnemyInkEnd[from]; }
    }

    private void OnWeaponAcquired(int weapon)
    {
        // A newly acquired weapon is ready at once.
        WeaponTimer[weapon] = 1e6f;
        // Weapon 5 places the drones from slot 0, and weapon 3 restarts trail measurement at the
        // hero.
        if (weapon == 5) PlaceDrones(0);
        if (weapon == 3) { TrailFrom = Player.Pos; TrailDistance = 0; }
    }

    /// <summary>Places the drone slots from <paramref name="from"/> on at the hero, with
    /// staggered timers.</summary>
    private void PlaceDrones(int from)
    {
        // Covers every slot up to MaxDrones, not just the active count.
        for (int i = from; i < MaxDrones; i++)
        {
            DroneX[i] = Player.Pos.X; DroneY[i] = Player.Pos.Y;
            // Setting previous positions equal to the current ones means no motion is seen on the
            // first tick.
            DronePrevX[i] = Player.Pos.X; DronePrevY[i] = Player.Pos.Y;
            DroneAimX[i] = Player.AimDir.X; DroneAimY[i] = Player.AimDir.Y;
            // Timers start at 0, −9, −18 and so on, so the drones fire at staggered times.
            _m.DroneTimer[i] = -i * 9f;
        }
    }

    private void UpdateWeapons()
    {
        // Returns early when nothing is equipped and nothing is in flight.
        if (WeaponCount == 0 && MissileCount == 0 && !DiscActive[0] && !DiscActive[1]) return;

        // The grid is rebuilt once per tick from current enemy positions before any weapon runs,
        // and skipped when there are no enemies.
        if (EnemyCount > 0) _grid.Build(EnemyX, EnemyY, EnemyCount);
        float rate = WeaponRate;
        // A dead hero launches nothing new, but missiles and discs already out keep updating
        // below.
        if (!Player.Dead)
        {
            if (WeaponLevel(0) > 0) UpdateBlades(rate);
            if (WeaponLevel(1) > 0) UpdateArc(rate);
            if (WeaponLevel(2) > 0) UpdateNova(rate);
            if (WeaponLevel(3) > 0) UpdateTrail();
            if (WeaponLevel(4) > 0) UpdateMissileLauncher(rate);
            if (WeaponLevel(5) > 0) UpdateDrones(rate);
            if (WeaponLevel(6) > 0) UpdateDiscLauncher(rate);
            if (WeaponLevel(7) > 0) UpdateThorns(rate);
        }
        UpdateMissiles();
        UpdateDiscs();
    }

    private bool WeaponReady(int weapon, float period, float rate)
    {
        // Adds rate per call, capped at period, and returns true once full; it doesn't empty the
        // timer itself.
        WeaponTimer[weapon] = MathF.Min(WeaponTimer[weapon] + rate, period);
        return WeaponTimer[weapon] >= period;
    }
}
