/*
 * Holds the persistent player data: Options for display, sound and key settings, and Profile for
 * earned shards, skill ranks, per-hero experience, lifetime stats and the daily missions.
 * Spendable shards are derived rather than stored, so spending only changes Ranks.
 */
using System.Collections.Generic;
using MySwarm.Sim;

namespace MySwarm.Meta;

public sealed class Options
{
    
    
    public int FpsCap;

    
    
    public int ScreenMode;
    public bool VSync = true;

    
    
    
    /// <summary>
    /// Nine slots indexed by KeyAction, parallel to KeyIds and to KeyMap.Defaults; null means the
    /// default key.
    /// </summary>
    public readonly string[] Keys = new string[9];

    
    public int Width, Height;

    
    
    public int Palette;
    public const int PaletteCount = 2;

    
    
    
    public int Quality;
    public const int QualityCount = 2;

    
    
    
    public int RenderScale = 100;

    public static readonly int[] RenderScales = { 100, 85, 70, 50 };

    
    
    public int Volume = 10;

    
    public int Effects = 10;

    
    
    public int Music = 7;

    public static readonly string[] KeyIds = { "haut", "bas", "gauche", "droite", "dash", "sort_a", "sort_e", "sort_r", "relever" };

    
    public const int VolumeSteps = 10;

    public bool Shake = true;

    
    public bool Flashes = true;

    
    public bool DamageNumbers = true;
}

public sealed class Profile
{
    public int ShardsEarned;
    public HeroKind Hero;

    
    
    /// <summary>
    /// One rank per skill tree node, in SkillTree.All order.
    /// </summary>
    public readonly int[] Ranks = new int[SkillTree.All.Length];

    public readonly int[] HeroXp = new int[HeroKits.Count];
    public readonly Options Options = new();

    
    public string Pseudo = "";

    
    
    public string Relay = "";

    public int HeroLevel(HeroKind kind) => HeroLevels.LevelOf(HeroXp[(int)kind]);

    public int Runs;
    public int BestWave;
    public int BestKills;
    public int TotalKills;
    public int BossKills;
    public readonly HashSet<string> Seen = new();

    public readonly DailyMissions Daily = new();

    
    
    
    
    public string PatchSeen = "";

    
    /// <summary>
    /// With 120 earned and 80 spent in Ranks, 40 remain; buying a rank lowers this without touching
    /// ShardsEarned.
    /// </summary>
    public int Shards => ShardsEarned - SkillTree.Spent(Ranks);
}
