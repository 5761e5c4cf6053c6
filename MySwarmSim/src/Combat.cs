namespace MySwarm.Sim
{
    /// <summary>
    /// L'origine d'un dégât, une case de DamageBy/KillsBy (21 cases, 0 hors total). The four fixed
    /// sources sit below 5, weapon w is 5 + w (see DamageSources.OfWeapon), the rest from 13.
    /// </summary>
    public enum DamageSource : byte
    {
        None = 0, Tir = 1, SortA = 2, SortE = 3, Dash = 4,
        Brulure = 13, Reaction = 14, Conducteur = 15, ReactionEnChaine = 16,
        SortR = 17, Fil = 18, Tourelle = 19, Belier = 20,
        /// <summary>Le coup du Sabreur, porté comme SortA.</summary>
        Swing = SortA,
        /// <summary>L'arme Drone (arme 5).</summary>
        Drone = 10,
        // Les noms de la présentation : le tir et les trois sorts.
        Shot = Tir, Fireball = SortA, FireBurst = SortE, Meteor = SortR,
        /// <summary>Nom de la présentation que la simulation ne produit pas.</summary>
        Slam = Belier + 1,
    }

    /// <summary>
    /// Élément d'un coup. HitData packs it in two bits, so None and the three elements are 0 to 3.
    /// </summary>
    public enum Element : byte
    {
        None = 0, Feu = 1, Givre = 2, Foudre = 3,
        Fire = Feu, Ice = Givre,
        /// <summary>Nom de la présentation que la simulation ne produit pas.</summary>
        Poison = Foudre + 1,
    }

    public enum DamageType
    {
        Projectile, Single, Zone, Invocation, Disc,
    }

    /// <summary>Ce qui porte le coup : le tir, un sort, une arme ou un effet dérivé.</summary>
    public enum HitSource
    {
        Tir, Sort, Arme, Effet,
    }

    public enum CritMode
    {
        Roll, Never, Always,
    }

    /// <summary>Sorte d'une frappe annoncée ; sent as a byte in the strike events.</summary>
    public enum StrikeKind : byte
    {
        // Ennemis.
        BruteSwing, DetonatorBlast, ChargerLine, SniperLine, EliteExplosion, ChainReaction,
        // Boss.
        BossSweep, BossLeap, BossCharge, BossRing,
        OracleSpiral, OracleBeam, OracleSalvo,
        RuinCharge, RuinSlam, TwinVolley, TwinLine,
        // Héros.
        GrenadeBlast, MiniGrenade, Meteor, MeteorFall, SealDrop, Calligraphe, PuppetBlast, ExplosionEclair,
        /// <summary>L'anneau posé par un détonateur : la même frappe que son explosion.</summary>
        DetonatorRing = DetonatorBlast,
        /// <summary>Les mini-grenades de la Fragmentation.</summary>
        Fragment = MiniGrenade,
        // Les noms de la présentation.
        Fall = Meteor, Shards = MeteorFall, Seal = SealDrop, Arc = PuppetBlast,
        Hand = GrenadeBlast, Drone = GrenadeBlast, RedRain = MiniGrenade,
        Passing = ExplosionEclair, Hard = ChainReaction, BigBoom = EliteExplosion,
        Blast = DetonatorBlast, Fuse = DetonatorBlast, SniperShot = SniperLine,
        BossSlam = BossLeap, BossQuake = BossRing, Quake = BossRing, BossTouch = BossCharge,
        FrostLine = TwinLine, Broadcast = OracleBeam, Sermon = OracleSalvo, Choir = OracleSpiral,
        // Les frappes que la présentation nomme et que la simulation ne pose pas.
        BossMark = ExplosionEclair + 1, BossForge, BossStorm, BossVoid, BossWinter, QuakeFlare,
        FuelProc, FuelRain, FuelSpread, LevinBolt, LevinWave, Mortar, Pincer, Nova, Thunder, Toll,
        StormCell, Unpainting, Curtain,
    }

    public enum StrikeState
    {
        /// <summary>Annoncée, pas encore tombée (son ombre au sol).</summary>
        Pending,
        Hit,
        Cancelled,
        Shadow = Pending,
        Forming = Pending, Land = Hit,
    }

    /// <summary>L'attaque d'un boss. None = 0 : aucune attaque (ni forcée).</summary>
    public enum BossAttack : byte
    {
        None = 0,
        // Colosse.
        Sweep, Leap, Charge, Rings,
        // Oracle.
        Spiral, Beams, Salvo,
        // Jumeaux.
        TwinCharge, TwinSlam, TwinVolley, TwinLine,
        // Les noms de la présentation.
        Beam = Beams, Dash = Salvo, Slam = TwinSlam, Quake = Rings, Barrage = Spiral,
        Stampede = TwinCharge,
        // Les attaques que la présentation nomme et qu'aucun boss ne lance.
        Burrow = TwinLine + 1, Eruption, Summon, FuelRain,
    }

    /// <summary>Le boss d'une vague de boss, dans l'ordre du cycle : vagues 10, 20, 30.</summary>
    public enum BossKind
    {
        Colosse = 0, Oracle = 1, Jumeaux = 2,
        Reliquary = Oracle, Duo = Jumeaux,
    }

    /// <summary>Comportement d'une espèce. Chaser (0) : fonce droit, sans attaque.</summary>
    public enum EnemyBehavior
    {
        Chaser = 0, Spitter, Brute, Detonator, Boss, Charger, Shaman, Shield, Sniper, Static,
        Ranged = Spitter, Lunge = Brute,
        /// <summary>Noms de la présentation qu'aucune espèce ne porte.</summary>
        Stalk = Static + 1, Vacuum, Circling, Splitter,
    }

    /// <summary>
    /// Les index de EnemyDefs.All que la présentation nomme : les Jumeaux, Braise puis Givre.
    /// </summary>
    public enum EnemyKind
    {
        Twin = 13, TwinAlt = 14,
    }

    /// <summary>Phase d'attaque d'un ennemi. Chase (0) est la phase neutre.</summary>
    public enum EnemyPhase
    {
        Chase = 0, Windup, Dash, Recover, Stunned, Channel,
        Act = Dash, Braised = Stunned,
        /// <summary>Nom de la présentation qu'aucun ennemi ne prend.</summary>
        Hover = Channel + 1,
    }

    /// <summary>
    /// Affixe d'un champion. None = 0 ; the five affixes are drawn as 1 + NextInt(5).
    /// </summary>
    public enum Affix : byte
    {
        None = 0, Rapide = 1, Blinde = 2, Explosif = 3, Vampirique = 4, Diviseur = 5,
    }

    public enum HazardKind
    {
        Fire, Frost,
    }

    /// <summary>Rendu d'un projectile. Bolt (0) : le tir de base.</summary>
    public enum ProjectileStyle
    {
        Bolt = 0, Fan, Star, Note, Ink, Wave, Drone,
        // Les noms de la présentation.
        Scatter = Fan, Comet = Star, MarkMissile = Note, Chain = Ink, Swarm = Wave, Curse = Drone,
    }

    /// <summary>
    /// Bonus d'une caisse, tiré par NextInt(4) : exactly four values 0 to 3. Aimant is instant.
    /// </summary>
    public enum BonusKind : byte
    {
        Aimant = 0, Vitesse = 1, Invincible = 2, Rage = 3,
        // Les noms de la présentation ; Storm à Pulse couvrent les trois bonus à durée.
        Magnet = Aimant, Speed = Vitesse, Shield = Invincible,
        Spin = Aimant, Storm = Vitesse, Salt = Invincible, Pulse = Rage,
    }

    /// <summary>Ce qui a ouvert le tirage en cours.</summary>
    public enum OfferKind
    {
        Level, Chest, BossChest, Start,
        LevelUp = Level, EliteChest = Chest,
    }

    /// <summary>Formation d'un groupe, débloquée dans cet ordre (vagues 2, 3, 5).</summary>
    public enum Formation
    {
        Mur = 0, Couloir = 1, Pincee = 2,
    }
}
