using System;
using MySwarm.Core;

namespace MySwarm.Sim;

/// <summary>
/// Rules simulation for the whole run. Everything scoped to one hero sits in a
/// <see cref="Member"/> of <c>Team</c>; the accessors below resolve to the
/// member currently bound as focus.
/// </summary>
public sealed partial class World
{
    // =========================================================================
    //  Spawning.
    // =========================================================================

    /// <summary>
    /// A pack spawn: appears on the screen perimeter, out of every teammate's
    /// sight, never on a decor.
    /// </summary>
    private void SpawnGroup()
    {
        bool bossWave = IsBossWave(Wave);
        // This is checked before the anchor turn advances, so a capped tick leaves the rotation
        // unchanged.
        if (EnemyCount >= AliveCap)
        {
            if (!bossWave)
            {
                PromoteOverflow();
            }
            // Cap reached before `NextAnchor`: no Rng consumed.
            return;
        }

        // Alternating anchors: an inactive seat doesn't eat a turn.
        Use(NextAnchor());

        float factor = Coop.CountFactor(Players);
        // On failure, the anchor turn and the Rng draws of the tries are already spent.
        if (!TryPickSpawnPoint(out Vec2 anchor))
        {
            return;
        }

        // An owed elite spawns first, of a type allowed to be elite.
        if (_eliteOwed)
        {
            // MaxValue lifts the budget limit. If the elite can't be placed, it stays owed for the
            // next pack.
            int promoted = PickEnemyType(float.MaxValue, forElite: true);
            if (promoted >= 0 && SpawnElite(promoted, anchor, RandomAffix()) >= 0)
            {
                _eliteOwed = false;
            }
        }

        // Bounds the loop: a factor of 1.6 rounds up to 2, giving 128 rounds.
        int guard = 64 * (int)MathF.Ceiling(factor);
        // `_nextType` keeps the type rolled that didn't fit the budget yet.
        while (guard-- > 0 && EnemyCount < AliveCap)
        {
            // A type rolled while the budget was short is kept across calls and retried before any
            // new roll, so it is never re-drawn to fit the budget.
            if (_nextType < 0)
            {
                _nextType = PickEnemyType(float.MaxValue);
            }
            int type = _nextType;
            // The type was drawn without a budget limit. When it costs more than is left, the loop
            // stops and the type waits in _nextType.
            if (type < 0 || EnemyDefs.All[type].Cost > _spawnBudget)
            {
                break;
            }
            _nextType = -1;
            EnemyDef def = EnemyDefs.All[type];
            // Elite rolled for the whole pack: always the lead member. No pack elites in a boss wave.
            bool wantElite = !bossWave && Wave >= 6 && !def.NoElite && _eliteMeter >= 500f;
            int spawned = 0;
            for (int i = 0; i < def.PackSize && EnemyCount < AliveCap; i++)
            {
                // Two Rng draws per member: a direction and a distance of up to 1.5.
                Vec2 offset = Rng.NextDirection() * (Rng.NextFloat() * GroupSpread);
                Vec2 p = OutOfDecor(ClampToArena(anchor + offset, 1f), 1f);
                // A member that would land in sight spawns on the anchor instead,
                // which the pick already found out of sight.
                if (OutOfSight(p) < SpawnClearance)
                {
                    p = anchor;
                }
                int slot = SpawnEnemy(type, p);
                if (slot < 0)
                {
                    break;
                }
                spawned++;
                if (wantElite && i == 0)
                {
                    MakeElite(slot, RandomAffix());
                    _eliteMeter -= 500f;
                }
            }
            // The type was already cleared, so a pack that placed no member is dropped and not
            // charged.
            if (spawned == 0)
            {
                break; // not a single member spawned
            }
            // The full cost is charged even when the cap cut the pack short.
            _spawnBudget -= def.Cost;
            // Cost 10, multiplier 1.2 and factor 2 add 6 to the meter.
            _eliteMeter += def.Cost * Difficulty.XpMultiplier(Wave) / factor;
        }
    }

    /// <summary>
    /// Formation waves: the formation budget is split between the active seats,
    /// each seat gets its own formation. <c>FormationsSpawned</c> counts the
    /// formations actually placed.
    /// </summary>
    private void SpawnFormation()
    {
        // The share is fixed before any formation charges the budget, so each active seat gets the
        // same amount. Math.Max avoids a division by zero when no seat is active.
        float perStanding = _formationBudget / Math.Max(1, Standing);
        for (int i = 0; i < TeamSize; i++)
        {
            if (!Team[i].Active)
            {
                continue;
            }
            // Binds the seat so that Player.Pos inside the formation refers to it. Focus does not
            // move.
            Use(i);
            SpawnFormation(perStanding);
        }
    }

    /// <summary>
    /// One formation around the bound seat, of the given budget. Content RNG in
    /// this order: formation, type, members.
    /// </summary>
    private void SpawnFormation(float budget)
    {
        // Kinds unlocked by wave: 1 before wave 3, 2 before wave 5, then 3.
        int formationKinds = Wave >= 5 ? 3 : Wave >= 3 ? 2 : 1;
        var formation = (Formation)Rng.NextInt(formationKinds);

        // The chance is drawn only from wave 3 on, so earlier waves consume one fewer Rng value.
        int type = Wave >= 3 && Rng.Chance(BossReinforcement) ? 1 : 0;
        // Truncated: a budget of 25 with cost 4 gives 6 members.
        int fits = (int)(budget / EnemyDefs.All[type].Cost);
        // The formation and type draws above are already spent even when this returns.
        if (fits < 3)
        {
            return; // too small to be worth a formation
        }

        float hw = Config.ViewHalfWidth + Config.SpawnMargin;
        float hh = Config.ViewHalfHeight + Config.SpawnMargin;
        int placed = 0;
        switch (formation)
        {
            case Formation.Mur:
                placed = SpawnWall(type, fits, Rng.NextInt(4), hw, hh);
                break;
            case Formation.Couloir:
                // Two opposite walls: a corridor to cross.
                int side = Rng.NextInt(2);
                // side is 0 or 1, so side + 2 is the opposite side. A fits of 7 splits into 3 and
                // 4.
                placed = SpawnWall(type, fits / 2, side, hw, hh)
                       + SpawnWall(type, fits - fits / 2, side + 2, hw, hh);
                break;
            default: // Pincee: uniform ring on the perimeter, from a random start
                // The same 4 × (hw + hh) lap as PerimeterPoint. Members sit perimeter / fits apart
                // from the start.
                float perimeter = 2f * (hw + hh) * 2f;
                float start = Rng.NextFloat() * perimeter;
                for (int i = 0; i < fits; i++)
                {
                    Vec2 around = PerimeterPoint(start + perimeter * i / fits, hw, hh);
                    if (TrySpawnFormationMember(type, Player.Pos + around))
                    {
                        placed++;
                    }
                }
                break;
        }
        // Only placed members are charged, and they feed the elite meter scaled the same way as a
        // pack spawn.
        _formationBudget -= placed * EnemyDefs.All[type].Cost;
        _eliteMeter += placed * EnemyDefs.All[type].Cost * Difficulty.XpMultiplier(Wave) / Coop.CountFactor(Players);
        if (placed > 0)
        {
            FormationsSpawned++;
        }
    }

    /// <summary>
    /// Rigid line on one side of the view box. A member that can't be placed is
    /// skipped, the formation is cut rather than straightened.
    /// </summary>
    private int SpawnWall(int type, int count, int side, float hw, float hh)
    {
        // Sides 0 and 2 (top, bottom) run along x and sides 1 and 3 run along y, so the span is
        // checked against the matching half extent.
        float axis = (side & 1) == 0 ? hw : hh;
        float length = (count - 1) * WallSpacing;
        // A wall longer than the side is centered on the player. Otherwise the start is drawn so
        // the whole wall fits: count 5 with spacing 2 gives length 8, and with axis 10 the start
        // falls in [-10, 2]. Rng is drawn only in that second case.
        float start = length >= 2f * axis ? -length * 0.5f : Rng.Range(-axis, axis - length);
        int placed = 0;
        for (int i = 0; i < count; i++)
        {
            float s = start + i * WallSpacing;
            Vec2 around = side switch
            {
                0 => new Vec2(s, hh),
                1 => new Vec2(hw, s),
                2 => new Vec2(s, -hh),
                _ => new Vec2(-hw, s),
            };
            if (TrySpawnFormationMember(type, Player.Pos + around))
            {
                placed++;
            }
        }
        return placed;
    }

    /// <summary>
    /// Spawns a formation member: clamped to the arena, pushed out of decor, and
    /// refused when under the cap is reached or the point is in sight.
    /// </summary>
    private bool TrySpawnFormationMember(int type, Vec2 pos)
    {
        if (EnemyCount >= AliveCap)
        {
            return false;
        }
        Vec2 p = OutOfDecor(ClampToArena(pos, 1f), 1f);
        if (OutOfSight(p) < SpawnClearance)
        {
            return false;
        }
        return SpawnEnemy(type, p) >= 0;
    }

    /// <summary>
    /// Pushes a point out of any decor, otherwise a decor would swallow the
    /// enemies spawned there. No Rng; returns the point unchanged when it is clear.
    /// </summary>
    private Vec2 OutOfDecor(Vec2 p, float radius)
    {
        float x = p.X, y = p.Y;
        // A pushed point is clamped again, since the push can move it past the arena edge.
        if (!Decor.PushOut(ref x, ref y, radius))
        {
            return p;
        }
        return ClampToArena(new Vec2(x, y), radius);
    }

    /// <summary>
    /// Weighted draw over the types available at this wave whose cost fits the
    /// budget; with <paramref name="forElite"/>, only types allowed to be elite.
    /// </summary>
    private int PickEnemyType(float budget, bool forElite = false)
    {
        float total = 0f;
        for (int i = 0; i < EnemyDefs.All.Length; i++)
        {
            var d = EnemyDefs.All[i];
            if (d.FromWave <= Wave && d.Cost <= budget && (!forElite || !d.NoElite))
            {
                total += d.Weight;
            }
        }
        if (total <= 0f)
        {
            return -1;
        }

        float r = Rng.NextFloat() * total;
        int fallback = -1;
        for (int i = 0; i < EnemyDefs.All.Length; i++)
        {
            var d = EnemyDefs.All[i];
            if (d.FromWave > Wave || d.Cost > budget || d.Weight <= 0f || (forElite && d.NoElite))
            {
                continue;
            }
            fallback = i;
            r -= d.Weight;
            if (r < 0f)
            {
                return i;
            }
        }
        // Returns the last eligible type when rounding leaves r at or above 0 after every
        // subtraction. With weights 3 and 1 the total is 4, and r = 3.5 picks the second type.
        return fallback;
    }

    private static Vec2 PerimeterPoint(float s, float hw, float hh)
    {
        float perimeter = 4f * (hw + hh);
        // Wraps start plus offset back into one lap.
        s %= perimeter;
        // Walks the box from the top-left corner: top edge left to right, right edge downward,
        // bottom edge right to left, left edge upward. With hw 2 and hh 1 the lap is 12, and s = 5
        // gives (2, 0).
        if (s < 2f * hw)
        {
            return new Vec2(s - hw, hh);
        }
        if (s < 2f * hw + 2f * hh)
        {
            return new Vec2(hw, hh - (s - 2f * hw));
        }
        if (s < 4f * hw + 2f * hh)
        {
            return new Vec2(hw - (s - 2f * hw - 2f * hh), -hh);
        }
        return new Vec2(-hw, -hh + (s - 4f * hw - 2f * hh));
    }

    /// <summary>
    /// A spot on the widened screen perimeter, out of every teammate's sight:
    /// checks <see cref="OutOfSight"/> on up to 8 drawn points.
    /// </summary>
    private bool TryPickSpawnPoint(out Vec2 point)
    {
        float hw = Config.ViewHalfWidth + Config.SpawnMargin;
        float hh = Config.ViewHalfHeight + Config.SpawnMargin;
        float perimeter = 4f * (hw + hh);
        // At most 8 draws, one Rng value each. The point must lie at least 1.5 beyond the nearest
        // active seat's view.
        for (int tries = 0; tries < 8; tries++)
        {
            Vec2 p = OutOfDecor(ClampToArena(Player.Pos + PerimeterPoint(Rng.NextFloat() * perimeter, hw, hh), 1f), 1f);
            if (OutOfSight(p) >= SpawnClearance)
            {
                point = p;
                return true;
            }
        }
        point = Player.Pos; // no clear spot, the caller abandons the pack
        return false;
    }

    /// <summary>
    /// Distance by which the point exceeds the view of the bound seat:
    /// negative in sight, otherwise the offscreen distance.
    /// </summary>
    public float OutOfViewDistance(Vec2 p)
    {
        float dx = MathF.Abs(p.X - Player.Pos.X) - Config.ViewHalfWidth;
        float dy = MathF.Abs(p.Y - Player.Pos.Y) - Config.ViewHalfHeight;
        return MathF.Max(dx, dy);
    }

    /// <summary>
    /// Distance by which the point exceeds the view of the closest active seat;
    /// <see cref="float.MaxValue"/> when no seat is active.
    /// </summary>
    public float OutOfSight(Vec2 p)
    {
        // This stays float.MaxValue with no active seat, so every spawn check passes.
        float min = float.MaxValue;
        for (int i = 0; i < TeamSize; i++)
        {
            Member m = Team[i];
            if (!m.Active)
            {
                continue;
            }
            // Box distance: with half extents 10 by 6, an offset of (12, 3) gives max(2, -3) = 2,
            // just outside the view.
            float dx = MathF.Abs(p.X - m.Player.Pos.X) - Config.ViewHalfWidth;
            float dy = MathF.Abs(p.Y - m.Player.Pos.Y) - Config.ViewHalfHeight;
            float v = MathF.Max(dx, dy);
            if (v < min)
            {
                min = v;
            }
        }
        return min;
    }

    /// <summary>
    /// Next active seat in turn, a clock the RNG never sees. With one seat it
    /// stays put, the duo alternates, the trio rotates in order.
    /// </summary>
    private int NextAnchor()
    {
        // The turn moves before the check, so repeat calls rotate. With 3 seats, turn 0 and seat 1
        // inactive, seat 2 comes next. After a full loop with no active seat, the turn is back
        // where it started and 0 is returned.
        for (int i = 0; i < TeamSize; i++)
        {
            _spawnTurn = (_spawnTurn + 1) % TeamSize;
            if (Team[_spawnTurn].Active)
            {
                return _spawnTurn;
            }
        }
        return 0;
    }

    // --- Derived values ---
    public bool UltActive => Player.OverdriveTicks > 0;
    public bool Overdrive => UltActive && Kind == HeroKind.Tireuse;

    /// <summary>
    /// Combined fire-rate multipliers: the body and the HUD read the same value.
    /// </summary>
    public float FireRateNow => Hero.FireRate
                                * (UltActive
                                    ? (Kind == HeroKind.Tireuse
                                        ? Spells.OverdriveFireRate
                                        : Kind == HeroKind.Sabreur ? BossStage2Speed : 1f)
                                    : 1f)
                                * (1f + Synergy.FluxFireRate * Player.FluxStacks)
                                * (Tick < Player.RafaleUntil ? 1f + 0.03f * Player.RafaleStacks : 1f);

    /// <summary>
    /// The factors multiply: second wind and slow together give 1.4 × 0.6 = 0.84.
    /// </summary>
    public float MoveSpeedNow => Hero.MoveSpeed
                                 * (UltActive
                                    ? (Kind == HeroKind.Tireuse
                                        ? Spells.OverdriveSpeed
                                        : Kind == HeroKind.Danseur ? 1.35f : 1f)
                                    : 1f)
                                 * (Tick < Player.SecondWindUntil ? Synergy.SecondWindSpeed : 1f)
                                 * (1f + AuraSpeedNow)
                                 * (Tick < Player.SlowUntil ? FrostSlow : 1f)
                                 * (Tick < Player.SpeedUntil ? BonusRules.SpeedFactor : 1f);

    // --- Kit ---
    public int PierceNow => Hero.Pierce + (Overdrive ? Spells.OverdrivePierce : 0);

    public int MaxChargesE => Kind switch
    {
        HeroKind.Astromancienne => 2 + (Has(Card.AstroCharges) ? 1 : 0),
        // Permutation card: two charges.
        HeroKind.Marionnettiste => Has(Card.MarPermut) ? 2 : 1,
        _ => 1 + (Kind == HeroKind.Tireuse && Has(Card.ECharges) ? 1 : 0),
    };

    public float GrenadeRadiusNow => Sized(Spells.GrenadeRadius * (Has(Card.ERayon) ? Synergy.GrenadeRadiusBonus : 1f));
    public float LineWidthNow => Spells.LineWidth * (Has(Card.ALargeur) ? Synergy.LineWidthBonus : 1f);

    // Cooldown in ticks for a spell key: the body, the counters and the HUD
    // read the same value.
    public int SpellCooldownTotal(int spell) => Hasted(HeroKits.Cooldown(Kind, spell));

    public int SpellCooldownLeft(int spell) => spell == Spells.A
        ? Player.CooldownA
        : spell == Spells.E
            ? (Player.ChargesE > 0 ? 0 : Player.CooldownE)
            : Player.CooldownR;

    private void UpdateSpells(in InputFrame input)
    {
        ref PlayerState p = ref Player;

        UpdateTurret();

        // Cooldowns tick down even if they can't be spent yet.
        if (p.CooldownA > 0) p.CooldownA--;
        if (p.CooldownR > 0) p.CooldownR--;
        if (p.OverdriveTicks > 0) p.OverdriveTicks--;
        if (p.FluxStacks > 0 && Tick >= p.FluxEnd)
        {
            p.FluxStacks = 0;
        }

        int maxCharges = MaxChargesE;
        // E recharges only below max. When a charge lands and max is reached, CooldownE stays 0
        // until a cast from full restarts it.
        if (p.ChargesE < maxCharges)
        {
            if (p.CooldownE > 0) p.CooldownE--;
            if (p.CooldownE == 0)
            {
                p.ChargesE++;
                if (p.ChargesE < maxCharges)
                {
                    p.CooldownE = SpellCooldownTotal(Spells.E);
                }
            }
        }

        // Echo of the previous cast: replays it, no cooldown spent.
        if (p.EchoTicksLeft > 0 && --p.EchoTicksLeft == 0)
        {
            CastEcho();
        }

        // Other heroes go through UpdateKit after cooldowns and the echo have ticked. The casts
        // below are Tireuse's.
        if (Kind != HeroKind.Tireuse)
        {
            UpdateKit(in input, maxCharges);
            return;
        }

        // Spell A: cast with line behavior.
        if ((input.Pressed & Buttons.SpellA) != 0 && p.CooldownA == 0)
        {
            p.CooldownA = SpellCooldownTotal(Spells.A);
            // CountSpell runs after the cooldown is set, so a Sablier reset of CooldownA to 0 is
            // not overwritten.
            bool echo = CountSpell(Spells.A);
            CastLine(1f);
            if (echo)
            {
                ScheduleEcho(Spells.A, input.AimPoint);
            }
        }

        // Spell E: cast with impact and zone behavior.
        if ((input.Pressed & Buttons.SpellE) != 0 && p.ChargesE > 0)
        {
            if (p.ChargesE >= maxCharges)
            {
                p.CooldownE = SpellCooldownTotal(Spells.E);
            }
            // The charge is spent before CountSpell so that a Sablier refund can give it back.
            // Casting from full charges starts the recharge; casting below full leaves the running
            // timer alone.
            p.ChargesE--;
            bool echo = CountSpell(Spells.E);
            Vec2 at = CastGrenade(input.AimPoint, 1f);
            if (echo)
            {
                ScheduleEcho(Spells.E, at);
            }
        }

        // Spell R, Overdrive: temporary power (no burst).
        if ((input.Pressed & Buttons.SpellR) != 0 && p.CooldownR == 0)
        {
            p.CooldownR = SpellCooldownTotal(Spells.R);
            bool echo = CountSpell(Spells.R);
            int ticks = Lasting(Spells.OverdriveTicks + (Has(Card.RDuree) ? Synergy.OverdriveExtraTicks : 0));
            if (echo)
            {
                // R's echo is applied at once as a longer Overdrive instead of being scheduled:
                // 300 ticks become 300 + 180 = 480.
                ticks += (int)MathF.Round(ticks * Synergy.EchoShare);
            }
            p.OverdriveTicks = ticks;
            p.OverdriveBonusLeft = Synergy.KillExtendMaxTicks;
            if (Has(Card.TechTourelle))
            {
                PlaceTurret();
            }
            Emit(SimEventKind.SpellCast, p.Pos, echo ? 1f : 0f, Spells.R, p.AimDir);
        }
    }

    /// <summary>
    /// Counts a cast for the active cards. Returns <c>true</c> when the cast
    /// has to be replayed (Echo): the caller captures its target first.
    /// </summary>
    private bool CountSpell(int spell)
    {
        ref PlayerState p = ref Player;
        if (Has(Card.FusionLitanie))
        {
            // Stacks restart from 0 once the window has lapsed. They are capped at 5, and each
            // cast renews a 300-tick window.
            p.LitanieStacks = Math.Min(5, (Tick < p.LitanieUntil ? p.LitanieStacks : 0) + 1);
            p.LitanieUntil = Tick + 300;
        }
        // Short-circuit: the counter advances only with the card held and only for spells 0 and 1,
        // and every third such cast triggers.
        if (Has(Card.FusionSablier) && spell != Spells.R && ++p.SablierCasts % 3 == 0)
        {
            // Line spell cools off, impact spell regains a charge.
            if (spell == Spells.A)
            {
                p.CooldownA = 0;
            }
            else if (p.ChargesE < MaxChargesE)
            {
                p.ChargesE++;
                if (p.ChargesE >= MaxChargesE) p.CooldownE = 0;
            }
            Emit(SimEventKind.SablierActivated, p.Pos, spell, 24);
        }
        // Flux: the window is the bonus duration after the last cast.
        if (Has(Card.Flux))
        {
            // Capped at 3, so the flux factor in FireRateNow peaks at 1 + 0.12 × 3 = 1.36.
            p.FluxStacks = Math.Min(Synergy.FluxMaxStacks, p.FluxStacks + 1);
            p.FluxEnd = Tick + Synergy.FluxTicks;
        }
        if (!Has(Card.Echo))
        {
            return false;
        }
        // True on every fifth counted cast: four casts take the counter from 0 to 4, and the fifth
        // resets it.
        if (p.SpellCasts >= Synergy.EchoEvery)
        {
            p.SpellCasts = 0;
            return true;
        }
        p.SpellCasts++;
        return false;
    }

    private void ScheduleEcho(int spell, Vec2 aim)
    {
        Player.EchoSpell = spell;
        Player.EchoAim = aim;
        Player.EchoTicksLeft = Synergy.EchoDelayTicks;
    }

    /// <summary>
    /// Replays the previous cast at a reduced share, without counting it as a
    /// cast.
    /// </summary>
    private void CastEcho()
    {
        if (Kind != HeroKind.Tireuse)
        {
            KitEcho();
            return;
        }
        // EchoSpell 2 replays nothing here, since R's echo is applied at cast time. The line uses
        // the current position and aim; the grenade uses the stored target.
        if (Player.EchoSpell == Spells.A)
        {
            CastLine(Synergy.EchoShare);
        }
        else if (Player.EchoSpell == Spells.E)
        {
            CastGrenade(Player.EchoAim, Synergy.EchoShare);
        }
    }

    /// <summary>Takes ticks off every spell cooldown.</summary>
    private void RefundSpells(int ticks)
    {
        ref PlayerState p = ref Player;
        // CooldownE may reach 0 here. The next UpdateSpells tick then adds a charge if below max.
        p.CooldownA = Math.Max(0, p.CooldownA - ticks);
        p.CooldownE = Math.Max(0, p.CooldownE - ticks);
        p.CooldownR = Math.Max(0, p.CooldownR - ticks);
    }

    // --- Spell actions ---

    /// <summary>Spell A's line: <see cref="CastLine"/> and the kit
    /// evaluate the same shape.</summary>
    public Shape LineShape(Vec2 origin, Vec2 dir) => Shape.Lane(origin, dir, Spells.LineLength, LineWidthNow);

    private void CastLine(float share)
    {
        Shape line = LineShape(Player.Pos, Player.AimDir);
        bool rail = Has(Card.Rail);
        float dmg = Spells.LineDamage * (Has(Card.ADegats) ? Synergy.LineDamageBonus : 1f) * share;
        var hit = Hit.Spell(dmg, DamageType.Single, rail ? Element.Feu : Element.None, rail ? 1 : 0, DamageSource.SortA);
        int kills = 0;
        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] <= 0f || EnemyAirborne[i]) // airborne: out of the line's reach
            {
                continue;
            }
            var pos = new Vec2(EnemyX[i], EnemyY[i]);
            if (Collision.Overlaps(in line, pos, EnemyRadius[i]))
            {
                HitEnemy(i, in hit, pos, Player.AimDir);
                // Only enemies alive before the hit are tested, so each kill is counted once.
                if (EnemyHp[i] <= 0f) kills++;
            }
        }
        // Execution: each kill takes ticks off the A cooldown.
        if (Has(Card.Execution)) Player.CooldownA = Math.Max(0, Player.CooldownA - kills * Synergy.ExecutionRefundTicks);
        // The trail reuses the line's shape at a tenth of the damage.
        if (rail)
        {
            var trail = Hit.Spell(dmg * Synergy.RailShare, DamageType.Zone, Element.Feu, 1, DamageSource.SortA);
            AddZone(ZoneKind.Rail, in line, Lasting(Synergy.RailTicks), in trail);
        }
        Emit(SimEventKind.SpellCast, Player.Pos, share < 1f ? 1f : 0f, Spells.A, Player.AimDir);
    }

    /// <summary>
    /// Spell E target: at most 10 units from the player, in the arena. What the
    /// reticle shows is what will explode.
    /// </summary>
    public Vec2 GrenadeTarget(Vec2 aimPoint)
    {
        // An aim 20 units away lands 10 units out in the same direction, then is clamped into the
        // arena.
        Vec2 target = Player.Pos + (aimPoint - Player.Pos).ClampLength(Spells.GrenadeRange);
        return ClampToArena(target, 0f);
    }

    /// <returns>Target point: the caller takes it for the echo.</returns>
    private Vec2 CastGrenade(Vec2 aimPoint, float share)
    {
        Vec2 target = GrenadeTarget(aimPoint);
        var hit = Hit.Spell(Spells.GrenadeDamage * share, DamageType.Zone, Has(Card.Cryo) ? Element.Givre : Element.None, 0, DamageSource.SortE);
        // Damage and element are fixed now. Slow, freeze and fragments are decided when the strike
        // resolves 24 ticks later, from the owner's cards.
        AddPlayerStrike(StrikeKind.GrenadeBlast, Shape.Circle(target, GrenadeRadiusNow),
                        Spells.GrenadeFuseTicks, in hit, StrikeLingerTicks);
        Emit(SimEventKind.SpellCast, Player.Pos, share < 1f ? 1f : 0f, Spells.E, target);
        return target;
    }

    /// <summary>Three fragments around the point, at an angle from the aim.</summary>
    private void SpawnFragments(in Shape blast, in Hit hit)
    {
        const float step = 2f * MathF.PI / 3f;
        // Fragments start along the player-to-blast direction, or UnitY when the two points
        // coincide, then sit 120° apart.
        Vec2 dir = (blast.Center - Player.Pos).NormalizedOr(Vec2.UnitY);
        Hit fraghit = hit;
        fraghit.Base *= Synergy.FragmentShare;
        for (int i = 0; i < Synergy.FragmentCount; i++)
        {
            // Each sits at 0.9 of the blast radius, is 0.6 as wide, and deals half damage.
            // Fragment is not GrenadeBlast, so fragments never split again.
            Vec2 at = ClampToArena(blast.Center + dir.Rotated(i * step) * (blast.Radius * Synergy.FragmentDistance), 0f);
            var fragment = Shape.Circle(at, blast.Radius * Synergy.FragmentRadius);
            AddPlayerStrike(StrikeKind.Fragment, in fragment, Synergy.FragmentDelayTicks,
                            in fraghit, StrikeLingerTicks);
        }
    }

    // --- Telegraphed strikes ---

    /// <summary>
    /// Posts a strike from the player: the damage is carried by the
    /// <see cref="Hit"/>, applied when the strike resolves.
    /// </summary>
    public int AddPlayerStrike(StrikeKind kind, in Shape shape, int delayTicks,
                               in Hit hit, int lingerTicks = StrikeLingerTicks)
    {
        // Player strikes use source 0 and no flat damage, and the Hit replaces the default only
        // when a slot was taken. With the list full, nothing is posted and -1 is returned.
        int s = AddStrike(kind, in shape, delayTicks, 0f, true, 0u, lingerTicks);
        if (s >= 0)
        {
            StrikeHit[s] = hit;
        }
        return s;
    }

    /// <summary>
    /// Enemy strike: a flat damage dealt on impact to every active seat inside
    /// the shape. <paramref name="source"/> identifies the emitter so that its
    /// strikes can be cancelled.
    /// </summary>
    public int AddStrike(StrikeKind kind, in Shape shape, int delayTicks, float damage,
                         bool fromPlayer, uint source, int lingerTicks = StrikeLingerTicks)
    {
        if (StrikeCount >= MaxStrikes)
        {
            return -1;
        }
        int s = StrikeCount++;
        StrikeShape[s] = shape;
        StrikeKinds[s] = kind;
        StrikeStates[s] = StrikeState.Pending;
        StrikeStart[s] = Now;
        StrikeImpact[s] = Now + delayTicks;
        StrikeEnd[s] = Now + delayTicks + lingerTicks;
        StrikeDamage[s] = damage;
        // Default Hit for enemy strikes; AddPlayerStrike overwrites it.
        StrikeHit[s] = Hit.Spell(damage, DamageType.Zone, Element.None, 0, DamageSource.None);
        StrikeFromPlayer[s] = fromPlayer;
        StrikeOwner[s] = (byte)_m.Index; // owner: damage is credited to her, not to the focus
        StrikeSource[s] = source;
        Emit(SimEventKind.StrikeLaunched, shape.Center, delayTicks, (byte)kind);
        return s;
    }

    /// <summary>
    /// Pending→Hit when the impact tick is reached, removed from the list after
    /// the linger.
    /// </summary>
    private void UpdateStrikes()
    {
        int now = Now;
        // StrikeCount is reread on every pass, so strikes posted while resolving, such as
        // fragments, are visited too. They resolve this tick only if their delay is 0.
        for (int s = 0; s < StrikeCount; s++)
        {
            if (StrikeStates[s] == StrikeState.Pending && now >= StrikeImpact[s])
            {
                StrikeStates[s] = StrikeState.Hit;
                ResolveStrike(s);
            }
        }
        // Walk backwards because RemoveStrikeAt moves the last strike into slot s, and this loop
        // has already checked that strike.
        for (int s = StrikeCount - 1; s >= 0; s--)
        {
            if (StrikeStates[s] != StrikeState.Pending && now >= StrikeEnd[s])
            {
                RemoveStrikeAt(s);
            }
        }
    }

    private void ResolveStrike(int s)
    {
        ref Shape shape = ref StrikeShape[s];
        StrikeKind kind = StrikeKinds[s];
        float damage = StrikeDamage[s];
        int playerMask = 0; // seats hit by an enemy strike
        if (StrikeFromPlayer[s])
        {
            // Rebinds the accessors to the owner so that cards and Player read the caster's seat.
            // The binding stays on the last seat used after this method returns, here or in the
            // enemy branch.
            Use(StrikeOwner[s]);
            bool grenade = kind is StrikeKind.GrenadeBlast or StrikeKind.MiniGrenade;
            bool cryo = grenade && Has(Card.Cryo);
            // Durations are computed once for the whole blast.
            int freezeTicks = Lasting(90);
            int slowTicks = Lasting(Spells.GrenadeSlowTicks);
            for (int i = 0; i < EnemyCount; i++)
            {
                if (EnemyHp[i] <= 0f || EnemyAirborne[i]) // airborne: out of the strike's reach
                {
                    continue;
                }
                var pos = new Vec2(EnemyX[i], EnemyY[i]);
                if (Collision.Overlaps(in shape, pos, EnemyRadius[i]))
                {
                    HitEnemy(i, in StrikeHit[s], pos, pos - shape.Center);
                    if (grenade)
                    {
                        if (cryo)
                        {
                            Freeze(i, freezeTicks);
                        }
                        else
                        {
                            EnemySlowTicks[i] = slowTicks;
                        }
                    }
                }
            }
            if (kind is StrikeKind.GrenadeBlast && Has(Card.Fragmentation))
            {
                SpawnFragments(in shape, StrikeHit[s]);
            }
            if (kind is StrikeKind.Meteor)
            {
                MeteorCrater(in shape);
            }
        }
        else
        {
            // Enemy impact: one flat damage for every active seat inside the shape.
            if (damage > 0f)
            {
                for (int seat = 0; seat < TeamSize; seat++)
                {
                    if (!Team[seat].Active)
                    {
                        continue;
                    }
                    Use(seat);
                    if (Collision.Overlaps(in shape, Player.Pos, Hero.Radius) && DamagePlayer(damage))
                    {
                        // One bit per seat hit. EnemyDealtDamage fires once per strike however
                        // many seats were hit.
                        playerMask |= 1 << seat;
                    }
                }
            }
            if (playerMask != 0)
            {
                EnemyDealtDamage(StrikeSource[s]);
            }
            if (kind is StrikeKind.TwinLine)
            {
                OnTwinLine(in shape);
            }
            if (kind is StrikeKind.DetonatorBlast)
            {
                // Detonator burst: every other foe caught in the circle takes the
                // burst damage; the carrier itself dies without dropping a gem.
                float bust = EnemyDefs.DetonatorFriendlyDamage * Difficulty.HpMultiplier(Wave);
                uint owner = StrikeSource[s];
                for (int i = 0; i < EnemyCount; i++)
                {
                    if (EnemyHp[i] <= 0f || EnemyAirborne[i])
                    {
                        continue;
                    }
                    // The carrier dies whether or not it sits inside the circle.
                    if (EnemyId[i] == owner)
                    {
                        KillEnemy(i, reward: false);
                        continue;
                    }
                    var pos = new Vec2(EnemyX[i], EnemyY[i]);
                    if (Collision.Overlaps(in shape, pos, EnemyRadius[i]))
                    {
                        DamageEnemy(i, bust, false, pos, Element.None, false, DamageSource.None);
                    }
                }
            }
        }
        Emit(SimEventKind.StrikeImpact, shape.Center, playerMask, (byte)kind, new Vec2(shape.Radius, 0f));
    }

    /// <summary>First pending strike of the given emitter, or -1.</summary>
    private int FindPendingStrike(uint source)
    {
        for (int s = 0; s < StrikeCount; s++)
        {
            // "First" goes by slot, and swap-removal reorders slots.
            if (StrikeSource[s] == source && StrikeStates[s] == StrikeState.Pending)
            {
                return s;
            }
        }
        return -1;
    }

    /// <summary>
    /// Cancels the pending strikes of an emitter. Strikes already resolved
    /// finish their linger.
    /// </summary>
    private void CancelStrikesOf(uint source)
    {
        // Player strikes carry source 0, so this guard keeps a call with 0 from cancelling them.
        if (source == 0)
        {
            return;
        }
        for (int s = 0; s < StrikeCount; s++)
        {
            if (StrikeSource[s] == source && StrikeStates[s] == StrikeState.Pending)
            {
                StrikeStates[s] = StrikeState.Cancelled;
                // A cancelled strike is no longer Pending, so UpdateStrikes never resolves it and
                // removes it once StrikeEnd passes.
                StrikeImpact[s] = Now; // the linger counts from there
                StrikeEnd[s] = Now + StrikeLingerTicks;
            }
        }
    }

    /// <summary>
    /// Cancels every pending enemy strike.
    /// </summary>
    private void ClearEnemyStrikes()
    {
        for (int s = 0; s < StrikeCount; s++)
        {
            if (!StrikeFromPlayer[s] && StrikeStates[s] == StrikeState.Pending)
            {
                StrikeStates[s] = StrikeState.Cancelled;
                StrikeImpact[s] = Now;
                StrikeEnd[s] = Now + StrikeLingerTicks;
            }
        }
    }

    /// <summary>
    /// Swap-remove: the last strike fills the gap, so slot indices and order are not stable. Every
    /// parallel Strike array must be copied here, or a moved slot ends up with fields from two
    /// strikes.
    /// </summary>
    private void RemoveStrikeAt(int s)
    {
        int last = --StrikeCount;
        if (s == last)
        {
            return;
        }
        StrikeShape[s] = StrikeShape[last];
        StrikeKinds[s] = StrikeKinds[last];
        StrikeStates[s] = StrikeStates[last];
        StrikeStart[s] = StrikeStart[last];
        StrikeImpact[s] = StrikeImpact[last];
        StrikeEnd[s] = StrikeEnd[last];
        StrikeDamage[s] = StrikeDamage[last];
        StrikeHit[s] = StrikeHit[last];
        StrikeFromPlayer[s] = StrikeFromPlayer[last];
        StrikeOwner[s] = StrikeOwner[last];
        StrikeSource[s] = StrikeSource[last];
    }

    // --- Focus seat ---------------------------------------------------------

    /// <summary>
    /// Focus seat: setting it binds the member-local accessors to that seat.
    /// </summary>
    public int Focus
    {
        get => _focus;
        set
        {
            _focus = value;
            // Setting Focus also binds, replacing any binding made by Use.
            _m = Team[value];
        }
    }

    /// <summary>Binds the member-local accessors to a seat without moving the focus.</summary>
    private void Use(int hero)
    {
        // Leaves Focus unchanged. Accessor reads go to this seat until something rebinds.
        _m = Team[hero];
    }

    // --- Focus-seat accessors ---------------------------------------------

    public ref PlayerState Player => ref _m.Player;
    public HeroStats BaseHero => _m.BaseHero;
    public HeroStats Hero => _m.Hero;
    public HeroSetup Setup => _m.Setup;
    public HeroKind Kind => _m.Setup.Kind;
    public int[] CardLevel => _m.CardLevel;
    public float[] Bonus => _m.Bonus;
    public Tag BuildTags { get => _m.BuildTags; set => _m.BuildTags = value; }

    public int PassiveCount { get => _m.PassiveCount; set => _m.PassiveCount = value; }
    public int WeaponCount { get => _m.WeaponCount; set => _m.WeaponCount = value; }
    public int SpellCardCount { get => _m.SpellCardCount; set => _m.SpellCardCount = value; }

    public int[] Offer => _m.Offer;
    public int OfferCount { get => _m.OfferCount; set => _m.OfferCount = value; }
    public OfferKind OfferSource { get => _m.OfferSource; set => _m.OfferSource = value; }

    public int RerollsLeft { get => _m.RerollsLeft; set => _m.RerollsLeft = value; }
    public int BanishesLeft { get => _m.BanishesLeft; set => _m.BanishesLeft = value; }
    public int RevivesLeft { get => _m.RevivesLeft; set => _m.RevivesLeft = value; }

    public float[] WeaponTimer => _m.WeaponTimer;
    public float BladeAngle { get => _m.BladeAngle; set => _m.BladeAngle = value; }
    public int[] EnemyBladeTick => _m.EnemyBladeTick;
    public float TrailDistance { get => _m.TrailDistance; set => _m.TrailDistance = value; }
    public Vec2 TrailFrom { get => _m.TrailFrom; set => _m.TrailFrom = value; }
    public int[] EnemyZoneTick => _m.EnemyZoneTick;
    public byte[] EnemyInk => _m.EnemyInk;
    public int[] EnemyInkEnd => _m.EnemyInkEnd;

    public int MissileCount { get => _m.MissileCount; set => _m.MissileCount = value; }
    public float[] MissileX => _m.MissileX;
    public float[] MissileY => _m.MissileY;
    public float[] MissilePrevX => _m.MissilePrevX;
    public float[] MissilePrevY => _m.MissilePrevY;
    public float[] MissileDirX => _m.MissileDirX;
    public float[] MissileDirY => _m.MissileDirY;
    public uint[] MissileTarget => _m.MissileTarget;
    public int[] MissileLife => _m.MissileLife;

    public float DronePhase { get => _m.DronePhase; set => _m.DronePhase = value; }
    public float[] DroneX => _m.DroneX;
    public float[] DroneY => _m.DroneY;
    public float[] DronePrevX => _m.DronePrevX;
    public float[] DronePrevY => _m.DronePrevY;
    public float[] DroneAimX => _m.DroneAimX;
    public float[] DroneAimY => _m.DroneAimY;

    public bool[] DiscActive => _m.DiscActive;
    public float[] DiscX => _m.DiscX;
    public float[] DiscY => _m.DiscY;
    public float[] DiscPrevX => _m.DiscPrevX;
    public float[] DiscPrevY => _m.DiscPrevY;
    public bool[] DiscReturning => _m.DiscReturning;

    // Damage and kill tallies of the bound seat.
    public double[] DamageBy => _m.DamageBy;
    public int[] KillsBy => _m.KillsBy;

    /// <summary>Seats that aren't gone, at least one.</summary>
    public int Players
    {
        get
        {
            int standing = 0;
            for (int i = 0; i < TeamSize; i++)
            {
                if (!Team[i].Player.Gone)
                {
                    standing++;
                }
            }
            // Counts seats that aren't Gone, unlike Standing, which counts Active ones. The result
            // is at least 1, so the co-op factors always get a count of 1 or more.
            return standing >= 1 ? standing : 1;
        }
    }

    /// <summary>Seats still active.</summary>
    public int Standing
    {
        get
        {
            int count = 0;
            for (int i = 0; i < TeamSize; i++)
            {
                if (Team[i].Active)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>No seat is active: the run is lost.</summary>
    public bool Over => Standing == 0;

    /// <summary>
    /// Alive cap: <c>MaxAliveEnemies</c> scaled by <see cref="Coop.CapFactor"/>.
    /// </summary>
    public int AliveCap => (int)(Config.MaxAliveEnemies * Coop.CapFactor(Players));

    /// <summary>Start position of a seat: the center alone, otherwise around it.</summary>
    private static Vec2 StartPos(int hero, int teamSize)
    {
        // A lone seat starts at the center. Seats from index 3 up all take the last slot below.
        if (teamSize <= 1)
        {
            return Vec2.Zero;
        }
        return hero switch
        {
            0 => new Vec2(-1.5f, 0f),
            1 => new Vec2(1.5f, 0f),
            2 => new Vec2(0f, 1.5f),
            _ => new Vec2(0f, -1.5f),
        };
    }

    /// <summary>First active seat, 0 when none is active.</summary>
    private int Lead
    {
        get
        {
            for (int i = 0; i < TeamSize; i++)
            {
                if (Team[i].Active)
                {
                    return i;
                }
            }
            return 0;
        }
    }
}
