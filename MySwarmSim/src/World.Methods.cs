using System;
using MySwarm.Core;

namespace MySwarm.Sim;

public sealed partial class World {
    /// <summary>Dégâts infligés au total depuis le début de la partie, boss compris, sources cumulées.</summary>
    public double DamageDealt {
        get { double t = 0; for (int i = 1; i < DamageBy.Length; i++) t += DamageBy[i]; return t; }
    }

    /// <summary>Vrai tant que l'ennemi est gelé.</summary>
    public bool IsFrozen(int i) => Tick < EnemyFrozenUntil[i];
    /// <summary>Vrai si la faille de Prisme est toujours ouverte.</summary>
    public bool IsArmorBroken(int i) => Tick < EnemyArmorBreakEnd[i];
    private bool IsBoss(int i) => EnemyDefs.All[EnemyType[i]].Behavior == EnemyBehavior.Boss;

    /// <summary>Fragile : gelé, ou boss au givre plein.</summary>
    public bool IsBrittle(int i) => IsFrozen(i) || (IsBoss(i) && EnemyChill[i] >= 5);

    /// <summary>Durée réelle d'un effet : longueur de base × (1 + bonus de durée). L'effet est figé à la pose.</summary>
    public int Lasting(int ticks) => Math.Max(1, (int)MathF.Round(ticks * (1f + Get(Stat.DurationPct))));

    /// <summary>Rayon d'une zone : base × (1 + bonus de zone).</summary>
    public float Sized(float radius) => radius * (1f + Get(Stat.AreaPct));

    /// <summary>Remet à zéro l'état de statut de l'index i.</summary>
    private void ResetStatus(int i) {
        // Clears the same fields MoveStatus copies. A new status array must be added to both
        // methods.
        EnemyBurn[i] = 0; EnemyChill[i] = 0; EnemyShock[i] = 0; EnemyBurnHit[i] = 0; EnemyBurnEnd[i] = 0; EnemyBurnNext[i] = 0;
        EnemyChillEnd[i] = 0; EnemyFrozenUntil[i] = 0; EnemyChillImmuneUntil[i] = 0; EnemyShockEnd[i] = 0;
        EnemyArmorBreakEnd[i] = 0; EnemyArcReady[i] = 0;
        EnemyArmor[i] = 0; EnemyBurnOwner[i] = 0;
    }

    /// <summary>Copie l'état de statut d'un index vers un autre.</summary>
    private void MoveStatus(int to, int from) {
        EnemyBurn[to] = EnemyBurn[from]; EnemyChill[to] = EnemyChill[from]; EnemyShock[to] = EnemyShock[from]; EnemyBurnHit[to] = EnemyBurnHit[from];
        EnemyBurnEnd[to] = EnemyBurnEnd[from]; EnemyBurnNext[to] = EnemyBurnNext[from]; EnemyChillEnd[to] = EnemyChillEnd[from];
        EnemyFrozenUntil[to] = EnemyFrozenUntil[from]; EnemyChillImmuneUntil[to] = EnemyChillImmuneUntil[from];
        EnemyShockEnd[to] = EnemyShockEnd[from]; EnemyArmorBreakEnd[to] = EnemyArmorBreakEnd[from];
        EnemyArcReady[to] = EnemyArcReady[from];
        EnemyArmor[to] = EnemyArmor[from]; EnemyBurnOwner[to] = EnemyBurnOwner[from];
    }

    /// <summary>Brûlure toutes les 30 ticks, puis expiration de la brûlure, du givre et de la foudre.</summary>
    private void UpdateStatuses() {
        int n = Tick;
        for (int i = 0; i < EnemyCount; i++) {
            if (EnemyHp[i] <= 0) continue;
            if (EnemyBurn[i] > 0) {
                if (n >= EnemyBurnNext[i]) {
                    // Advancing from the scheduled time instead of from Tick keeps the 30-tick
                    // cadence steady even when an update comes late.
                    EnemyBurnNext[i] += 30;
                    Use(EnemyBurnOwner[i]); // les dégâts se créditent à celui qui a posé la brûlure
                    var burn = EnemyBurn[i] * OracleShieldFactor * EnemyBurnHit[i] * 0.5f;
                    DamageEnemy(i, burn, false, new Vec2(EnemyX[i], EnemyY[i]), Element.Feu, true, DamageSource.Brulure);
                    // If the burn killed the enemy, its remaining statuses are left untouched.
                    if (EnemyHp[i] <= 0) continue;
                }
                // Expiry is checked after the damage tick, so a tick due at the same moment as the
                // end still lands.
                if (n >= EnemyBurnEnd[i]) { EnemyBurn[i] = 0; EnemyBurnHit[i] = 0; }
            }
            if (EnemyChill[i] > 0 && n >= EnemyChillEnd[i]) EnemyChill[i] = 0;
            if (EnemyShock[i] > 0 && n >= EnemyShockEnd[i]) EnemyShock[i] = 0;
        }
    }

    /// <summary>Dose un ennemi ; au givre maximum, l'ennemi gèle.</summary>
    public void ApplyStatus(int i, Element element, int stacks, float hitDamage) {
        if (stacks <= 0 || EnemyHp[i] <= 0) return;
        switch (element) {
            case Element.Feu:
                // The next tick is scheduled only on the first stack, so reapplying fire never
                // delays it. Stacks cap at 5, and each application refreshes the end time.
                if (EnemyBurn[i] == 0) EnemyBurnNext[i] = Tick + 30;
                EnemyBurn[i] = (byte)Math.Min(5, EnemyBurn[i] + stacks);
                if (hitDamage > EnemyBurnHit[i]) EnemyBurnHit[i] = hitDamage; // garde le plus fort coup reçu
                // The most recent applier owns the whole burn stack.
                EnemyBurnOwner[i] = (byte)_m.Index;
                EnemyBurnEnd[i] = Tick + Lasting(180);
                break;
            case Element.Givre:
                // While frozen, or in the 60-tick immunity after a freeze, frost is ignored
                // completely, including any refresh of the chill timer.
                if (IsFrozen(i) || Tick < EnemyChillImmuneUntil[i]) return;
                EnemyChill[i] = (byte)Math.Min(5, EnemyChill[i] + stacks);
                EnemyChillEnd[i] = Tick + Lasting(240);
                if (EnemyChill[i] >= 5) { Freeze(i, Lasting(90)); break; }
                break;
            case Element.Foudre:
                EnemyShock[i] = (byte)Math.Min(5, EnemyShock[i] + stacks);
                EnemyShockEnd[i] = Tick + Lasting(240);
                break;
        }
    }

    /// <summary>Gel d'une durée fixe, prolongé si déjà gelé. Le givre reste plein : c'est ce qui rend le boss brittle.</summary>
    public void Freeze(int i, int ticks) {
        if (EnemyHp[i] <= 0) return;
        EnemyChill[i] = 5;
        // A boss is never frozen. Chill stays at 5 and its end is only extended, which keeps the
        // boss brittle.
        if (IsBoss(i)) { if (EnemyChillEnd[i] < Tick + ticks) EnemyChillEnd[i] = Tick + ticks; return; } // un boss ne gèle pas
        // The freeze can only be extended, never shortened. Chill ends with the freeze, and frost
        // immunity lasts 60 ticks beyond it.
        if (EnemyFrozenUntil[i] < Tick + ticks) EnemyFrozenUntil[i] = Tick + ticks;
        EnemyChillEnd[i] = EnemyFrozenUntil[i];
        EnemyChillImmuneUntil[i] = EnemyFrozenUntil[i] + 60;
        CancelStrikesOf(EnemyId[i]);
        SetPhase(i, EnemyPhase.Chase, 0);
        Emit(SimEventKind.Freeze, new Vec2(EnemyX[i], EnemyY[i]), ticks, EnemyType[i]);
    }

    private void Thaw(int i) {
        EnemyChill[i] = 0;
        // On an enemy that is not frozen, Thaw only clears the chill and starts no immunity.
        if (IsFrozen(i)) { EnemyFrozenUntil[i] = Tick; EnemyChillImmuneUntil[i] = Tick + 60; }
    }

    /// <summary>+1% dégâts tous les dix points de vie max au-delà du seuil ; zéro sans Colosse.</summary>
    public float ColossusBonus => !Has(Card.Colosse) || Hero.MaxHp <= Synergy.ColossusFrom ? 0
        : MathF.Floor((Hero.MaxHp - Synergy.ColossusFrom) / Synergy.ColossusStep) * Synergy.ColossusPerStep;

    /// <summary>Multiplicateur de dégâts du build ; un hit brut n'en reçoit pas.</summary>
    public float BuildMultiplier(in Hit hit) {
        if (hit.Raw) return 1;
        // Bonuses are summed first, then multiplied. Example: DamagePct 0.2 plus 10 collector
        // stacks gives 1.3. VerreTrempe makes that 1.755, and Rage doubles it to 3.51.
        var m = 1f + Get(Stat.DamagePct) + Player.CollectorStacks * Synergy.CollectorPerGem + ColossusBonus;
        if (Has(Card.VerreTrempe)) m *= Synergy.GlassDamage;
        if (Tick < Player.RageUntil) m *= BonusRules.RageFactor;
        switch (hit.Source) {
            case HitSource.Tir: if (Has(Card.BallesLourdes)) m *= Synergy.HeavyDamage; break;
            // Spells gain 6% per weapon and weapons gain 6% per spell card. For example, 3 weapons
            // give ×1.18.
            case HitSource.Sort: if (Has(Card.ArsenalLie)) m *= 1f + Synergy.ArsenalShare * WeaponCount; break;
            case HitSource.Arme:
                if (Has(Card.ArsenalLie)) m *= 1f + Synergy.ArsenalShare * SpellCardCount;
                var w = DamageSources.WeaponOf(hit.Origin);
                // w is below 0 when the origin maps to no weapon.
                if (w >= 0 && Evolved(w)) m *= Arsenal.EvolvedDamage; // +50% pour son arme évoluée
                break;
        }
        m *= KitMultiplier(in hit);
        return m;
    }

    /// <summary>Applique un hit à un ennemi : réactions, crit, défense, statuts, kill. <paramref name="pushDir"/> donne le sens du recul.</summary>
    public float HitEnemy(int i, in Hit hit, Vec2 hitPos, Vec2 pushDir = default) {
        if (EnemyHp[i] <= 0 || EnemyAirborne[i]) return 0;
        // Source inconnue : comptée à part.
        if ((byte)hit.Origin == (byte)DamageSource.None) UntrackedHits++;
        var cand = hit.Base * BuildMultiplier(in hit) * InkFactor(i, in hit);
        bool crit = hit.Crit == CritMode.Always || (hit.Crit == CritMode.Roll && Rng.Chance(Hero.CritChance));
        if (crit && hit.Source == HitSource.Tir) OnShotCrit();
        // With BrisDeGlace, a brittle target adds 1 to the crit multiplier, for example 1.5
        // becomes 2.5.
        if (crit) cand *= Hero.CritMultiplier + (IsBrittle(i) && Has(Card.BrisDeGlace) ? Synergy.ShatterCritBonus : 0f);
        int stacks = hit.Stacks * (Overdrive && Has(Card.Catalyseur) ? 2 : 1); // l'overdrive avec Catalyseur double les doses
        // Prisme : la réaction se produit avant les doses du coup et consomme les statuts de l'ennemi.
        bool prisme = false, cascade = false; int prismeStructure = 0; float prismeCandidate = 0;
        // Cascade arcs are sent inert, so they cannot set off another reaction. They still apply
        // their shock stack below.
        if (!hit.Inert && hit.Element != Element.None) {
            bool burn = EnemyBurn[i] > 0, chill = EnemyChill[i] > 0, shock = EnemyShock[i] > 0;
            // A reaction needs the target to carry both of the other two elements.
            var opposite = hit.Element == Element.Feu ? chill && shock : hit.Element == Element.Givre ? burn && shock : burn && chill;
            if (opposite && Has(Card.Prisme)) {
                cand *= 3f; prisme = true;
                // The overload uses at least one burn stack, and the larger of the stored burn hit
                // and this already tripled hit.
                prismeStructure = Math.Max(1, (int)EnemyBurn[i]); prismeCandidate = Math.Max(EnemyBurnHit[i], cand);
                cascade = true; EnemyArcReady[i] = Tick + 30;
                EnemyArmorBreakEnd[i] = Tick + Lasting(240);
                // Statuses are consumed before this hit's own stacks are applied, so this hit's
                // element lands on a cleared target.
                EnemyBurn[i] = 0; EnemyBurnHit[i] = 0; EnemyShock[i] = 0; Thaw(i);
                Emit(SimEventKind.Warning, hitPos, 0, (byte)AlertKind.Prisme); Emit(SimEventKind.Warning, hitPos, 0, (byte)AlertKind.Cascade);
            } else if (hit.Element == Element.Feu && IsBrittle(i)) { cand *= 3f; Thaw(i); Emit(SimEventKind.Warning, hitPos, 0, (byte)AlertKind.Prisme); } // Glace fragile : le feu la brise.
            else if (hit.Element == Element.Foudre) {
                if (burn) { prisme = true; prismeStructure = EnemyBurn[i]; prismeCandidate = EnemyBurnHit[i]; EnemyBurn[i] = 0; EnemyBurnHit[i] = 0; }
                // A cascade can fire at most once per 30 ticks per enemy, gated by EnemyArcReady.
                if (chill && Tick >= EnemyArcReady[i]) { cascade = true; EnemyArcReady[i] = Tick + 30; EnemyArmorBreakEnd[i] = Tick + Lasting(240); Emit(SimEventKind.Warning, hitPos, 0, (byte)AlertKind.Cascade); }
            }
        }
        // Fire stacks go on before the damage, so even a killing fire hit leaves the enemy
        // burning. The burn records the multiplied hit, cand, rather than hit.Base.
        bool isFire = hit.Element == Element.Feu; if (isFire && stacks > 0) ApplyStatus(i, Element.Feu, stacks, cand);
        var dealt = DamageEnemy(i, cand, crit, hitPos, hit.Element, false, hit.Origin);
        // Fusion : exécution après les dégâts, sauf le boss.
        if (hit.Source == HitSource.Tir && EnemyHp[i] > 0 && EnemyHp[i] < EnemyMaxHp[i] * 0.12f
            && Has(Card.FusionExecution) && !IsBoss(i)) dealt += DamageEnemy(i, EnemyHp[i] + 1, true, hitPos, Element.None, false, hit.Origin);
        // Other elements apply after the damage, so this hit's own shock stacks do not raise its
        // own damage in DamageEnemy.
        if (!isFire && stacks > 0 && hit.Element != Element.None) ApplyStatus(i, hit.Element, stacks, cand);
        if (hit.Origin == DamageSource.Drone && hit.Source == HitSource.Arme && Has(Card.Ange)) HealPlayer(Hero.MaxHp * Arsenal.AngelHeal);
        // When pushDir is left at its default, the direction normalizes to zero and the enemy does
        // not move.
        if (hit.Knockback > 0) Knockback(i, pushDir, hit.Knockback);
        var center = new Vec2(EnemyX[i], EnemyY[i]);
        // Overload and arcs run after this hit resolves and call HitEnemy again, including on this
        // same enemy if it is in range.
        if (prisme) Overload(center, prismeStructure * 0.5f * prismeCandidate);
        if (cascade) ArcFrom(i, center, cand * 0.5f, true, DamageSource.Reaction);
        if (crit && hit.Source == HitSource.Tir && Has(Card.Conducteur) && Tick >= Player.ConductorReady) { Player.ConductorReady = Tick + Synergy.ConductorDelayTicks; ArcFrom(i, center, cand * Synergy.ConductorShare, false, DamageSource.Conducteur); }
        // Projectile sous protocole d'essaim : transfert secondaire.
        if (hit.Type == DamageType.Invocation && hit.Source == HitSource.Arme && Has(Card.ProtocoleEssaim) && EnemyHp[i] > 0) { var sh = ShotHit(PierceNow, ++Player.SwarmCount); sh.Base *= Synergy.SwarmShare; sh.Knockback = 0; sh.Origin = hit.Origin; HitEnemy(i, in sh, hitPos); }
        return dealt;
    }

    /// <summary>Dégâts bruts : foudre, armure, vulnérabilité et bouclier du boss, puis kill.</summary>
    public float DamageEnemy(int i, float amount, bool crit, Vec2 hitPos,
                             Element element = Element.None, bool fromStatus = false, DamageSource source = DamageSource.None) {
        if (EnemyHp[i] <= 0 || EnemyAirborne[i]) return 0;
        var broken = IsArmorBroken(i);
        // Each shock stack adds 3%, so 5 stacks multiply damage by 1.15. The armor factor is
        // skipped while armor is broken.
        amount *= 1 + EnemyShock[i] * 0.03f + (broken ? SpiralShotRadius : 0); // +3% par dose de foudre
        if (!broken) amount *= Difficulty.ArmorFactor(EnemyArmor[i]);
        if (BossVulnerable && EnemyId[i] == BossId) amount *= BossStunDamageTaken;
        if (CrystalsAlive > 0 && EnemyId[i] == BossId && OracleShielded) amount *= OracleShieldFactor;
        // Credited damage is capped at the remaining HP, so overkill is not counted. The returned
        // amount is uncapped.
        DamageBy[(int)source] += MathF.Min(amount, EnemyHp[i]);
        EnemyHp[i] -= amount;
        // Burn ticks do not refresh EnemyHitTick.
        if (!fromStatus) EnemyHitTick[i] = Tick;
        Emit(SimEventKind.HitFlash, hitPos, amount, HitData.Pack(crit, element, fromStatus));
        if (EnemyHp[i] <= 0) {
            if (EnemyType[i] != EnemyDefs.Cristal) KillsBy[(int)source]++;
            // The XP factor applies only for this one KillEnemy call and is reset to 1 right
            // after.
            _killXp = source == DamageSource.Drone && Has(Card.Prospecteur) ? Arsenal.ProspectorXp : 1f;
            KillEnemy(i, true);
            _killXp = 1f;
        }
        return amount;
    }

    /// <summary>Recul le long de la direction ; les ennemis stables n'en subissent pas.</summary>
    public void Knockback(int i, Vec2 dir, float distance) {
        // Knockback applies only in the Chase phase. Dead, airborne and steady enemies never move.
        if (EnemyHp[i] <= 0 || EnemyAirborne[i] || EnemyPhaseOf[i] != EnemyPhase.Chase) return;

        if (EnemyDefs.All[EnemyType[i]].Steady) return;
        var to = ClampToArena(new Vec2(EnemyX[i], EnemyY[i]) + dir.NormalizedOr(Vec2.Zero) * distance, EnemyRadius[i]);
        EnemyX[i] = to.X; EnemyY[i] = to.Y;
    }

    /// <summary>Surcharge : explosion de feu qui frappe chaque ennemi au sol dans la zone.</summary>
    private void Overload(Vec2 center, float damage) {
        var radius = Sized(2.5f); var hit = Hit.Effect(damage, DamageType.Zone, Element.Feu, 0, DamageSource.Reaction);
        for (var i = 0; i < EnemyCount; i++) {
            if (EnemyHp[i] <= 0 || EnemyAirborne[i]) continue;
            var p = new Vec2(EnemyX[i], EnemyY[i]);
            if (Collision.CirclesOverlap(center, radius, p, EnemyRadius[i])) HitEnemy(i, in hit, p);
        }
        Emit(SimEventKind.Warning, center, radius, (byte)AlertKind.Overload);
    }

    /// <summary>Arc de foudre vers les trois ennemis les plus proches.</summary>
    private void ArcFrom(int source, Vec2 center, float damage, bool inert, DamageSource origin) {
        // Range is measured to each enemy's edge, and the source enemy is excluded.
        var n = NearestEnemies(center, 5f, source, _arcTargets, _arcDistances);
        var part = Hit.Effect(damage, DamageType.Zone, Element.Foudre, 1, origin); part.Inert = inert;
        // Ids are captured before any arc lands, because a kill can reorder the enemy arrays.
        // ArcTo looks each id up again and skips any that are gone. Missing targets pass id 0.
        uint first = (uint)(n > 0 ? EnemyId[_arcTargets[0]] : 0), second = (uint)(n > 1 ? EnemyId[_arcTargets[1]] : 0), third = (uint)(n > 2 ? EnemyId[_arcTargets[2]] : 0);
        ArcTo(first, center, in part); ArcTo(second, center, in part); ArcTo(third, center, in part);
    }

    private void ArcTo(uint id, Vec2 from, in Hit arc) {
        var i = FindEnemy(id); if (i < 0) return;
        var to = new Vec2(EnemyX[i], EnemyY[i]);
        Emit(SimEventKind.Arc, from, 0, 0, to);
        HitEnemy(i, in arc, to);
    }

    /// <summary>Effets de kill : Recyclage, prolongation de l'overdrive, réaction en chaîne.</summary>
    private void OnKill(int i, Vec2 pos) {
        ref var h = ref Player;
        if (Has(Card.Recyclage)) { if (++h.RecycleKills >= Synergy.RecycleKills) { h.RecycleKills = 0; RefundSpells(Synergy.RecycleRefundTicks); } }
        if (Overdrive && Has(Card.RProlongation) && h.OverdriveBonusLeft > 0) { var b = Math.Min(Synergy.KillExtendTicks, h.OverdriveBonusLeft); h.OverdriveTicks += b; h.OverdriveBonusLeft -= b; }
        // Un ennemi en feu éclabousse ses voisins.
        if (EnemyBurn[i] > 0 && Has(Card.ReactionEnChaine)) { var m = Shape.Circle(pos, Sized(Synergy.ChainBlastRadius)); AddPlayerStrike(StrikeKind.ChainReaction, in m, Synergy.ChainBlastDelayTicks, Hit.Effect(Synergy.ChainBlastShare * EnemyMaxHp[i], DamageType.Zone, Element.Feu, 0, DamageSource.ReactionEnChaine), StrikeLingerTicks); }
    }

    private int NearestEnemies(Vec2 center, float range, int except, int[] results, float[] distances) {
        var n = 0;
        for (var i = 0; i < EnemyCount; i++) {
            if (i == except || EnemyHp[i] <= 0 || EnemyAirborne[i]) continue;
            var d = (new Vec2(EnemyX[i], EnemyY[i]) - center).Length - EnemyRadius[i];
            // Insertion sort that keeps the closest results.Length enemies. Once the list is full,
            // a closer enemy pushes out the last one, and equal distances keep the earlier entry.
            if (d > range || (n == results.Length && d >= distances[n - 1])) continue;
            var j = n < results.Length ? n : results.Length - 1;
            while (j > 0 && distances[j - 1] > d) { results[j] = results[j - 1]; distances[j] = distances[j - 1]; j--; }
            results[j] = i; distances[j] = d; if (n < results.Length) n++;
        }
        return n;
    }

    private void UpdateCrates() {
        // Un joueur qui marche sur une caisse l'ouvre.
        for (var i = CrateCount - 1; i >= 0; i--) for (var m = 0; m < TeamSize; m++) {
            var t = Team[m];
            if (!t.Active) continue;
            var reach = t.Hero.Radius + CrateRadius + ContactSlack;
            var ex = CrateX[i] - t.Player.Pos.X; var ez = CrateY[i] - t.Player.Pos.Y;
            if (ex * ex + ez * ez <= reach * reach) { OpenCrate(i, m); break; }
        }
        if (!Config.SpawnerEnabled || Tick < _nextCrateTick) return;
        // The next spawn time is rescheduled even when nothing spawns: during an arena, at 3
        // crates, or when placement fails.
        _nextCrateTick = Tick + CrateEveryMinTicks + _crateRng.NextInt(1201);
        if (!ArenaActive && CrateCount < MaxCrates) SpawnCrate();
    }

    /// <summary>Pose à 10-24 m d'un joueur actif pris au hasard, sur terrain libre et loin des autres caisses. Faux si rien ne convient.</summary>
    public bool SpawnCrate() {
        var start = _crateRng.NextInt(TeamSize); // joueur de départ au hasard
        var index = -1;
        for (var offset = 0; offset < TeamSize && index < 0; offset++) { var i = (start + offset) % TeamSize; if (Team[i].Active) index = i; }
        if (index < 0) return false; // aucun joueur actif
        var p = Team[index].Player.Pos;
        // The kind is chosen once, before the placement attempts.
        var kind = (BonusKind)_crateRng.NextInt(4);
        var limit = Config.ArenaHalfSize - 3f;
        // Up to 16 tries. A spot is rejected if it is within 3 of the arena edge, touches decor
        // within 2.1, or lies within 3 of a crate or chest.
        for (var t = 0; t < 16; t++) {
            var angle = _crateRng.NextFloat() * MathF.PI * 2;
            var d = CrateNear + _crateRng.NextFloat() * 14f;
            var c = p + Vec2.FromAngle(angle) * d;
            if (MathF.Abs(c.X) > limit || MathF.Abs(c.Y) > limit || Decor.Overlaps(c, 2.1f) || NearCrateOrChest(c, 3f)) continue;
            PlaceCrate(c, kind); return true;
        }
        return false;
    }

    public void PlaceCrate(Vec2 p, BonusKind kind) {
        // Never more than 3 crates. Extra placements are silently dropped.
        if (CrateCount >= MaxCrates) return;
        var i = CrateCount++; CrateX[i] = p.X; CrateY[i] = p.Y; CrateBonus[i] = kind; CrateTick[i] = Tick;
        Emit(SimEventKind.CrateSpawn, p, 0, (byte)kind);
    }

    /// <summary>Trop près d'une caisse ou d'un coffre pour en poser une nouvelle.</summary>
    private bool NearCrateOrChest(Vec2 p, float distance) {
        var limit = distance * distance;
        for (var i = 0; i < CrateCount; i++) { var dx = CrateX[i] - p.X; var dz = CrateY[i] - p.Y; if (dx * dx + dz * dz < limit) return true; }
        for (var i = 0; i < ChestCount; i++) { var dx = ChestX[i] - p.X; var dz = ChestY[i] - p.Y; if (dx * dx + dz * dz < limit) return true; }
        return false;
    }

    private void OpenCrate(int c, int hero) {
        var pos = new Vec2(CrateX[c], CrateY[c]); var kind = CrateBonus[c];
        // Retirée avant le don : la même caisse ne peut pas s'ouvrir deux fois.
        CrateCount--; CrateX[c] = CrateX[CrateCount]; CrateY[c] = CrateY[CrateCount]; CrateBonus[c] = CrateBonus[CrateCount]; CrateTick[c] = CrateTick[CrateCount];
        // The opener becomes the current player so the bonus goes to them. The previous current
        // player is restored afterwards.
        var saved = _m.Index; Use(hero); GrantBonus(kind); Emit(SimEventKind.BonusPickup, pos, BonusRules.DurationTicks(kind), (byte)kind); Use(saved);
    }

    /// <summary>Accorde un bonus au joueur courant.</summary>
    public void GrantBonus(BonusKind kind) {
        ref var h = ref Player;
        switch (kind) {
            case BonusKind.Aimant:
                // Only gems that exist right now are pulled.
                for (var g = 0; g < GemCount; g++) { GemAttracted[g] = true; GemOwner[g] = (byte)_m.Index; } // aspire les gemmes existantes vers ce joueur
                break;
            // Timers are overwritten, not extended, so a second pickup restarts from the full
            // duration.
            case BonusKind.Vitesse: h.SpeedUntil = Tick + BonusRules.SpeedTicks; break;
            case BonusKind.Invincible: h.ShieldUntil = Tick + BonusRules.ShieldTicks; break;
            case BonusKind.Rage: h.RageUntil = Tick + BonusRules.RageTicks; break;
        }
    }

    /// <summary>Temps restant d'un bonus de vitesse, invincibilité ou rage, en ticks.</summary>
    public int BonusTicksLeft(BonusKind kind) {
        var until = kind switch { BonusKind.Rage => Player.RageUntil, BonusKind.Invincible => Player.ShieldUntil, BonusKind.Vitesse => Player.SpeedUntil, _ => 0 };
        return Math.Max(0, until - Tick);
    }

    /// <summary>Pousse le point hors des caisses qu'il touche, un passage (corps rigide). Vrai s'il a bougé.</summary>
    private bool PushOutOfCrates(ref float x, ref float y, float radius) {
        var moved = false;
        for (var i = 0; i < CrateCount; i++) {
            var dx = x - CrateX[i]; var dz = y - CrateY[i];
            var reach = CrateRadius + radius; var d2 = dx * dx + dz * dz;
            if (d2 >= reach * reach) continue;
            // When the centres coincide, the point is pushed along +X.
            if (d2 < 1e-8f) { x = CrateX[i] + reach; moved = true; continue; } // centres confondus : poussée selon X
            // This is a single pass, so leaving one crate can push the point into a crate checked
            // earlier.
            var d = MathF.Sqrt(d2); x = CrateX[i] + dx / d * reach; y = CrateY[i] + dz / d * reach; moved = true;
        }
        return moved;
    }

    /// <summary>Balayage d'un cercle de p0 à p1 : la caisse touchée la plus tôt, ou -1 sans impact.</summary>
    private int SweepCrates(Vec2 p0, Vec2 p1, float radius, out float t) {
        // t starts at 2 and keeps that value when the result is -1.
        t = 2; var hit = -1;
        for (var i = 0; i < CrateCount; i++) {
            var c = new Vec2(CrateX[i], CrateY[i]);
            if (Collision.SweepCircles(p0, p1, radius, c, c, CrateRadius, out var cand) && cand < t) { t = cand; hit = i; }
        }
        return hit;
    }

    /// <summary>Vrai si l'ennemi porte un affixe d'élite.</summary>
    public bool IsElite(int i) => EnemyAffix[i] != Affix.None;
}
