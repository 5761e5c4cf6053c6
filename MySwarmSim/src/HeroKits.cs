/*
 * Builds the eight hero menu cards and answers per-hero lookups for base stats, spell cooldowns,
 * ultimate duration and spell range. The card texts are put together once, in the static
 * constructor, from the Spells, Callig and Harmo constants, mixed with literal figures. The small
 * N, S, P and Deg helpers turn those figures into display strings. Of finds a card by the position
 * of its kind in All. Stats, Cooldown, UltTicks and CastRange each switch on the kind; a kind with
 * no branch falls back to HeroStats defaults or to the Tireuse values in Spells.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim
{
    /// <summary>
    /// Numéros de départ des huit héros, recopiés de <c>src/sim/heros.ts</c>.
    ///
    /// La difficulté affichée sert au menu : un débutant commence par les héros
    /// qui ne demandent pas de placer leurs sorts, les deux autres sont des
    /// combos (Calligraphe) et de l'anticipation (Harmoniste).
    /// </summary>
    public static class HeroKits
    {
        /// <summary>
        /// Matches the eight cards built into All and the eight rows of HeroLevels.ByHero. Adding a
        /// hero means growing both tables together with this value.
        /// </summary>
        public const int Count = 8;

        /// <summary>Héros dont le kit réagit en jeu.</summary>
        public const int Modeled = 8;

        /// <summary>Fiches affichées par le menu.</summary>
        public static readonly HeroInfo[] All;

        // Nombres affichés sans décimales parasites.
        private static string N(float v) => StatText.Number(v);
        /// <summary>
        /// Converts ticks to seconds at 60 ticks per second, so 300 ticks gives 5 and BeatTicks 45
        /// gives 0.75. Dividing by 60f keeps the fraction; integer division would turn 45 into 0.
        /// </summary>
        private static string S(int ticks) => StatText.Number(ticks / 60f);
        /// <summary>
        /// Turns a share into a percentage before formatting, so GrenadeSlow 0.4 becomes 40 and
        /// InkBonus 0.25 becomes 25. It also passes 1 as StatText.Number's second argument, which N
        /// does not.
        /// </summary>
        private static string P(float share) => StatText.Number(share * 100, 1);
        /// <summary>
        /// Turns a half-angle in radians into the full arc in degrees, with 0.017453292 standing
        /// for π/180. For example, the Sabreur's 1.134464 is about 65° on each side, so the card
        /// shows 130. It passes 0 as the second argument.
        /// </summary>
        private static string Deg(float halfAngle)
            => StatText.Number(2 * halfAngle / 0.017453292f, 0);

        /// <summary>Textes affichés au menu.</summary>
        static HeroKits()
        {
            // The static constructor fills All once, before any HeroKits member is first used, so
            // every text is fixed from then on. Because Of indexes this array by the numeric value
            // of HeroKind, each card must sit at its kind's position. Reordering the entries would
            // show the wrong card for a kind.
            All = new[]
            {
                new HeroInfo
                {
                    // Each spell text reads the Spells constants, so changing a Spells value
                    // updates the card. For example, GrenadeSlowTicks 120 goes through S and shows
                    // 2 s, and OverdriveSpeed 1.2 minus 1 goes through P as a share of about 0.2.
                    // The basic-attack figures 10, 2.5 and 14 are literals, and Stats has no
                    // Tireuse case, so those figures and the in-game values only match if edited
                    // together by hand.
                    Kind = HeroKind.Tireuse, Id = "tireuse", Name = "La Tireuse",
                    Role = "Tir à distance", Difficulty = 1,
                    Style = "Garde ses distances et arrose la horde à l'arbalète.",
                    AbilityNames = new[] { "Carreaux", "Tir perforant", "Grenade", "Surrégime" },
                    AbilityTexts = new[]
                    {
                        "Tire vers le curseur : " + N(10f) + " dégâts, "
                            + N(2.5f) + " tirs par seconde, portée "
                            + N(14f) + " m.",
                        "Ligne de " + N(Spells.LineLength) + " m sur "
                            + N(Spells.LineWidth) + " m vers le curseur, "
                            + N(Spells.LineDamage) + " dégâts, traverse tout.",
                        "Explose au curseur (" + N(Spells.GrenadeRange) + " m au plus) : "
                            + N(Spells.GrenadeDamage) + " dégâts sur "
                            + N(Spells.GrenadeRadius) + " m, ralentit de "
                            + P(Spells.GrenadeSlow) + " % pendant "
                            + S(Spells.GrenadeSlowTicks) + " s.",
                        S(Spells.OverdriveTicks) + " s : cadence x"
                            + N(Spells.OverdriveFireRate) + ", tirs qui percent "
                            + Spells.OverdrivePierce + " ennemis, vitesse +"
                            + P(Spells.OverdriveSpeed - 1) + " %.",
                    },
                },
                new HeroInfo
                {
                    Kind = HeroKind.Sabreur, Id = "sabreur", Name = "Le Sabreur",
                    Role = "Corps à corps", Difficulty = 2,
                    Style = "Plonge dans la horde, se soigne en frappant, encaisse.",
                    AbilityNames = new[] { "Taille", "Fente", "Tourbillon", "Lame céleste" },
                    AbilityTexts = new[]
                    {
                        "Arc de " + Deg(1.134464f) + "° sur " + N(3.2f)
                            + " m, " + N(14f) + " dégâts. Le 3e coup tourne "
                            + "autour de lui, x" + N(1.8f) + ". Soigne "
                            + N(0.5f) + " PV par ennemi touché ("
                            + 4 + " au plus) et " + P(0.035f)
                            + " % des dégâts.",
                        "Bond de " + N(7f)
                            + " m vers le curseur, " + N(40f) + " dégâts sur "
                            + N(2f) + " m de large. Invincible pendant le "
                            + "bond.",
                        "Tourne " + S(72) + " s : " + N(13f)
                            + " dégâts toutes les " + S(12) + " s sur "
                            + N(3.8000002f) + " m autour de lui.",
                        S(360) + " s : attaques x"
                            + N(1.25f) + " plus rapides, chaque coup lance une "
                            + "lame de " + N(11f) + " m à "
                            + P(1.2f) + " % des dégâts.",
                    },
                },
                new HeroInfo
                {
                    Kind = HeroKind.Astromancienne, Id = "astromancienne",
                    Name = "L'Astromancienne", Role = "Zones à distance", Difficulty = 2,
                    Style = "Fragile, place ses dégâts au curseur et se téléporte pour fuir.",
                    AbilityNames = new[] { "Étoiles", "Météore", "Pas astral", "Pluie d'étoiles" },
                    AbilityTexts = new[]
                    {
                        "Étoiles vers le curseur qui suivent un peu leur cible : "
                            + N(12f) + " dégâts sur " + N(1.6f)
                            + " m, " + N(1.6f) + " par seconde, portée "
                            + N(13f) + " m.",
                        "Tombe au curseur (" + N(12f) + " m au plus) après "
                            + S(40) + " s : "
                            + N(85f) + " dégâts sur "
                            + N(3.2f) + " m, repousse.",
                        "Téléportation de " + N(8f)
                            + " m au plus. Gerbe de " + N(2.6f)
                            + " m au départ : " + N(30f)
                            + " dégâts, ralentit de " + P(0.4f) + " %. "
                            + 2 + " charges.",
                        S(360) + " s : " + N(4f) + " étoiles par "
                            + "seconde sur les ennemis à " + N(6f)
                            + " m du curseur, " + N(30f) + " dégâts chacune.",
                    },
                },
                new HeroInfo
                {
                    Kind = HeroKind.Invocatrice, Id = "invocatrice", Name = "L'Invocatrice",
                    Role = "Invocations", Difficulty = 1,
                    Style = "Ses renards de papier chassent seuls : elle se place et soigne l'équipe.",
                    AbilityNames = new[] { "Renards de papier", "Ruée", "Sanctuaire", "Meute" },
                    AbilityTexts = new[]
                    {
                        3 + " renards chassent à " + N(9f)
                            + " m d'elle, près du curseur : " + N(8f)
                            + " dégâts par morsure, " + N(1f) + " morsure par "
                            + "seconde chacun.",
                        "Tous les renards foncent à travers le curseur ("
                            + N(9f) + " m au plus) : "
                            + N(30f) + " dégâts chacun.",
                        "Cercle de " + N(3.2f) + " m pendant "
                            + S(360) + " s : soigne "
                            + N(5f) + " PV par seconde, ralentit de "
                            + P(0.4f) + " %, "
                            + N(14f) + " dégâts par seconde.",
                        S(600) + " s : " + 4
                            + " renards de plus, morsures x" + N(1.3f) + ".",
                    },
                },
                new HeroInfo
                {
                    Kind = HeroKind.Danseur, Id = "danseur", Name = "Le Danseur de vent",
                    Role = "Mobilité", Difficulty = 3,
                    Style = "Toujours en mouvement : ses éventails reviennent et coupent deux fois.",
                    AbilityNames = new[] { "Éventails", "Pas du vent", "Tornade", "Danse des lames" },
                    AbilityTexts = new[]
                    {
                        "Éventail lancé à " + N(8f)
                            + " m qui revient : " + N(11f)
                            + " dégâts à l'aller et au retour, " + N(1.5f) + " lancer par "
                            + "seconde, traverse tout.",
                        "Glissade de " + N(7f) + " m, "
                            + N(35f) + " dégâts sur "
                            + N(1.6f) + " m de large. Invincible pendant la "
                            + "glissade.",
                        "Tornade de " + N(4f) + " m au curseur pendant "
                            + S(150) + " s : aspire, " + N(28f)
                            + " dégâts par seconde.",
                        S(360) + " s : vitesse x" + N(1.35f)
                            + ", deux éventails par lancer, une onde de "
                            + N(2.4f) + " m tous les " + N(2f)
                            + " m parcourus.",
                    },
                },
                new HeroInfo
                {
                    Kind = HeroKind.Calligraphe, Id = "calligraphe", Name = "La Calligraphe",
                    Role = "Combos de sorts", Difficulty = 3,
                    Style = "A et E inscrivent des signes, R scelle la paire : l'ordre des "
                        + "signes choisit le sort.",
                    AbilityNames = new[] { "Pinceau", "Trait", "Point", "Sceau" },
                    AbilityTexts = new[]
                    {
                        "Gouttes d'encre vers le curseur : " + N(Callig.Damage)
                            + " dégâts, " + N(Callig.Rate) + " par seconde, "
                            + N(Callig.Range) + " m. Chaque goutte pose une marque d'Encre ("
                            + Callig.InkMax + " au plus, " + S(Callig.InkTicks) + " s).",
                        "Ligne de " + N(Callig.TraitLength) + " m sur " + N(Callig.TraitWidth)
                            + " m, " + N(Callig.TraitDamage) + " dégâts. Inscrit un trait.",
                        "Tache de " + N(Callig.PointRadius) + " m au curseur, "
                            + N(Callig.PointDamage) + " dégâts, ralentit de "
                            + P(0.4f) + " %. Inscrit un point.",
                        "Consomme deux signes. Trait trait : Lame. Point point : Averse. "
                            + "Trait point : Tourbillon. Point trait : Rempart. +"
                            + P(Callig.InkBonus) + " % par marque d'Encre.",
                    },
                },
                new HeroInfo
                {
                    Kind = HeroKind.Harmoniste, Id = "harmoniste",
                    Name = "L'Harmoniste", Role = "Soutien", Difficulty = 3,
                    Style = "Un temps toutes les " + S(Harmo.BeatTicks) + " s : un sort lancé "
                        + "dans le temps est parfait et monte la Résonance.",
                    AbilityNames = new[] { "Notes", "Accord", "Hymne", "Crescendo" },
                    AbilityTexts = new[]
                    {
                        "Notes vers le curseur : " + N(Harmo.Damage) + " dégâts, "
                            + N(Harmo.Rate) + " par seconde, " + N(Harmo.Range)
                            + " m, rebondissent une fois.",
                        "Onde en cône de " + N(Harmo.ChordRange) + " m, " + N(Harmo.ChordDamage)
                            + " dégâts, repousse. Soigne " + N(Harmo.ChordHeal) + " PV à elle "
                            + "et aux alliés touchés. Parfait : x" + N(Harmo.PerfectBonus) + ".",
                        "Hymne suivant, aura de " + N(Harmo.AuraRadius) + " m. Guerre : +"
                            + P(Harmo.WarDamage) + " % dégâts. Garde : +"
                            + N(Harmo.GuardArmor) + " armure, " + N(Harmo.GuardRegen)
                            + " PV/s. Vent : +" + P(Harmo.WindSpeed) + " % vitesse. Parfait : "
                            + "double " + S(Harmo.DoubleTicks) + " s.",
                        "Onde de " + N(Harmo.CrescendoRadius) + " m : " + N(Harmo.CrescendoDamage)
                            + " dégâts +" + N(Harmo.CrescendoPerRes) + " par Résonance, qu'elle "
                            + "dépense. Soigne " + P(Harmo.CrescendoHeal) + " % des PV +"
                            + P(Harmo.CrescendoHealPerRes) + " % par Résonance et relève les "
                            + "alliés à terre dans l'onde.",
                    },
                },
                new HeroInfo
                {
                    Kind = HeroKind.Marionnettiste, Id = "marionnettiste",
                    Name = "Le Marionnettiste", Role = "Deux corps", Difficulty = 3,
                    Style = "Un pantin suit le curseur : le fil tendu entre eux coupe tout "
                        + "ce qui le traverse.",
                    AbilityNames = new[] { "Griffes", "Rappel", "Permutation", "Fils d'acier" },
                    AbilityTexts = new[]
                    {
                        "Le pantin suit le curseur (" + N(11f) + " m au plus) "
                            + "et frappe à " + N(1.7f) + " m : " + N(13f)
                            + " dégâts, " + N(1.6f) + " coup par seconde. Le fil "
                            + "inflige " + N(20f) + " dégâts par seconde.",
                        "Le pantin revient en " + S(15) + " s, "
                            + N(45f) + " dégâts sur " + N(1.6f)
                            + " m de large tout le long.",
                        "Échange de place avec le pantin : " + N(30f) + " dégâts sur "
                            + N(2.5f) + " m aux deux points, invincible "
                            + S(15) + " s.",
                        S(360) + " s : fil x" + N(4f)
                            + " plus fort et x" + N(2f)
                            + " plus large, pantin +" + P(0.5f)
                            + " % vitesse, Rappel rechargé en "
                            + S(60) + " s.",
                    },
                },
            };
        }

        /// <summary>
        /// Looks a card up by the kind's numeric value and clamps the index to the last entry. Any
        /// kind past the end of All therefore gets the final card. For example, a value of 9
        /// becomes Math.Min(9, 7) = 7.
        /// </summary>
        public static HeroInfo Of(HeroKind kind) => All[Math.Min((byte)kind, All.Length - 1)];

        /// <summary>Caractéristiques de départ. Le Danseur frappe léger et vite.</summary>
        public static HeroStats Stats(HeroKind kind)
        {
            // Each call starts from a fresh HeroStats, so a field a case leaves unset keeps
            // HeroStats' own starting value. Figures set for one kind never carry over into
            // another call.
            HeroStats s = new HeroStats();
            // There is no default label, so the Tireuse, and any kind without a case, gets the
            // untouched defaults. Each case sets only the fields that kind needs; for example, the
            // Sabreur and Marionnettiste cases set no projectile fields.
            switch (kind)
            {
                // Only this case sets Armor, so every other kind keeps the default armor. Damage
                // 14 and Range 3.2 repeat literals in the Sabreur card's Taille text. Changing one
                // place does not change the other.
                case HeroKind.Sabreur:
                    s.MaxHp = 150f;
                    s.Armor = 10f;
                    s.MoveSpeed = 6.2f;
                    s.Damage = 14f;
                    s.FireRate = 1.8f;
                    s.Range = 3.2f;
                    break;
                // Damage 12, FireRate 1.6 and Range 13 repeat the literals in the card's Étoiles
                // text, so both places must be edited together. The projectile speed, radius and
                // spread are set here only and appear on no card.
                case HeroKind.Astromancienne:
                    s.MaxHp = 85f;
                    s.MoveSpeed = 6f;
                    s.Damage = 12f;
                    s.FireRate = 1.6f;
                    s.Range = 13f;
                    s.ProjectileSpeed = 15f;
                    s.ProjectileRadius = 0.32f;
                    s.ShotSpread = 14f;
                    break;
                // Projectiles 3 matches the "3 renards" on the card. Damage 8 and FireRate 1 match
                // one 8-damage bite per second per fox. Range 9 matches the card's 9 m hunting
                // distance and the 9 m CastRange of A and E.
                case HeroKind.Invocatrice:
                    s.MaxHp = 100f;
                    s.MoveSpeed = 6.2f;
                    s.Damage = 8f;
                    s.FireRate = 1f;
                    s.Range = 9f;
                    s.Projectiles = 3;
                    break;
                // Only this case sets DashCooldownTicks: 480 ticks, which is 8 seconds at the 60
                // ticks per second that S assumes. Range 8 matches the fan's 8 m throw on the
                // card. The wide 0.5 projectile radius fits a fan that cuts through everything.
                case HeroKind.Danseur:
                    s.MaxHp = 100f;
                    s.MoveSpeed = 6.8f;
                    s.Damage = 11f;
                    s.FireRate = 1.5f;
                    s.Range = 8f;
                    s.ProjectileSpeed = 20f;
                    s.ProjectileRadius = 0.5f;
                    s.ShotSpread = 16f;
                    s.DashCooldownTicks = 480;
                    break;
                // Every value comes from Callig, and the Calligraphe card reads those same
                // constants. Stats and menu text therefore stay in step; for example, Damage 9 and
                // Rate 2.2 show on the Pinceau line.
                case HeroKind.Calligraphe:
                    s.MaxHp = Callig.MaxHp;
                    s.MoveSpeed = Callig.MoveSpeed;
                    s.Damage = Callig.Damage;
                    s.FireRate = Callig.Rate;
                    s.Range = Callig.Range;
                    s.ProjectileSpeed = Callig.DropSpeed;
                    s.ProjectileRadius = Callig.DropRadius;
                    s.ShotSpread = Callig.Spread;
                    break;
                // Every value comes from Harmo, which the Harmoniste card also reads. Changing
                // Harmo.Damage or Harmo.Rate updates both the stats and the Notes text.
                case HeroKind.Harmoniste:
                    s.MaxHp = Harmo.MaxHp;
                    s.MoveSpeed = Harmo.MoveSpeed;
                    s.Damage = Harmo.Damage;
                    s.FireRate = Harmo.Rate;
                    s.Range = Harmo.Range;
                    s.ProjectileSpeed = Harmo.NoteSpeed;
                    s.ProjectileRadius = Harmo.NoteRadius;
                    s.ShotSpread = Harmo.Spread;
                    break;
                // Range 1.7 is the puppet's striking reach from the card, not the 11 m it may move
                // toward the cursor. Damage 13 and FireRate 1.6 repeat the card's literals and
                // must be changed together with them.
                case HeroKind.Marionnettiste:
                    s.MaxHp = 100f;
                    s.MoveSpeed = 6f;
                    s.Damage = 13f;
                    s.FireRate = 1.6f;
                    s.Range = 1.7f;
                    break;
            }

            // The caller receives the stats for this single kind; no state is kept between calls.
            return s;
        }

        /// <summary>
        /// Recharge de départ de chaque sort, en ticks. La Tireuse garde les
        /// recharges de base de <see cref="Spells"/>.
        /// </summary>
        public static int Cooldown(HeroKind kind, int spell) => kind switch
        {
            HeroKind.Sabreur =>
                spell == Spells.A ? 360
                    : spell == Spells.E ? 540
                    : 3000,
            HeroKind.Astromancienne =>
                spell == Spells.A ? 420
                    : spell == Spells.E ? 480
                    : 3000,
            HeroKind.Invocatrice =>
                spell == Spells.A ? 360
                    : spell == Spells.E ? 840
                    : 3300,
            HeroKind.Danseur =>
                spell == Spells.A ? 300
                    : spell == Spells.E ? 660
                    : 3000,
            HeroKind.Calligraphe =>
                spell == Spells.A ? Callig.TraitCooldownTicks
                    : spell == Spells.E ? Callig.PointCooldownTicks
                    : Callig.SealCooldownTicks,
            HeroKind.Harmoniste =>
                spell == Spells.A ? Harmo.ChordCooldownTicks
                    : spell == Spells.E ? Harmo.HymnCooldownTicks
                    : Harmo.UltCooldownTicks,
            HeroKind.Marionnettiste =>
                spell == Spells.A ? 300
                    : spell == Spells.E ? 420
                    : 2700,
            _ => Spells.BaseCooldownTicks(spell),
        };

        /// <summary>Durée de l'Ult en ticks, 0 pour les héros dont le R ne dure pas.</summary>
        public static int UltTicks(HeroKind kind) => kind switch
        {
            HeroKind.Sabreur => 360,
            HeroKind.Astromancienne => 360,
            HeroKind.Invocatrice => 600,
            HeroKind.Danseur => 360,
            // La Calligraphe scelle et l'Harmoniste lance son Crescendo : rien ne dure.
            HeroKind.Calligraphe or HeroKind.Harmoniste => 0,
            HeroKind.Marionnettiste => 360,
            _ => Spells.OverdriveTicks,
        };

        /// <summary>
        /// Portée propre de chaque sort. <c>0</c> : le sort n'a pas de portée propre.
        /// </summary>
        public static float CastRange(HeroKind kind, int spell) => kind switch
        {
            HeroKind.Tireuse => spell switch
            {
                Spells.E => Spells.GrenadeRange,
                Spells.A => Spells.LineLength,
                _ => 0f,
            },
            HeroKind.Sabreur => spell == Spells.A ? 7f : 0f,
            HeroKind.Astromancienne => spell switch
            {
                Spells.E => 8f,
                Spells.A => 12f,
                _ => 0f,
            },
            // A et E de l'Invocatrice portent à 9 m.
            HeroKind.Invocatrice => spell switch
            {
                Spells.E => 9f,
                Spells.A => 9f,
                _ => 0f,
            },
            HeroKind.Danseur => spell switch
            {
                Spells.E => 10f,
                Spells.A => 7f,
                _ => 0f,
            },
            // Le Trait porte sa longueur, le Point et le Sceau la portée du Point.
            HeroKind.Calligraphe => spell switch
            {
                Spells.A => Callig.TraitLength,
                Spells.E or Spells.R => Callig.PointRange,
                _ => 0f,
            },
            _ => 0f,
        };
    }
}
