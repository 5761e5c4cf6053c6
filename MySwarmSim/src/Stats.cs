/*
 * Holds the simulation's tuning data: a mutable hero stat block with defaults, a fixed enemy
 * roster addressed by named index constants, wave-scaling curves and co-op factor tables.
 * Difficulty's HP, damage and spawn-budget curves each combine a linear ramp capped at KneeWave
 * with an extra term for waves past LateFromWave, then grow geometrically after the knee.
 * XpMultiplier divides by the same spawn budget. Coop clamps a player count to 1..4 and reads it
 * straight from lookup tables.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim;

/// <summary>Base profile, runtime stats, and run-scoped additive modifiers.</summary>
public sealed class HeroStats
{
    public float MaxHp = 100f, MoveSpeed = 6f, Radius = 0.35f, PickupRadius = 2.5f;
    public float XpGain = 1f, Damage = 10f, FireRate = 2.5f, Range = 14f;
    public float ProjectileSpeed = 32f;
    public float ProjectileRadius = 0.18f, MuzzleOffset = 0.6f;
    public int Projectiles = 1;
    public float ShotSpread = 7f;
    public float Armor, Regen, Haste, CritChance = 0.05f, CritMultiplier = 2f;
    public int Pierce;
    public float DashDistance = 5f;
    public int DashTicks = 12, DashCooldownTicks = 600, DashMaxCharges = 1;
    /// <summary>
    /// Being a const, this value is shared by every instance and is not part of what CopyFrom
    /// transfers.
    /// </summary>
    public const int DashGraceTicks = 6;

    /// <summary>
    /// Copies every instance field, all 23 of them; a field added to HeroStats must also be added
    /// here, or copies keep their previous value for it.
    /// </summary>
    public void CopyFrom(HeroStats o)
    {
        MaxHp = o.MaxHp; Armor = o.Armor; Regen = o.Regen; Haste = o.Haste;
        MoveSpeed = o.MoveSpeed; Radius = o.Radius; PickupRadius = o.PickupRadius; XpGain = o.XpGain;
        Damage = o.Damage; FireRate = o.FireRate; Range = o.Range; ProjectileSpeed = o.ProjectileSpeed;
        ProjectileRadius = o.ProjectileRadius; MuzzleOffset = o.MuzzleOffset; Pierce = o.Pierce;
        Projectiles = o.Projectiles; ShotSpread = o.ShotSpread; CritChance = o.CritChance; CritMultiplier = o.CritMultiplier;
        DashDistance = o.DashDistance; DashTicks = o.DashTicks; DashCooldownTicks = o.DashCooldownTicks; DashMaxCharges = o.DashMaxCharges;
    }
}
/// <summary>Enemy archetype definition. The roster is production data.</summary>
public sealed class EnemyDef
{
    public string Id;
    public float Hp, Speed, Radius, ContactDamage, Xp;
    public int Cost, FromWave;
    public float Weight;
    public int PackSize = 1;
    public EnemyBehavior Behavior;
    public float AttackRange, RetreatRange;
    public int WindupTicks, RecoverTicks, CooldownTicks;
    public float AttackDamage, AttackRadius, AttackHalfAngle;
    public float ShotSpeed, ShotRadius, ShotRange;
    public bool Heavy, Steady, NoElite;
    public float DashSpeed, DashLength, TurnRate;
}
public static class EnemyDefs
{
    /// <summary>
    /// Each constant must equal the entry's position in All, so reordering or inserting roster
    /// entries breaks every lookup made through these names.
    /// </summary>
    public const int Rampant = 0, Vif = 1, Cracheur = 2, Brute = 3, Detonateur = 4, Colosse = 5;
    public const int Chargeur = 6, Chaman = 7, PorteBouclier = 8, Embusque = 9;
    public const int Nuee = 10, Oracle = 11, Cristal = 12, JumeauFeu = 13, JumeauGivre = 14;
    public const int ChargerStunTicks = 120;
    public const float ShamanHaste = 1.3f;
    public const int SniperLockTicks = 24;
    public const float DetonatorFriendlyDamage = 45f;
    /// <summary>
    /// The value is recomputed by a full scan of All on every read; with this roster it is 1.6,
    /// from colosse.
    /// </summary>
    public static float MaxRadius
    {
        get
        {
            var max = 0f;
            for (var i = 0; i < All.Length; i++)
                if (All[i].Radius > max) max = All[i].Radius;
            return max;
        }
    }
    /// <summary>
    /// Fields left unset take defaults: Behavior gets the enum's zero value, numbers get 0 and
    /// PackSize gets 1. Entries with FromWave set to int.MaxValue have a wave threshold that no int
    /// wave number exceeds.
    /// </summary>
    public static readonly EnemyDef[] All = new[]
    {
        new EnemyDef{ Id="rampant",Hp=20f,Speed=2.6f,Radius=.45f,ContactDamage=8,Xp=1f,Cost=1,FromWave=1,Weight=1f },
        new EnemyDef{ Id="vif",   Hp=12f,Speed=4.8f,Radius=.35f,ContactDamage=6,Xp=1f,Cost=1,FromWave=2,Weight=0.6f },
        new EnemyDef{ Id="cracheur",Hp=30f,Speed=2.2f,Radius=.55f,ContactDamage=5,Xp=2f,Cost=2,FromWave=4,Weight=0.3f,
            Behavior=EnemyBehavior.Spitter,AttackRange=9.5f,RetreatRange=5f,WindupTicks=30,RecoverTicks=18,CooldownTicks=150,AttackDamage=10,ShotSpeed=9f,ShotRadius=.3f,ShotRange=18f },
        new EnemyDef{ Id="brute",Hp=160f,Speed=1.8f,Radius=.85f,ContactDamage=12,Xp=6f,Cost=6,FromWave=6,Weight=0.12f,
            Behavior=EnemyBehavior.Brute,Steady=true,AttackRange=2.9f,WindupTicks=48,RecoverTicks=36,CooldownTicks=60,AttackDamage=25,AttackRadius=3.5f,AttackHalfAngle=0.7853982f},
        new EnemyDef{ Id="detonateur",Hp=35f,Speed=4f,Radius=.4f,ContactDamage=0,Xp=3f,Cost=3,FromWave=8,Weight=0.2f,
            Behavior=EnemyBehavior.Detonator,AttackRange=1.7f,WindupTicks=54,AttackDamage=30,AttackRadius=2.8f,NoElite=true},
        new EnemyDef{ Id="colosse",Hp=1900f,Speed=2.4f,Radius=1.6f,ContactDamage=10,Xp=60f,Cost=0,FromWave=int.MaxValue,Weight=0f,
            Behavior=EnemyBehavior.Boss,Heavy=true,Steady=true,NoElite=true},
        // ── T2 · FromWave 12-23 ──
        new EnemyDef{ Id="chargeur",Hp=90f,Speed=2f,Radius=.6f,ContactDamage=10,Xp=5f,Cost=5,FromWave=12,Weight=0.1f,
            Behavior=EnemyBehavior.Charger,Steady=true,AttackRange=9f,WindupTicks=60,RecoverTicks=36,CooldownTicks=180,AttackDamage=28,AttackRadius=.8f,DashSpeed=14f,DashLength=12f},
        new EnemyDef{ Id="chaman",Hp=70f,Speed=2.4f,Radius=.45f,ContactDamage=5,Xp=5f,Cost=5,FromWave=15,Weight=0.05f,
            Behavior=EnemyBehavior.Shaman,AttackRange=8f,RetreatRange=5.5f,AttackRadius=6f},
        new EnemyDef{ Id="porte_bouclier",Hp=120f,Speed=2f,Radius=.6f,ContactDamage=10,Xp=5f,Cost=5,FromWave=18,Weight=0.1f,
            Behavior=EnemyBehavior.Shield,Steady=true,AttackHalfAngle=1.0471976f,TurnRate=1.3089969f},
        new EnemyDef{ Id="embusque",Hp=50f,Speed=2f,Radius=.45f,ContactDamage=5,Xp=4f,Cost=4,FromWave=23,Weight=0.08f,
            Behavior=EnemyBehavior.Sniper,AttackRange=16f,RetreatRange=7f,WindupTicks=72,RecoverTicks=30,CooldownTicks=240,AttackDamage=35,AttackRadius=.3f,ShotRange=20f},
        new EnemyDef{ Id="nuee",Hp=5f,Speed=5.5f,Radius=.25f,ContactDamage=3,Xp=.25f,Cost=4,FromWave=26,Weight=0.06f,PackSize=20,NoElite=true },
        new EnemyDef{ Id="oracle",Hp=1500f,Speed=1.6f,Radius=1.1f,ContactDamage=10,Xp=90f,Cost=0,FromWave=int.MaxValue,Weight=0f,Behavior=EnemyBehavior.Boss,Heavy=true,Steady=true,NoElite=true },
        // Boss FX internes : conservent leur physique actuelle, sans drop ni chemin de spawn grand public.
        new EnemyDef{ Id="cristal",Hp=110f,Speed=0,Radius=.8f,ContactDamage=0,Xp=0,Cost=0,FromWave=int.MaxValue,Weight=0f,Behavior=EnemyBehavior.Static,Heavy=true,Steady=true,NoElite=true },
        new EnemyDef{ Id="jumeau_feu",Hp=800f,Speed=2.6f,Radius=1.1f,ContactDamage=12,Xp=0,Cost=0,FromWave=int.MaxValue,Weight=0f,Behavior=EnemyBehavior.Boss,Heavy=true,Steady=true,NoElite=true },
        new EnemyDef{ Id="jumeau_givre",Hp=800f,Speed=2.2f,Radius=1f,ContactDamage=8,Xp=0,Cost=0,FromWave=int.MaxValue,Weight=0f,Behavior=EnemyBehavior.Boss,Heavy=true,Steady=true,NoElite=true },
    };
}
public static class Difficulty
{
    public const int WaveTicks = 60 * 40;
    public const int ContactImmunityTicks = 24;
    public const int LateFromWave = 10;
    public const float LateBudget = 0.15f;
    public const float LateHp = 0.08f;
    public const float LateDamage = 0.06f;
    public const int KneeWave = 15;
    public const float HpGrowth = 1.06f;
    public const float BudgetGrowth = 1.04f;
    public const float DamageGrowth = 1.035f;
    public const float EndGrowth = 1.10f;

    /// <summary>
    /// These count waves past LateFromWave (10) and past KneeWave (15) and are zero before them;
    /// wave 13 gives 3 and 0.
    /// </summary>
    private static int Late(int wave) => Math.Max(0, wave - LateFromWave);
    private static int AfterKnee(int wave) => Math.Max(0, wave - KneeWave);

    public static float HpMultiplier(int wave)
    {
        // The curve part stops growing at wave 15, and later waves only multiply by HpGrowth. Wave
        // 1 gives 1. At wave 15, step is 14: (1+0.15·14)=3.1 times 1.035^14≈1.619 times
        // (1+0.08·5)=1.4, about 7.03. Wave 16 gives about 7.45.
        var curve = Math.Min(wave, KneeWave);
        var step = curve - 1;
        var scale = (1f + LateBudget * step) * DetMath.Pow(DamageGrowth, step)
                  * (1f + LateHp * Late(curve));
        return scale * DetMath.Pow(HpGrowth, AfterKnee(wave));
    }

    public static float DamageMultiplier(int wave)
    {
        // At wave 15 the multiplier is (1+0.06·14)=1.84 times (1+0.06·5)=1.3, which is 2.392; past
        // wave 15 it grows by 1.035 per wave.
        var curve = Math.Min(wave, KneeWave);
        var scale = (1f + LateDamage * (curve - 1)) * (1f + LateDamage * Late(curve))
                  * DetMath.Pow(DamageGrowth, AfterKnee(wave));
        // Past wave 40 a further factor of 1.10 per wave stacks on top, so wave 42 adds ×1.21.
        if (wave <= 40) return scale;
        return scale * DetMath.Pow(EndGrowth, wave - 40);
    }

    public static float SpawnBudget(int wave)
    {
        var curve = Math.Min(wave, KneeWave);
        // Wave 1 gives 40. Wave 15 gives 40 × 5.2 × 1.75 = 364, and wave 16 gives about 378.6.
        var scale = 40f * (1f + 0.3f * (curve - 1)) * (1f + LateBudget * Late(curve));
        return scale * DetMath.Pow(BudgetGrowth, AfterKnee(wave));
    }

    /// <summary>
    /// The numerator is the linear budget with an uncapped wave and no late term, so through wave
    /// 10 it equals SpawnBudget and the result is exactly 1. Wave 11 gives 160/184 ≈ 0.87, wave 15
    /// gives 208/364 ≈ 0.571 and wave 16 gives 220/378.6 ≈ 0.581.
    /// </summary>
    public static float XpMultiplier(int wave) => 40f * (1f + 0.3f * (wave - 1)) / SpawnBudget(wave);

    /// <summary>XP required to climb FROM this level.</summary>
    public static float XpToNext(int level) => 4f + 2f * level + 0.12f * level * level;
    /// <summary>
    /// Armor at or below 0 gives 1, 50 gives about 0.667 and 100 gives 0.5; the factor stays above
    /// 0 for any finite armor.
    /// </summary>
    public static float ArmorFactor(float armor) => 100f / (100f + Math.Max(armor, 0f));
}
/// <summary>Run-scoped cooperative scaling. The eligible factors are an exact ×1 at Players 1.</summary>
public static class Coop
{
    public const int MaxPlayers = 4;
    public const int ReviveDelayTicks = 1200;
    public const int ReviveHoldTicks = 60;
    public const float ReviveRadius = 2.5f;
    /// <summary>
    /// Each table is indexed directly by player count. Slot 0 is never read because Clamp returns
    /// at least 1, and slot 1 holds 1, so a solo run is unscaled.
    /// </summary>
    private static readonly float[] Count = { 1f, 1f, 1.6f, 2.2f, 2.8f };
    private static readonly float[] Hp    = { 1f, 1f, 1.18f, 1.32f, 1.38f };
    private static readonly float[] BossHp = { 1f, 1f, 1.8f, 2.6f, 3.4f };
    private static readonly float[] Cap   = { 1f, 1f, 1.5f, 1.9f, 2.25f };
    /// <summary>
    /// Out-of-range counts clamp: 0 or negative becomes 1 and 6 becomes 4. For example, 3 players
    /// give CountFactor 2.2, HpFactor 1.32, BossHpFactor 2.6 and CapFactor 1.9.
    /// </summary>
    private static int Clamp(int players) => players < 1 ? 1 : players > MaxPlayers ? MaxPlayers : players;
    public static float CountFactor(int players) => Count[Clamp(players)];
    public static float HpFactor(int players) => Hp[Clamp(players)];
    public static float BossHpFactor(int players) => BossHp[Clamp(players)];
    public static float CapFactor(int players) => Cap[Clamp(players)];
}
