/*
 * Runs the firing and flight of projectiles, contact and incoming damage to the player, the
 * targeting previews for each hero's spells, and the stat sheets. Shots are built once by ShotHit
 * inside FireShot, stored in parallel Proj* arrays by SpawnProjectile, and each update
 * UpdateProjectiles sweeps every projectile against enemies, walls and crates. Projectiles are
 * removed by swapping the last one into the freed slot. Several methods act for one team member at
 * a time: Use(index) is called before Player and Hero are read for that member, and GainXp
 * restores the caller's own index afterwards. All damage to a player goes through DamagePlayer.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim
{
    public sealed partial class World
    {
        private void OnDashEnd()
        {
            // After a dash the player keeps a short grace window of 7 ticks, and a wake is laid
            // along the path from DashFrom to the landing point.
            Player.DashGraceUntil = Tick + 7;
            LayWake(Player.DashFrom, Player.Pos);
            if (!Has(Card.OndeDeChoc)) return;
            Vec2 center = Player.Pos;
            float radius = Sized(Synergy.ShockwaveRadius);
            // A single Hit value is built once and reused for every enemy the shockwave reaches.
            var wave = Hit.Spell(Synergy.ShockwaveDamage, DamageType.Zone, Element.None, 0, DamageSource.Dash);
            wave.Knockback = Synergy.ShockwavePush;
            for (int e = 0; e < EnemyCount; e++)
            {
                // Dead and airborne enemies are skipped, so they are not pushed.
                if (EnemyHp[e] <= 0f || EnemyAirborne[e]) continue;
                var at = new Vec2(EnemyX[e], EnemyY[e]);
                if (Collision.CirclesOverlap(center, radius, at, EnemyRadius[e]))
                    HitEnemy(e, in wave, at, at - center);
            }
            // Emitted even when no enemy was inside the radius, so the shockwave is always shown.
            Emit(SimEventKind.Shockwave, center, radius, 0, default);
        }

        /// <summary>The firing weapon's shot — read at the source.</summary>
        private Hit ShotHit(int pierce, int counter)
        {
            // Frost from CryoMunitions takes priority over the tracer fire, because the tracer is
            // only an else branch. KitShotElement runs last, so the hero's kit can still change
            // the element.
            var hit = Hit.Shot(Hero.Damage);
            // Every third shot carries frost, keyed to the shot's own counter — the
            // same shot decides and damages, in ticks and on a replay alike.
            if (Has(Card.CryoMunitions) && counter % Synergy.CryoEvery == 0)
            {
                hit.Element = Element.Givre;
                hit.Stacks = Synergy.CryoStacks;
            }
            // The trail follows the shot that can follow through — the shallow
            // angles; the others stay plain.
            else if (Has(Card.BallesTracantes) && pierce > 0)
            {
                hit.Element = Element.Feu;
                hit.Stacks = 1;
            }
            if (Has(Card.BallesLourdes)) hit.Knockback = Synergy.HeavyKnockback;
            KitShotElement(ref hit);
            return hit;
        }

        private void FireShot(ProjectileStyle style)
        {
            ref var p = ref Player;
            Vec2 muzzle = p.Pos + p.AimDir * Hero.MuzzleOffset;
            // The wide fan applies only while Overdrive is on and the Eventail card is held. It
            // adds FanProjectiles and switches to the wider FanSpread.
            bool wideFan = Overdrive && Has(Card.Eventail);
            int count = Hero.Projectiles + (wideFan ? Synergy.FanProjectiles : 0)
                + (style == ProjectileStyle.Fan && UltActive ? 1 : 0);
            // The spread is converted from degrees to radians.
            float spread = (wideFan ? FanSpread : Hero.ShotSpread) * 0.017453292f;
            // Fan-style shots pierce 999 enemies, so in practice only range, walls and crates stop
            // them.
            int pierce = style == ProjectileStyle.Fan ? 999 : PierceNow;
            // ShotCount is pre-incremented, so the first shot reads counter 1. With a CryoEvery of
            // 3, frost lands on shots 3, 6, 9 and so on. Every projectile in the volley shares
            // this one Hit.
            var hit = ShotHit(pierce, ++p.ShotCount);
            // One tempo charge is spent per volley, not per projectile, and it makes the whole
            // volley crit.
            if (p.TempoShots > 0)
            {
                hit.Crit = CritMode.Always;
                p.TempoShots--;
            }
            // Note-style shots get one bounce on top of any Ricochet bounces.
            int bounces = (Has(Card.Ricochet) ? Synergy.RicochetBounces : 0) + (style == ProjectileStyle.Note ? 1 : 0);
            for (int n = 0; n < count; n++)
            {
                // Projectiles fan out symmetrically around the aim. With count 3, n = 0, 1, 2
                // gives angle offsets of -spread, 0 and +spread.
                Vec2 dir = count == 1 ? p.AimDir : p.AimDir.Rotated((n - (count - 1) * 0.5f) * spread);
                int i = SpawnProjectile(muzzle, dir * Hero.ProjectileSpeed, Hero.ProjectileRadius, in hit, Hero.Range, pierce);
                // A full projectile pool returns -1. That projectile is then dropped silently,
                // while the others in the volley are still fired.
                if (i < 0) continue;
                // Bounces and style are written after spawning, because SpawnProjectile resets
                // both fields to their defaults.
                ProjBounces[i] = bounces;
                ProjStyle[i] = style;
            }
            Emit(SimEventKind.Shot, muzzle, 0f, count, default);
        }

        private void ApplyContactDamage()
        {
            // Each active member in turn becomes the current player before their contact damage is
            // checked.
            for (int t = 0; t < TeamSize; t++)
            {
                if (!Team[t].Active) continue;
                Use(t);
                ContactDamage();
            }
        }

        private void ContactDamage()
        {
            ref var p = ref Player;
            // Both a per-tick invulnerability and the contact immunity timer suppress contact
            // damage entirely.
            if (p.InvulnerableThisTick || p.ContactImmunityTicks > 0) return;

            // Only the hardest-hitting enemy in touch counts.
            float worst = 0f;
            for (int e = 0; e < EnemyCount; e++)
            {
                if (EnemyHp[e] <= 0f || EnemyAirborne[e] || EnemyContactDamage[e] <= 0f) continue;
                // Enemies in their dash phase and frozen enemies deal no contact damage.
                if (EnemyPhaseOf[e] == EnemyPhase.Dash || IsFrozen(e)) continue;
                float reach = EnemyRadius[e] + Hero.Radius + ContactSlack;
                float dx = EnemyX[e] - p.Pos.X, dy = EnemyY[e] - p.Pos.Y;
                // Squared distances are compared, so no square root is needed. The reach includes
                // ContactSlack, so touching counts slightly before the circles overlap.
                if (dx * dx + dy * dy <= reach * reach && EnemyContactDamage[e] > worst)
                    worst = EnemyContactDamage[e];
            }
            // Ram is applied before the zero check, so it sees the raw worst value, including 0.
            if (Has(Card.FusionBelier)) worst = Ram(worst);
            if (worst <= 0f) return;

            // The wave's damage multiplier scales the contact hit before armor and shield are
            // applied inside DamagePlayer.
            if (DamagePlayer(worst * Difficulty.DamageMultiplier(Wave)))
            {
                OnContactTaken();
                // Vampiric enemies in touch feed on the hit.
                for (int e = 0; e < EnemyCount; e++)
                {
                    // Only enemies still in reach at the moment the hit lands count as feeding,
                    // and the same reach test as above is used.
                    if (EnemyAffix[e] != Affix.Vampirique) continue;
                    if (EnemyHp[e] <= 0f || EnemyAirborne[e] || IsFrozen(e)) continue;
                    float reach = EnemyRadius[e] + Hero.Radius + ContactSlack;
                    float dx = EnemyX[e] - p.Pos.X, dy = EnemyY[e] - p.Pos.Y;
                    if (dx * dx + dy * dy <= reach * reach) EnemyDealtDamage(e);
                }
            }
            // Immunity is reset after any attempted contact hit, even one that DamagePlayer
            // refused.
            p.ContactImmunityTicks = Difficulty.ContactImmunityTicks;
        }

        private void Revive()
        {
            RevivesLeft--;
            // Health is restored as a share of maximum health, not of the health before death.
            Player.Hp = Hero.MaxHp * Synergy.ReviveHpShare;
            Player.ReviveShieldUntil = Tick + Synergy.ReviveShieldTicks;
            // Setting this flag makes every later DamagePlayer call in the same tick return false,
            // so the revive cannot be undone at once.
            Player.InvulnerableThisTick = true;
            Player.DashCharges = Hero.DashMaxCharges;
            Player.DashRechargeTicks = 0;
            Emit(SimEventKind.Revive, Player.Pos, Synergy.ReviveShieldTicks, 0, default);
        }

        public bool DamagePlayer(float rawDamage)
        {
            ref var p = ref Player;
            // Returns false only when the player could not be hurt. Every other path, including
            // death and revival, returns true.
            if (p.Dead || p.Gone || p.InvulnerableThisTick) return false;

            // Armor from the hero and from any active aura is combined before the difficulty's
            // armor factor is applied.
            float taken = rawDamage * Difficulty.ArmorFactor(Hero.Armor + AuraArmorNow);
            // The shield absorbs damage first. For example, 10 damage against a 4 shield empties
            // the shield and removes 6 health.
            if (p.Shield > 0f)
            {
                float absorbed = MathF.Min(p.Shield, taken);
                p.Shield -= absorbed;
                taken -= absorbed;
            }
            p.Hp -= taken;
            // Immunity is only ever raised to the difficulty value here, never shortened.
            if (p.ContactImmunityTicks < Difficulty.ContactImmunityTicks) p.ContactImmunityTicks = Difficulty.ContactImmunityTicks;
            Emit(SimEventKind.PlayerHit, p.Pos, taken, 0, default);

            if (p.Hp <= 0f)
            {
                // RiseFromAshes is tried before an ordinary revive, so a spare revive is kept when
                // it succeeds.
                if (RiseFromAshes()) return true;
                if (RevivesLeft > 0)
                {
                    Revive();
                    return true;
                }
                // On going down, the player's dash, leap, spin and overdrive timers are cleared
                // and their foxes are dismissed, so nothing continues from a downed player.
                p.Hp = 0f;
                p.Dead = true;
                p.DownSince = Tick;
                p.ReviveTicks = 0;
                p.DashTicksLeft = 0;
                p.LeapTicks = 0;
                p.SpinTicks = 0;
                p.OverdriveTicks = 0;
                DismissFoxes();
                Emit(SimEventKind.PlayerDown, p.Pos, 0f, Wave, default);
                return true;
            }

            // Second wind is only checked on hits the player survives. It triggers below a share
            // of maximum health and then waits out its own cooldown.
            if (Has(Card.SecondSouffle) && p.Hp < Hero.MaxHp * Synergy.SecondWindThreshold && Tick >= p.SecondWindReady)
            {
                p.SecondWindReady = Tick + Synergy.SecondWindCooldownTicks;
                p.SecondWindUntil = Tick + Synergy.SecondWindTicks;
                p.DashCharges = Hero.DashMaxCharges;
                p.DashRechargeTicks = 0;
                Emit(SimEventKind.SecondWind, p.Pos, Synergy.SecondWindTicks, 0, default);
            }
            return true;
        }

        /// <param name="spell">0 or 1 for the first two spells; anything else previews the third.</param>
        public int SpellPreview(int spell, Vec2 aim, Shape[] dst, out float range)
        {
            // The hero kit provides the default range, and some branches zero it to show that the
            // spell has no cast distance. The return value is how many shapes were written into
            // dst, and some branches write two, so dst needs room for at least two.
            range = HeroKits.CastRange(Kind, spell);
            // If the aim point sits on the player, the player's current aim direction is used
            // instead.
            Vec2 u = Player.Pos, facing = (aim - u).NormalizedOr(Player.AimDir);
            switch (Kind)
            {
                case HeroKind.Tireuse:
                    if (spell == Spells.A) { range = 0f; dst[0] = LineShape(u, facing); return 1; }
                    if (spell == Spells.E) { dst[0] = Shape.Circle(GrenadeTarget(aim), GrenadeRadiusNow); return 1; }
                    return Aura(dst);
                case HeroKind.Sabreur:
                    if (spell == Spells.A) { dst[0] = Shape.Lane(u, facing, Leap(aim, 7f) + 1f, 2f); return 1; }
                    if (spell == Spells.E) { dst[0] = Shape.Circle(u, SpinRadius); return 1; }
                    return Aura(dst);
                case HeroKind.Astromancienne:
                    if (spell == Spells.A) { dst[0] = Shape.Circle(Reach(aim, 12f), MeteorRadiusNow); return 1; }
                    if (spell == Spells.E)
                    {
                        float re = Sized(2.6f);
                        var land = ConstrainHero(Reach(aim, 8f), false);
                        dst[0] = Shape.Circle(u, re);
                        dst[1] = Has(Card.AstroSillage) ? Shape.Circle(land, re) : Shape.Circle(land, Hero.Radius);
                        return 2;
                    }
                    range = 0f; dst[0] = Shape.Circle(ClampToArena(aim, 0f), 6f + RainRadiusNow); return 1;
                case HeroKind.Invocatrice:
                    if (spell == Spells.A)
                    {
                        var aimed = Reach(aim, 9f);
                        // Only foxes whose owner matches this byte are previewed.
                        byte owned = (byte)_m.Index;
                        int m = 0;
                        // Every fox the caster still has follows, along its own
                        // lane — the group moves, each on its arrival.
                        for (int i = 0; i < FoxCount && m < dst.Length; i++)
                        {
                            if (FoxOwner[i] != owned) continue;
                            var from = new Vec2(FoxX[i], FoxY[i]);
                            dst[m++] = Shape.Lane(from, (aimed - from).NormalizedOr(Player.AimDir),
                                Vec2.Distance(aimed, from) + 3f, TwinStage2Speed);
                        }
                        // With no foxes owned, a single hero-sized circle at the target stands in
                        // for the group.
                        if (m == 0) dst[m++] = Shape.Circle(aimed, Hero.Radius);
                        return m;
                    }
                    if (spell == Spells.E)
                    {
                        var mobile = Has(Card.InvocSanctMobile);
                        // A mobile sanctuary is centred on the caster and has no cast range.
                        if (mobile) range = 0f;
                        dst[0] = Shape.Circle(mobile ? u : Reach(aim, 9f), SanctuaryRadiusNow);
                        return 1;
                    }
                    return Aura(dst);
                case HeroKind.Calligraphe:
                    if (spell == Spells.A) { range = 0f; dst[0] = Shape.Lane(u, facing, Callig.TraitLength, Callig.TraitWidth); return 1; }
                    if (spell == Spells.E) { dst[0] = Shape.Circle(Reach(aim, Callig.PointRange), PointRadiusNow); return 1; }
                    return SealPreview(aim, u, facing, dst, ref range);
                case HeroKind.Harmoniste:
                    range = 0f;
                    if (spell == Spells.A) { dst[0] = Shape.Sector(u, facing, Sized(Harmo.ChordRange), Harmo.ChordHalfAngle); return 1; }
                    // Any spell other than A shows a circle around the caster: the aura radius for
                    // E, the crescendo radius otherwise.
                    dst[0] = Shape.Circle(u, spell == Spells.E ? AuraRadiusNow : Sized(Harmo.CrescendoRadius)); return 1;
                case HeroKind.Marionnettiste:
                    range = 0f;
                    if (spell == Spells.A) { dst[0] = Shape.Capsule(Player.PuppetPos, u, 0.8f); return 1; }
                    if (spell == Spells.E)
                    {
                        float rs = Sized(2.5f);
                        dst[0] = Shape.Circle(u, rs);
                        dst[1] = Shape.Circle(Player.PuppetPos, rs);
                        return 2;
                    }
                    return Aura(dst);
                default:
                    if (spell == Spells.A) { dst[0] = Shape.Lane(u, facing, Leap(aim, 7f) + 1f, 1.6f); return 1; }
                    if (spell == Spells.E) { dst[0] = Shape.Circle(Reach(aim, 10f), TornadoRadiusNow); return 1; }
                    dst[0] = Shape.Circle(u, Sized(2.4f)); return 1;
            }
        }

        private int SealPreview(Vec2 aim, Vec2 pos, Vec2 dir, Shape[] dst, ref float range)
        {
            var target = Reach(aim, Callig.PointRange);
            // The preview depends on which seal is pending. An unknown seal writes no shape and
            // zeroes the range.
            switch (PendingSeal)
            {
                case Callig.SealLame: range = 0f; dst[0] = Shape.Lane(pos, dir, Callig.BladeLength, Callig.BladeWidth); return 1;
                case Callig.SealAverse: dst[0] = Shape.Circle(target, Callig.RainSpread + Sized(Callig.RainRadius)); return 1;
                case Callig.SealTourbillon: dst[0] = Shape.Circle(target, Sized(Callig.VortexRadius)); return 1;
                case Callig.SealRempart:
                    var across = dir.Perp;
                    // The wall lies across the facing direction. It starts BlinkRingRadius to one
                    // side of the target and runs along the perpendicular.
                    dst[0] = Shape.Lane(target - across * BlinkRingRadius, across, Callig.WallLength, Callig.WallWidth);
                    return 1;
                default: range = 0f; return 0;
            }
        }

        /// <summary>
        /// Limits a dash-like distance to between 40% and 100% of its maximum. With 7, an aim 1
        /// unit away gives 2.8 and an aim 10 away gives 7.
        /// </summary>
        private float Leap(Vec2 aim, float distance)
            => MathUtil.Clamp(Vec2.Distance(aim, Player.Pos), distance * 0.4f, distance);

        private int Aura(Shape[] dst)
        {
            // A thin ring just outside the hero's body marks spells that act around the caster.
            dst[0] = Shape.Ring(Player.Pos, Hero.Radius + 0.5f, Hero.Radius + 0.75f);
            return 1;
        }

        public int SpawnProjectile(Vec2 pos, Vec2 velocity, float radius, float damage, float range, int pierce)
            => SpawnProjectile(pos, velocity, radius, Hit.Shot(damage), range, pierce);

        public int SpawnProjectile(Vec2 pos, Vec2 velocity, float radius, in Hit hit, float range, int pierce)
        {
            // The pool has a fixed size. When it is full, -1 is returned and nothing is written.
            if (ProjectileCount >= MaxProjectiles) return -1;
            int i = ProjectileCount++;
            ProjX[i] = pos.X; ProjY[i] = pos.Y;
            // The previous position starts equal to the spawn point, so the first sweep does not
            // reach back to the origin.
            ProjPrevX[i] = pos.X; ProjPrevY[i] = pos.Y;
            ProjVelX[i] = velocity.X; ProjVelY[i] = velocity.Y;
            ProjRadius[i] = radius;
            ProjHit[i] = hit;
            ProjRangeLeft[i] = range;
            ProjPierceLeft[i] = pierce;
            // Bounces and style are reset to defaults, and callers that need other values set them
            // after this call returns.
            ProjBounces[i] = 0;
            ProjStyle[i] = ProjectileStyle.Bolt;
            ProjReturning[i] = false;
            ProjHover[i] = 0;
            ProjOwner[i] = (byte)_m.Index;
            // A new projectile starts with an empty hit memory.
            _projHitCount[i] = 0;
            return i;
        }

        private bool AlreadyHit(int proj, uint enemyId)
        {
            // Each projectile owns HitMemory consecutive slots in _projHits. The stored count can
            // exceed the slot count, so only filled slots are scanned.
            int base_ = proj * HitMemory;
            int n = Math.Min(_projHitCount[proj], HitMemory);
            for (int k = 0; k < n; k++)
                if (_projHits[base_ + k] == enemyId) return true;
            return false;
        }

        private void RememberHit(int proj, uint enemyId)
        {
            // Hits are written into the slots as a ring. The hit after the first HitMemory ones
            // overwrites slot 0, so the oldest enemy can be struck again.
            _projHits[proj * HitMemory + (_projHitCount[proj] % HitMemory)] = enemyId;
            _projHitCount[proj]++;
        }

        private void UpdateProjectiles()
        {
            if (ProjectileCount == 0) return;
            // The enemy grid is rebuilt once per update and shared by all projectiles.
            if (EnemyCount > 0) _grid.Build(EnemyX, EnemyY, EnemyCount);

            // Iterating from the end makes swap-removal safe. The projectile moved into slot i
            // comes from a higher index that has already been updated.
            for (int i = ProjectileCount - 1; i >= 0; i--)
            {
                // Each projectile acts as its owner, so hits are credited to the team member who
                // fired it.
                Use(ProjOwner[i]);
                Vec2 pos = new(ProjX[i], ProjY[i]);

                if (ProjStyle[i] == ProjectileStyle.Star) SteerStar(i, pos);

                // A returning fan flies for its caster, and is gone when it
                // arrives or the caster is down.
                if (ProjStyle[i] == ProjectileStyle.Fan && ProjReturning[i])
                {
                    var toward = Team[ProjOwner[i]].Player.Pos - pos;
                    float sp0 = new Vec2(ProjVelX[i], ProjVelY[i]).Length;
                    // The fan is removed once it would reach the caster within one step plus the
                    // hero's radius, or when its caster is dead.
                    if (toward.Length <= sp0 * Dt + Hero.Radius || Team[ProjOwner[i]].Player.Dead)
                    { RemoveProjectileAt(i); continue; }
                    var fly0 = toward.NormalizedOr(Vec2.UnitX) * sp0;
                    ProjVelX[i] = fly0.X; ProjVelY[i] = fly0.Y;
                }
                // A fan that ran out of road stops where it is — and keeps
                // striking what walks into it, for a while.
                bool hovering = ProjHover[i] > 0;
                // While hovering, the countdown drops each update and the hit memory clears every
                // 12th step, so enemies standing in the fan are struck again.
                if (hovering && (--ProjHover[i] % 12) == 0) _projHitCount[i] = 0;
                var vel = new Vec2(ProjVelX[i], ProjVelY[i]);
                float speed = vel.Length;
                // Travel is capped at the remaining range, so a projectile never overshoots its
                // range. A hovering projectile does not move.
                float travel = hovering ? 0f : MathF.Min(speed * Dt, ProjRangeLeft[i]);
                var dir = vel.NormalizedOr(Vec2.UnitX);
                var endv = pos + dir * travel;

                ProjPrevX[i] = pos.X; ProjPrevY[i] = pos.Y;

                bool alive = true, redirected = false;
                var fx = endv;
                bool blocked = false;

                // The first wall the shot reaches stops it — except a fan on its
                // way home.
                bool walled = SweepPillars(pos, endv, ProjRadius[i], out float wallT)
                    && (ProjStyle[i] != ProjectileStyle.Fan || !ProjReturning[i]);

                if (EnemyCount > 0)
                {
                    var mid = (pos + endv) * 0.5f;
                    // The query radius covers half the step, the projectile's radius, the largest
                    // enemy radius and an enemy's largest step. This ensures that enemies moving
                    // from their previous position are still found.
                    float qr = travel * 0.5f + ProjRadius[i] + _maxEnemyRadius + MaxEnemyStep;
                    int n = _grid.Query(mid.X, mid.Y, qr, _scratch);

                    float lastT = -1f;
                    // Each pass finds the earliest enemy not yet hit along this step. Piercing
                    // loops to the next enemy, while a block, a stop or a ricochet ends the loop.
                    while (alive)
                    {
                        int hit = -1;
                        float firstT = 2f;
                        for (int k = 0; k < n; k++)
                        {
                            int e = _scratch[k];
                            if (EnemyHp[e] <= 0f) continue;
                            if (EnemyAirborne[e]) continue;
                            if (AlreadyHit(i, EnemyId[e])) continue;
                            // The projectile's path and the enemy's move from its previous
                            // position are swept together. et is the fraction of the step at which
                            // they first touch.
                            if (!Collision.SweepCircles(pos, endv, ProjRadius[i],
                                    new Vec2(EnemyPrevX[e], EnemyPrevY[e]), new Vec2(EnemyX[e], EnemyY[e]),
                                    EnemyRadius[e], out float et)) continue;

                            // The same hit, reconstructed slightly differently, must
                            // find the same next enemy. `<` also stops two overlapping
                            // enemies from capturing an equally-timed hit.
                            if (et < lastT) continue;
                            if (walled && et > wallT) continue;

                            // Ties in time go to the lower enemy index, so the result does not
                            // depend on the order of the grid query.
                            if (et < firstT || (et == firstT && e < hit)) { firstT = et; hit = e; }
                        }

                        if (hit < 0) break;

                        var impact = Vec2.Lerp(pos, endv, firstT);
                        // The enemy is remembered before any effect, so a blocked or stopped
                        // projectile still counts it as hit.
                        RememberHit(i, EnemyId[hit]);

                        // A strike read head-on meets the Protection — except
                        // from what has already crossed it.
                        if (ProjStyle[i] != ProjectileStyle.Wave && BlocksShot(hit, dir))
                        {
                            Emit(SimEventKind.ShieldBlock, impact, 0f, EnemyType[hit],
                                new Vec2(EnemyDirX[hit], EnemyDirY[hit]));
                            fx = impact;
                            alive = false;
                            blocked = true;
                            break;
                        }

                        if (ProjStyle[i] == ProjectileStyle.Star) StarBurst(impact, ProjHit[i]);
                        else HitEnemy(hit, in ProjHit[i], impact, dir);
                        lastT = firstT;

                        // Each pierce is spent on one enemy, and the loop then searches for the
                        // next enemy later along the same step.
                        if (ProjPierceLeft[i] > 0) { ProjPierceLeft[i]--; continue; }

                        fx = impact;
                        // With no bounce left or no valid target, the projectile stops at the
                        // impact point. blocked then prevents a second star burst below.
                        int next = ProjBounces[i] > 0 ? RicochetTarget(i, impact) : -1;
                        if (next < 0) { alive = false; blocked = true; break; }

                        ProjBounces[i]--;
                        // The new velocity keeps the old speed and points at the next target's
                        // centre.
                        var toward = (new Vec2(EnemyX[next], EnemyY[next]) - impact).NormalizedOr(dir) * speed;
                        ProjVelX[i] = toward.X; ProjVelY[i] = toward.Y;
                        // A ricochet must be able to reach its next target.
                        ProjRangeLeft[i] = MathF.Max(ProjRangeLeft[i], Synergy.RicochetRange + travel + 1f);
                        redirected = true;
                        break;
                    }
                }

                // Stops at the wall only if no enemy ended or redirected the shot first. A
                // ricochet leaves on its new heading even past a wall.
                if (alive && walled && !redirected)
                {
                    alive = false;
                    fx = Vec2.Lerp(pos, endv, wallT);
                }

                if (CrateCount > 0)
                {
                    // Crates are swept only along the stretch actually travelled, up to fx, so a
                    // crate behind an enemy or a wall is not opened.
                    int crate = SweepCrates(pos, fx, ProjRadius[i], out float crateT);
                    if (crate >= 0)
                    {
                        // A crate the shot reaches opens; it stops every shot but a fan.
                        OpenCrate(crate, ProjOwner[i]);
                        if (ProjStyle[i] != ProjectileStyle.Fan)
                        {
                            fx = Vec2.Lerp(pos, fx, crateT);
                            alive = false;
                        }
                    }
                }

                ProjX[i] = fx.X; ProjY[i] = fx.Y;
                // The full step is charged against range even when the projectile stopped early.
                ProjRangeLeft[i] -= travel;

                if (ProjRangeLeft[i] <= 1e-5f) alive = false;
                if (!InArena(fx)) alive = false;

                // While hover time remains, the fan survives even if it is out of range or outside
                // the arena. At zero, hover is marked -1, so it cannot start again and the fan
                // falls through to the return branch below.
                if (hovering && ProjHover[i] > 0) alive = true;
                else if (hovering) { ProjHover[i] = -1; alive = false; } // done hovering

                // Only a fan that has not hovered yet and is not returning can begin to hover.
                if (!alive && ProjStyle[i] == ProjectileStyle.Fan && !ProjReturning[i] && ProjHover[i] == 0
                    && Has(Card.TechSuspendu))
                {
                    // It stops where it ran out: it hangs, strikes those it
                    // meets, and comes home afterwards.
                    alive = true;
                    ProjHover[i] = 48;
                    ProjRangeLeft[i] = 1f;
                    _projHitCount[i] = 0;
                }
                else if (!alive && ProjStyle[i] == ProjectileStyle.Fan && !ProjReturning[i])
                {
                    // A fan at the end of its leg turns back and flies home to
                    // its caster.
                    alive = true;
                    ProjReturning[i] = true;
                    // The return leg gets a fresh range of 40. A returning fan that runs out of it
                    // matches neither branch and is removed.
                    ProjRangeLeft[i] = 40f;
                    _projHitCount[i] = 0;
                    Vec2 drop = ClampToArena(fx, 0f);   // a wall may be ending the leg
                    ProjX[i] = drop.X; ProjY[i] = drop.Y;
                }

                // Whatever ends an Étoile's track bursts where it ended — a rebound
                // straight into a wall, or the end of its range, not only an enemy.
                if (!alive && ProjStyle[i] == ProjectileStyle.Star && !blocked)
                    StarBurst(fx, ProjHit[i]);

                // Removal comes last, after every branch that could revive the projectile has run.
                if (!alive) RemoveProjectileAt(i);
            }
        }

        private int RicochetTarget(int proj, Vec2 from)
        {
            int best = -1;
            // Only enemies whose edge lies within RicochetRange of the impact qualify, and the
            // nearest edge wins.
            float bestD = Synergy.RicochetRange;
            for (int k = 0; k < EnemyCount; k++)
            {
                if (EnemyHp[k] <= 0f) continue;
                if (EnemyAirborne[k]) continue;
                float dx = EnemyX[k] - from.X, dy = EnemyY[k] - from.Y;
                float d = MathF.Sqrt(dx * dx + dy * dy) - EnemyRadius[k];
                if (d > bestD) continue;
                // On a tie in distance, the earlier enemy is kept.
                if (d == bestD && best >= 0) continue;
                // Enemies still in this projectile's hit memory are skipped, so a bounce does not
                // return at once to a target it just struck.
                if (AlreadyHit(proj, EnemyId[k])) continue;
                best = k; bestD = d;
            }
            return best;
        }

        private bool InArena(Vec2 p)
        {
            float a = Config.ArenaHalfSize;
            // The arena is a square, and its border counts as inside.
            return p.X >= -a && p.X <= a && p.Y >= -a && p.Y <= a;
        }

        private void RemoveProjectileAt(int i)
        {
            int last = --ProjectileCount;
            // Removing the last slot only shrinks the count.
            if (i == last) return;
            ProjX[i] = ProjX[last]; ProjY[i] = ProjY[last];
            ProjPrevX[i] = ProjPrevX[last]; ProjPrevY[i] = ProjPrevY[last];
            ProjVelX[i] = ProjVelX[last]; ProjVelY[i] = ProjVelY[last];
            ProjRadius[i] = ProjRadius[last];
            ProjHit[i] = ProjHit[last];
            ProjRangeLeft[i] = ProjRangeLeft[last];
            ProjPierceLeft[i] = ProjPierceLeft[last];
            ProjBounces[i] = ProjBounces[last];
            ProjStyle[i] = ProjStyle[last];
            ProjReturning[i] = ProjReturning[last];
            ProjHover[i] = ProjHover[last];
            ProjOwner[i] = ProjOwner[last];
            _projHitCount[i] = _projHitCount[last];
            // The moved projectile's whole hit-memory block is copied along with its other fields.
            Array.Copy(_projHits, last * HitMemory, _projHits, i * HitMemory, HitMemory);
        }

        /// <summary>
        /// What one axis does to one source — the damage a line with these card
        /// flags would deal, read through the thing itself: the same formula, the
        /// same source reach, the same clamps. No line can drift from the game.
        /// </summary>
        private float SheetFactor(HitSource source)
        {
            // The probe carries only the source, so the multiplier reflects card and stat bonuses
            // for that source and not any per-hit element or crit.
            var probe = new Hit { Source = source };
            return BuildMultiplier(in probe);
        }

        private static float Seconds(int ticks) => ticks * Dt;

        /// <summary>What the run gives — the same every attempt.</summary>
        public void FillRunSheet(StatSheet s)
        {
            s.Clear();
            s.Add("Recharge du dash", Seconds(Hero.DashCooldownTicks), StatUnit.Seconds);
            s.Add("Charges de dash", Hero.DashMaxCharges, StatUnit.Number);
            s.Add("Chance", Setup.Luck, StatUnit.Bonus);
            s.Add("Relances par run", Setup.Rerolls, StatUnit.Number);
            s.Add("Bannissements par run", Setup.Banishes, StatUnit.Number);
            // With FourthCard, each draw shows MaxOfferSize cards instead of OfferSize.
            s.Add("Cartes par tirage", Setup.FourthCard ? MaxOfferSize : OfferSize, StatUnit.Number);
            s.Add("Armes au départ", Setup.StartWeaponChoice ? 1 : 0, StatUnit.Number);
            s.Add("Secondes chances", Setup.Revives, StatUnit.Number);
        }

        /// <summary>What the hero and the run together give, as the fights read them.</summary>
        public void FillHeroSheet(StatSheet s)
        {
            s.Clear();
            var h = Hero;
            s.Add("PV max", h.MaxHp, StatUnit.Number);
            s.Add("Armure", h.Armor, StatUnit.Number);
            // Shown as a bonus relative to 1, so a factor of 0.8 appears as -0.2.
            s.Add("Dégâts subis", Difficulty.ArmorFactor(h.Armor) - 1f, StatUnit.Bonus);
            s.Add("PV par seconde", h.Regen, StatUnit.Number);
            s.Add("Vitesse", h.MoveSpeed, StatUnit.Speed);
            // What multiplies any hit as it meets the enemy, read through the
            // formula itself.
            s.Add("Dégâts", SheetFactor(HitSource.Effet) - 1f, StatUnit.Bonus);
            if (Has(Card.ArsenalLie))
            {
                // The two lines are crossed: spell damage grows with the number of weapons, and
                // weapon damage grows with the number of spell cards.
                s.Add("Dégâts des sorts", Synergy.ArsenalShare * WeaponCount, StatUnit.Bonus);
                s.Add("Dégâts des armes", Synergy.ArsenalShare * SpellCardCount, StatUnit.Bonus);
            }
            // Read through the source that is being filled.
            s.Add("Dégâts du tir", h.Damage * SheetFactor(HitSource.Tir), StatUnit.Number);
            s.Add("Tirs par seconde", h.FireRate, StatUnit.Number);
            s.Add("Projectiles", h.Projectiles, StatUnit.Number);
            s.Add("Ennemis traversés", h.Pierce, StatUnit.Number);
            s.Add("Critique", h.CritChance, StatUnit.Percent);
            s.Add("Dégâts critiques", h.CritMultiplier, StatUnit.Percent);
            if (Has(Card.BrisDeGlace))
                s.Add("Critique sur gelé", h.CritMultiplier + Synergy.ShatterCritBonus, StatUnit.Percent);
            s.Add("Hâte", h.Haste, StatUnit.Number);
            // Converts haste into a change in cooldown length. A haste of 25 gives 100/125 - 1 =
            // -0.2.
            s.Add("Recharges", 100f / (100f + h.Haste) - 1f, StatUnit.Bonus);
            s.Add("Taille des zones", Get(Stat.AreaPct), StatUnit.Bonus);
            s.Add("Durée des effets", Get(Stat.DurationPct), StatUnit.Bonus);
            s.Add("Ramassage", h.PickupRadius, StatUnit.Meters);
            // XpGain is a multiplier, so 1 shows as no bonus.
            s.Add("Expérience", h.XpGain - 1f, StatUnit.Bonus);
        }

        private void OnGemCollected()
        {
            GleanMissile();
            // Every 40 gems collected while FusionMoisson is held resets the counter and sets
            // every weapon timer to a very large value.
            if (Has(Card.FusionMoisson) && (++Player.MoissonGems) >= 40)
            {
                Player.MoissonGems = 0;
                for (int k = 0; k < Weapons.Count; k++) WeaponTimer[k] = 1e9f;
                Emit(SimEventKind.TouchDetente, Player.Pos, 0f, 25, default);
            }
            if (!Has(Card.Collecteur)) return;
            // Each gem adds one stack up to the maximum, and the expiry timer is refreshed on
            // every gem.
            Player.CollectorStacks = Math.Min(Synergy.CollectorMaxStacks, Player.CollectorStacks + 1);
            Player.CollectorEnd = Tick + Synergy.CollectorTicks;
        }

        private void GainXp(float amount)
        {
            // The amount is scaled by the collecting member's XpGain before the loop switches
            // members, and each partner then receives this same scaled amount.
            float scaled = amount * Hero.XpGain;
            int me = _m.Index;
            // Shared, not split: each living partner banks their own level-ups.
            for (int t = 0; t < TeamSize; t++)
            {
                if (Team[t].Player.Gone) continue;
                Use(t);
                ref var p = ref Player;
                p.Xp += scaled;
                // The loop handles several level-ups from one gain. For example, 90 xp plus 130 is
                // 220. If the next level costs 100, that leaves 120 and one level. If the one
                // after costs 110, that leaves 10 and a second level.
                while (p.Xp >= Difficulty.XpToNext(p.Level))
                {
                    p.Xp -= Difficulty.XpToNext(p.Level);
                    p.Level++;
                    p.PendingLevelUps++;
                    Emit(SimEventKind.LevelUp, p.Pos, 0f, p.Level, default);
                }
            }
            // The original member is restored, so the caller continues acting for the same player.
            Use(me);
        }

    }
}
