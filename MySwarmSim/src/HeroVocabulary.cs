namespace MySwarm.Sim
{
    /// <summary>
    /// Les huit héros. The value indexes HeroKits.All, HeroGuide.All and HeroLevels.ByHero, is the
    /// bit of a card's hero mask and goes over the wire as a byte, so Tireuse = 0 to
    /// Marionnettiste = 7. The English names (the guide's) and Techno are the same heroes.
    /// </summary>
    public enum HeroKind : byte
    {
        Tireuse = 0, Sabreur = 1, Astromancienne = 2, Invocatrice = 3,
        Danseur = 4, Calligraphe = 5, Harmoniste = 6, Marionnettiste = 7,

        Huntsman = Tireuse, Knight = Sabreur, Mage = Astromancienne, Invoker = Invocatrice,
        Dancer = Danseur, Scribe = Calligraphe, Herald = Harmoniste, Weaver = Marionnettiste,
        /// <summary>La Tireuse, qui porte les techniques (tech_mire).</summary>
        Techno = Tireuse,
        // Les noms de la présentation, d'après ce qu'elle dessine pour chacun.
        Gunslinger = Tireuse, Minihero = Tireuse, Frost = Sabreur, Miner = Sabreur,
        Cinder = Astromancienne, Storm = Invocatrice, Bulwark = Danseur, Champion = Calligraphe,
        Calligrapher = Calligraphe, Violin = Harmoniste, Technomancer = Harmoniste,
        Archer = Marionnettiste,
    }

    /// <summary>
    /// Les 16 statistiques de bonus, une case de Member.Bonus chacune (indexée par la valeur).
    /// The cards, the world and the skill tree name them differently: every name of one stat is an
    /// alias of the same value.
    /// </summary>
    public enum Stat
    {
        DamagePct = 0,
        FireRatePct = 1, AttackSpeedPct = FireRatePct, AttackSpeed = FireRatePct,
        CritChance = 2, CritBonus = CritChance, Crit = CritChance,
        CritDamage = 3, CritMult = CritDamage,
        MoveSpeedPct = 4, SpeedPct = MoveSpeedPct,
        MaxHp = 5, MaxHpAdd = MaxHp, Hp = MaxHp,
        MaxHpPct = 6,
        Armor = 7, ArmorAdd = Armor,
        Regen = 8, RegenPerSec = Regen,
        PickupPct = 9,
        XpPct = 10,
        Haste = 11, HastePct = Haste,
        Projectiles = 12, ShotCount = Projectiles,
        Pierce = 13, PierceAdd = Pierce,
        AreaPct = 14,
        DurationPct = 15,
        /// <summary>Le nom de la présentation pour les dégâts.</summary>
        Power = DamagePct,
    }

    /// <summary>La capacité qu'une carte modifie. None (la valeur par défaut) : aucune.</summary>
    public enum Ability
    {
        None, Tir, A, E, R, Dash,
        // Les noms de la présentation : Spell0 + slot pour les trois sorts, Q pour le premier.
        Primary = Tir, Secondary = A, Utility = E, Ultimate = R, Spell0 = A, Q = A,
    }

    /// <summary>
    /// Famille d'une carte. The menus index their family names by the value, so the order is fixed.
    /// </summary>
    public enum CardFamily
    {
        Passive = 0, Weapon = 1, SpellUpgrade = 2, Mutation = 3, Keystone = 4,
        Evolution = 5, Overflow = 6, Fusion = 7, Technique = 8,
        // Les noms de la présentation.
        Stat = Passive, GlobalWeapon = Weapon, FocusBonus = Evolution, EliteFusion = Evolution,
        Power = SpellUpgrade, Utility = SpellUpgrade, AbilityTrait = SpellUpgrade,
        Focus = Mutation, Catalyst = Mutation, AbilityShape = Mutation,
        Synergy = Keystone, GlobalBonus = Keystone,
        Filler = Overflow, Familiar = Overflow, GlobalCross = Overflow,
        Mastery = Technique, Focus2 = Technique, StrongAbility = Technique,
    }

    /// <summary>Rareté, de la plus courante à la plus rare : les tirages comparent les valeurs.</summary>
    public enum Rarity
    {
        Common = 0, Rare = 1, Epic = 2, Legendary = 3,
    }

    /// <summary>
    /// Orientation d'une carte. Cards.OrientationNames is indexed by the value.
    /// </summary>
    public enum Orientation
    {
        Libre = 0, Auto = 1, Sorts = 2, Automatismes = 3,
    }

    /// <summary>
    /// Condition d'apparition d'une carte. The default value asks for nothing.
    /// </summary>
    public struct Requirement
    {
        /// <summary>Deux cartes différentes de ce chemin.</summary>
        public Tag Path;
        /// <summary>Tous ces tags dans le build.</summary>
        public Tag Tags;
        public int Weapons;
        public int Elements;
        /// <summary>Id d'une carte à posséder, ou null.</summary>
        public string Card;
    }

    /// <summary>Une ligne avant/après d'une carte ou d'une fiche.</summary>
    public struct CardLine
    {
        public string Label;
        /// <summary>Null when the stat is new.</summary>
        public string Before;
        public string After;
        public LineKind Kind;
    }

    public enum LineKind
    {
        Same, Changed, New,
        /// <summary>Ligne de fiche, sans avant.</summary>
        Sheet,
        /// <summary>Les noms de la présentation pour une ligne qui ne bouge pas.</summary>
        Static = Same, None = Same,
    }

    /// <summary>Une ligne d'une <see cref="StatSheet"/>.</summary>
    public struct StatRow
    {
        public string Label;
        public float Value;
        public StatUnit Unit;
    }
}
