using System;

namespace MySwarm.Sim
{
    /// <summary>
    /// Niveaux du héros pendant la partie, recopiés de
    /// <c>src/sim/heroLevels.ts</c>.
    ///
    /// 200 points de combat pour le premier, puis 50 de plus chaque fois,
    /// jusqu'au dixième niveau.
    /// </summary>
    public static class HeroLevels
    {
        /// <summary>
        /// ToNext grows 200, 250 and on up to 600 from level 1 to 9, and is 0 at 10. Total(10) and
        /// MaxXp are therefore 1800 + 50 × 36 = 3600.
        /// </summary>
        public const int Max = 10;
        public const int FirstStep = 200;
        public const int StepGrowth = 50;

        /// Points de combat entre le niveau donné et le suivant.
        public static int ToNext(int level) => level >= Max
            ? 0
            : FirstStep + StepGrowth * (Math.Max(level, 1) - 1);

        /// Total à atteindre pour ce niveau, cumulé depuis zéro.
        public static int Total(int level)
        {
            int t = 0;
            // Sums the steps below min(level, Max): Total(1) = 0, Total(2) = 200, Total(3) = 450.
            // Levels above Max count as Max.
            for (int l = 1; l < Math.Min(level, Max); l++) t += ToNext(l);

            return t;
        }

        /// Niveau des points de combat engrangés.
        public static int LevelOf(int xp)
        {
            // Starts at 1, so zero or negative xp is level 1. 449 gives 2, 450 gives 3, and
            // anything from 3600 up gives 10.
            int l = 1;
            while (l < Max && xp >= Total(l + 1)) l++;

            return l;
        }

        public static int Clamp(int level) => level < 1 ? 1 : Math.Min(level, Max);

        // Une ligne par héros, recopiée de Skills.growthFor(). Le premier est le
        // gain commun à tous sur les dégâts, collé à chaque niveau ; les autres
        // sont les effets propres.

        private static readonly HeroGrowth Damage = new HeroGrowth(Stat.DamagePct, 0.02f, "dégâts", true);

        private static HeroGrowth Hp(float v) => new HeroGrowth(Stat.MaxHp, v, "PV", share: false);

        /// <summary>
        /// Damage must stay declared above this array, because static initializers run in text
        /// order and would otherwise put null in every row. Rows follow HeroKind values, like
        /// HeroKits.All.
        /// </summary>
        private static readonly HeroGrowth[][] ByHero =
        {
            new[] { Damage, Hp(3), new HeroGrowth(Stat.FireRatePct, 0.01f, "vitesse d'attaque", true) },
            new[] { Damage, Hp(5), new HeroGrowth(Stat.Armor, 1f, "armure", share: false) },
            new[] { Damage, Hp(3), new HeroGrowth(Stat.AreaPct, 0.01f, "taille des zones", true) },
            new[] { Damage, Hp(3), new HeroGrowth(Stat.DurationPct, 0.01f, "durée des effets", true) },
            new[] { Damage, Hp(3), new HeroGrowth(Stat.MoveSpeedPct, 0.01f, "vitesse", true) },
            new[] { Damage, Hp(3), new HeroGrowth(Stat.Haste, 1f, "hâte", share: false) },
            new[] { Damage, Hp(3), new HeroGrowth(Stat.Regen, 0.1f, "PV par seconde", share: false) },
            new[] { Damage, Hp(3), new HeroGrowth(Stat.FireRatePct, 0.01f, "vitesse d'attaque", true) },
        };

        /// <summary>
        /// A kind past the last row takes the last row.
        /// </summary>
        public static HeroGrowth[] Growth(HeroKind kind)
            => ByHero[Math.Min((byte)kind, ByHero.Length - 1)];

        /// Niveaux déjà passés : le premier n'est pas un gain, il est le point de départ.
        public static int Gained(int level) => Clamp(level) - 1;

        /// Cumule les gains d'un héros dans le tableau d'ajustements.
        public static void AddGrowth(HeroKind kind, int level, float[] bonus)
        {
            // Level 6 gains 5 levels, so Hp(3) adds 15 PV and Damage adds 0.10 to DamagePct; level
            // 1 or below adds nothing.
            int gained = Gained(level);
            if (gained == 0) return;

            HeroGrowth[] growth = Growth(kind);
            // This adds rather than sets, so calling it twice counts the gains twice. bonus must
            // be long enough for every Stat the rows use.
            for (int i = 0; i < growth.Length; i++)
                bonus[(int)growth[i].Stat] += growth[i].Value * gained;
        }

        /// Ce que chaque niveau de plus rapporte, pour le panneau du carnet.
        public static string GrowthText(HeroKind kind, int levels)
        {
            HeroGrowth[] growth = Growth(kind);
            System.Text.StringBuilder sb = new System.Text.StringBuilder(64);

            for (int i = 0; i < growth.Length; i++)
                sb.Append(i > 0 ? ", " : "").Append(growth[i].Text(levels));

            return sb.ToString();
        }

        // La capacité débloquée à ce niveau, propre à un seul héros, aux
        // niveaux 5 et 10.

        public static readonly int[] UnlockLevels = { 5, 10 };

        /// Cumul maximal.
        public static readonly int MaxXp = Total(Max);

        /// Index du catalogue de cartes, ou -1 s'il n'y en a pas à ce niveau.
        public static int CardAt(HeroKind kind, int level)
        {
            // Returns the first match in catalogue order. A card with Heroes == 0 is never
            // returned here.
            for (int i = 0; i < Cards.All.Length; i++)
            {
                CardDef d = Cards.All[i];
                if (d.UnlockLevel == level && d.Heroes != 0 && d.For(kind)) return i;
            }

            return -1;
        }

        /// Prochain niveau qui débloque une capacité, 0 s'il n'y en a plus.
        public static int NextUnlock(int level)
        {
            // UnlockLevels must stay ascending: level 4 gives 5, 5 gives 10, and 10 gives 0.
            for (int i = 0; i < UnlockLevels.Length; i++)
                if (UnlockLevels[i] > level) return UnlockLevels[i];

            return 0;
        }
    }
}
