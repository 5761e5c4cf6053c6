/*
 * Advances the wave spawner by one step and builds the labelled stat sheets shown for abilities,
 * weapons and cards. UpdateSpawner accrues a per-tick spawn budget, diverts a share to formations
 * from a set wave onward, flags an owed elite and moves to the next wave except on boss waves.
 * FillAbilitySheet, FillKitSheet and FillWeaponSheet clear a StatSheet and add rows computed from
 * hero stats, owned cards and build multipliers. CardLines fills one reusable sheet for a card's
 * subject as it is now and another inside a BeginPreview/EndPreview bracket, then compares them by
 * label to pick at most four display lines. The two sheets and the _lineBefore/_lineKinds arrays
 * are fields reused on every call, so each call overwrites the previous call's scratch data.
 */
using System;
using System.Runtime.CompilerServices;
using MySwarm.Core;

namespace MySwarm.Sim;

public sealed partial class World
{
    /// <summary>
    /// Each call is one spawner step: it adds one tick's share of budget, may spawn a formation or
    /// a group, and then increments WaveTick.
    /// </summary>
    private void UpdateSpawner()
    {
        // The boss test is taken once, before Wave can change at the end of the method, so every
        // branch in this step sees the same wave.
        bool boss = IsBossWave(Wave);
        // Le viseur et le groupe passent au joueur qu'on veut servir : la suite de la phase
        // lit Player comme avant.
        Use(Lead);
        // Both the event and the boss start hang on WaveTick 0, which comes once per wave because
        // WaveTick is only reset when a non-boss wave ends.
        if (WaveTick == 0) Emit(SimEventKind.WaveStarted, Player.Pos, 0f, Wave);
        // The BossActive check keeps a second boss fight from starting while one is already
        // running.
        if (boss && WaveTick == 0 && !BossActive) StartBossFight();

        // Budget réparti sur toute la durée de la vague.
        float budget = Difficulty.SpawnBudget(Wave) * (boss ? BossReinforcement : 1f)
            * Coop.CountFactor(Players);
        // Worked example with illustrative values: a budget of 120 spread over 3600 wave ticks
        // yields about 0.033 per tick, so the pool refills evenly across the wave instead of all
        // at once.
        float budgetPerTick = budget / Difficulty.WaveTicks;
        // Dès la vague 2, hors boss : la moitié du budget va aux formations.
        bool formations = Wave >= FormationFromWave && !boss;
        // The formation pool receives budgetPerTick times FormationShare, taken before the
        // halving, while the regular pool always keeps exactly half. With 0.04 per tick and a
        // share of 0.5, formations get 0.02 and the regular pool 0.02.
        if (formations) { _formationBudget += budgetPerTick * FormationShare; budgetPerTick *= 0.5f; }
        // The cap keeps unspent budget from growing beyond one full wave's worth, however long
        // spawning is held back.
        _spawnBudget = MathF.Min(_spawnBudget + budgetPerTick, budget);

        // Élite : toutes les 5 vagues, 5 s après le début du chrono.
        if (!boss && Wave % 5 == 0 && WaveTick == 300) _eliteOwed = true;
        // During a boss wave WaveTick keeps climbing past WaveTicks, so the modulo keeps the spawn
        // cadence repeating.
        int tick = WaveTick % Difficulty.WaveTicks;
        // A formation wins any tick that is also a group tick. The tick > 0 test leaves tick 0 to
        // a group, so a wave opens with a group even when formations are on.
        if (formations && tick > 0 && tick % FormationIntervalTicks == 0) SpawnFormation();
        else if (tick % GroupIntervalTicks == 0) SpawnGroup();

        WaveTick++;
        // Boss waves never reset WaveTick or advance Wave here.
        if (!boss && WaveTick >= Difficulty.WaveTicks)
        {
            WaveTick = 0;
            Wave++;
        }
    }

    /// <summary>
    /// The sheet is cleared first, so rows always describe the current state and never pile up
    /// across calls. The spell factor is computed once and passed on so every spell-based row uses
    /// the same scaling.
    /// </summary>
    public void FillAbilitySheet(Ability ability, StatSheet s)
    {
        s.Clear();
        float spell = SheetFactor(HitSource.Sort);
        // Any non-default Kind uses its own kit sheet for every ability except Dash, which is
        // shared by all heroes and stays in this switch.
        if (Kind != default && ability != Ability.Dash)
        {
            FillKitSheet(ability, s, spell, SheetFactor(HitSource.Tir));
            return;
        }
        switch (ability)
        {
            case Ability.Tir:
                // Damage per shot is scaled by the Tir source factor. Fire rate, projectile count
                // and pierce are shown raw.
                s.Add("Dégâts par tir", Hero.Damage * SheetFactor(HitSource.Tir), StatUnit.Number);
                s.Add("Tirs par seconde", Hero.FireRate, StatUnit.Number);
                s.Add("Projectiles", Hero.Projectiles, StatUnit.Number);
                s.Add("Ennemis traversés", Hero.Pierce, StatUnit.Number);
                if (Has(Card.Ricochet)) s.Add("Rebonds", Synergy.RicochetBounces, StatUnit.Number);
                if (Has(Card.BallesLourdes)) s.Add("Recul", Synergy.HeavyKnockback, StatUnit.Meters);
                break;
            case Ability.A:
                // The card bonus multiplies the base line damage before the spell factor. aDmg is
                // reused for the fire trail, so the bonus carries into that row too.
                float aDmg = Spells.LineDamage * (Has(Card.ADegats) ? Synergy.LineDamageBonus : 1f);
                s.Add("Dégâts", aDmg * spell, StatUnit.Number);
                s.Add("Largeur", LineWidthNow, StatUnit.Meters);
                s.Add("Recharge", Seconds(SpellCooldownTotal(Spells.A)), StatUnit.Seconds);
                if (Has(Card.Rail))
                {
                    // Trail damage per second is line damage × RailShare × spell factor × zone
                    // hits per second. With aDmg 100, share 0.2, spell 1 and 2 hits per second,
                    // the row reads 40.
                    s.Add("Feu : dégâts par seconde", aDmg * Synergy.RailShare * spell * ZoneHitsPerSecond, StatUnit.Number);
                    s.Add("Feu : durée", Seconds(Lasting(Synergy.RailTicks)), StatUnit.Seconds);
                }
                if (Has(Card.Execution)) s.Add("Rendu par ennemi tué", Seconds(Synergy.ExecutionRefundTicks), StatUnit.Seconds);
                break;
            case Ability.E:
                s.Add("Dégâts", Spells.GrenadeDamage * spell, StatUnit.Number);
                s.Add("Rayon", GrenadeRadiusNow, StatUnit.Meters);
                s.Add("Charges", MaxChargesE, StatUnit.Number);
                s.Add("Recharge", Seconds(SpellCooldownTotal(Spells.E)), StatUnit.Seconds);
                // The freeze row uses a fixed 90 ticks passed through Lasting, unlike the other
                // durations here.
                if (Has(Card.Cryo)) s.Add("Gel", Seconds(Lasting(90)), StatUnit.Seconds);
                if (Has(Card.Fragmentation))
                {
                    s.Add("Mini-grenades", 3f, StatUnit.Number);
                    s.Add("Dégâts par mini-grenade", 25f * spell, StatUnit.Number);
                }
                break;
            case Ability.R:
                // Extra ticks from RDuree are added before Lasting is applied, so any duration
                // scaling also covers the extension.
                s.Add("Durée", Seconds(Lasting(Spells.OverdriveTicks + (Has(Card.RDuree) ? Synergy.OverdriveExtraTicks : 0))), StatUnit.Seconds);
                s.Add("Cadence du tir", Spells.OverdriveFireRate, StatUnit.Factor);
                s.Add("Recharge", Seconds(SpellCooldownTotal(Spells.R)), StatUnit.Seconds);
                if (Has(Card.RProlongation))
                {
                    s.Add("Gain par ennemi tué", Seconds(Synergy.KillExtendTicks), StatUnit.Seconds);
                    s.Add("Gain maximal", Seconds(Synergy.KillExtendMaxTicks), StatUnit.Seconds);
                }
                if (Has(Card.Eventail)) s.Add("Projectiles en plus", 2f, StatUnit.Number);
                if (Has(Card.Catalyseur)) s.Add("Cumuls de statut", 2f, StatUnit.Factor);
                break;
            case Ability.Dash:
                // Dash cooldown is converted with Seconds directly, without going through Lasting.
                s.Add("Recharge", Seconds(Hero.DashCooldownTicks), StatUnit.Seconds);
                s.Add("Charges", Hero.DashMaxCharges, StatUnit.Number);
                s.Add("Distance", Hero.DashDistance, StatUnit.Meters);
                if (Has(Card.OndeDeChoc))
                {
                    s.Add("Onde : dégâts", Synergy.ShockwaveDamage * spell, StatUnit.Number);
                    s.Add("Onde : rayon", Sized(Synergy.ShockwaveRadius), StatUnit.Meters);
                }
                if (Has(Card.Leurre)) s.Add("Leurre", Seconds(Synergy.DecoyTicks), StatUnit.Seconds);
                break;
        }
    }

    // Les fiches des autres héros : chaque geste de leur kit, puis la recharge du sort.
    private void FillKitSheet(Ability ability, StatSheet s, float spell, float shot)
    {
        // Tir and R both map to the R slot. The slot matters only for the cooldown row at the end,
        // which is skipped for Tir.
        int slot = ability == Ability.A ? Spells.A : ability == Ability.E ? Spells.E : Spells.R;
        // The ultimate duration is computed on every call, whichever ability is requested. Extra
        // ult ticks are added before Lasting.
        float ult = Seconds(Lasting(HeroKits.UltTicks(Kind) + UltExtraTicks()));
        // Each hero branch tests Tir, then A, then E. Any other ability falls to the else branch
        // and gets the ultimate rows.
        switch (Kind)
        {
            case HeroKind.Sabreur:
                if (ability == Ability.Tir)
                {
                    s.Add("Dégâts par coup", Hero.Damage * shot, StatUnit.Number);
                    s.Add("Coups par seconde", Hero.FireRate, StatUnit.Number);
                    s.Add("Portée", SlashReach, StatUnit.Meters);
                    s.Add("Coup tournant", 1.8f, StatUnit.Factor);
                    // SabSaignee doubles both the heal per enemy and the life steal, so a hero
                    // with it shows 1 and 0.07.
                    s.Add("Soin par ennemi", 0.5f * (Has(Card.SabSaignee) ? 2f : 1f), StatUnit.Number);
                    s.Add("Vol de vie", 0.035f * (Has(Card.SabSaignee) ? 2f : 1f), StatUnit.Percent);
                }
                else if (ability == Ability.A)
                {
                    s.Add("Dégâts", 40f * (Has(Card.SabFenteDegats) ? Synergy.KitDamageBonus : 1f) * spell, StatUnit.Number);
                    s.Add("Distance", 7f, StatUnit.Meters);
                }
                else if (ability == Ability.E)
                {
                    s.Add("Dégâts par tour", 13f * spell, StatUnit.Number);
                    s.Add("Rayon", SpinRadius, StatUnit.Meters);
                    // The arithmetic is integer and runs before Seconds: with SabTourbillonDuree
                    // it is 72×3/2 = 108 ticks, otherwise 72×2/2 = 72.
                    s.Add("Durée", Seconds(72 * (Has(Card.SabTourbillonDuree) ? 3 : 2) / 2), StatUnit.Seconds);
                }
                else
                {
                    s.Add("Durée", ult, StatUnit.Seconds);
                    s.Add("Vitesse d'attaque", 1.25f, StatUnit.Factor);
                    s.Add("Dégâts par lame", Hero.Damage * 1.2f * shot, StatUnit.Number);
                }
                break;
            case HeroKind.Astromancienne:
                if (ability == Ability.Tir)
                {
                    s.Add("Dégâts par étoile", Hero.Damage * shot, StatUnit.Number);
                    s.Add("Étoiles par seconde", Hero.FireRate, StatUnit.Number);
                    s.Add("Étoiles", Hero.Projectiles, StatUnit.Number);
                    s.Add("Rayon d'explosion", Sized(1.6f), StatUnit.Meters);
                }
                else if (ability == Ability.A)
                {
                    s.Add("Dégâts", 85f * spell, StatUnit.Number);
                    s.Add("Rayon", MeteorRadiusNow, StatUnit.Meters);
                }
                else if (ability == Ability.E)
                {
                    s.Add("Dégâts", 30f * spell, StatUnit.Number);
                    s.Add("Charges", MaxChargesE, StatUnit.Number);
                    s.Add("Distance", 8f, StatUnit.Meters);
                }
                else
                {
                    s.Add("Durée", ult, StatUnit.Seconds);
                    s.Add("Dégâts par étoile", 30f * spell, StatUnit.Number);
                    s.Add("Étoiles par seconde", 4f, StatUnit.Number);
                }
                break;
            case HeroKind.Invocatrice:
                if (ability == Ability.Tir)
                {
                    s.Add("Dégâts par morsure", Hero.Damage * shot, StatUnit.Number);
                    s.Add("Morsures par seconde", Hero.FireRate, StatUnit.Number);
                    s.Add("Renards", Hero.Projectiles, StatUnit.Number);
                    s.Add("Portée de chasse", 9f, StatUnit.Meters);
                }
                else if (ability == Ability.A)
                {
                    s.Add("Dégâts par renard", 30f * (Has(Card.InvocRueeDegats) ? Synergy.KitDamageBonus : 1f) * spell, StatUnit.Number);
                }
                else if (ability == Ability.E)
                {
                    s.Add("Soin par seconde", 5f, StatUnit.Number);
                    // Damage zones report damage per second as damage per hit × spell factor ×
                    // ZoneHitsPerSecond, matching the other zone rows in this file.
                    s.Add("Dégâts par seconde", 7f * spell * ZoneHitsPerSecond, StatUnit.Number);
                    s.Add("Rayon", SanctuaryRadiusNow, StatUnit.Meters);
                    s.Add("Durée", Seconds(Lasting(360)), StatUnit.Seconds);
                }
                else
                {
                    s.Add("Durée", ult, StatUnit.Seconds);
                    s.Add("Renards en plus", 4 + (Has(Card.InvocMeuteTaille) ? Synergy.PackExtraFoxes : 0), StatUnit.Number);
                    s.Add("Morsures", 1.3f, StatUnit.Factor);
                }
                break;
            case HeroKind.Danseur:
                if (ability == Ability.Tir)
                {
                    s.Add("Dégâts par passage", Hero.Damage * shot, StatUnit.Number);
                    s.Add("Lancers par seconde", Hero.FireRate, StatUnit.Number);
                    s.Add("Éventails", Hero.Projectiles, StatUnit.Number);
                    s.Add("Portée", Hero.Range, StatUnit.Meters);
                }
                else if (ability == Ability.A)
                {
                    s.Add("Dégâts", 35f * (Has(Card.DanseGlisseDegats) ? Synergy.KitDamageBonus : 1f) * spell, StatUnit.Number);
                    s.Add("Distance", 7f, StatUnit.Meters);
                }
                else if (ability == Ability.E)
                {
                    s.Add("Dégâts par seconde", 14f * spell * ZoneHitsPerSecond, StatUnit.Number);
                    s.Add("Rayon", TornadoRadiusNow, StatUnit.Meters);
                    s.Add("Durée", Seconds(Lasting(150 + (Has(Card.DanseOuragan) ? 60 : 0))), StatUnit.Seconds);
                }
                else
                {
                    s.Add("Durée", ult, StatUnit.Seconds);
                    s.Add("Vitesse", 1.35f, StatUnit.Factor);
                    s.Add("Dégâts par onde", Hero.Damage * 0.8f * spell, StatUnit.Number);
                }
                break;
            case HeroKind.Calligraphe:
                if (ability == Ability.Tir)
                {
                    s.Add("Dégâts par goutte", Hero.Damage * shot, StatUnit.Number);
                    s.Add("Gouttes par seconde", Hero.FireRate, StatUnit.Number);
                    s.Add("Gouttes", Hero.Projectiles, StatUnit.Number);
                    // TechEncre raises the mark cap shown and adds a per-mark attack row.
                    s.Add("Marques d'Encre", Has(Card.TechEncre) ? Callig.InkMaxDeep : Callig.InkMax, StatUnit.Number);
                    if (Has(Card.TechEncre)) s.Add("Attaque par marque", Callig.InkShotBonus, StatUnit.Bonus);
                }
                else if (ability == Ability.A)
                {
                    s.Add("Dégâts", Callig.TraitDamage * (Has(Card.CalTrait) ? Synergy.KitDamageBonus : 1f) * spell, StatUnit.Number);
                    s.Add("Longueur", Callig.TraitLength, StatUnit.Meters);
                }
                else if (ability == Ability.E)
                {
                    s.Add("Dégâts", Callig.PointDamage * spell, StatUnit.Number);
                    s.Add("Rayon", PointRadiusNow, StatUnit.Meters);
                }
                else
                {
                    // CalSceau scales all three seal damages through one shared magnitude, so
                    // blade, rain and vortex move together.
                    float magnitude = spell * (Has(Card.CalSceau) ? Callig.SealUpgrade : 1f);
                    s.Add("Lame : dégâts", Callig.BladeDamage * magnitude, StatUnit.Number);
                    s.Add("Averse : par goutte", Callig.RainDamage * magnitude, StatUnit.Number);
                    s.Add("Tourbillon : par seconde", Callig.VortexDamage * magnitude * ZoneHitsPerSecond, StatUnit.Number);
                    s.Add("Rempart : durée", Seconds(Lasting(Callig.WallTicks)), StatUnit.Seconds);
                    s.Add("Encre : par marque", Callig.InkBonus, StatUnit.Bonus);
                    if (Has(Card.TechParfaite)) s.Add("Geste parfait", Callig.PerfectBonus, StatUnit.Factor);
                }
                break;
            case HeroKind.Harmoniste:
                if (ability == Ability.Tir)
                {
                    s.Add("Dégâts par note", Hero.Damage * shot, StatUnit.Number);
                    s.Add("Notes par seconde", Hero.FireRate, StatUnit.Number);
                    s.Add("Notes", Hero.Projectiles, StatUnit.Number);
                    // Ricochet bounces add on top of the note's own bounces for this hero; for the
                    // base hero they show as a separate row.
                    s.Add("Rebonds", Harmo.NoteBounces + (Has(Card.Ricochet) ? Synergy.RicochetBounces : 0), StatUnit.Number);
                }
                else if (ability == Ability.A)
                {
                    float buff = Has(Card.HarmAccord) ? Synergy.KitDamageBonus : 1f;
                    s.Add("Dégâts", Harmo.ChordDamage * buff * spell, StatUnit.Number);
                    s.Add("Soin", Harmo.ChordHeal * buff, StatUnit.Number);
                    s.Add("Portée", Sized(Harmo.ChordRange), StatUnit.Meters);
                    s.Add("Sur le temps", Harmo.PerfectBonus, StatUnit.Factor);
                }
                else if (ability == Ability.E)
                {
                    s.Add("Rayon de l'aura", AuraRadiusNow, StatUnit.Meters);
                    s.Add("Guerre : dégâts", Harmo.WarDamage, StatUnit.Bonus);
                    s.Add("Garde : armure", Harmo.GuardArmor, StatUnit.Number);
                    s.Add("Vent : vitesse", Harmo.WindSpeed, StatUnit.Bonus);
                }
                else
                {
                    s.Add("Dégâts", Harmo.CrescendoDamage * spell, StatUnit.Number);
                    // The per-Resonance value is the base share plus the Fortissimo share when
                    // HarmCrescendo is owned, then scaled by the spell factor.
                    s.Add("Par Résonance", (Harmo.CrescendoPerRes + (Has(Card.HarmCrescendo) ? Harmo.FortissimoPerRes : 0f)) * spell, StatUnit.Number);
                    s.Add("Soin des PV max", Harmo.CrescendoHeal, StatUnit.Percent);
                    s.Add("Rayon", Sized(Harmo.CrescendoRadius), StatUnit.Meters);
                }
                break;
            case HeroKind.Marionnettiste:
                if (ability == Ability.Tir)
                {
                    s.Add("Dégâts par coup", Hero.Damage * shot, StatUnit.Number);
                    s.Add("Coups par seconde", Hero.FireRate, StatUnit.Number);
                    s.Add("Portée des griffes", ClawReach, StatUnit.Meters);
                    // Thread damage scales with Hero.Damage relative to 13 and is multiplied by
                    // 60/15. With Damage 13 and spell 1: 5 × 1 × 1 × 4 = 20 per second.
                    s.Add("Fil : par seconde", 5f * (Hero.Damage / 13f) * spell * 60f / 15f, StatUnit.Number);
                }
                else if (ability == Ability.A)
                {
                    s.Add("Dégâts", 45f * (Has(Card.MarRappel) ? Synergy.KitDamageBonus : 1f) * spell, StatUnit.Number);
                    s.Add("Largeur", 1.6f, StatUnit.Meters);
                }
                else if (ability == Ability.E)
                {
                    s.Add("Dégâts par point", 30f * spell, StatUnit.Number);
                    s.Add("Rayon", Sized(2.5f), StatUnit.Meters);
                    s.Add("Charges", MaxChargesE, StatUnit.Number);
                }
                else
                {
                    s.Add("Durée", ult, StatUnit.Seconds);
                    s.Add("Dégâts du fil", 4f, StatUnit.Factor);
                    s.Add("Largeur du fil", 2f, StatUnit.Factor);
                    s.Add("Rappel : recharge", Seconds(60), StatUnit.Seconds);
                }
                break;
        }
        // Every non-Tir kit ability ends with its cooldown row, taken from the slot chosen above.
        if (ability != Ability.Tir) s.Add("Recharge", Seconds(SpellCooldownTotal(slot)), StatUnit.Seconds);
    }

    // La fiche d'une arme à son niveau actuel, multiplicateurs du build compris.
    public void FillWeaponSheet(int weapon, StatSheet s)
    {
        s.Clear();
        // WeaponLevel is 1-based here; subtracting one gives the index into the Arsenal per-level
        // tables.
        int level = WeaponLevel(weapon) - 1;
        // A weapon at level 0 leaves the sheet empty after Clear. CardLines relies on that to tell
        // a first pick from an upgrade.
        if (level < 0) return;
        // The Hit only describes the damage source so BuildMultiplier can return the build's
        // multiplier for this weapon. One value is then applied to every damage row below.
        Hit build = new() { Source = HitSource.Arme, Origin = DamageSources.OfWeapon(weapon) };
        float build_ = BuildMultiplier(build);
        switch (weapon)
        {
            case Weapons.Lames: // Lames
                // Couronne replaces the standard blade rows with a fixed hit rate and a ring
                // radius, with no blade count.
                if (Has(Card.Couronne))
                {
                    s.Add("Dégâts par coup", Arsenal.BladeDamage[level] * Arsenal.CrownDamageFactor * build_, StatUnit.Number);
                    s.Add("Coups par seconde", 2.5f, StatUnit.Number);
                    s.Add("Rayon de l'anneau", BladeOrbitNow, StatUnit.Meters);
                }
                else
                {
                    s.Add("Dégâts par coup", Arsenal.BladeDamage[level] * build_, StatUnit.Number);
                    s.Add("Lames", BladeCountNow, StatUnit.Number);
                    s.Add("Coups par seconde", 2f * BladeSpin, StatUnit.Number);
                    if (Has(Card.Valse)) s.Add("Critique", 1f, StatUnit.Percent);
                    else s.Add("Rayon de l'orbite", BladeOrbitNow, StatUnit.Meters);
                }
                break;
            case Weapons.Arc: // Arc
                s.Add("Dégâts par éclair", Arsenal.ArcDamage[level] * build_, StatUnit.Number);
                s.Add("Rebonds", Arsenal.ArcBounces[level], StatUnit.Number);
                // Hasted is applied to the cooldown ticks before the conversion to seconds.
                s.Add("Recharge", Seconds(Hasted(Arsenal.ArcCooldown[level])), StatUnit.Seconds);
                if (Has(Card.Jugement)) s.Add("Cumuls de Choc", 3f, StatUnit.Number);
                if (Has(Card.Colere)) s.Add("Explosion", Arsenal.ArcDamage[level] * Arsenal.WrathShare * build_, StatUnit.Number);
                break;
            case Weapons.Nova: // Nova
                s.Add("Dégâts", Arsenal.NovaDamage[level] * build_, StatUnit.Number);
                s.Add("Rayon", NovaRadiusNow, StatUnit.Meters);
                s.Add("Recharge", Seconds(Hasted(NovaCooldownNow)), StatUnit.Seconds);
                if (Has(Card.ZeroAbsolu)) s.Add("Gel", Seconds(Lasting(90)), StatUnit.Seconds);
                else if (Has(Card.Carapace)) s.Add("Bouclier", Hero.MaxHp * Arsenal.CarapaceShield, StatUnit.Number);
                else s.Add("Cumuls de Froid", Arsenal.NovaStacks[level], StatUnit.Number);
                break;
            case Weapons.Trainee: // Brasier
                s.Add("Dégâts par seconde", Arsenal.TrailDamage[level] * build_ * ZoneHitsPerSecond, StatUnit.Number);
                s.Add("Durée du feu", Seconds(Lasting(TrailTicksNow(level))), StatUnit.Seconds);
                // The width row doubles the sized radius, so it shows a full diameter.
                s.Add("Largeur", 2f * Sized(Arsenal.TrailRadius[level]), StatUnit.Meters);
                if (Has(Card.Sillage))
                {
                    s.Add("Sillage par seconde", Arsenal.TrailDamage[level] * Arsenal.WakeDamageFactor * build_ * ZoneHitsPerSecond, StatUnit.Number);
                    s.Add("Durée du sillage", Seconds(Lasting(Arsenal.WakeTicks)), StatUnit.Seconds);
                }
                else if (Has(Card.TerreBrulee)) s.Add("Cumuls de Brûlure", 2f, StatUnit.Number);
                else if (Has(Card.Phenix)) s.Add("Phénix : recharge", Seconds(Arsenal.PhoenixCooldown), StatUnit.Seconds);
                break;
            case Weapons.Missiles: // Missiles
                s.Add("Dégâts par missile", Arsenal.MissileDamage[level] * build_, StatUnit.Number);
                s.Add("Missiles", MissileSalvoNow, StatUnit.Number);
                s.Add("Recharge", Seconds(Hasted(MissileCooldownNow)), StatUnit.Seconds);
                s.Add("Rayon d'explosion", Sized(Arsenal.MissileBlast), StatUnit.Meters);
                if (Has(Card.Essaim)) s.Add("Explosions par missile", 2f, StatUnit.Number);
                break;
            case Weapons.Drone: // Drone
                s.Add("Dégâts par tir", Arsenal.DroneDamage[level] * AngelFactor * build_, StatUnit.Number);
                // Shots per second = 60 / interval × DroneRateNow. An interval of 30 at rate 1
                // gives 2.
                s.Add("Tirs par seconde", 60f / Arsenal.DroneInterval[level] * DroneRateNow, StatUnit.Number);
                s.Add("Drones", DroneCountNow, StatUnit.Number);
                if (Has(Card.Prospecteur)) s.Add("XP des victimes", Arsenal.ProspectorXp, StatUnit.Factor);
                else if (Has(Card.Ange)) s.Add("Soin par coup", Hero.MaxHp * Arsenal.AngelHeal, StatUnit.Number);
                else s.Add("Ennemis traversés", Arsenal.DronePierce[level], StatUnit.Number);
                break;
            case Weapons.Chakram: // Disque
                s.Add("Dégâts par passage", Arsenal.DiscDamage[level] * build_, StatUnit.Number);
                s.Add("Portée", Arsenal.DiscRange[level], StatUnit.Meters);
                s.Add("Largeur", 2f * DiscRadiusNow, StatUnit.Meters);
                // With Moulinet the cooldown row is replaced by a disc speed factor.
                if (!Has(Card.Moulinet)) s.Add("Recharge", Seconds(Hasted(Arsenal.DiscCooldown[level])), StatUnit.Seconds);
                else s.Add("Vitesse du disque", Arsenal.MoulinetSpeed, StatUnit.Factor);
                if (Has(Card.Jumeaux)) s.Add("Disques", 2f, StatUnit.Number);
                if (Has(Card.Guillotine)) s.Add("Critique", 1f, StatUnit.Percent);
                break;
            case Weapons.Epines: // Barrière
                // Armor, including the aura's armor, joins the damage only with Herisson;
                // otherwise it adds 0.
                float amor = Has(Card.Herisson) ? Hero.Armor + AuraArmorNow : 0f;
                // Example: share 0.02, 200 max HP, no Herisson, build 1 gives (4 + 0) × 1 × 2 = 8
                // per second.
                s.Add("Dégâts par seconde", (Arsenal.ThornShare[level] * Hero.MaxHp + amor) * build_ * 2f, StatUnit.Number);
                s.Add("Rayon", ThornRadiusNow, StatUnit.Meters);
                if (Has(Card.Bastion)) s.Add("Salve au contact", Arsenal.BastionShare * Hero.MaxHp * build_, StatUnit.Number);
                if (Has(Card.Ronces)) s.Add("Soin par ennemi", Arsenal.BrambleHeal, StatUnit.Number);
                break;
        }
    }

    // Qui parle : l'arme pour les armes et évolutions, le sort pour ses améliorations,
    // sinon le héros.
    private void FillSubject(CardDef def, StatSheet s)
    {
        // Weapon and Evolution cards show their weapon's sheet. The three ability families show
        // the ability sheet. Every other family shows the hero sheet.
        switch (def.Family)
        {
            case CardFamily.Weapon: case CardFamily.Evolution:
                FillWeaponSheet(def.Weapon, s);
                break;
            case CardFamily.SpellUpgrade: case CardFamily.Mutation: case CardFamily.Technique:
                FillAbilitySheet(def.Ability, s);
                break;
            default:
                FillHeroSheet(s);
                break;
        }
    }

    // Les chiffres propres à une carte, ajoutés sous la fiche de son sujet.
    private void AddCardFacts(int card, StatSheet s)
    {
        // Rows are appended after the subject rows already in the sheet. A card not listed here
        // adds nothing.
        if (card == Card.Conducteur)
        {
            s.Add("Arc : part du coup", Synergy.ConductorShare, StatUnit.Percent);
            s.Add("Arc : cibles", 3f, StatUnit.Number);
        }
        else if (card == Card.Echo)
            s.Add("Second lancer", Synergy.EchoShare, StatUnit.Percent);
        else if (card == Card.ProtocoleEssaim)
            s.Add("Dégâts ajoutés par coup", Synergy.SwarmShare * Hero.Damage * SheetFactor(HitSource.Tir), StatUnit.Number);
        else if (card == Card.ReactionEnChaine)
        {
            s.Add("Part des PV max", Synergy.ChainBlastShare, StatUnit.Percent);
            s.Add("Rayon", Sized(Synergy.ChainBlastRadius), StatUnit.Meters);
        }
        else if (card == Card.SecondSouffle)
        {
            s.Add("Durée", Seconds(Synergy.SecondWindTicks), StatUnit.Seconds);
            s.Add("Recharge", Seconds(Synergy.SecondWindCooldownTicks), StatUnit.Seconds);
        }
        else if (card == Card.Collecteur)
        {
            s.Add("Dégâts par gemme", Synergy.CollectorPerGem, StatUnit.Bonus);
            s.Add("Durée", Seconds(Synergy.CollectorTicks), StatUnit.Seconds);
            s.Add("Cumul maximal", 0.29999998f, StatUnit.Bonus);
        }
        else if (card == Card.CryoMunitions)
        {
            s.Add("Un tir sur", 3f, StatUnit.Number);
            s.Add("Cumuls de Froid", 2f, StatUnit.Number);
        }
        else if (card == Card.BallesTracantes)
        {
            s.Add("Brûlure par tir perçant", 1f, StatUnit.Number);
            s.Add("Durée de la Brûlure", Seconds(180), StatUnit.Seconds);
        }
        else if (card == Card.Tempo)
            s.Add("Critiques garantis", 3f, StatUnit.Number);
        else if (card == Card.Flux)
        {
            s.Add("Cadence par sort", Synergy.FluxFireRate, StatUnit.Bonus);
            s.Add("Cumul maximal", 0.35999998f, StatUnit.Bonus);
            s.Add("Durée", Seconds(Synergy.FluxTicks), StatUnit.Seconds);
        }
        else if (card == Card.Recyclage)
        {
            s.Add("Ennemis à tuer", 25f, StatUnit.Number);
            s.Add("Recharge rendue", Seconds(Synergy.RecycleRefundTicks), StatUnit.Seconds);
        }
        else if (card == Card.Surcadence)
            s.Add("Armes pendant R", 0.29999995f, StatUnit.Bonus);
        else if (card == Card.Prisme)
            s.Add("Réactions déclenchées", 3f, StatUnit.Number);
        else if (card == Card.EpinesVives)
        {
            s.Add("Choc par épine", 1f, StatUnit.Number);
            s.Add("Dégâts subis par Choc", 0.03f, StatUnit.Bonus);
        }
        else if (card == Card.Colosse)
            s.Add("Dégâts par 10 PV max", Synergy.ColossusPerStep, StatUnit.Bonus);
        else if (card == Card.FusionRafale)
        {
            s.Add("Cadence par critique", 0.03f, StatUnit.Bonus);
            s.Add("Cumul maximal", 0.45f, StatUnit.Bonus);
            s.Add("Durée", Seconds(180), StatUnit.Seconds);
        }
        else if (card == Card.FusionExecution)
            s.Add("Achève sous", 0.12f, StatUnit.Percent);
        else if (card == Card.FusionSablier)
            s.Add("Sorts sans recharge", 0.33333334f, StatUnit.Percent);
        else if (card == Card.FusionLitanie)
        {
            s.Add("Sorts par lancer", 0.12f, StatUnit.Bonus);
            s.Add("Cumul maximal", 0.59999996f, StatUnit.Bonus);
            s.Add("Durée", Seconds(300), StatUnit.Seconds);
        }
        else if (card == Card.FusionHorlogerie)
            s.Add("Armes et invocations", 0.35000002f, StatUnit.Bonus);
        else if (card == Card.FusionMoisson)
            s.Add("Gemmes par salve", 40f, StatUnit.Number);
        else if (card == Card.FusionJade)
        {
            s.Add("Soins", 2f, StatUnit.Factor);
            s.Add("Bouclier maximal", Hero.MaxHp * 0.3f, StatUnit.Number);
        }
        else if (card == Card.FusionBelier)
        {
            s.Add("Dégâts au contact", 20f + Hero.Armor, StatUnit.Number);
            s.Add("Recul", 2f, StatUnit.Meters);
            s.Add("Contact reçu", -0.5f, StatUnit.Bonus);
        }
        else if (card == Card.TechTourelle)
        {
            s.Add("Tourelle : durée", Seconds(Lasting(480)), StatUnit.Seconds);
            s.Add("Tirs par seconde", Hero.FireRate, StatUnit.Number);
        }
        else if (card == Card.TechMire)
            s.Add("Recharge par critique", -Seconds(30), StatUnit.Seconds);
        else if (card == Card.TechFenteChaine)
            s.Add("Fentes à la suite", 3f, StatUnit.Number);
        else if (card == Card.TechCyclone)
        {
            s.Add("Aspiration", Sized(5f), StatUnit.Meters);
            s.Add("Soin par ennemi", 1f, StatUnit.Number);
        }
        else if (card == Card.TechMeteores)
        {
            s.Add("Météores", 3f, StatUnit.Number);
            // Spell-based fact rows use SheetFactor(HitSource.Sort), so they include the build's
            // spell scaling at preview time.
            s.Add("Dégâts chacun", 51.000004f * SheetFactor(HitSource.Sort), StatUnit.Number);
        }
        else if (card == Card.TechRetour)
            s.Add("Délai du retour", Seconds(180), StatUnit.Seconds);
        else if (card == Card.TechKamikaze)
        {
            s.Add("Explosion : dégâts", 50f * SheetFactor(HitSource.Sort), StatUnit.Number);
            s.Add("Explosion : rayon", Sized(2.5f), StatUnit.Meters);
            s.Add("Repos", Seconds(120), StatUnit.Seconds);
        }
        else if (card == Card.TechLien)
        {
            s.Add("Morsures", 2f, StatUnit.Factor);
            s.Add("Soin par morsure", 1f, StatUnit.Number);
        }
        else if (card == Card.TechSuspendu)
            s.Add("Pause en bout", Seconds(48), StatUnit.Seconds);
        else if (card == Card.TechErrante)
            s.Add("Vitesse", 4f, StatUnit.Speed);
        else if (card == Card.TechParfaite)
        {
            s.Add("Sceau", Callig.PerfectBonus, StatUnit.Factor);
            s.Add("Écart maximal", Seconds(Callig.PerfectGapTicks), StatUnit.Seconds);
        }
        else if (card == Card.TechCanon)
        {
            s.Add("Reprises", 2f, StatUnit.Number);
            s.Add("Part de l'accord", Harmo.CanonShare, StatUnit.Percent);
        }
        else if (card == Card.TechChoeur)
            s.Add("Hymnes actifs", 2f, StatUnit.Number);
        else if (card == Card.TechExplosif)
        {
            s.Add("Explosion : dégâts", 60f * SheetFactor(HitSource.Sort), StatUnit.Number);
            s.Add("Explosion : rayon", Sized(3f), StatUnit.Meters);
        }
        else if (card == Card.TechCroises)
            s.Add("Fil croisé : durée", Seconds(Lasting(240)), StatUnit.Seconds);
    }

    // Les lignes d'une carte : la fiche de son sujet avant et après la carte, plus ses
    // chiffres propres. Les lignes nouvelles ou changées d'abord, au plus quatre ; les
    // lignes inchangées ne comblent les places libres que pour les armes et les sorts.
    public int CardLines(int card, CardLine[] lines)
    {
        // Cards.All is indexed directly by the card number.
        CardDef def = Cards.All[card];
        StatSheet before = _sheetBefore;
        StatSheet after = _sheetAfter;
        // The "before" sheet is filled outside the preview, so it shows the current stats.
        FillSubject(def, before);
        // The after sheet and the card's own facts are both filled between BeginPreview and
        // EndPreview, so each reads stats as if the card were taken. EndPreview must run last, or
        // later reads would still see the preview.
        BeginPreview(card);
        FillSubject(def, after);
        AddCardFacts(card, after);
        EndPreview();

        // An empty "before" sheet, as for a weapon not yet owned, marks every row Same, since no
        // comparison is possible. Weapon cards then show their first rows as plain values.
        bool noBefore = before.Count == 0;
        // Only these four families let unchanged rows fill free slots. Other families show changed
        // and new rows only.
        bool showSame = def.Family == CardFamily.Weapon || def.Family == CardFamily.Evolution
            || def.Family == CardFamily.SpellUpgrade || def.Family == CardFamily.Mutation;
        int max = Math.Min(lines.Length, 4);
        int changed = 0;
        for (int i = 0; i < after.Count; i++)
        {
            // Rows are matched by label, not by position. A label missing from "before" gives a
            // negative index and marks the row New.
            int found = before.Find(after.Rows[i].Label);
            // The scratch arrays are indexed by "after" row, so they must be at least as long as
            // the longest sheet.
            _lineBefore[i] = found;
            _lineKinds[i] = noBefore ? LineKind.Same
                : found < 0 ? LineKind.New
                : before.Text(found) != after.Text(i) ? LineKind.Changed
                : LineKind.Same;
            if (_lineKinds[i] != LineKind.Same) changed++;
        }

        // Unchanged rows get only the slots that changed rows leave. With four slots and one
        // change, up to three Same rows appear.
        int sameLeft = showSame ? Math.Max(0, max - changed) : 0;
        int count = 0;
        // Rows are written in sheet order, not sorted by kind. Same rows beyond the budget are
        // skipped. If more than four rows changed, the later ones are dropped once count reaches
        // max.
        for (int i = 0; i < after.Count && count < max; i++)
        {
            LineKind kind = _lineKinds[i];
            if (kind == LineKind.Same)
            {
                if (sameLeft == 0) continue;
                sameLeft--;
            }
            lines[count].Label = after.Rows[i].Label;
            lines[count].After = after.Text(i);
            // Only Changed rows carry an old value. New and Same rows leave Before null.
            lines[count].Before = kind == LineKind.Changed ? before.Text(_lineBefore[i]) : null;
            lines[count].Kind = kind;
            count++;
        }
        // Returns how many entries were written. Entries past that count keep whatever they held
        // before.
        return count;
    }
}
