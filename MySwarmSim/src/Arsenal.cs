/*
 * Holds the simulation's weapon and technique tuning as read-only values, with nothing computed at
 * run time. Per-level values sit in five-entry arrays, read at index level minus one. Values
 * shared by all levels, or used by evolutions and techniques, are plain constants. Durations are
 * tick counts at 60 ticks per second.
 */
namespace MySwarm.Sim;

/// <summary>
/// Weapon and technique tuning. <b>Weapon tuning arrays are indexed by level 1-5</b> (`x[0]` is
/// level 1). Times are in ticks, 60 per second.
/// </summary>
public static class Arsenal
{
    // ---- Weapon stats -----------------------------------------------------------
    public static readonly float[] BladeDamage = [12, 16, 16, 22, 22];
    /// <summary>
    /// A level-3 weapon reads BladeCount[2], which gives 3 blades.
    /// </summary>
    public static readonly int[] BladeCount = [2, 2, 3, 3, 4];
    public const float BladeOrbit = 2.2f, BladeRadius = 0.45f;
    /// <summary>
    /// This is 200° times π/180, in radians per second, so each tick turns about 3.33°.
    /// </summary>
    public const float BladeTurnRate = 3.4906585f; // 200°/s
    public const int BladeHitTicks = 30; // 0.5 s

    public static readonly float[] ArcDamage = [14, 18, 18, 24, 24];
    public static readonly int[] ArcBounces = [3, 3, 4, 4, 5];
    public const float ArcRange = 9, ArcBounceRange = 5;
    /// <summary>
    /// Level 5 drops to 72 ticks, which is 1.2 s.
    /// </summary>
    public static readonly int[] ArcCooldown = [96, 96, 96, 96, 72]; // 1.6 s
    public const int ArcMaxTargets = 24;

    public static readonly float[] NovaDamage = [18, 24, 24, 32, 32];
    public static readonly float[] NovaRadius = [5, 5, 6, 6, 6];
    public static readonly int[] NovaStacks = [2, 2, 2, 2, 3];
    public const int NovaCooldown = 240; // 4 s

    public static readonly float[] TrailDamage = [6, 8, 8, 11, 11];
    public static readonly int[] TrailTicks = [180, 180, 240, 240, 240];
    /// <summary>
    /// The level-5 entry is 1.1 × 1.3, a 30% wider radius.
    /// </summary>
    public static readonly float[] TrailRadius = [1.1f, 1.1f, 1.1f, 1.1f, 1.43f];
    public const float TrailSpacing = 0.8f;
    public const float WakeRadius = 1.8f, WakeDamageFactor = 2f;
    public const int WakeTicks = 240; // 4 s

    public static readonly float[] MissileDamage = [22, 28, 28, 36, 36];
    public static readonly int[] MissileCount = [2, 2, 3, 3, 4];
    public const float CrownHalfWidth = 0.5f;
    public const float CrownDamageFactor = 1.5f;
    public const float CrownPush = 0.8f;
    public const int CrownHitTicks = 24;
    public const float MissileRange = 14, MissileSpeed = 13, MissileRadius = 0.25f;
    public const float MissileBlast = 1.6f;
    /// <summary>
    /// This is 420° in radians per second, so a missile turns 7° per tick.
    /// </summary>
    public const float MissileTurnRate = 7.330383f; // 420°/s
    public const int MissileCooldown = 180; // 3 s
    /// <summary>
    /// A missile lives 240 ticks at 13 units per second, so it can fly about 52 units.
    /// </summary>
    public const int MissileLifeTicks = 240; // 4 s
    public const int SwarmMissiles = 6;
    /// <summary>
    /// 15 ticks is a quarter second.
    /// </summary>
    public const int SwarmEchoTicks = 15;

    public static readonly float[] DroneDamage = [9, 12, 12, 16, 16];
    public static readonly int[] DroneInterval = [36, 36, 28, 28, 28];
    public static readonly int[] DronePierce = [0, 0, 0, 0, 1];
    /// <summary>
    /// At 0.9 rad/s, one full orbit of 2π takes about 7 s, or about 419 ticks.
    /// </summary>
    public const float DroneOrbit = 1.7f, DroneOrbitRate = 0.9f; // 0.9 rad/s
    public const float DroneSpeed = 14, DroneRange = 10;
    public const float DroneShotSpeed = 26, DroneShotRadius = 0.15f, DroneShotRange = 12;
    public const int SquadronDrones = 3;
    public static readonly float[] DiscDamage = [20, 26, 26, 34, 34];
    /// <summary>
    /// From level 3, DiscRange and DiscRadius are the level-1 values times 1.2: 9 becomes 10.8 and
    /// 0.6 becomes 0.72.
    /// </summary>
    public static readonly float[] DiscRange = [9, 9, 10.8f, 10.8f, 10.8f];
    public static readonly float[] DiscRadius = [0.6f, 0.6f, 0.72f, 0.72f, 0.72f];
    /// <summary>
    /// Level 5 shortens the cooldown to 120 ticks, which is 2 s.
    /// </summary>
    public static readonly int[] DiscCooldown = [150, 150, 150, 150, 120]; // 2.5 s
    public const float DiscSpeedOut = 16, DiscSpeedBack = 18;
    public const float DiscCatchDistance = 0.6f;
    public static readonly float[] ThornShare = [0.04f, 0.05f, 0.05f, 0.065f, 0.08f];
    /// <summary>
    /// From level 3 this is 2.8 × 1.2, which gives 3.36.
    /// </summary>
    public static readonly float[] ThornRadius = [2.8f, 2.8f, 3.36f, 3.36f, 3.36f];
    /// <summary>
    /// 0.2094 rad is 12°, so the two directions lie 24° apart.
    /// </summary>
    public const float TwinSpread = 0.20943952f; // ±12°
    public const int ThornTicks = 30;

    // ---- Evolutions and techniques ------------------------------------------------
    public const float BastionShare = 0.2f;
    public const float EvolvedDamage = 1.5f;
    public const int ValseBlades = 6;
    public const float FurieRate = 2f;
    public const int JudgementStacks = 3;
    public const float WrathRadius = 2f, WrathShare = 0.6f;
    public const float WinterRadius = 1.6f;
    public const int WinterCooldown = 120; // 2 s
    public const float CarapaceShield = 0.15f;
    public const int ScorchedTicksFactor = 2;
    public const int ScorchedStacks = 2;
    public const float PhoenixHp = 0.5f, PhoenixRadius = 4f, PhoenixDamageFactor = 3f;
    public const int PhoenixCooldown = 3600; // 60 s
    /// <summary>
    /// 120 ticks is 2 s of shield.
    /// </summary>
    public const int PhoenixShieldTicks = 120;
    /// <summary>
    /// 180 ticks is 3 s.
    /// </summary>
    public const int PhoenixFireTicks = 180;
    /// <summary>
    /// 18 ticks is 0.3 s.
    /// </summary>
    public const int BarrageTicks = 18;
    /// <summary>
    /// 6 ticks is a tenth of a second.
    /// </summary>
    public const int GleanTicks = 6;
    public const float ProspectorRate = 2f, ProspectorXp = 2f;
    public const float AngelPerStep = 0.01f, AngelHpStep = 5f, AngelHeal = 0.01f;
    public const float MoulinetSpeed = 1.4f;
    public const float GuillotineRadius = 2f;
    public const float HedgehogArmor = 1f;
    public const float BrambleHeal = 0.4f, BrambleMaxHeal = 8f;
}
