/*
 * Runs the player's weapons each tick on the world's parallel enemy arrays: orbiting blades or a
 * crown ring, a chaining lightning arc, a frost nova, a fire trail with its revive and wake,
 * homing missiles, orbiting drones, boomerang discs, thorns, and the lingering zones several of
 * them leave. Levels are read 1-based and lowered by one to index the Arsenal tables. Weapons with
 * a cooldown zero WeaponTimer only when they actually fire. Candidates come from a grid query or a
 * full scan, and every loop skips enemies with no health or that are airborne, before passing each
 * hit to HitEnemy. Missiles and zones live in packed arrays whose removal swaps the last entry
 * into the freed slot, while per-enemy tick stamps and per-disc serials limit how often one enemy
 * is struck.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim
{
    public sealed partial class World
    {
        // ---------- Weapons: blades (slot 0) ----------

        private void UpdateBlades(float rate)
        {
            // The level indexes Arsenal tables with no check, so this runs only while the blades
            // are owned: a level of zero would give index -1.
            int level = WeaponLevel(Weapons.Lames) - 1;
            // BladeSpin turns the orbit faster: rotation and re-hit credit together.
            rate *= BladeSpin;
            // Advance the orbit angle in radians by the spun rate; subtracting one full turn keeps
            // it within [0, 2π) for any step smaller than a turn.
            BladeAngle += 0.058177646f * rate;
            if (BladeAngle >= 6.2831855f)
            {
                BladeAngle -= 6.2831855f;
            }
            // The orbit keeps turning even with no enemies; only the hit passes are skipped.
            if (EnemyCount == 0)
            {
                return;
            }
            Vec2 origin = Player.Pos;

            if (Has(Card.Couronne))
            {
                // Couronne: one continuous ring of blade in place of the separate blades.
                Shape crown = CrownShape(origin);
                Hit crownHit = Hit.Weapon(
                    Arsenal.BladeDamage[level] * Arsenal.CrownDamageFactor, DamageType.Invocation, Element.None, 0, CritMode.Never, Weapons.Lames);
                crownHit.Knockback = Arsenal.CrownPush;
                // Each creature can be struck again after 24 ticks, stretched by a slower rate.
                int crownCredit = (int)(Arsenal.CrownHitTicks / rate);
                // Searching the crown radius plus the largest enemy radius gathers every enemy
                // whose edge could reach the ring into _scratch; the exact shape test follows.
                int ct = _grid.Query(origin.X, origin.Y, crown.Radius + _maxEnemyRadius, _scratch);
                for (int k = 0; k < ct; k++)
                {
                    int e = _scratch[k];
                    // EnemyBladeTick is shared with the separate blades and stamped with the
                    // current Tick, so an enemy takes at most one blade hit per credit window.
                    // E.g. 24 ticks at rate 1.5 gives a credit of 16; a credit truncated to 0
                    // blocks nothing, since 0 < 0 is false.
                    if (EnemyHp[e] <= 0 || EnemyAirborne[e] || Tick - EnemyBladeTick[e] < crownCredit)
                    {
                        continue;
                    }
                    Vec2 center = new Vec2(EnemyX[e], EnemyY[e]);
                    if (!Collision.Overlaps(in crown, center, EnemyRadius[e]))
                    {
                        continue;
                    }
                    EnemyBladeTick[e] = Tick;
                    HitEnemy(e, crownHit, center, center - origin);
                }
                // With Couronne the separate-blade code below never runs.
                return;
            }

            // Valse makes every blade hit a crit.
            Hit hit = Hit.Weapon(Arsenal.BladeDamage[level], DamageType.Invocation, Element.None, 0,
                Has(Card.Valse) ? CritMode.Always : CritMode.Never, Weapons.Lames);
            int count = BladeCountNow;
            float radius = BladeRadiusNow;
            // Same credit rule as the crown, from BladeHitTicks; while the credit is at least 1,
            // an enemy touched by two blades in one tick is struck only by the first, because its
            // stamp then equals Tick.
            int credit = (int)(Arsenal.BladeHitTicks / rate);
            for (int i = 0; i < count; i++)
            {
                // Each blade queries the grid around its own centre, so an enemy near two blades
                // can appear in both queries and relies on the stamp above.
                Vec2 center = BladePos(i, origin, BladeAngle);
                int n = _grid.Query(center.X, center.Y, radius + _maxEnemyRadius, _scratch);
                for (int k = 0; k < n; k++)
                {
                    int e = _scratch[k];
                    if (EnemyHp[e] <= 0 || EnemyAirborne[e])
                    {
                        continue;
                    }
                    if (Tick - EnemyBladeTick[e] < credit)
                    {
                        continue;
                    }
                    Vec2 p = new Vec2(EnemyX[e], EnemyY[e]);
                    if (!Collision.CirclesOverlap(center, radius, p, EnemyRadius[e]))
                    {
                        continue;
                    }
                    EnemyBladeTick[e] = Tick;
                    HitEnemy(e, hit, p, p - origin);
                }
            }
        }

        private void UpdateArc(float rate)
        {
            int level = WeaponLevel(Weapons.Arc) - 1;
            // Without a target the method returns before WeaponTimer is zeroed, so nothing resets
            // the timer while the arc has nothing to hit.
            if (!WeaponReady(Weapons.Arc, Hasted(Arsenal.ArcCooldown[level]), rate))
            {
                return;
            }
            // The first victim is the nearest living, grounded enemy whose edge lies within
            // ArcRange of the player.
            int target = NearestEnemy(Player.Pos, Arsenal.ArcRange);
            if (target < 0)
            {
                return;                                              // No target, no shot.
            }
            WeaponTimer[Weapons.Arc] = 0;

            // wrath holds Jugement and judgment holds Colere: Jugement makes every arc hit crit
            // and carry JudgementStacks instead of 1, and Colere adds a burst around each victim.
            bool wrath = Has(Card.Jugement);
            bool judgment = Has(Card.Colere);
            Hit hit = Hit.Weapon(Arsenal.ArcDamage[level], DamageType.Zone, Element.Foudre,
                wrath ? Arsenal.JudgementStacks : 1, wrath ? CritMode.Always : CritMode.Never, Weapons.Arc);
            // The first strike plus ArcBounces jumps: with 2 bounces the limit is 3 victims.
            int limit = 1 + Arsenal.ArcBounces[level];
            bool storm = Has(Card.Tempete);

            // Bounce: nearest to each new victim, never repeated. With Tempete the chain goes on
            // past its limit, but only through shocked enemies.
            Vec2 from = Player.Pos;
            int hits = 0;
            // _chain records struck ids and also caps the chain: the loop ends when no target is
            // found or the buffer is full, whatever the limit or Tempete.
            while (target >= 0 && hits < _chain.Length)
            {
                Vec2 p = new Vec2(EnemyX[target], EnemyY[target]);
                Emit(SimEventKind.Arc, from, 0f, 1, p);

                // The id is recorded before HitEnemy, so this victim is already excluded when
                // NextInChain picks the next one.
                _chain[hits++] = EnemyId[target];
                HitEnemy(target, hit, p);
                if (judgment)
                {
                    // The burst is a fresh hit of ArcDamage times WrathShare that never crits,
                    // whatever Jugement does to the arc itself.
                    Wrath(p, Arsenal.ArcDamage[level] * Arsenal.WrathShare);
                }
                from = p;

                // Trace with limit 3 and Tempete: after the third victim spent is true, so further
                // jumps go only to enemies with nonzero EnemyShock; without Tempete the loop stops
                // at three.
                bool spent = hits >= limit;
                if (spent && !storm)
                {
                    break;
                }
                target = NextInChain(p, hits, shockedOnly: spent);
            }
            Emit(SimEventKind.WeaponFired, Player.Pos, hits, Weapons.Arc);
        }

        // Colere: a small lightning burst around each victim of the chain.
        private void Wrath(Vec2 center, float damage)
        {
            // The query adds _maxEnemyRadius to the sized radius so every enemy that could overlap
            // the burst is gathered.
            float r = Sized(Arsenal.WrathRadius);
            Hit hit = Hit.Weapon(damage, DamageType.Zone, Element.Foudre, 1, CritMode.Never, Weapons.Arc);

            int n = _grid.Query(center.X, center.Y, r + _maxEnemyRadius, _scratch);
            for (int k = 0; k < n; k++)
            {
                int e = _scratch[k];
                if (EnemyHp[e] <= 0 || EnemyAirborne[e])
                {
                    continue;
                }
                Vec2 p = new Vec2(EnemyX[e], EnemyY[e]);
                if (!Collision.CirclesOverlap(center, r, p, EnemyRadius[e]))
                {
                    continue;
                }
                // No per-enemy stamp is kept here, so an enemy near two chain victims is caught by
                // both bursts.
                HitEnemy(e, hit, p, p - center);
            }
            Emit(SimEventKind.ZonePopped, center, r, Weapons.Arc);
        }

        /// <summary>Nearest living, grounded enemy within the chain reach. Already-struck ids
        /// are excluded.</summary>
        private int NextInChain(Vec2 from, int hits, bool shockedOnly)
        {
            int best = -1;
            // Distance is centre distance minus the enemy's radius, so a large enemy is reachable
            // from farther away and one covering the point gives a negative d.
            float bestDist = Arsenal.ArcBounceRange;                // Chain reach, measured to the enemy's edge.
            for (int e = 0; e < EnemyCount; e++)
            {
                // && binds tighter than ||, so the shock test applies only when shockedOnly is
                // true.
                if (EnemyHp[e] <= 0 || EnemyAirborne[e] || shockedOnly && EnemyShock[e] == 0)
                {
                    continue;
                }
                float dx = EnemyX[e] - from.X;
                float dy = EnemyY[e] - from.Y;
                float d = MathF.Sqrt(dx * dx + dy * dy) - EnemyRadius[e];
                if (d > bestDist)
                {
                    continue;
                }
                // The best >= 0 guard still lets an enemy exactly at the reach be taken while
                // nothing has been found yet.
                if (d == bestDist && best >= 0)
                {
                    continue;                   // Ties keep the lowest index.
                }
                // The already-struck scan runs after the distance test, so only would-be winners
                // are compared against the hits ids in _chain.
                bool struck = false;
                for (int j = 0; j < hits; j++)
                {
                    if (_chain[j] == EnemyId[e])
                    {
                        struck = true;
                        break;
                    }
                }
                if (struck)
                {
                    continue;
                }
                best = e;
                bestDist = d;
            }
            return best;
        }

        /// <summary>Nearest living, grounded enemy within reach, measured to the enemy's edge.
        /// A tie keeps the lower index.</summary>
        public int NearestEnemy(Vec2 center, float range)
        {
            int best = -1;
            // A full scan; starting at range means -1 comes back when no living, grounded enemy
            // has its edge within range.
            float bestDist = range;
            for (int e = 0; e < EnemyCount; e++)
            {
                if (EnemyHp[e] <= 0 || EnemyAirborne[e])
                {
                    continue;
                }
                float dx = EnemyX[e] - center.X;
                float dy = EnemyY[e] - center.Y;
                float dist = MathF.Sqrt(dx * dx + dy * dy) - EnemyRadius[e];
                if (dist > bestDist)
                {
                    continue;
                }
                // E.g. enemies 3 and 7 both at edge distance 4: 3 is taken first and 7 is skipped
                // here.
                if (dist == bestDist && best >= 0)
                {
                    continue;
                }
                best = e;
                bestDist = dist;
            }
            return best;
        }

        private void UpdateNova(float rate)
        {
            int level = WeaponLevel(Weapons.Nova) - 1;
            if (!WeaponReady(Weapons.Nova, Hasted(NovaCooldownNow), rate))
            {
                return;
            }
            float range = NovaRadiusNow;
            Vec2 origin = Player.Pos;
            // The nova fires only if some enemy's edge is within the current radius; otherwise the
            // timer is left alone.
            if (NearestEnemy(origin, range) < 0)
            {
                return;                                              // silence, as with every weapon.
            }
            WeaponTimer[Weapons.Nova] = 0;

            Hit hit = Hit.Weapon(Arsenal.NovaDamage[level], DamageType.Zone, Element.Givre,
                Arsenal.NovaStacks[level], CritMode.Never, Weapons.Nova);
            // ZeroAbsolu freezes everything the nova touches.
            bool absolute = Has(Card.ZeroAbsolu);
            int frostTicks = Lasting(90);
            // Every enemy index is scanned rather than the grid; each overlapping enemy is hit
            // once, then frozen if ZeroAbsolu is held.
            for (int e = 0; e < EnemyCount; e++)
            {
                if (EnemyHp[e] <= 0 || EnemyAirborne[e])
                {
                    continue;
                }
                Vec2 p = new Vec2(EnemyX[e], EnemyY[e]);
                if (!Collision.CirclesOverlap(origin, range, p, EnemyRadius[e]))
                {
                    continue;
                }
                HitEnemy(e, hit, p);
                if (absolute)
                {
                    Freeze(e, frostTicks);
                }
            }
            if (Has(Card.Carapace))
            {
                // Carapace only raises the shield, since Max keeps a larger existing one: MaxHp
                // 200 with a share of 0.1 gives at least 20.
                Player.Shield = MathF.Max(Player.Shield, Hero.MaxHp * Arsenal.CarapaceShield);
            }
            Emit(SimEventKind.WeaponFired, origin, range, Weapons.Nova);
        }

        /// <summary>
        /// Integer halving with Hiver, so an odd cooldown rounds down: 75 becomes 37.
        /// </summary>
        public int NovaCooldownNow => Has(Card.Hiver) ? Arsenal.NovaCooldown / 2 : Arsenal.NovaCooldown;
        public float NovaRadiusNow
        {
            get
            {
                int level = WeaponLevel(Weapons.Nova);
                // Level 0 means no nova and gives radius 0; otherwise the sized table radius is
                // scaled by WinterRadius under Hiver.
                return level == 0 ? 0 : Sized(Arsenal.NovaRadius[level - 1])
                    * (Has(Card.Hiver) ? Arsenal.WinterRadius : 1f);
            }
        }

        // ---------- Weapons: trail (slot 3) ----------

        private void UpdateTrail()
        {
            // The level indexes the trail tables with no check, so this runs only while the trail
            // is owned.
            int level = WeaponLevel(Weapons.Trainee) - 1;
            TrailDistance += Vec2.Distance(Player.Pos, Player.PrevPos);
            if (TrailDistance < Arsenal.TrailSpacing)
            {
                return;
            }
            // Reset to zero rather than subtracting the spacing, so any overshoot past
            // TrailSpacing is dropped.
            TrailDistance = 0f;

            Vec2 to = Player.PrevPos;
            bool blue = Has(Card.TerreBrulee);
            ZoneKind kind = ZoneKind.Flame;
            // The capsule runs from where the last segment ended to the previous position, and
            // TrailFrom then moves to that point, so segments join end to end.
            Shape shape = Shape.Capsule(TrailFrom, to, Sized(Arsenal.TrailRadius[level]));
            int ticks = Lasting(TrailTicksNow(level));
            Hit hit = Hit.Weapon(Arsenal.TrailDamage[level], DamageType.Zone, Element.Feu,
                blue ? Arsenal.ScorchedStacks : 1, CritMode.Never, Weapons.Trainee);
            // When the zone cap is reached AddZone returns -1 and no segment is laid, yet
            // TrailFrom still advances.
            AddZone(kind, shape, ticks, hit);
            TrailFrom = to;
        }

        /// <summary>
        /// E.g. TrailTicks 120 with a factor of 2 gives 240 before Lasting is applied.
        /// </summary>
        private int TrailTicksNow(int level) => Arsenal.TrailTicks[level]
            * (Has(Card.TerreBrulee) ? Arsenal.ScorchedTicksFactor : 1);

        /// <summary>
        /// Phenix: the first time the player would die, the trail erupts where they stand and
        /// the player is restored to half health, briefly protected. It re-arms after 60 s.
        /// </summary>
        private bool RiseFromAshes()
        {
            // A ref alias: every write through p changes the world's Player directly.
            ref PlayerState p = ref Player;
            int level = WeaponLevel(Weapons.Trainee) - 1;
            // A false return lets the death stand: no trail owned, no Phenix, or PhoenixReady
            // still ahead.
            if (level < 0 || !Has(Card.Phenix) || Tick < p.PhoenixReady)
            {
                return false;
            }
            p.PhoenixReady = Tick + Arsenal.PhoenixCooldown;
            // Health becomes a PhoenixHp share of MaxHp, e.g. 0.5 of 200 gives 100.
            p.Hp = Hero.MaxHp * Arsenal.PhoenixHp;
            p.ReviveShieldUntil = Tick + Arsenal.PhoenixShieldTicks;
            p.InvulnerableThisTick = true;

            ZoneKind kind = ZoneKind.Flame;
            Shape shape = Shape.Circle(p.Pos, Sized(Arsenal.PhoenixRadius));
            int ticks = Lasting(Arsenal.PhoenixFireTicks);
            Hit hit = Hit.Weapon(Arsenal.TrailDamage[level] * Arsenal.PhoenixDamageFactor, DamageType.Zone,
                Element.Feu, 2, CritMode.Never, Weapons.Trainee);
            AddZone(kind, shape, ticks, hit);
            Emit(SimEventKind.PhoenixRise, p.Pos, Arsenal.PhoenixShieldTicks, 0);
            return true;
        }

        /// <summary>
        /// Sillage: a capsule of fire laid along the step the player just took.
        /// </summary>
        private void LayWake(Vec2 from, Vec2 to)
        {
            int level = WeaponLevel(Weapons.Trainee) - 1;
            // Unlike UpdateTrail this checks the level itself, so it can be called whether or not
            // the trail is owned.
            if (level < 0 || !Has(Card.Sillage))
            {
                return;
            }
            ZoneKind kind = ZoneKind.Wake;
            Shape shape = Shape.Capsule(from, to, Sized(Arsenal.WakeRadius));
            int ticks = Lasting(Arsenal.WakeTicks);
            Hit hit = Hit.Weapon(Arsenal.TrailDamage[level] * Arsenal.WakeDamageFactor,
                DamageType.Zone, Element.Feu, 1, CritMode.Never, Weapons.Trainee);
            AddZone(kind, shape, ticks, hit);
            Emit(SimEventKind.WeaponFired, from, 0f, Weapons.Trainee, to);
        }

        // ---------- Weapons: missiles (slot 4) ----------

        /// <summary>
        /// Fires a salvo at the nearest enemies within 14; with no target in range it holds fire.
        /// </summary>
        private void UpdateMissileLauncher(float rate)
        {
            if (!WeaponReady(Weapons.Missiles, Hasted(MissileCooldownNow), rate))
            {
                return;
            }
            // NearestEnemies fills _missileTargets and returns how many it found; 0 means nothing
            // is in MissileRange, and the timer is left alone.
            int acquired = NearestEnemies(Player.Pos, Arsenal.MissileRange, -1, _missileTargets, _missileDistances);
            if (acquired == 0)
            {
                return;
            }
            WeaponTimer[Weapons.Missiles] = 0;

            int count = MissileSalvoNow;
            int launched = 0;
            // A single missile alternates sides from one salvo to the next.
            int sides = count == 1 ? Player.MissileSalvos++ & 1 : 0;
            // Missiles past MaxMissiles are dropped; launched counts only those created.
            for (int k = 0; k < count && MissileCount < MaxMissiles; k++)
            {
                // Targets are dealt round-robin: 5 missiles and 2 acquired enemies go to targets
                // 0, 1, 0, 1, 0.
                LaunchMissile(k + sides, EnemyId[_missileTargets[k % acquired]]);
                launched++;
            }
            Emit(SimEventKind.WeaponFired, Player.Pos, launched, Weapons.Missiles);
        }

        public int MissileCooldownNow => Has(Card.Barrage) ? Arsenal.BarrageTicks : Arsenal.MissileCooldown;
        public int MissileSalvoNow
        {
            get
            {
                int level = WeaponLevel(Weapons.Missiles);
                if (level == 0)
                {
                    return 0;
                }
                // Essaim takes precedence over Barrage; Barrage alone gives single missiles on its
                // own shorter cycle.
                if (Has(Card.Essaim))
                {
                    return Arsenal.SwarmMissiles;
                }
                return Has(Card.Barrage) ? 1 : Arsenal.MissileCount[level - 1];
            }
        }

        private void LaunchMissile(int k, uint target)
        {
            // Fan off the aim line: k picks the side alternately, and each further pair opens 14° wider.
            float angle = ((k & 1) == 0 ? 1f : -1f)
                * (110f + 14f * (k / 2))
                * 0.017453292f;

            // Worked fan: k 0 gives +110°, k 1 gives -110°, k 2 gives +124°, k 3 gives -124°, each
            // turned into radians by π/180, and UpdateMissiles then steers them toward their
            // targets.
            Vec2 dir = Player.AimDir.Rotated(angle);
            // The slot is taken unconditionally; both callers check MissileCount against
            // MaxMissiles first.
            int i = MissileCount++;
            MissileX[i] = Player.Pos.X;
            MissileY[i] = Player.Pos.Y;
            MissilePrevX[i] = Player.Pos.X;
            MissilePrevY[i] = Player.Pos.Y;
            MissileDirX[i] = dir.X;
            MissileDirY[i] = dir.Y;
            // The target is kept as an enemy id and resolved each tick through FindEnemy.
            MissileTarget[i] = target;
            MissileLife[i] = Arsenal.MissileLifeTicks;                                    // Self-destruct after 4 s.
        }

        /// <summary>
        /// Glaneurs: one extra missile at the nearest enemy, at most every 6 ticks.
        /// </summary>
        private void GleanMissile()
        {
            if (!Has(Card.Glaneurs) || Player.Dead || Tick < Player.GleanReady || MissileCount >= MaxMissiles)
            {
                return;
            }
            int target = NearestEnemy(Player.Pos, Arsenal.MissileRange);
            if (target < 0)
            {
                return;
            }
            Player.GleanReady = Tick + Arsenal.GleanTicks;
            // The glean missile shares MissileSalvos with single salvos, so it also flips the side
            // the next single missile uses.
            LaunchMissile(Player.MissileSalvos++, EnemyId[target]);
            Emit(SimEventKind.WeaponFired, Player.Pos, 1f, Weapons.Missiles);
        }

        private void UpdateMissiles()
        {
            float step = 0.21666668f;                 // 13 units per second.
            float maxTurn = 0.122173056f;             // At most 7° of turn per tick.

            // Descending loop: RemoveMissileAt moves the last missile, already updated this tick,
            // into slot i, so none is skipped or moved twice.
            for (int i = MissileCount - 1; i >= 0; i--)
            {
                Vec2 pos = new Vec2(MissileX[i], MissileY[i]);
                Vec2 dir = new Vec2(MissileDirX[i], MissileDirY[i]);
                MissilePrevX[i] = pos.X;
                MissilePrevY[i] = pos.Y;

                // A target id that FindEnemy no longer finds is replaced by the enemy nearest the
                // missile; with none, the id becomes 0 and the missile flies straight.
                int index = FindEnemy(MissileTarget[i]);
                if (index < 0)
                {
                    index = NearestEnemy(pos, Arsenal.MissileRange);
                    MissileTarget[i] = index >= 0 ? EnemyId[index] : 0u;
                }
                if (index >= 0)
                {
                    // NormalizedOr keeps the current heading when the missile sits on the enemy's
                    // centre.
                    Vec2 desired = (new Vec2(EnemyX[index], EnemyY[index]) - pos).NormalizedOr(dir);
                    // Signed angle from heading to target.
                    float angle = DetMath.Atan2(Vec2.Cross(dir, desired), Vec2.Dot(dir, desired));
                    // The turn is clamped to ±maxTurn: a target 90° to one side gives an angle of
                    // π/2, cut to 0.122 rad this tick.
                    dir = dir.Rotated(MathUtil.Clamp(angle, -maxTurn, maxTurn)).NormalizedOr(dir);
                }

                Vec2 nextPos = pos + dir * step;
                MissileLife[i]--;
                bool dead = MissileLife[i] <= 0 || !InArena(nextPos);

                // First contact along the step, against pillars and enemy bodies.
                float best = 2f;
                // best starts at 2, above any fraction of the step; the pillar sweep and each
                // enemy sweep report where contact begins, and the smallest fraction wins.
                if (SweepPillars(pos, nextPos, Arsenal.MissileRadius, out float t))
                {
                    best = t;
                }
                // One query centred on the step's midpoint, with half the step plus the missile
                // and largest enemy radii, reaches every enemy the swept circle could touch.
                int n = EnemyCount > 0 ? _grid.Query((pos.X + nextPos.X) * 0.5f, (pos.Y + nextPos.Y) * 0.5f,
                    step * 0.5f + Arsenal.MissileRadius + _maxEnemyRadius, _scratch) : 0;
                for (int k = 0; k < n; k++)
                {
                    int e = _scratch[k];
                    if (EnemyHp[e] <= 0 || EnemyAirborne[e])
                    {
                        continue;
                    }
                    Vec2 p = new Vec2(EnemyX[e], EnemyY[e]);
                    // Enemies are treated as standing still during the missile's step.
                    if (Collision.SweepCircles(pos, nextPos, Arsenal.MissileRadius, p, p, EnemyRadius[e], out t) && t < best)
                    {
                        best = t;
                    }
                }

                // A fraction above 1 means nothing was met on the way.
                if (best <= 1)
                {
                    // Contact moves the explosion back to the first point of contact along the
                    // step.
                    nextPos = Vec2.Lerp(pos, nextPos, best);
                    dead = true;
                }

                if (dead)
                {
                    // Expiry, leaving the arena and contact all end with an explosion at the final
                    // point, then removal.
                    ExplodeMissile(nextPos);
                    RemoveMissileAt(i);
                }
                else
                {
                    MissileX[i] = nextPos.X;
                    MissileY[i] = nextPos.Y;
                    MissileDirX[i] = dir.X;
                    MissileDirY[i] = dir.Y;
                }
            }
        }

        /// <summary>
        /// Blast around the impact point. With Essaim the blast also leaves a lingering strike.
        /// </summary>
        private void ExplodeMissile(Vec2 pos)
        {
            int level = WeaponLevel(Weapons.Missiles) - 1;
            // If the missile weapon is no longer owned, missiles in flight are removed with no
            // blast.
            if (level < 0)
            {
                return;
            }
            float radius = Sized(Arsenal.MissileBlast);
            Hit hit = Hit.Weapon(Arsenal.MissileDamage[level], DamageType.Zone, Element.Feu, 1,
                CritMode.Never, Weapons.Missiles);
            for (int e = 0; e < EnemyCount; e++)
            {
                if (EnemyHp[e] <= 0 || EnemyAirborne[e])
                {
                    continue;
                }
                Vec2 p = new Vec2(EnemyX[e], EnemyY[e]);
                if (Collision.CirclesOverlap(pos, radius, p, EnemyRadius[e]))
                {
                    HitEnemy(e, hit, p, p - pos);
                }
            }
            Emit(SimEventKind.ZonePopped, pos, radius, Weapons.Missiles);

            if (Has(Card.Essaim))
            {
                // Essaim leaves a strike with the same circle and hit, lasting SwarmEchoTicks plus
                // StrikeLingerTicks.
                Shape mark = Shape.Circle(pos, radius);
                AddPlayerStrike(StrikeKind.ExplosionEclair, mark,
                    Arsenal.SwarmEchoTicks, hit, StrikeLingerTicks);
            }
        }

        /// <summary>Order-agnostic removal: the last missile takes the dead one's place.</summary>
        private void RemoveMissileAt(int m)
        {
            // Slot m now holds the former last missile, so a forward loop would skip it.
            int last = --MissileCount;
            if (m != last)
            {
                MissileX[m] = MissileX[last];
                MissileY[m] = MissileY[last];
                MissilePrevX[m] = MissilePrevX[last];
                MissilePrevY[m] = MissilePrevY[last];
                MissileDirX[m] = MissileDirX[last];
                MissileDirY[m] = MissileDirY[last];
                MissileTarget[m] = MissileTarget[last];
                MissileLife[m] = MissileLife[last];
            }
        }

// ---------- Weapons: drones (slot 5) ----------

private void UpdateDrones(float rate)
{
    // DroneInterval and DroneDamage are indexed with level unchecked, so drones must be owned.
    int level = WeaponLevel(Weapons.Drone) - 1;
    int count = DroneCountNow;

    // The phase advances by a fixed step each tick, independent of rate, and wraps at 2π.
    DronePhase += 0.015000001f;
    if (DronePhase >= 6.2831855f)
    {
        DronePhase -= 6.2831855f;
    }

    float maxStep = 0.23333335f;                 // 14 units per second.
    float cadence = rate * DroneRateNow;
    float interval = Arsenal.DroneInterval[level];
    Hit hit = Hit.Weapon(Arsenal.DroneDamage[level] * AngelFactor, DamageType.Invocation,
        Element.None, 0, CritMode.Never, Weapons.Drone);

    for (int i = 0; i < count; i++)
    {
        Vec2 pos = new Vec2(DroneX[i], DroneY[i]);
        DronePrevX[i] = pos.X;
        DronePrevY[i] = pos.Y;

        // Drones share the orbit evenly and chase their slot at a capped speed.
        Vec2 slot = Player.Pos + Vec2.FromAngle(DronePhase + i * 6.2831855f / count) * Arsenal.DroneOrbit;
        // Slots are evenly spaced: 3 drones sit at phase, phase + 120° and phase + 240°, at
        // DroneOrbit from the player; ClampLength caps the chase at maxStep.
        pos += (slot - pos).ClampLength(maxStep);
        DroneX[i] = pos.X;
        DroneY[i] = pos.Y;

        _m.DroneTimer[i] = MathF.Min(_m.DroneTimer[i] + cadence, interval);   // A banked shot does not keep accumulating.
        if (_m.DroneTimer[i] < interval)
        {
            continue;
        }
        int target = NearestEnemy(pos, Arsenal.DroneRange);
        if (target < 0)
        {
            continue; // The shot stays banked for the first enemy in range.
        }
        // The timer is reset before spawning, so the shot is spent even if SpawnProjectile returns
        // a negative index.
        _m.DroneTimer[i] = 0;

        Vec2 aim = (new Vec2(EnemyX[target], EnemyY[target]) - pos).NormalizedOr(Player.AimDir);
        DroneAimX[i] = aim.X;
        DroneAimY[i] = aim.Y;
        int shot = SpawnProjectile(pos, aim * Arsenal.DroneShotSpeed, Arsenal.DroneShotRadius, hit,
            Arsenal.DroneShotRange, Arsenal.DronePierce[level]);
        if (shot >= 0)
        {
            ProjStyle[shot] = ProjectileStyle.Drone;
        }
        Emit(SimEventKind.WeaponFired, pos, 0f, Weapons.Drone, aim);
    }
}

/// <summary>
/// E.g. FireRatePct 0.25 gives 1.25, which Prospecteur multiplies by ProspectorRate.
/// </summary>
public float DroneRateNow => (1f + Get(Stat.FireRatePct)) * (Has(Card.Prospecteur) ? Arsenal.ProspectorRate : 1f);
/// <summary>
/// Ange adds AngelPerStep for each whole AngelHpStep of maximum health: MaxHp 250 with a step of
/// 100 gives 1 + 2 × AngelPerStep.
/// </summary>
public float AngelFactor => Has(Card.Ange) ? 1f + MathF.Floor(Hero.MaxHp / Arsenal.AngelHpStep) * Arsenal.AngelPerStep : 1f;

        // ---------- Weapons: discs (slot 6) ----------

        private void UpdateDiscLauncher(float rate)
{
    int level = WeaponLevel(Weapons.Chakram) - 1;
    // With Moulinet the && short-circuits past WeaponReady, so the cooldown table is not read and
    // a new throw follows as soon as no disc is out.
    if (!Has(Card.Moulinet) && !WeaponReady(Weapons.Chakram, Hasted(Arsenal.DiscCooldown[level]), rate))
    {
        return;
    }
    // A throw waits until both slots 0 and 1 are idle.
    if (DiscActive[0] || DiscActive[1])
    {
        return;                                                  // No new throw while a disc is out.
    }
    WeaponTimer[Weapons.Chakram] = 0;

    bool twin = Has(Card.Jumeaux);
    int count = twin ? 2 : 1;
    for (int i = 0; i < count; i++)
    {
        Vec2 dir = twin ? Player.AimDir.Rotated(
            i == 0 ? Arsenal.TwinSpread : -Arsenal.TwinSpread) : Player.AimDir; // ±12°.
        DiscActive[i] = true;
        DiscReturning[i] = false;
        DiscX[i] = Player.Pos.X;
        DiscY[i] = Player.Pos.Y;
        DiscPrevX[i] = Player.Pos.X;
        DiscPrevY[i] = Player.Pos.Y;
        _m.DiscDirX[i] = dir.X;
        _m.DiscDirY[i] = dir.Y;
        _m.DiscTravel[i] = 0;
        _m.DiscStamp[i] = ++_m.DiscSerial;                          // Fresh hit registry for this run.
    }
    Emit(SimEventKind.WeaponFired, Player.Pos, count, Weapons.Chakram, Player.AimDir);
}

private void UpdateDiscs()
{
    int level = WeaponLevel(Weapons.Chakram) - 1;
    bool jumeaux = Has(Card.Jumeaux);

    for (int i = 0; i < MaxDiscs; i++)
    {
        if (!DiscActive[i])
        {
            continue;
        }
        // Losing the weapon mid-flight drops the disc at once.
        if (level < 0)
        {
            DiscActive[i] = false;
            continue;
        }

        Vec2 from = new Vec2(DiscX[i], DiscY[i]);
        DiscPrevX[i] = from.X;
        DiscPrevY[i] = from.Y;
        float radius = DiscRadiusNow;
        // DiscRadiusNow and the Moulinet speed scale apply to both legs.
        float scale = Has(Card.Moulinet) ? Arsenal.MoulinetSpeed : 1f;

        Vec2 next;
        if (!DiscReturning[i])
        {
            float outbound = Arsenal.DiscSpeedOut * scale * Dt;
            next = from + new Vec2(_m.DiscDirX[i], _m.DiscDirY[i]) * outbound;
            _m.DiscTravel[i] += outbound;

            bool pillared = SweepPillars(from, next, radius, out float fraction);
            if (pillared)
            {
                // A pillar stops the disc at the contact fraction of its step.
                next = Vec2.Lerp(from, next, fraction);
            }
            // ClampToArena keeps the disc inside the arena; a changed position means the edge was
            // reached.
            Vec2 clamped = ClampToArena(next, radius);
            if (pillared || _m.DiscTravel[i] >= Arsenal.DiscRange[level] || !clamped.Equals(next)) // out of range, or stopped by a pillar or the arena edge
            {
                next = clamped;
                DiscReturning[i] = true;                             // Flies back; hits can still happen on the way.
                _m.DiscStamp[i] = ++_m.DiscSerial;                      // A fresh run, so the way back can be struck too.
            }
        }
        else
        {
            Vec2 toPlayer = Player.Pos - from;
            float backStep = Arsenal.DiscSpeedBack * scale * Dt;
            // Caught within one return step plus DiscCatchDistance; the continue skips the hit
            // pass, so the catching tick strikes nothing.
            if (toPlayer.Length <= backStep + Arsenal.DiscCatchDistance)
            {
                DiscActive[i] = false;                                   // Caught by the player.
                continue;
            }
            next = from + toPlayer.NormalizedOr(Vec2.UnitY) * backStep;
        }

        // Guillotine makes every hit crit, and Jumeaux does so on the return leg; otherwise the
        // crit is rolled.
        bool guillotine = Has(Card.Guillotine) || (DiscReturning[i] && jumeaux);
        Hit hit = Hit.Weapon(Arsenal.DiscDamage[level], DamageType.Disc, Element.None, 0,
            guillotine ? CritMode.Always : CritMode.Roll, Weapons.Chakram);

        // The hit area is the capsule swept by this step, so a fast disc cannot pass over an enemy
        // between ticks.
        Shape swept = Shape.Capsule(from, next, radius);
        // struck holds, per enemy index, the serial of the last run that hit it, so the array
        // never needs clearing. E.g. outbound serial 7, return 8: an enemy stamped 7 can be hit
        // again on the way back.
        int[] struck = _m.EnemyDiscStamp[i];
        Vec2 knock = (next - from).NormalizedOr(Vec2.UnitY);
        for (int e = 0; e < EnemyCount; e++)
        {
            if (EnemyHp[e] <= 0 || EnemyAirborne[e] || struck[e] == _m.DiscStamp[i])
            {
                continue;
            }
            Vec2 p = new Vec2(EnemyX[e], EnemyY[e]);
            if (!Collision.Overlaps(in swept, p, EnemyRadius[e]))
            {
                continue;
            }
            struck[e] = _m.DiscStamp[i];
            HitEnemy(e, hit, p, knock);
        }

        DiscX[i] = next.X;
        DiscY[i] = next.Y;
    }
}

        // ---------- Weapons: thorns (slot 7) ----------

        private void UpdateThorns(float rate)
{
    int level = WeaponLevel(Weapons.Epines) - 1;
    // The level is used unchecked below; the timer grows by rate and resets to 0, dropping any
    // excess.
    WeaponTimer[Weapons.Epines] += rate;                                 // Strikes every 30 ticks.
    if (WeaponTimer[Weapons.Epines] < Arsenal.ThornTicks)
    {
        return;
    }
    WeaponTimer[Weapons.Epines] = 0;

    // Periodic strikes pass burst false, so a strike that hits no one emits no event.
    StrikeThorns(Arsenal.ThornShare[level], burst: false);
}

/// <summary>
/// One blow to every grounded enemy within the thorn radius, scaled by the hero's maximum
/// health. A strike that catches no one plays nothing unless it is a burst.
/// </summary>
/// <returns>How many were struck.</returns>
private int StrikeThorns(float share, bool burst)
{
    float radius = ThornRadiusNow;
    Vec2 center = Player.Pos;

    // Herisson adds the hero's armour to the blow.
    float extra = 0f;
    if (Has(Card.Herisson))
    {
        extra += Hero.Armor + AuraArmorNow;
    }

    // Share 0.05 with MaxHp 200, plus 8 armour under Herisson, gives 18 damage.
    Hit hit = Hit.Weapon(share * Hero.MaxHp + extra, DamageType.Zone, Element.None, 0,
        CritMode.Never, Weapons.Epines);
    // EpinesVives turns the blow into a lightning hit with one stack that may crit.
    if (Has(Card.EpinesVives))
    {
        hit.Crit = CritMode.Roll;
        hit.Element = Element.Foudre;
        hit.Stacks = 1;
    }

    int struck = 0;
    for (int e = 0; e < EnemyCount; e++)
    {
        if (EnemyHp[e] <= 0 || EnemyAirborne[e])
        {
            continue;
        }
        Vec2 p = new Vec2(EnemyX[e], EnemyY[e]);
        if (!Collision.CirclesOverlap(center, radius, p, EnemyRadius[e]))
        {
            continue;
        }
        HitEnemy(e, hit, p);
        struck++;
    }

    if (struck > 0 && Has(Card.Ronces))
    {
        // Heal is capped: with BrambleHeal 2 and a cap of 10, hitting 7 enemies heals 10, not 14.
        HealPlayer(MathF.Min(struck * Arsenal.BrambleHeal, Arsenal.BrambleMaxHeal));
    }

    if (struck > 0 || burst)
    {
        // The vector's X carries 1 for a burst and 0 for a periodic strike.
        Emit(SimEventKind.WeaponFired, center, radius, Weapons.Epines, new Vec2(burst ? 1f : 0f, 0f));
    }
    return struck;
}

/// <summary>
/// With Bastion, taking a contact hit answers with a thorn burst at a fifth of the hero's
/// maximum health.
/// </summary>
private void OnContactTaken()
{
    // Both the thorn weapon and Bastion are needed; as a burst, it emits its event even when
    // nothing is hit.
    if (WeaponLevel(Weapons.Epines) > 0 && Has(Card.Bastion))
    {
        StrikeThorns(Arsenal.BastionShare, burst: true);
    }
}

        // ---------- Weapons: zones ----------

        /// <summary>Returns the zone index, or -1 when the cap is reached.</summary>
        public int AddZone(ZoneKind kind, in Shape shape, int ticks, in Hit hit)
{
    // At the cap nothing is added and -1 comes back.
    if (ZoneCount >= MaxZones)
    {
        return -1;
    }
    int i = ZoneCount++;
    ZoneShape[i] = shape;
    ZoneKinds[i] = kind;
    // ZoneStart anchors the strike rhythm in UpdateZones; the zone is removed once Tick reaches
    // ZoneEnd.
    ZoneStart[i] = Tick;
    ZoneEnd[i] = Tick + ticks;
    ZoneHit[i] = hit;
    ZoneOwner[i] = (byte)_m.Index;
    return i;
}

private void UpdateZones()
{
    for (int i = ZoneCount - 1; i >= 0; i--)    // Descending, so an expiry's swap-removal never skips a zone.
    {
        // Expiry is tested first, so a zone never strikes on the tick it reaches ZoneEnd.
        if (Tick >= ZoneEnd[i])
        {
            RemoveZoneAt(i);
            continue;
        }

        ZoneKind kind = ZoneKinds[i];
        // Only these four kinds do per-tick work beyond striking; every other kind only strikes.
        if (kind == ZoneKind.Tornado || kind == ZoneKind.Sanctuary || kind == ZoneKind.InkVortex || kind == ZoneKind.InkWall)
        {
            Use(ZoneOwner[i]);
            if (kind == ZoneKind.Tornado)
            {
                WanderTornado(i);
                PullTornado(i);
            }
            else if (kind == ZoneKind.InkVortex)
            {
                PullVortex(i);
            }
            else if (kind == ZoneKind.InkWall)
            {
                HoldWall(i);
            }
            else if (Has(Card.InvocSanctMobile) && !Player.Gone)
            {
                ZoneShape[i] = Shape.Circle(Player.Pos, ZoneShape[i].Radius);   // follows, keeps dimensions
            }
        }

        // Zones strike every 30 ticks of their life.
        if ((Tick - ZoneStart[i]) % ZoneIntervalTicks != 0)
        {
            continue;
        }
        // The modulo gives a strike on the start tick and then every ZoneIntervalTicks: started at
        // tick 100 with an interval of 30, it strikes at 100, 130, 160.
        Use(ZoneOwner[i]);
        if (kind == ZoneKind.Sanctuary)
        {
            TendSanctuary(i);
        }

        Shape shape = ZoneShape[i];
        for (int e = 0; e < EnemyCount; e++)
        {
            // EnemyZoneTick is shared by all zones, so an enemy inside several zones takes one
            // zone hit per interval: hit by one at 100, it is skipped by another at 110.
            if (EnemyHp[e] <= 0 || EnemyAirborne[e] || Tick - EnemyZoneTick[e] < ZoneIntervalTicks)
            {
                continue;
            }
            Vec2 p = new Vec2(EnemyX[e], EnemyY[e]);
            if (Collision.Overlaps(in shape, p, EnemyRadius[e]))
            {
                EnemyZoneTick[e] = Tick;            // Stamped before the hit, whether or not it kills.
                HitEnemy(e, ZoneHit[i], p);
            }
        }
    }
}

private void RemoveZoneAt(int z)
{
    // The last zone's fields move into slot z, which is why UpdateZones walks downward.
    int last = --ZoneCount;
    if (z != last)
    {
        ZoneShape[z] = ZoneShape[last];
        ZoneKinds[z] = ZoneKinds[last];
        ZoneStart[z] = ZoneStart[last];
        ZoneEnd[z] = ZoneEnd[last];
        ZoneHit[z] = ZoneHit[last];
        ZoneOwner[z] = ZoneOwner[last];
    }
}

    }
}
