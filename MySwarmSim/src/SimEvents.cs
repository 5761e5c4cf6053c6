using MySwarm.Core;

namespace MySwarm.Sim
{
    /// <summary>
    /// Un événement de la frame, pour le rendu et le son. Written only by World.Emit; the world
    /// never reads it back.
    /// </summary>
    public struct SimEvent
    {
        public SimEventKind Kind;
        public Vec2 Pos;
        public float Value;
        /// <summary>Code propre au type : HitData, sorte de frappe, attaque, ennemi | affixe &lt;&lt; 8…</summary>
        public int Data;
        public Vec2 Aux;
        /// <summary>Index dans l'équipe du joueur qui l'a produit.</summary>
        public byte Hero;
    }

    public enum SimEventKind
    {
        // Vagues, progression et cartes.
        WaveStarted, LevelUp, OfferRolled, CardTaken, Rerolled, Banished,
        GemCollected, ChestDropped, ChestTaken, CrateSpawn, BonusPickup,

        // Héros.
        Shot, WeaponFired, SpellCast, KitSpell, HeroAction, HeroSwing, Dash, Shockwave,
        SpinPulse, AutoPulse, RuneCast, SablierActivated, PhoenixRise, TouchDetente, ZonePopped,
        PlayerHit, ShieldBlock, PlayerDown, HeroDied, Revive, HeroRevived, SecondWind,

        // Ennemis, dégâts et statuts.
        Death, HitFlash, Freeze, Arc, Warning, EliteEmerged, EnemyDash, EnemyMended, EnemyShotFired,
        StrikeLaunched, StrikeImpact,

        // Boss.
        BossSpawned, BossIntroStarted, BossStage, PhaseChange, BossStunned, BossDefeated,
        /// <summary>Début d'une attaque annoncée ; Value = ticks avant le coup, Data = BossAttack.</summary>
        BossWindup,
        /// <summary>L'attaque part ; Data = BossAttack.</summary>
        BossAttackStarted,
        BossAttackStart = BossWindup, BossAttackRelease = BossAttackStarted,
        PillarBroken, CrystalSummoned, CrystalBroken, ArmorBroken, TwinDown,
        /// <summary>Un jumeau se reforme ; Data = son type.</summary>
        TwinRevived,

        // Les noms de la présentation pour les mêmes événements.
        CardOffered = CardTaken, CardChosen = CardTaken, BonusClaimed = BonusPickup,
        CrateOpened = BonusPickup, PlayerAttack = Shot, PlayerShot = Shot, AttackFired = HeroSwing,
        Explosion = ZonePopped, DesertOilArc = ZonePopped, SecondWindUsed = SecondWind,
        ShieldConsumed = ShieldBlock, PlayerDied = PlayerDown, Downed = PlayerDown,
        PeerVanished = HeroDied, RevivalUsed = Revive, Stood = HeroRevived, EnemyDied = Death,
        EnemyHit = HitFlash, Hit = HitFlash, EnemyFroze = Freeze, Frozen = Freeze, ChainArc = Arc,
        ReactionProc = Warning, Reaction = Warning, EliteSpawned = EliteEmerged,
        EnemyFired = EnemyShotFired, StrikeStarted = StrikeLaunched, StrikeImpacted = StrikeImpact,
        ChestOpened = ChestTaken, BossArrived = BossSpawned, WardBroken = BossStunned,
        BossDied = BossDefeated, Victory = BossDefeated, PillarDestroyed = PillarBroken,
        PillarFalls = PillarBroken, CrystalRaised = CrystalSummoned, CrystalBroke = CrystalBroken,
        ArmorBroke = ArmorBroken, TwinDowned = TwinDown, DualDowned = TwinDown,

        // Les événements que la présentation lit et que la simulation n'émet pas.
        PuppetDied = TwinRevived + 1, MarkDetonated, DecoyPlaced, SealTaken, SealCue, BossCrowned,
        ReedFalls, ReedDown, ReedCrack, ReedSettles, WallShatter, BrandClears, OccurrenceCue,
        OccurrenceResolve, PunishmentStroke, MutableSettle, BeamsStart,
    }

    /// <summary>
    /// Data of a HeroAction event. The kits also send bare codes (8, 9, 11 to 17, 19, 20, 22, 23),
    /// so these stay clear of them; the presentation names those codes below.
    /// </summary>
    public enum HeroActionKind : byte
    {
        Decoy = 1, Lunge = 2, Blink = 3, BlinkReturn = 4,
        IceLance = Lunge, StormArc = Blink, AftershockSnap = BlinkReturn,
        /// <summary>Morsure (8) et ruée (9) d'un renard.</summary>
        ReapingSweep = 8, NettleLine = 9,
        /// <summary>Les vagues du Sabreur.</summary>
        Overrun = 11,
        /// <summary>Trait, Point et Sceau (valeur : sceau, + 8 s'il est parfait).</summary>
        ScrollCut = 12, InkSink = 13, Scoreboard = 14,
        /// <summary>Accord, Hymne (valeur : l'hymne) et Crescendo.</summary>
        SoundWave = 15, Hymn = 16, SwingCall = 17,
        /// <summary>Rappel et échange de la marionnette.</summary>
        Snare = 19, Lure = 20,
        /// <summary>Sur le temps (22) ou à contretemps (23) ; valeur : la résonance.</summary>
        BeatPad = 22, Resonance = 23,
        // Les gestes que la présentation nomme et qu'aucun kit n'envoie.
        SliceArc = 24, CrossCut, FanStrike, ChainShot, ArcBrand, CurtainFall, LeashSnap, EnsoCast,
        BalladEmit, HordeBanner, LoopTurn,
    }

    /// <summary>Data of a RuneCast event.</summary>
    public enum RuneKind : byte
    {
        /// <summary>Un ennemi percuté par le Bélier.</summary>
        Halo,
        /// <summary>La Tourelle posée.</summary>
        Tourelle,
        /// <summary>Le retour du blink (tech_retour).</summary>
        ReturnKind,
    }

    /// <summary>Data of a Warning event: the elemental reaction that went off.</summary>
    public enum AlertKind : byte
    {
        Prisme, Cascade, Overload,
        /// <summary>Le nom de la présentation pour le Prisme (le feu brise la glace).</summary>
        Vaporize = Prisme,
    }

    /// <summary>Data of a MarkDetonated event, which the simulation never emits.</summary>
    public enum MarkKind : byte
    {
        Haste,
    }

    /// <summary>Data of a MutableSettle event, which the simulation never emits.</summary>
    public enum SettleKind : byte
    {
        Redirect,
    }
}
