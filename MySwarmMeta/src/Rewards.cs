/*
 * Turns a finished run into meta rewards: Bank records the run in a RunSummary, then, outside demo
 * runs, adds shards, hero experience, lifetime stats, records and seen cards to the profile.
 */
using System;
using MySwarm.Sim;

namespace MySwarm.Meta;




public static class Rewards
{
    public const int PerWave = 2;
    public const int PerBoss = 20;
    public const int PerElite = 1;

    
    public const int HeroXpPerWave = 10;
    public const int HeroXpPerBoss = 40;

    /// <summary>
    /// Wave 1 counts as nothing cleared and wave 7 as six; for wave 7 with one boss and three
    /// elites, Shards gives 12 + 20 + 3 = 35.
    /// </summary>
    public static int WavesCleared(int wave) => wave <= 1 ? 0 : wave - 1;

    public static int Shards(int wave, int bosses, int elites)
        => PerWave * WavesCleared(wave) + PerBoss * bosses + elites;

    public static int HeroXp(int wave, int bosses)
        => HeroXpPerWave * WavesCleared(wave) + HeroXpPerBoss * bosses;

    public static RunSummary Bank(Profile p, World w)
    {
        int i = (int)w.Kind;
        RunSummary s = new()
        {
            Wave = w.Wave, Kills = w.Kills, Elites = w.EliteKills, Bosses = w.BossKills,
            Level = w.Player.Level, Ticks = w.Tick,
            Hero = w.Kind,
            HeroLevelBefore = p.HeroLevel(w.Kind),
            HeroXpTotal = p.HeroXp[i],
        };
        s.HeroLevelAfter = s.HeroLevelBefore;

        // The demo returns before any profile field changes, with the hero level before and after
        // left equal.
        if (w.Config != null && w.Config.Demo) return s;  // la démo ne compte pas

        s.Shards = Shards(w.Wave, w.BossKills, w.EliteKills);
        // The first run never counts as a new best wave.
        s.NewBestWave = p.Runs > 0 && s.Wave > p.BestWave;

        // Experience is capped at HeroLevels.MaxXp, so s.HeroXp holds the gain actually kept,
        // which is zero once the cap is reached.
        int xp = Math.Min(HeroLevels.MaxXp, p.HeroXp[i] + HeroXp(w.Wave, w.BossKills));
        s.HeroXp = xp - p.HeroXp[i];
        p.HeroXp[i] = xp;
        s.HeroXpTotal = xp;
        s.HeroLevelAfter = p.HeroLevel(w.Kind);

        p.ShardsEarned += s.Shards;
        p.Runs++;
        p.TotalKills += s.Kills;
        p.BossKills += s.Bosses;

        if (s.Wave > p.BestWave) p.BestWave = s.Wave;
        if (s.Kills > p.BestKills) p.BestKills = s.Kills;
        for (int c = 0; c < Cards.All.Length; c++)
            if (w.CardLevel[c] > 0) p.Seen.Add(Cards.All[c].Id);

        return s;
    }
}
