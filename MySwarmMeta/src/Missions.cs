/*
 * Generates three daily missions from a seed built from the day number, tracks their progress from
 * runs and pays rewards into Profile.ShardsEarned. Track calls Roll first, so on a new day any
 * ready but unclaimed mission is credited before the list is regenerated and Progress and Claimed
 * are zeroed. Cumulative kinds add each run's count over the day, the others keep the best
 * single-run value, and both stop at the target. Claim pays a done mission once, and Text, Scope
 * and AllTexts build the French strings shown.
 */
using System;
using System.Collections.Generic;
using MySwarm.Core;
using MySwarm.Sim;

namespace MySwarm.Meta;

/// <summary>Ce que compte une mission.</summary>
public enum MissionKind : byte
{
    Kills,
    Elites,
    Bosses,
    Wave,
    HeroWave,
    Level,
    WeaponLevel,
    Minutes,
    // Les noms que lit l'accueil (Menus.Home), un par glyphe.
    Hero = HeroWave,
    SurviveWave = Wave,
    ReachTier2 = Elites,
    LootKeywords = WeaponLevel,
    Opals = Level,
    DailyRun = Minutes,
}

public enum MissionTier : byte { Easy, Medium, Hard }



public struct Mission
{
    public MissionKind Kind;
    public MissionTier Tier;
    public int Target;
    public HeroKind Hero;

    public int Reward => Missions.TierRewards[(int)Tier];

    
    
    /// <summary>
    /// Kill counts add up over the day; waves, levels, weapon levels and minutes count as the best
    /// of a single run.
    /// </summary>
    public bool Cumulative =>
        Kind == MissionKind.Kills || Kind == MissionKind.Elites || Kind == MissionKind.Bosses;
}


public sealed class DailyMissions
{
    /// <summary>
    /// -1 means no day has been rolled; IsDone stays false until Roll sets it, and Roll pays
    /// nothing for it.
    /// </summary>
    public int Day = -1;                          
    public readonly Mission[] List = new Mission[Missions.Count];
    public readonly int[] Progress = new int[Missions.Count];
    public readonly bool[] Claimed = new bool[Missions.Count];

    public bool IsDone(int slot) => Day >= 0 && Progress[slot] >= List[slot].Target;
    public bool IsReady(int slot) => IsDone(slot) && !Claimed[slot];
}

public static class Missions
{
    public const int Count = 3;
    public static readonly int[] TierRewards = { 20, 35, 50 };
    public static readonly string[] TierNames = { "Facile", "Moyenne", "Difficile" };

    const int WeaponCount = 8;

    static readonly DateTime Epoch = new(2000, 1, 1);

    /// <summary>
    /// Counts whole days from Epoch to the local date, so any time on the same calendar day yields
    /// the same number.
    /// </summary>
    public static int DayOf(DateTime local) => (int)(local.Date - Epoch).TotalDays;
    public static int Today() => DayOf(DateTime.Now);

    
    public static TimeSpan UntilNext(DateTime local) => local.Date.AddDays(1) - local;

    readonly struct Template
    {
        public readonly MissionKind Kind;
        public readonly int Target;
        public Template(MissionKind kind, int target) { Kind = kind; Target = target; }
    }

    
    /// <summary>
    /// Indexed by the tier of the hero slot chosen in ForDay.
    /// </summary>
    static readonly int[] HeroWaves = { 6, 10 };

    
    static readonly Template[][] Pools =
    {
        new[] { new Template(MissionKind.Kills, 600), new Template(MissionKind.Elites, 4),
                new Template(MissionKind.Level, 15), new Template(MissionKind.Wave, 7),
                new Template(MissionKind.Minutes, 5) },
        new[] { new Template(MissionKind.Bosses, 1), new Template(MissionKind.Wave, 12),
                new Template(MissionKind.WeaponLevel, 3), new Template(MissionKind.Kills, 1500),
                new Template(MissionKind.Minutes, 8) },
        new[] { new Template(MissionKind.Bosses, 3), new Template(MissionKind.Wave, 16),
                new Template(MissionKind.WeaponLevel, 5), new Template(MissionKind.Elites, 12),
                new Template(MissionKind.Level, 30) },
    };

    public static void ForDay(int day, Mission[] into)
    {
        // The seed depends only on the day, so every profile gets the same missions on the same
        // day and regenerating a day gives the same list.
        Rng rng = new((uint)(day * unchecked((int)0x9E3779B1) ^ unchecked((int)0x5EED1234)));
        int heroSlot = rng.NextInt(2);
        HeroKind hero = (HeroKind)rng.NextInt(HeroKits.Count);
        for (int i = 0; i < Count; i++)
        {
            Mission m = new() { Tier = (MissionTier)i };
            // The hero mission takes this tier's place and uses HeroWave, a kind that no pool
            // contains.
            if (i == heroSlot)
            {
                m.Kind = MissionKind.HeroWave;
                m.Target = HeroWaves[i];
                m.Hero = hero;
            }
            else
            {
                Template[] pool = Pools[i];
                int start = rng.NextInt(pool.Length);
                
                // Starting at a random index and wrapping skips kinds taken by earlier slots; each
                // pool has five distinct kinds and at most two are taken, so a free kind is always
                // found.
                for (int k = 0; k < pool.Length; k++)
                {
                    Template t = pool[(start + k) % pool.Length];
                    if (Uses(into, i, t.Kind)) continue;
                    m.Kind = t.Kind;
                    m.Target = t.Target;
                    break;
                }
            }
            into[i] = m;
        }
    }

    static bool Uses(Mission[] list, int before, MissionKind kind)
    {
        for (int i = 0; i < before; i++) if (list[i].Kind == kind) return true;
        return false;
    }

    
    
    
    
    public static bool Roll(Profile p, int today, out int credited)
    {
        credited = 0;
        DailyMissions d = p.Daily;
        if (d.Day == today) return false;
        // Ready missions of the old day are paid during the roll, so an unclaimed reward is not
        // lost when the day changes.
        if (d.Day >= 0)
            for (int i = 0; i < Count; i++)
                if (d.IsReady(i)) credited += d.List[i].Reward;
        p.ShardsEarned += credited;
        d.Day = today;
        ForDay(today, d.List);
        for (int i = 0; i < Count; i++) { d.Progress[i] = 0; d.Claimed[i] = false; }
        return true;
    }

    public static bool Roll(Profile p, int today) => Roll(p, today, out _);

    
    
    public static int Track(Profile p, World w, int today)
    {
        // Demo runs count toward no mission.
        if (w == null || (w.Config != null && w.Config.Demo)) return 0;
        Roll(p, today);
        DailyMissions d = p.Daily;
        int done = 0;
        for (int i = 0; i < Count; i++)
        {
            // Finished slots are skipped, so their Progress and the returned bits reflect only new
            // completions.
            if (d.IsDone(i)) continue;  
            Mission m = d.List[i];
            int measured = Measure(m, w);
            // With Kills at 450 of 600 and a run of 200 kills, next is 650 and is clamped to 600;
            // calling Track twice for one world counts its kills twice.
            int next = m.Cumulative ? d.Progress[i] + measured : Math.Max(d.Progress[i], measured);
            d.Progress[i] = Math.Min(next, m.Target);
            // The result is a bit mask of slots completed by this call, such as 5 for slots 0 and
            // 2.
            if (d.IsDone(i)) done |= 1 << i;
        }
        return done;
    }

    /// <summary>
    /// Minutes counts one per 3600 ticks, so 7199 ticks gives 1; the default arm handles
    /// WeaponLevel.
    /// </summary>
    public static int Measure(Mission m, World w) => m.Kind switch
    {
        MissionKind.Kills => w.Kills,
        MissionKind.Elites => w.EliteKills,
        MissionKind.Bosses => w.BossKills,
        MissionKind.Wave => w.Wave,
        MissionKind.HeroWave => w.Kind == m.Hero ? w.Wave : 0,
        MissionKind.Level => w.Player.Level,
        MissionKind.Minutes => w.Tick / 3600,
        _ => MaxWeaponLevel(w),
    };

    static int MaxWeaponLevel(World w)
    {
        int best = 0;
        for (int i = 0; i < WeaponCount; i++) best = Math.Max(best, w.WeaponLevel(i));
        return best;
    }

    
    public static bool Claim(Profile p, int slot)
    {
        DailyMissions d = p.Daily;
        // Rejects out-of-range slots, unfinished missions and already claimed ones, so each reward
        // is paid once.
        if (slot < 0 || slot >= Count || !d.IsReady(slot)) return false;
        d.Claimed[slot] = true;
        p.ShardsEarned += d.List[slot].Reward;
        return true;
    }

    public static string Text(Mission m) => m.Kind switch
    {
        MissionKind.Kills => $"Élimine {StatText.Big(m.Target)} ennemis",
        MissionKind.Elites => $"Élimine {m.Target} élites",
        MissionKind.Bosses => m.Target <= 1 ? "Bats un boss" : $"Bats {m.Target} boss",
        MissionKind.Wave => $"Atteins la vague {m.Target}",
        MissionKind.HeroWave => $"Atteins la vague {m.Target} avec {With(m.Hero)}",
        MissionKind.Level => $"Atteins le niveau {m.Target}",
        MissionKind.WeaponLevel => $"Monte une arme au niveau {m.Target}",
        _ => $"Tiens {m.Target} minutes",
    };

    
    public static string Scope(Mission m) => m.Cumulative ? "SUR LA JOURNÉE" : "EN UNE RUN";

    static string With(HeroKind kind)
    {
        string n = HeroKits.Of(kind).Name;
        // A leading article is lowercased so it reads inside the sentence, as "Le X" becoming "le
        // X".
        if (n.StartsWith("La ") || n.StartsWith("Le ") || n.StartsWith("L'"))
            return char.ToLowerInvariant(n[0]) + n[1..];
        return n;
    }

    
    /// <summary>
    /// Yields every text the mission code can display: each pool template with its scope, each hero
    /// wave target for every hero, and the uppercased tier names.
    /// </summary>
    public static IEnumerable<string> AllTexts()
    {
        for (int t = 0; t < Pools.Length; t++)
            foreach (Template tpl in Pools[t])
            {
                Mission m = new() { Kind = tpl.Kind, Target = tpl.Target, Tier = (MissionTier)t };
                yield return Text(m);
                yield return Scope(m);
            }
        for (int t = 0; t < HeroWaves.Length; t++)
            for (int k = 0; k < HeroKits.Count; k++)
                yield return Text(new Mission { Kind = MissionKind.HeroWave, Target = HeroWaves[t], Hero = (HeroKind)k });
        foreach (string n in TierNames) yield return n.ToUpperInvariant();
    }
}
