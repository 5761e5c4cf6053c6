/*
 * Describes hits and how they are labelled. DamageSources places weapon ordinals in the
 * DamageSource byte range just after the fixed sources, maps them back, and resolves a display
 * name from the hero's kit, a weapon card or a fixed label. Hit bundles a damage amount with its
 * type, element, source, origin, crit mode and flags, and its four factories fix the source and
 * crit rule for each kind of hit. HitData packs crit, element and status into one int for events.
 * BonusRules gives bonus factors and durations in ticks, and Member holds one player's picks,
 * counters, per-weapon state and damage tallies in fixed-size arrays.
 */
using MySwarm.Core;

namespace MySwarm.Sim
{
    /// <summary>
    /// L'origine d'un dégât. Les armes sont des ordinaux, à la suite des sources fixes.
    /// </summary>
    public static class DamageSources
    {
        /// <summary>
        /// Weapon ordinal w is stored as the byte value 5 + w, so weapon 0 becomes 5 and weapon 3
        /// becomes 8.
        /// </summary>
        private const int FirstWeaponSource = 5;

        public static DamageSource OfWeapon(int weapon) { return (DamageSource)(byte)(FirstWeaponSource + weapon); }

        public static int WeaponOf(DamageSource source)
        {
            // This reverses OfWeapon: the value 8 gives 8 - 5 = 3. Any result below 0 or at or
            // above Weapons.Count gives -1, which is how Name tells a weapon apart from a fixed
            // source.
            int weapon = (byte)source - FirstWeaponSource;
            return weapon < 0 || weapon >= Weapons.Count ? -1 : weapon;
        }

        public static string Name(DamageSource source, HeroKind kind)
        {
            // Only the four ability sources read the kit, at AbilityNames indices 0 to 3, so every
            // kit needs at least four names. Every other source falls through to the kit-free
            // overload.
            HeroInfo kit = HeroKits.Of(kind);
            switch (source)
            {
                // Les libellés du kit du héros.
                case DamageSource.Tir: return kit.AbilityNames[0];
                case DamageSource.SortA: return kit.AbilityNames[1];
                case DamageSource.SortE: return kit.AbilityNames[2];
                case DamageSource.SortR: return kit.AbilityNames[3];
                default: return Name(source);
            }
        }

        public static string Name(DamageSource source)
        {
            int weapon = WeaponOf(source);
            // The weapon check runs before the switch. Any value in the weapon range resolves to
            // its card's name through the Card.Weapon table, and never to a fixed label.
            if (weapon >= 0) return Cards.All[Card.Weapon[weapon]].Name;
            switch (source)
            {
                case DamageSource.Tir: return "Tir";
                case DamageSource.SortA: return "Tir perforant";
                case DamageSource.SortE: return "Grenade";
                case DamageSource.Dash: return "Onde de choc";
                case DamageSource.Brulure: return "Brûlure";
                case DamageSource.Reaction: return "Réactions";
                case DamageSource.Conducteur: return "Conducteur";
                case DamageSource.ReactionEnChaine: return "Réaction en chaîne";
                case DamageSource.SortR: return "Ultime";
                case DamageSource.Fil: return "Fil";
                case DamageSource.Tourelle: return "Tourelle";
                case DamageSource.Belier: return "Bélier";
                // None and any unlisted value yield an empty label.
                default: return "";
            }
        }
    }

    /// <summary>
    /// Un coup : son type, son élément, sa source et son origine.
    /// </summary>
    public struct Hit
    {
        public float Base;
        public DamageType Type;
        public Element Element;
        public HitSource Source;
        /// <summary>
        /// Shot sets Tir. Weapon derives the origin from its ordinal only when the ordinal is 0 or
        /// more and otherwise leaves None. Spell and Effect take the origin the caller passes.
        /// </summary>
        public DamageSource Origin;
        /// <summary>
        /// Shot and Spell roll for crits, Weapon defaults to Never unless the caller passes a mode,
        /// and Effect always uses Never.
        /// </summary>
        public CritMode Crit;
        /// <summary>
        /// The factories cast an int stack count into this byte, so only its low 8 bits are kept.
        /// </summary>
        public byte Stacks;
        /// <summary>
        /// Only the Effect factory sets Raw and Inert. The other factories leave both false.
        /// </summary>
        public bool Raw;
        public bool Inert;
        /// <summary>Recul, en unités.</summary>
        public float Knockback;

        /// <summary>Un tir de base.</summary>
        public static Hit Shot(float damage) => new Hit
        {
            Base = damage, Type = DamageType.Projectile, Source = HitSource.Tir, Origin = DamageSource.Tir, Crit = CritMode.Roll,
        };

        /// <summary>Un coup de sort.</summary>
        public static Hit Spell(float damage, DamageType type, Element element = Element.None,
            int stacks = 0, DamageSource origin = DamageSource.None) => new Hit
        {
            Base = damage, Type = type, Element = element, Source = HitSource.Sort, Origin = origin, Crit = CritMode.Roll, Stacks = (byte)stacks,
        };

        /// <summary>
        /// Un COUP D'ARME. L'ordinal <paramref name="weapon"/> ne sert qu'à l'origine.
        /// </summary>
        public static Hit Weapon(float damage, DamageType type, Element element = Element.None,
            int stacks = 0, CritMode crit = CritMode.Never, int weapon = -1) => new Hit
        {
            Base = damage, Type = type, Element = element, Source = HitSource.Arme, Crit = crit, Stacks = (byte)stacks,
            Origin = weapon >= 0 ? DamageSources.OfWeapon(weapon) : DamageSource.None,
        };

        /// <summary>
        /// Un effet dérivé : brut, inerte, sans critique.
        /// </summary>
        public static Hit Effect(float damage, DamageType type, Element element = Element.None,
            int stacks = 0, DamageSource origin = DamageSource.None) => new Hit
        {
            Base = damage, Type = type, Element = element, Source = HitSource.Effet, Origin = origin,
            Crit = CritMode.Never, Stacks = (byte)stacks, Raw = true, Inert = true,
        };
    }

    /// <summary>
    /// Valeur compacte d'un coup, pour les événements : critique, élément et statut.
    /// </summary>
    public static class HitData
    {
        /// <summary>
        /// Bit layout: bit 0 is crit, the element value is shifted left by one, and bit 3 (value 8)
        /// is status.
        /// </summary>
        public const int Crit = 1;
        public const int Status = 8;

        public static int Pack(bool crit, Element element, bool status)
        {
            // Example: a crit with element value 2 and status set packs to 1 | (2 << 1) | 8 = 1 |
            // 4 | 8 = 13.
            return (crit ? Crit : 0) | ((byte)element << 1) | (status ? Status : 0);
        }

        public static Element ElementOf(int data)
        {
            // Only bits 1 and 2 are read back, so element values 0 to 3 round-trip. For example,
            // (13 >> 1) & 3 = 6 & 3 = 2.
            return (Element)(byte)((data >> 1) & 3);
        }
    }

    public static class BonusRules
    {
        public const int Count = 4;
        public const float SpeedFactor = 1.5f;
        public const float RageFactor = 2f;
        /// <summary>
        /// The second counts in these comments imply 60 ticks per second: 900 ticks is 15 s, 600 is
        /// 10 s and 1800 is 30 s.
        /// </summary>
        public const int SpeedTicks = 900;    // 15 s
        public const int ShieldTicks = 600;   // 10 s
        public const int RageTicks = 1800;    // 30 s
        public static int DurationTicks(BonusKind kind)
        {
            switch (kind)
            {
                case BonusKind.Vitesse: return SpeedTicks;
                case BonusKind.Invincible: return ShieldTicks;
                case BonusKind.Rage: return RageTicks;
                // Any kind without a listed duration gets 0 ticks.
                default: return 0;
            }
        }
    }

    /// <summary>Marque un champ hors de l'état simulé.</summary>
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class TransientAttribute : System.Attribute
    {
    }

    /// <summary>L'état propre à UN joueur : ses choix, ses compteurs.</summary>
    public sealed class Member
    {
        public readonly int Index;
        /// <summary>Choix de départ fixé hors du moteur.</summary>
        [Transient] public readonly HeroSetup Setup;
        public readonly HeroStats BaseHero;

        public Member(int index, HeroSetup setup, HeroStats baseHero)
        {
            Index = index;
            // Setup must be defaulted before BaseHero is computed, because the fallback stats are
            // looked up from Setup.Kind.
            Setup = setup ?? new HeroSetup();
            BaseHero = baseHero ?? HeroKits.Stats(Setup.Kind);
        }

        /// <summary>État du héros (positions, PV, cooldowns, durées de buffs).</summary>
        public PlayerState Player;

        public readonly HeroStats Hero = new HeroStats();
        /// <summary>
        /// CardLevel, Unlocked and Banished each hold one slot per entry of Cards.All and are
        /// indexed by a card's position there.
        /// </summary>
        public readonly int[] CardLevel = new int[Cards.All.Length];
        public readonly float[] Bonus = new float[16];
        public readonly bool[] Unlocked = new bool[Cards.All.Length];
        public Tag BuildTags;
        public int PassiveCount, WeaponCount, SpellCardCount;
        /// <summary>
        /// Only the first OfferCount entries of Offer are live. World treats any nonzero OfferCount
        /// as an open choice and freezes the match until it is resolved.
        /// </summary>
        public readonly int[] Offer = new int[World.MaxOfferSize];
        public int OfferCount;
        public OfferKind OfferSource;
        public int DrawsWithoutRare;
        public int DrawsBeforeOffer;
        public readonly bool[] Banished = new bool[Cards.All.Length];
        public readonly int[] Skip = new int[World.MaxOfferSize];
        public int RerollsLeft, BanishesLeft, RevivesLeft, SkipCount;

        [Transient] public readonly HeroStats HeroBefore = new HeroStats();
        [Transient] public int PassivesBefore, WeaponsBefore, SpellCardsBefore;
        [Transient] public Tag TagsBefore;
        [Transient] public int PreviewCard = -1;

        // Timers par arme de l'arsenal fixé par le choix de départ.
        public readonly float[] WeaponTimer = new float[Weapons.Count];
        /// <summary>
        /// This and the other arrays sized by World.MaxEnemies use the same enemy slot index as the
        /// World's enemy arrays.
        /// </summary>
        public readonly int[] EnemyBladeTick = new int[World.MaxEnemies];
        public float BladeAngle;
        public float TrailDistance;
        public Vec2 TrailFrom;
        public readonly int[] EnemyZoneTick = new int[World.MaxEnemies];
        public readonly float[] MissileX = new float[World.MaxMissiles];
        public readonly float[] MissileY = new float[World.MaxMissiles];
        public readonly float[] MissilePrevX = new float[World.MaxMissiles];
        public readonly float[] MissilePrevY = new float[World.MaxMissiles];
        public readonly float[] MissileDirX = new float[World.MaxMissiles];
        public readonly float[] MissileDirY = new float[World.MaxMissiles];
        public readonly uint[] MissileTarget = new uint[World.MaxMissiles];
        public readonly int[] MissileLife = new int[World.MaxMissiles];
        /// <summary>
        /// Only the first MissileCount entries of the missile arrays are live. The world hash mixes
        /// just those, but it mixes every drone and disc slot whatever its state.
        /// </summary>
        public int MissileCount;
        public float DronePhase;
        public readonly float[] DroneX = new float[World.MaxDrones];
        public readonly float[] DroneY = new float[World.MaxDrones];
        public readonly float[] DronePrevX = new float[World.MaxDrones];
        public readonly float[] DronePrevY = new float[World.MaxDrones];
        public readonly float[] DroneAimX = new float[World.MaxDrones];
        public readonly float[] DroneAimY = new float[World.MaxDrones];
        public readonly float[] DroneTimer = new float[World.MaxDrones];
        public readonly bool[] DiscActive = new bool[World.MaxDiscs];
        public readonly float[] DiscX = new float[World.MaxDiscs];
        public readonly float[] DiscY = new float[World.MaxDiscs];
        public readonly float[] DiscPrevX = new float[World.MaxDiscs];
        public readonly float[] DiscPrevY = new float[World.MaxDiscs];
        public readonly bool[] DiscReturning = new bool[World.MaxDiscs];
        public readonly float[] DiscDirX = new float[World.MaxDiscs];
        public readonly float[] DiscDirY = new float[World.MaxDiscs];
        public readonly float[] DiscTravel = new float[World.MaxDiscs];
        public readonly int[] DiscStamp = new int[World.MaxDiscs];
        public int DiscSerial;
        /// <summary>
        /// Two per-enemy stamp arrays, reached as EnemyDiscStamp[0] and EnemyDiscStamp[1].
        /// </summary>
        public readonly int[][] EnemyDiscStamp = { new int[World.MaxEnemies], new int[World.MaxEnemies] };
        public readonly byte[] EnemyInk = new byte[World.MaxEnemies];
        public readonly int[] EnemyInkEnd = new int[World.MaxEnemies];
        /// <summary>
        /// DamageBy and KillsBy each have 21 slots. DamageDealt sums DamageBy from index 1, so
        /// anything recorded at index 0 never counts toward the total.
        /// </summary>
        public readonly double[] DamageBy = new double[21];
        public readonly int[] KillsBy = new int[21];
        /// <summary>
        /// World moves only Active members each tick, but it still runs weapons for any member that
        /// is dead and not Gone.
        /// </summary>
        public bool Active { get { return !Player.Dead && !Player.Gone; } }
        public double DamageDealt
        {
            get { double s = 0; for (int i = 1; i < DamageBy.Length; i++) s += DamageBy[i]; return s; }
        }
    }
}
