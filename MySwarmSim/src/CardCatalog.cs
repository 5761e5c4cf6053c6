using System;

namespace MySwarm.Sim
{
    /// <summary>The five paths of the heroes.</summary>
    public static class Paths
    {
        public const Tag Tireur = Tag.Projectile | Tag.Critique;
        public const Tag Arcaniste = Tag.Sort | Tag.Hate;
        public const Tag Ingenieur = Tag.Invocation | Tag.Arme;
        public const Tag Elementaire = Tag.Feu | Tag.Givre | Tag.Foudre;
        public const Tag Survivant = Tag.Pv | Tag.Armure;

        public const int CardsToFollow = 2;

        /// <summary>The paths in order.</summary>
        public static readonly Tag[] All = { Tireur, Arcaniste, Ingenieur, Elementaire, Survivant };
        /// <summary>
        /// Same order as All.
        /// </summary>
        public static readonly string[] Names = { "Tireur", "Arcaniste", "Ingénieur", "Élémentaire", "Survivant" };
    }

    /// <summary>A card in the pool.</summary>
    public sealed class CardDef
    {
        public string Id;
        public string Name;
        public string Text;

        /// <summary>
        /// Card text at level N, line N-1. One per level.
        /// If null, <c>Text</c> is used regardless of level.
        /// </summary>
        public string[] Levels;

        public CardFamily Family;
        public Rarity Rarity;

        public int MaxLevel;
        public Tag Tags;

        // Effect on up to two stats.
        public Stat StatA;
        public float ValueA;
        public bool HasA;
        public Stat StatB;
        public float ValueB;
        public bool HasB;

        /// <summary>Non-numeric effect.</summary>
        public Ability Ability;

        public bool Locked;

        public int UnlockLevel;

        public Requirement Needs;

        /// <summary>Hero bitmask (bit = <see cref="HeroKind"/>). 0 = all.</summary>
        public byte Heroes;

        public string[] Recipe;

        public Orientation Orient;
        public bool HasOrient;

        /// <summary>The hero can draw this card.</summary>
        public bool For(HeroKind kind)
        {
            // One bit per HeroKind value, so kind 2 tests 0b100. Kinds above 7 have no bit in the
            // byte and match only when the mask is 0.
            return Heroes == 0 || (Heroes & (1 << (byte)kind)) != 0;
        }

        /// <summary>Gives the first hero set in the mask, if any.</summary>
        public bool OnlyFor(out HeroKind kind)
        {
            // Fallback value, only meaningful when this returns true.
            kind = HeroKind.Tireuse;
            if (Heroes == 0) return false;
            // Scans the eight bits of the byte from lowest, so the lowest set hero wins.
            for (int i = 0; i < 8; i++)
            {
                if ((Heroes & (1 << i)) != 0) { kind = (HeroKind)i; return true; }
            }
            return false;
        }

        public int Weapon = -1;

        /// <summary>The card text at level <paramref name="level"/> (1-based).</summary>
        public string TextAt(int level)
        {
            if (Levels == null) return Text;
            return Levels[Math.Min(Math.Max(level, 1), Levels.Length) - 1];
        }
    }
}
