using System;
using MySwarm.Core;

namespace MySwarm.Sim;

public sealed partial class World
{
    /// <summary>One of the five affixes, uniformly.</summary>
    private Affix RandomAffix()
    {
        return (Affix)(1 + Rng.NextInt(5));
    }

    /// <summary>
    /// Promote a live enemy into an elite with one affix. An enemy that already has an affix
    /// is left as it is.
    /// </summary>
    public void MakeElite(int i, Affix affix)
    {
        // Without this guard a second promotion would scale hp and radius again.
        if (affix == Affix.None || EnemyAffix[i] != Affix.None)
        {
            return;
        }
        EnemyAffix[i] = affix;
        // Hp is scaled from the current value and the max is reset to it, so a wounded enemy comes
        // out at full health: 10 of 40 becomes 60 of 60.
        EnemyHp[i] *= 6f;
        EnemyMaxHp[i] = EnemyHp[i];
        EnemyRadius[i] *= WallSpacing;
        if (affix == Affix.Rapide)
        {
            EnemySpeed[i] *= 1.35f;
        }
        if (affix == Affix.Blinde)
        {
            EnemyArmor[i] = TwinArmor;
        }
        // The grown body is pulled back inside the arena.
        Vec2 pos = ClampToArena(new Vec2(EnemyX[i], EnemyY[i]), EnemyRadius[i]);
        EnemyX[i] = pos.X;
        EnemyY[i] = pos.Y;
        // Emitted after the clamp so the event carries the final position.
        Emit(SimEventKind.EliteEmerged, pos, 0f, (byte)affix);
    }

    /// <summary>Spawn, then promote.</summary>
    public int SpawnElite(int type, Vec2 pos, Affix affix)
    {
        int i = SpawnEnemy(type, pos);
        if (i >= 0)
        {
            MakeElite(i, affix);
        }
        return i;
    }

    /// <summary>
    /// An elite's death drops a chest; an Explosif one leaves a blast where it fell, a Diviseur
    /// one queues its splits for the next SpawnSplits.
    /// </summary>
    private void OnEliteDeath(int i, Vec2 pos)
    {
        EliteKills++;
        SpawnChest(pos, boss: false);
        switch (EnemyAffix[i])
        {
            case Affix.Explosif:
                AddStrike(StrikeKind.EliteExplosion, Shape.Circle(pos, 3.2f),
                    54,
                    26f * Difficulty.DamageMultiplier(Wave), false, 0u, StrikeLingerTicks);
                break;
            case Affix.Diviseur:
                for (int k = 0; k < 3 && _splitCount < MaxSplits; k++)
                {
                    // Three splits 120 degrees apart, 0.9 from where the elite died. The pattern
                    // is turned by the slot index in radians, so elites dying at one spot do not
                    // stack their splits on the same points.
                    Vec2 at = pos + Vec2.FromAngle(6.2831855f * k / 3f
                        + i) * 0.9f;
                    // Only the type is queued. SpawnEnemy clears the affix, so a split is a plain
                    // enemy and never splits again.
                    _splitType[_splitCount] = EnemyType[i];
                    _splitX[_splitCount] = at.X;
                    _splitY[_splitCount] = at.Y;
                    _splitCount++;
                }
                break;
        }
    }

    /// <summary>The queued splits, each at half health; at the enemy cap the rest are
    /// dropped.</summary>
    private void SpawnSplits()
    {
        for (int k = 0; k < _splitCount; k++)
        {
            int i = SpawnEnemy(_splitType[k], new Vec2(_splitX[k], _splitY[k]));
            if (i < 0)
            {
                // At the cap the remaining queued splits are dropped; the queue is emptied either
                // way.
                break;
            }
            // Half of the health SpawnEnemy just gave it, already scaled by wave and party.
            EnemyHp[i] *= 0.5f;
            EnemyMaxHp[i] = EnemyHp[i];
        }
        _splitCount = 0;
    }

    /// <summary>An enemy dealt damage: a wounded Vampirique enemy mends part of its missing
    /// health.</summary>
    private void EnemyDealtDamage(int i)
    {
        // i is -1 when FindEnemy found no live enemy with that id.
        if (i < 0 || EnemyAffix[i] != Affix.Vampirique || EnemyHp[i] <= 0f
            || EnemyHp[i] >= EnemyMaxHp[i])
        {
            return;
        }
        // Capped at the missing health, so hp never goes above max: with max 100 and 95 hp at most
        // 5 is mended.
        float mend = MathF.Min(EnemyMaxHp[i] * OracleShieldFactor,
            EnemyMaxHp[i] - EnemyHp[i]);
        EnemyHp[i] += mend;
        Emit(SimEventKind.EnemyMended, new Vec2(EnemyX[i], EnemyY[i]), mend);
    }

    /// <summary>By stable id; 0 (unassigned) does nothing.</summary>
    private void EnemyDealtDamage(uint id)
    {
        if (id != 0)
        {
            EnemyDealtDamage(FindEnemy(id));
        }
    }

    /// <summary>
    /// Drops a chest; when every chest slot is taken the chest is granted at once.
    /// </summary>
    public void SpawnChest(Vec2 pos, bool boss)
    {
        // When all 16 slots are full, no ChestDropped event is emitted; the chest is granted on
        // the spot.
        if (ChestCount >= MaxChests)
        {
            GrantChest(boss);
            return;
        }
        float x = pos.X;
        float y = pos.Y;
        // Pushed out of decor first, then clamped, so the arena bounds have the last word.
        Decor.PushOut(ref x, ref y, ChestRadius);
        Vec2 inside = ClampToArena(new Vec2(x, y), ChestRadius);
        int k = ChestCount++;
        ChestX[k] = inside.X;
        ChestY[k] = inside.Y;
        ChestBoss[k] = boss;
        ChestTick[k] = Tick;
        Emit(SimEventKind.ChestDropped, inside, 0f, boss ? (byte)1 : (byte)0);
    }

    /// <summary>The grant: every hero still in the run.</summary>
    private void GrantChest(bool boss)
    {
        // Every hero still in the run receives the chest, not only the one who walked over it.
        for (int k = 0; k < TeamSize; k++)
        {
            if (!Team[k].Player.Gone)
            {
                if (boss)
                {
                    Team[k].Player.PendingBossChests++;
                }
                else
                {
                    Team[k].Player.PendingChests++;
                }
            }
        }
    }

    /// <summary>Walk-over pickup by the first active hero in reach.</summary>
    private void UpdateChests()
    {
        // Walks backwards so the swap-remove below only moves an already-checked chest into slot
        // c. Each chest is tested once per tick.
        for (int c = ChestCount - 1; c >= 0; c--)
        {
            int taking = -1;
            // The first active member in reach takes it, so a tie goes to the lower index.
            for (int i = 0; i < TeamSize && taking < 0; i++)
            {
                Member m = Team[i];
                if (!m.Active)
                {
                    continue;
                }
                float reach = m.Hero.Radius + ChestRadius;
                float dx = ChestX[c] - m.Player.Pos.X;
                float dy = ChestY[c] - m.Player.Pos.Y;
                if (dx * dx + dy * dy <= reach * reach)
                {
                    taking = i;
                }
            }
            if (taking < 0)
            {
                continue;
            }
            bool boss = ChestBoss[c];
            GrantChest(boss);
            Use(taking);
            Emit(SimEventKind.ChestTaken, new Vec2(ChestX[c], ChestY[c]), 0f,
                boss ? (byte)1 : (byte)0);
            // Swap-remove with the last chest.
            int last = ChestCount - 1;
            // When c is the last slot, the copies below assign the slot to itself.
            ChestCount = last;
            ChestX[c] = ChestX[last];
            ChestY[c] = ChestY[last];
            ChestBoss[c] = ChestBoss[last];
            ChestTick[c] = ChestTick[last];
        }
    }

    /// <summary>
    /// Overflow to elites: when the spawn budget has piled up, a plain chasing enemy is
    /// promoted instead, preferably one out of sight, and the budget pays for it.
    /// </summary>
    private void PromoteOverflow()
    {
        if (_spawnBudget < 25f || EnemyCount == 0)
        {
            return;
        }
        // The roll is made whether or not any enemy turns out to qualify.
        int rolled = Rng.NextInt(EnemyCount);
        int chosen = -1;
        for (int k = 0; k < EnemyCount; k++)
        {
            // Scans from a random start and wraps around, so each slot is examined once.
            int i = (rolled + k) % EnemyCount;
            if (EnemyHp[i] <= 0f || EnemyAffix[i] != Affix.None
                || EnemyPhaseOf[i] != EnemyPhase.Chase
                || EnemyDefs.All[EnemyType[i]].NoElite)
            {
                continue;
            }
            // The first qualifying enemy out of sight wins at once. Otherwise the first one in
            // sight from the rolled start is used.
            float outside = OutOfSight(new Vec2(EnemyX[i], EnemyY[i]));
            if (outside > 0f)
            {
                chosen = i;
                break;
            }
            // An enemy in sight stays the fallback.
            if (chosen < 0)
            {
                chosen = i;
            }
        }
        if (chosen < 0)
        {
            return;
        }
        MakeElite(chosen, RandomAffix());
        // The budget is paid only when a promotion happens.
        _spawnBudget -= 25f;
    }

    /// <summary>Returns the new enemy's slot, or -1 at the cap.</summary>
    public int SpawnEnemy(int type, Vec2 pos)
    {
        if (EnemyCount >= MaxEnemies)
        {
            return -1;
        }

        EnemyDef def = EnemyDefs.All[type];
        int i = EnemyCount++;
        // Clamped, pushed out of decor, and clamped again only if the push moved it.
        Vec2 inside = ClampToArena(pos, def.Radius);
        float spawnX = inside.X;
        float spawnY = inside.Y;
        if (Decor.PushOut(ref spawnX, ref spawnY, def.Radius))
        {
            inside = ClampToArena(new Vec2(spawnX, spawnY), def.Radius);
        }
        EnemyX[i] = inside.X;
        EnemyY[i] = inside.Y;
        // The previous position equals the spawn point, so the first tick shows no travel from
        // elsewhere.
        EnemyPrevX[i] = inside.X;
        EnemyPrevY[i] = inside.Y;
        // Bosses scale with the party by their own factor.
        bool boss = def.Behavior == EnemyBehavior.Boss || type == 12;
        EnemyHp[i] = def.Hp * Difficulty.HpMultiplier(Wave)
            * (boss ? Coop.BossHpFactor(Players) : Coop.HpFactor(Players));
        EnemyMaxHp[i] = EnemyHp[i];
        EnemyRadius[i] = def.Radius;
        EnemySpeed[i] = def.Speed;
        EnemyContactDamage[i] = def.ContactDamage;
        EnemyType[i] = type;
        EnemyId[i] = _nextEnemyId++;
        // A tick far in the past, halved so that Now minus it cannot overflow an int.
        EnemyHitTick[i] = int.MinValue / 2;
        EnemyPhaseOf[i] = EnemyPhase.Chase;
        EnemyPhaseStart[i] = Now;
        // The phase has already ended at spawn.
        EnemyPhaseEnd[i] = Now;
        EnemyCooldown[i] = 0;
        EnemySlowTicks[i] = 0;
        // Statuses start clear (a slot is reused in place).
        ResetStatus(i);
        ResetWeaponMarks(i);
        int near = NearestHero(inside.X, inside.Y);
        if (near < 0)
        {
            near = 0; // every hero gone
        }
        EnemyTarget[i] = (byte)near;
        // An enemy spawned exactly on the hero faces +Y.
        Vec2 dir = (Team[near].Player.Pos - inside).NormalizedOr(Vec2.UnitY);
        EnemyDirX[i] = dir.X;
        EnemyDirY[i] = dir.Y;
        EnemyAirborne[i] = false;
        // Left at None so SpawnElite can promote it right after.
        EnemyAffix[i] = Affix.None;
        EnemyFromX[i] = inside.X;
        EnemyFromY[i] = inside.Y;
        EnemyToX[i] = inside.X;
        EnemyToY[i] = inside.Y;
        EnemyAttackHit[i] = 0;
        EnemyBlocked[i] = false;
        EnemyHasted[i] = false;
        return i;
    }

    /// <summary>By stable id; -1 when dead/gone.</summary>
    public int FindEnemy(uint id)
    {
        if (id == 0)
        {
            return -1;
        }
        for (int i = 0; i < EnemyCount; i++)
        {
            // A dead enemy with a matching id still reads as not found.
            if (EnemyId[i] == id && EnemyHp[i] > 0f)
            {
                return i;
            }
        }
        return -1;
    }

    private void SetPhase(int i, EnemyPhase phase, int ticks)
    {
        EnemyPhaseOf[i] = phase;
        EnemyPhaseStart[i] = Now;
        EnemyPhaseEnd[i] = Now + ticks;
    }

    /// <summary>
    /// Recomputes the Shaman's haste halo: every living, unfrozen one hastes each enemy (other
    /// than a Shaman, Boss or Static one) whose body reaches within its AttackRadius. Run once
    /// per tick before movement.
    /// </summary>
    private void UpdateAuras(int n)
    {
        // Haste is rebuilt from scratch each tick, so an enemy that leaves every halo loses it on
        // the next tick.
        Array.Clear(EnemyHasted, 0, n);
        for (int i = 0; i < n; i++)
        {
            if (EnemyType[i] != 7 || EnemyHp[i] <= 0f || IsFrozen(i))
            {
                continue;
            }
            float reach = EnemyDefs.All[7].AttackRadius;
            float chamX = EnemyX[i];
            float chamY = EnemyY[i];
            // The query radius is padded by the largest enemy radius because the test below is
            // against the neighbour's edge, not its centre.
            int count = _grid.Query(chamX, chamY, reach + _maxEnemyRadius, _scratch);
            for (int k = 0; k < count; k++)
            {
                int j = _scratch[k];
                EnemyBehavior behavior = EnemyDefs.All[EnemyType[j]].Behavior;
                if (behavior == EnemyBehavior.Shaman || behavior == EnemyBehavior.Boss
                    || behavior == EnemyBehavior.Static)
                {
                    continue;
                }
                float dx = EnemyX[j] - chamX;
                float dy = EnemyY[j] - chamY;
                float near = reach + EnemyRadius[j];
                if (dx * dx + dy * dy <= near * near)
                {
                    EnemyHasted[j] = true;
                }
            }
        }
    }

    private void UpdateEnemies()
    {
        int n = EnemyCount;
        if (n == 0)
        {
            return;
        }

        // The grid is built once from pass-start positions; UpdateAuras and the separation queries
        // below both use it.
        _grid.Build(EnemyX, EnemyY, n);
        UpdateAuras(n);
        float limit = Config.ArenaHalfSize;

        for (int i = 0; i < n; i++)
        {
            float px = EnemyX[i];
            float py = EnemyY[i];
            float radius = EnemyRadius[i];
            EnemyPrevX[i] = px;
            EnemyPrevY[i] = py;
            // The new position starts as the current one, so an enemy skipped below (dead, frozen,
            // Static, outside Chase) is copied back unchanged at the end of the pass.
            _newX[i] = px;
            _newY[i] = py;
            if (EnemyHp[i] <= 0f)
            {
                continue; // dead this tick; slot reused at next spawn
            }

            // The slow clock counts down before the frozen check, so frozen ticks still use up a
            // slow.
            bool slowed = EnemySlowTicks[i] > 0;
            if (slowed)
            {
                EnemySlowTicks[i]--;
            }

            // A frozen enemy's attack cooldown does not count down.
            if (IsFrozen(i))
            {
                continue; // the slow clock above still ran
            }

            if (EnemyCooldown[i] > 0)
            {
                EnemyCooldown[i]--;
            }

            EnemyDef def = EnemyDefs.All[EnemyType[i]];
            if (def.Behavior == EnemyBehavior.Static)
            {
                continue;
            }

            // The hero this enemy targets this tick.
            Use(TargetOf(i, px, py));
            Vec2 player = Player.Pos;
            float playerRadius = Hero.Radius;
            float targetX = player.X;
            float targetY = player.Y;
            // A live decoy within 14 units draws any enemy but a boss away from its hero.
            if (def.Behavior != EnemyBehavior.Boss)
            {
                // 196 is 14 squared. With <=, the later of two equally near decoys wins.
                float bestD = 196f;
                for (int k = 0; k < TeamSize; k++)
                {
                    Member m = Team[k];
                    if (Tick < m.Player.DecoyUntil && !m.Player.Gone)
                    {
                        float ddx = m.Player.DecoyPos.X - px;
                        float ddy = m.Player.DecoyPos.Y - py;
                        float d = ddx * ddx + ddy * ddy;
                        if (d <= bestD)
                        {
                            bestD = d;
                            targetX = m.Player.DecoyPos.X;
                            targetY = m.Player.DecoyPos.Y;
                        }
                    }
                }
            }
            float toX = targetX - px;
            float toY = targetY - py;
            float dist = MathF.Sqrt(toX * toX + toY * toY);
            float nx = 0f;
            float ny = 0f;
            if (dist > 1e-6f)
            {
                nx = toX / dist;
                ny = toY / dist;
            }

            float contactSum = radius + playerRadius;
            // Chill and slow do not add up; the larger one wins. EnemyChill 5 gives 0.4, the same
            // as a slow, and EnemyChill 10 leaves 20% of the speed.
            float chill = MathF.Max(EnemyChill[i] * 0.08f, slowed ? 0.4f : 0f);
            float speed0 = EnemySpeed[i] * (1f - chill)
                * (EnemyHasted[i] ? EnemyDefs.ShamanHaste : 1f);

            // Bosses and dashing chargers skip steering, separation, the hero fence and the clamp
            // below.
            if (def.Behavior == EnemyBehavior.Boss)
            {
                Vec2 pos1 = UpdateBoss(i, new Vec2(px, py), new Vec2(nx, ny), dist, speed0);
                _newX[i] = pos1.X;
                _newY[i] = pos1.Y;
                continue;
            }
            if (def.Behavior == EnemyBehavior.Charger && EnemyPhaseOf[i] == EnemyPhase.Dash)
            {
                Vec2 pos2 = UpdateCharge(i, def, new Vec2(px, py));
                _newX[i] = pos2.X;
                _newY[i] = pos2.Y;
                continue;
            }

            float intent = Think(i, def, new Vec2(px, py), new Vec2(nx, ny), dist);
            bool chasing = EnemyPhaseOf[i] == EnemyPhase.Chase;
            if (chasing && dist > 1e-6f)
            {
                if (def.TurnRate > 0f)
                {
                    TurnToward(i, nx, ny, def.TurnRate * Dt);
                }
                else
                {
                    EnemyDirX[i] = nx;
                    EnemyDirY[i] = ny;
                }
            }
            if (!chasing)
            {
                continue; // an enemy outside Chase stands where it is
            }

            // Steering around decor, in the direction of the intent.
            float steeredX = nx * intent;
            float steeredY = ny * intent;
            if (intent != 0f && Decor.Count > 0)
            {
                // The desired step advances at full speed; the applied step scales with
                // intent.
                float gait = intent > 0f ? 1f : -1f;
                Vec2 steered = Decor.Steer(px, py, radius, new Vec2(nx * gait, ny * gait),
                    DecorLook, (EnemyId[i] & 1) == 0 ? 1f : -1f);
                steeredX = steered.X * MathF.Abs(intent);
                steeredY = steered.Y * MathF.Abs(intent);
            }

            // Separation from overlapping neighbours, tested against the pass-start grid.
            float sepX = 0f;
            float sepY = 0f;
            bool buttind = false;
            float spinSign = 0f;
            {
                int count = _grid.Query(px, py, radius + _maxEnemyRadius + BlockSlack, _scratch);
                for (int k = 0; k < count; k++)
                {
                    int j = _scratch[k];
                    if (j == i || EnemyAirborne[j])
                    {
                        continue; // an airborne body never wedges another
                    }
                    float dx = px - EnemyX[j];
                    float dy = py - EnemyY[j];
                    float contact = radius + EnemyRadius[j];
                    float skin = contact + BlockSlack;
                    float d2 = dx * dx + dy * dy;
                    if (d2 >= skin * skin)
                    {
                        continue;
                    }
                    if (d2 <= 1e-8f)
                    {
                        // Coincident (two spawns can land the same spot): split along a
                        // fixed per-slot direction, or the geometry is undefined.
                        float a = i * 2.399963f;
                        sepX += DetMath.Cos(a) * 0.02f;
                        sepY += DetMath.Sin(a) * 0.02f;
                        continue;
                    }
                    float d = MathF.Sqrt(d2);
                    if (d < contact)
                    {
                        // A neighbour not chasing, or a Heavy one, pushes with full weight.
                        bool rigid = EnemyPhaseOf[j] != EnemyPhase.Chase
                            || EnemyDefs.All[EnemyType[j]].Heavy;
                        // A chasing neighbour takes half the overlap itself, so each side moves
                        // half. A rigid one does not give way, so the mover takes all of it. For
                        // an overlap of 0.2 that is 0.1 or 0.2.
                        float push = (contact - d) * (rigid ? 1f
                            : 0.5f);
                        sepX += dx / d * push;
                        sepY += dy / d * push;
                    }
                    // A neighbour ahead on the steered route blocks; the mover slides
                    // around it instead.
                    float towardN = -(dx * steeredX + dy * steeredY);
                    if (intent != 0f && towardN > BossReinforcement * d)
                    {
                        buttind = true;
                        // The summed cross products of the steered route with each blocker's
                        // offset pick the side to slide past.
                        spinSign += steeredX * -dy - steeredY * -dx;
                    }
                }
            }
            // Clamp the total, keeping direction.
            float sepLen2 = sepX * sepX + sepY * sepY;
            // 0.0625 is 0.25 squared. Above that length the sum is rescaled to MaxSeparationPush.
            if (sepLen2 > 0.0625f)
            {
                float shrink = MaxSeparationPush / MathF.Sqrt(sepLen2);
                sepX *= shrink;
                sepY *= shrink;
            }

            // The step never carries the body past contact with its target.
            float stepX = 0f;
            float stepY = 0f;
            // Only an approach is capped by the gap to the target's ring. Backing off or holding
            // is never limited here.
            float gap = intent > 0f ? dist - contactSum : float.MaxValue;
            // A body already touching its target takes no step, but separation below still
            // applies.
            if (intent != 0f && gap > 1e-4f)
            {
                // If the step would be 0.1 but only 0.04 of gap is left, the step is 0.04 and the
                // body stops on contact.
                float stepLen = MathF.Min(speed0 * Dt * MathF.Abs(intent), gap);
                if (!buttind)
                {
                    // Dividing by |intent| restores the steered direction's unit length and keeps
                    // its sign, so stepLen alone sets the distance.
                    stepX = steeredX / MathF.Abs(intent) * stepLen;
                    stepY = steeredY / MathF.Abs(intent) * stepLen;
                }
                else
                {
                    // The spin sign sets the side; a sum of exactly 0 falls back to the
                    // id parity.
                    float dir = spinSign > 0f ? -1f
                        : spinSign < 0f ? 1f
                        : (EnemyId[i] & 1) == 0 ? 1f : -1f;
                    // A blocked mover slides sideways at 60% of its step, perpendicular to the
                    // line to its target rather than along the steered route.
                    float travel = stepLen * SlideFactor * dir;
                    stepX = -ny * travel;
                    stepY = nx * travel;
                }
            }
            float atX = px + stepX + sepX;
            float atY = py + stepY + sepY;

            // A mover that lands inside a hero is put back on that hero's ring (a coincident
            // one at a fixed per-slot angle).
            for (int k = 0; k < TeamSize; k++)
            {
                // The member in use goes first, then the others in index order without it: with
                // index 1 of 3 the order is 1, 0, 2. A later fence can push the body back into an
                // earlier one, so the last hero checked wins.
                Member m = Team[k == 0 ? _m.Index : k <= _m.Index ? k - 1 : k];
                if (!m.Active)
                {
                    continue; // a gone member is not in the fence
                }
                Vec2 hero = m.Player.Pos;
                float r = radius + m.Hero.Radius;
                float dx = atX - hero.X;
                float dy = atY - hero.Y;
                float d2 = dx * dx + dy * dy;
                if (d2 >= r * r)
                {
                    continue;
                }
                if (d2 > 1e-8f)
                {
                    float d = MathF.Sqrt(d2);
                    atX = hero.X + dx / d * r;
                    atY = hero.Y + dy / d * r;
                }
                else
                {
                    float a = i * 2.399963f;
                    atX = hero.X + DetMath.Cos(a) * r;
                    atY = hero.Y + DetMath.Sin(a) * r;
                }
            }
            // Pillars push the body out while the arena is active.
            if (ArenaActive)
            {
                PushOutOfPillars(ref atX, ref atY, radius);
            }

            float limit2 = limit - radius;
            _newX[i] = MathUtil.Clamp(atX, -limit2, limit2);
            _newY[i] = MathUtil.Clamp(atY, -limit2, limit2);
        }

        // Positions are committed only after every enemy has moved, so each enemy's separation and
        // blocking above read pass-start positions, and the result does not depend on slot order.
        Array.Copy(_newX, EnemyX, n);
        Array.Copy(_newY, EnemyY, n);
        KeepEnemiesOutOfDecor(n);
    }

    /// <summary>
    /// After movement, a land body that the step or separation carried into decor or a crate
    /// is put back outside. Airborne bodies pass over by construction and a Static body does
    /// not move at all.
    /// </summary>
    private void KeepEnemiesOutOfDecor(int n)
    {
        if (Decor.Count == 0 && CrateCount == 0)
        {
            return;
        }
        for (int i = 0; i < n; i++)
        {
            if (EnemyHp[i] <= 0f || EnemyAirborne[i]
                || EnemyDefs.All[EnemyType[i]].Behavior == EnemyBehavior.Static)
            {
                continue;
            }
            float x = EnemyX[i];
            float y = EnemyY[i];
            float radius = EnemyRadius[i];
            // The non-short-circuit | runs both push-outs even when the decor one already moved
            // the body; with || a body moved out of decor would skip the crate check.
            if (Decor.PushOut(ref x, ref y, radius) | PushOutOfCrates(ref x, ref y, radius))
            {
                Vec2 inside = ClampToArena(new Vec2(x, y), radius);
                EnemyX[i] = inside.X;
                EnemyY[i] = inside.Y;
            }
        }
    }

    /// <summary>
    /// The member this enemy's decision targets this tick: re-picked as the nearest hero while
    /// the enemy chases or when its target is no longer active, held through an attack.
    /// </summary>
    private int TargetOf(int i, float x, float y)
    {
        int current = EnemyTarget[i];
        if (TeamSize == 1)
        {
            return 0; // nothing to choose: the only member
        }
        // Held through windup, dash and recovery, so an attack keeps the target it started on.
        if (EnemyPhaseOf[i] == EnemyPhase.Chase || !Team[current].Active)
        {
            int best = NearestHero(x, y);
            // If no hero is found, the old target is kept.
            if (best >= 0)
            {
                current = best;
            }
            EnemyTarget[i] = (byte)current;
        }
        return current;
    }

    private void TurnToward(int i, float tx, float ty, float maxRadians)
    {
        float cx = EnemyDirX[i];
        float cy = EnemyDirY[i];
        // Signed angle from the current facing to the target direction, via atan2 of their cross
        // and dot products.
        float angle = DetMath.Atan2(cx * ty - cy * tx, cx * tx + cy * ty);
        if (MathF.Abs(angle) <= maxRadians)
        {
            EnemyDirX[i] = tx;
            EnemyDirY[i] = ty;
        }
        else
        {
            // Turns by the capped step toward the side of the target.
            Vec2 turned = new Vec2(cx, cy).Rotated(angle > 0f ? maxRadians : -maxRadians);
            EnemyDirX[i] = turned.X;
            EnemyDirY[i] = turned.Y;
        }
    }

    /// <summary>True when a shot travelling along shotDir meets an intact shield from the front.</summary>
    public bool BlocksShot(int i, Vec2 shotDir)
    {
        EnemyDef def = EnemyDefs.All[EnemyType[i]];
        if (def.Behavior != EnemyBehavior.Shield || IsArmorBroken(i))
        {
            return false;
        }
        // Negated because a shot coming at the front travels opposite to the facing.
        float dot = -(shotDir.X * EnemyDirX[i] + shotDir.Y * EnemyDirY[i]);
        return dot >= DetMath.Cos(def.AttackHalfAngle);
    }

    // -- attack shapes ---------------------------------------------------------

    /// <summary>
    /// A sniper's line: from the front of the body out to the shot range.
    /// </summary>
    private static Shape SniperLine(Vec2 pos, Vec2 dir, EnemyDef def, float radius)
    {
        return Shape.Capsule(
            pos + dir * radius,
            pos + dir * (radius + def.ShotRange),
            def.AttackRadius);
    }

    private static int TravelTicks(float length, float speed)
    {
        // At least one tick, so the Dash phase never has zero length and the t division in
        // UpdateCharge never divides by zero. A length of 5 at 0.4 per tick takes 13 ticks.
        return Math.Max(1, (int)MathF.Ceiling(length / (speed * Dt)));
    }

    private Vec2 UpdateCharge(int i, EnemyDef def, Vec2 pos)
    {
        int now = Now;
        float t = MathUtil.Clamp01((float)(now - EnemyPhaseStart[i]) / (EnemyPhaseEnd[i] - EnemyPhaseStart[i]));
        Vec2 path = Vec2.Lerp(
            new Vec2(EnemyFromX[i], EnemyFromY[i]),
            new Vec2(EnemyToX[i], EnemyToY[i]),
            t);
        // A segment against every hero, each hit at most once per charge.
        if (ChargeHits(i, pos, path, def.AttackRadius, def.AttackDamage * Difficulty.DamageMultiplier(Wave)))
        {
            EnemyDealtDamage(i);
        }
        if (now >= EnemyPhaseEnd[i])
        {
            if (EnemyBlocked[i])
            {
                // An obstacle cut it short: a brief daze.
                SetPhase(i, EnemyPhase.Stunned, EnemyDefs.ChargerStunTicks);
            }
            else
            {
                SetPhase(i, EnemyPhase.Recover, def.RecoverTicks);
            }
        }
        return path;
    }

    /// <summary>
    /// A charger's swept body against every active hero it has not hit yet this charge; true
    /// when any of them took damage.
    /// </summary>
    private bool ChargeHits(int i, Vec2 from, Vec2 to, float radius, float damage)
    {
        // Use switches the member in use, so the caller's member is restored before returning.
        int saved = _m.Index;
        bool playerHit = false;
        for (int k = 0; k < TeamSize; k++)
        {
            // One bit per member index in a byte.
            if ((EnemyAttackHit[i] & (1 << k)) == 0 && Team[k].Active)
            {
                Use(k); // a gone member brings no body: nothing to sweep against
                if (Collision.SweepCircles(from, to, radius, Player.Pos, Player.Pos, Hero.Radius,
                    out _)
                    && DamagePlayer(damage))
                {
                    // The bit is set only when DamagePlayer reports a hit, so a hero whose damage
                    // was refused can still be hit later on the same dash.
                    EnemyAttackHit[i] |= (byte)(1 << k);
                    playerHit = true;
                }
            }
        }
        Use(saved);
        return playerHit;
    }

    /// <summary>
    /// Steering intent: positive closes in, negative backs off, zero holds.
    /// </summary>
    private float Think(int i, EnemyDef def, Vec2 pos, Vec2 toHero, float dist)
    {
        int now = Now;
        switch (def.Behavior)
        {
            case EnemyBehavior.Spitter:
                switch (EnemyPhaseOf[i])
                {
                    case EnemyPhase.Chase:
                        // The attack needs the enemy at least half a unit inside the view.
                        if (dist <= def.AttackRange && EnemyCooldown[i] == 0
                            && OutOfViewDistance(pos) < -ShotViewMargin)
                        {
                            SetPhase(i, EnemyPhase.Windup, def.WindupTicks);
                            return 0f;
                        }
                        // Approaches until 1 unit inside its range and backs off at 0.7 only below
                        // RetreatRange. With a range of 8 it stops closing at 7.
                        if (dist > def.AttackRange - 1f)
                        {
                            return 1f;
                        }
                        return dist < def.RetreatRange ? -RetreatFactor : 0f;
                    case EnemyPhase.Windup:
                        // Aim follows the hero until the shot leaves.
                        EnemyDirX[i] = toHero.X;
                        EnemyDirY[i] = toHero.Y;
                        if (now >= EnemyPhaseEnd[i])
                        {
                            Vec2 muzzle = pos + toHero * EnemyRadius[i];
                            int shot = SpawnEnemyShot(muzzle, toHero * def.ShotSpeed, def.ShotRadius,
                                def.AttackDamage * Difficulty.DamageMultiplier(Wave), def.ShotRange);
                            // The event is emitted even when no shot slot was free.
                            if (shot >= 0)
                            {
                                ShotOwner[shot] = EnemyId[i];
                            }
                            Emit(SimEventKind.EnemyShotFired, muzzle, 0f, EnemyType[i], toHero);
                            SetPhase(i, EnemyPhase.Recover, def.RecoverTicks);
                        }
                        return 0f;
                    default:
                        if (now >= EnemyPhaseEnd[i])
                        {
                            SetPhase(i, EnemyPhase.Chase, 0);
                            // The cooldown starts on returning to Chase, so it runs after
                            // recovery.
                            EnemyCooldown[i] = def.CooldownTicks;
                        }
                        return 0f;
                }
            case EnemyBehavior.Brute:
                switch (EnemyPhaseOf[i])
                {
                    case EnemyPhase.Chase:
                        if (dist <= def.AttackRange && EnemyCooldown[i] == 0)
                        {
                            EnemyDirX[i] = toHero.X;
                            EnemyDirY[i] = toHero.Y;
                            SetPhase(i, EnemyPhase.Windup, def.WindupTicks);
                            AddStrike(StrikeKind.BruteSwing,
                                Shape.Sector(pos, toHero, def.AttackRadius, def.AttackHalfAngle),
                                def.WindupTicks,
                                def.AttackDamage * Difficulty.DamageMultiplier(Wave), false,
                                EnemyId[i], StrikeLingerTicks);
                            return 0f;
                        }
                        return 1f; // closes in
                    case EnemyPhase.Windup:
                        if (now >= EnemyPhaseEnd[i])
                        {
                            SetPhase(i, EnemyPhase.Recover, def.RecoverTicks);
                        }
                        return 0f;
                    default:
                        if (now >= EnemyPhaseEnd[i])
                        {
                            SetPhase(i, EnemyPhase.Chase, 0);
                            EnemyCooldown[i] = def.CooldownTicks;
                        }
                        return 0f;
                }
            case EnemyBehavior.Detonator:
                // Planted once triggered; before that, closes to trigger range.
                if (EnemyPhaseOf[i] != EnemyPhase.Chase)
                {
                    return 0f;
                }
                if (dist <= def.AttackRange)
                {
                    SetPhase(i, EnemyPhase.Windup, def.WindupTicks);
                    AddStrike(StrikeKind.DetonatorRing, Shape.Circle(pos, def.AttackRadius),
                        def.WindupTicks,
                        def.AttackDamage * Difficulty.DamageMultiplier(Wave), false,
                        EnemyId[i], StrikeLingerTicks);
                    return 0f;
                }
                return 1f;
            case EnemyBehavior.Charger:
                switch (EnemyPhaseOf[i])
                {
                    case EnemyPhase.Chase:
                        // dist must be above zero so toHero is a real direction for the dash.
                        if (dist <= def.AttackRange && dist > 1e-6f && EnemyCooldown[i] == 0
                            && OutOfViewDistance(pos) < -0.5f)
                        {
                            EnemyDirX[i] = toHero.X;
                            EnemyDirY[i] = toHero.Y;
                            float length = ChargeLength(pos, toHero, def.AttackRadius, def.DashLength, out _);
                            Vec2 to = pos + toHero * length;
                            EnemyFromX[i] = pos.X;
                            EnemyFromY[i] = pos.Y;
                            EnemyToX[i] = to.X;
                            EnemyToY[i] = to.Y;
                            EnemyAttackHit[i] = 0;
                            // A dash cut short by more than 0.01 ends in a stun instead of
                            // recovery.
                            EnemyBlocked[i] = length < def.DashLength - 0.01f;
                            SetPhase(i, EnemyPhase.Windup, def.WindupTicks);
                            // The telegraph lingers for the whole dash.
                            AddStrike(StrikeKind.ChargerLine,
                                Shape.Capsule(pos, to, def.AttackRadius), def.WindupTicks,
                                0f, false, EnemyId[i],
                                TravelTicks(length, def.DashSpeed) + StrikeLingerTicks);
                            return 0f;
                        }
                        return 1f;
                    case EnemyPhase.Windup:
                        if (now >= EnemyPhaseEnd[i])
                        {
                            // The length is recomputed from the stored endpoints, which were fixed
                            // at windup.
                            float length = Vec2.Distance(new Vec2(EnemyFromX[i], EnemyFromY[i]),
                                new Vec2(EnemyToX[i], EnemyToY[i]));
                            SetPhase(i, EnemyPhase.Dash, TravelTicks(length, def.DashSpeed));
                            Emit(SimEventKind.EnemyDash, pos, 0f, EnemyType[i],
                                new Vec2(EnemyDirX[i], EnemyDirY[i]));
                        }
                        return 0f;
                    default:
                        if (now >= EnemyPhaseEnd[i])
                        {
                            SetPhase(i, EnemyPhase.Chase, 0);
                            EnemyCooldown[i] = def.CooldownTicks;
                        }
                        return 0f;
                }
            case EnemyBehavior.Shaman:
                // Keeps its distance: never attacks itself, its aura does the work.
                if (dist > def.AttackRange)
                {
                    return 1f;
                }
                return dist < def.RetreatRange ? -RetreatFactor : 0f;
            case EnemyBehavior.Sniper:
                switch (EnemyPhaseOf[i])
                {
                    case EnemyPhase.Chase:
                    {
                        bool inView = OutOfViewDistance(pos) < -ShotViewMargin;
                        if (dist <= def.AttackRange && dist > 1e-6f && EnemyCooldown[i] == 0
                            && inView)
                        {
                            EnemyDirX[i] = toHero.X;
                            EnemyDirY[i] = toHero.Y;
                            SetPhase(i, EnemyPhase.Windup, def.WindupTicks);
                            AddStrike(StrikeKind.SniperLine,
                                SniperLine(pos, toHero, def, EnemyRadius[i]),
                                def.WindupTicks,
                                def.AttackDamage * Difficulty.DamageMultiplier(Wave), false,
                                EnemyId[i], StrikeLingerTicks);
                            return 0f;
                        }
                        // Inside its range but out of view, it keeps closing in.
                        if (dist > def.AttackRange - 1f || !inView)
                        {
                            return 1f;
                        }
                        return dist < def.RetreatRange ? -RetreatFactor : 0f;
                    }
                    case EnemyPhase.Windup:
                        // Aim refreshes each tick until the last 24 ticks, then freezes.
                        if (now < EnemyPhaseEnd[i] - EnemyDefs.SniperLockTicks && dist > 1e-6f)
                        {
                            EnemyDirX[i] = toHero.X;
                            EnemyDirY[i] = toHero.Y;
                            // The pending strike is reshaped along the refreshed aim.
                            int idx = FindPendingStrike(EnemyId[i]);
                            if (idx >= 0)
                            {
                                StrikeShape[idx] = SniperLine(pos, toHero, def, EnemyRadius[i]);
                            }
                        }
                        if (now >= EnemyPhaseEnd[i])
                        {
                            SetPhase(i, EnemyPhase.Recover, def.RecoverTicks);
                        }
                        return 0f;
                    default:
                        if (now >= EnemyPhaseEnd[i])
                        {
                            SetPhase(i, EnemyPhase.Chase, 0);
                            EnemyCooldown[i] = def.CooldownTicks;
                        }
                        return 0f;
                }
            default:
                return 1f;
        }
    }
}
