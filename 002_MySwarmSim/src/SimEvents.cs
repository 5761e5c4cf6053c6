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
    }

    /// <summary>
    /// Data of a HeroAction event. The kits also send bare codes (8, 9, 11 to 17, 19, 20, 22, 23),
    /// so these stay clear of them.
    /// </summary>
    public enum HeroActionKind : byte
    {
        Decoy = 1, Lunge = 2, Blink = 3, BlinkReturn = 4,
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
    }
}
