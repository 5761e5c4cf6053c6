using UnityEngine;

namespace MySwarm.Presentation
{
    /// <summary>The game's one-shot sound effects. <see cref="Count"/> is the number of entries.</summary>
    public enum Sfx
    {
        /// <summary>
        /// Values are implicit and count up from zero, so inserting or reordering an entry
        /// renumbers every entry after it.
        /// </summary>
        Shot, EnemyHit, EnemyDeath, PlayerHit, PlayerDeath, Dash, Gem, LevelUp,
        CardChosen, WaveStart, SpellLine, SpellGrenade, SpellOverdrive,
        Explosion, EnemySpit, Fuse, HeavyHit,
        BossWarning, BossSlam, BossQuake, BossCharge, PillarBreak,
        BossSpawn, BossRage, BossDeath, Menu,
        WeaponArc, WeaponNova, WeaponMissiles, WeaponDrone, WeaponChakram, WeaponThorns,
        Freeze, Reaction, Evolution,
        EliteSpawn, Chest, ChargerDash, SniperShot, ShieldBlock, OracleShot, OracleBeams,
        CrystalBreak, Teleport, FrostLine, ArmorBreak,
        TwinDown, TwinRevive, SecondWind,
        Hover, HeroSwap, HeroPick,
        AttackLight, AttackMedium, AttackHeavy, MarkHaste, MarkGoldBurst,
        /// <summary>
        /// Count must stay last. It then equals the number of effects above it (57 here), so add
        /// new effects before it.
        /// </summary>
        Count
    }

    /// <summary>The situation a piece of music is played in.</summary>
    public enum MusicRole : byte { Menu, Run, Boss }
}
