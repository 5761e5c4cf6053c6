/*
 * Drives the Meta layer as the game uses it, with a fresh profile or save path per test: saving
 * and loading with the backup fallback, clamping of read values, buying and resetting skill ranks,
 * daily missions, banking a run and key rebinding. Several tests build a World from
 * SkillTree.Loadout so a profile change can be seen in a running simulation.
 */
using System;
using System.IO;
using System.Linq;
using MySwarm.Meta;
using MySwarm.Sim;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// MySwarm.Meta comme le jeu s'en sert : sauvegarde, arbre, missions, gains, touches.
    /// </summary>
    public class MetaTests
    {
        /// <summary>
        /// The folder named here does not exist yet; the first Save must create it, so no test sees
        /// another's file.
        /// </summary>
        static string SavePath() => Path.Combine(Path.GetTempPath(), "myswarm-" + Guid.NewGuid().ToString("N"), "sauvegarde.json");

        [Fact]
        public void SaveThenLoadGivesBackTheProfile()
        {
            string path = SavePath();
            // The pseudo holds a quote so the string escaping of the save is exercised.
            var p = new Profile { ShardsEarned = 120, Hero = (HeroKind)2, Pseudo = "Zoé \"x\"", Relay = "relais.example:5000",
                                  PatchSeen = PatchNotes.Latest.Version, Runs = 4, BestWave = 9, BestKills = 300, TotalKills = 900, BossKills = 2 };
            p.HeroXp[2] = 500;
            p.Ranks[SkillTree.IndexOf("force")] = 2;
            p.Options.VSync = false;
            p.Options.Volume = 3;
            p.Options.RenderScale = 70;
            p.Options.ScreenMode = 2;
            KeyMap.Assign(p.Options, KeyAction.Dash, "<Keyboard>/leftShift");
            p.Seen.Add("tempo");
            Missions.Roll(p, 9000);
            p.Daily.Progress[0] = 1;

            Assert.True(SaveFile.Save(path, p));
            Profile back = SaveFile.Load(path, out LoadStatus status);
            Assert.Equal(LoadStatus.Ok, status);
            // Comparing the two serializations checks every saved field at once, including those
            // not asserted one by one.
            Assert.Equal(SaveFile.Serialize(p), SaveFile.Serialize(back));
            // Shards are derived, not stored: 120 earned minus 30 spent on two ranks of force
            // gives 90.
            Assert.Equal(90, back.Shards);
            Assert.Equal("<Keyboard>/leftShift", KeyMap.PathOf(back.Options, KeyAction.Dash));
            Assert.Equal(p.Daily.List, back.Daily.List);
        }

        [Fact]
        public void UnreadableSaveIsSetAsideForTheBackupThenANewProfile()
        {
            string path = SavePath();
            Assert.Equal(0, SaveFile.Load(path, out LoadStatus status).ShardsEarned);
            Assert.Equal(LoadStatus.New, status);

            SaveFile.Save(path, new Profile { ShardsEarned = 10 });
            // The second Save keeps the first as the backup, which is where the 10 read below
            // comes from.
            SaveFile.Save(path, new Profile { ShardsEarned = 20 });
            File.WriteAllText(path, "{ \"version\": 1, \"eclats_gag");
            Assert.Equal(10, SaveFile.Load(path, out status).ShardsEarned);
            Assert.Equal(LoadStatus.FromBackup, status);
            // The unreadable file is kept aside under BrokenSuffix.
            Assert.True(File.Exists(path + SaveFile.BrokenSuffix));

            // With the backup unreadable too, an array where an object is expected, the load is
            // Lost and the profile starts empty.
            File.WriteAllText(path + SaveFile.BackupSuffix, "[1, 2]");
            Assert.Equal(0, SaveFile.Load(path, out status).ShardsEarned);
            Assert.Equal(LoadStatus.Lost, status);
        }

        [Fact]
        public void ParseBringsOutOfRangeValuesBackIntoTheRules()
        {
            Profile p = SaveFile.Parse("{\"version\": 1, \"eclats_gagnes\": 100, \"heros_xp\": {\"" + HeroKits.All[0].Id + "\": 99999},"
                + " \"arbre\": {\"force\": 9}, \"records\": {\"runs\": -4}, \"options\": {\"volume\": 42, \"mode_ecran\": -1,"
                + " \"echelle_rendu\": 75, \"touches\": {\"dash\": \"<Keyboard>/escape\"}}, \"multijoueur\": {\"pseudo\": \"  un pseudo bien trop long \"},"
                + " \"missions\": {\"jour\": 9000, \"progres\": [99999, -3]}}");
            // Out-of-range values are clamped or reset: XP to MaxXp, force from 9 to its top rank
            // 3, negative runs to 0, volume 42 to 10, screen mode -1 to 0. Render scale 75 comes
            // back as 100 while 70 round-trips in the save test, so not every value in range is
            // kept.
            Assert.Equal(HeroLevels.MaxXp, p.HeroXp[0]);
            Assert.Equal(3, p.Ranks[SkillTree.IndexOf("force")]);
            Assert.Equal(0, p.Runs);
            Assert.Equal((10, 0, 100), (p.Options.Volume, p.Options.ScreenMode, p.Options.RenderScale));
            // Escape cannot be bound, so the dash entry is dropped and the keys stay at their
            // defaults.
            Assert.True(KeyMap.IsDefault(p.Options));
            // The pseudo is trimmed and cut to its first 16 characters.
            Assert.Equal("un pseudo bien t", p.Pseudo);
            // Progress is clamped to the mission's target above and to 0 below.
            Assert.Equal((p.Daily.List[0].Target, 0), (p.Daily.Progress[0], p.Daily.Progress[1]));
            // Un arbre plus cher que les Éclats gagnés est remboursé en entier.
            Assert.Equal(0, SaveFile.Parse("{\"version\": 1, \"eclats_gagnes\": 20, \"arbre\": {\"force\": 2}}").Ranks.Sum());
            // Without a version key the text is refused.
            Assert.Throws<FormatException>(() => SaveFile.Parse("{\"eclats_gagnes\": 5}"));
        }

        [Fact]
        public void SkillTreeSpendsShardsAndItsRanksReachTheRun()
        {
            int force = SkillTree.IndexOf("force"), rythme = SkillTree.IndexOf("rythme");
            var p = new Profile { ShardsEarned = 25 };
            Assert.Equal(BuyCheck.Locked, SkillTree.Check(p, rythme));
            Assert.True(SkillTree.Buy(p, force));
            // The first rank of force costs 10: 25 - 10 = 15, and rythme, locked before, becomes
            // buyable.
            Assert.Equal(15, p.Shards);
            Assert.Equal(BuyCheck.TooExpensive, SkillTree.Check(p, force));
            Assert.False(SkillTree.Buy(p, force));
            Assert.True(SkillTree.Buy(p, rythme));
            p.ShardsEarned = 1000;
            Assert.True(SkillTree.Buy(p, force) && SkillTree.Buy(p, force));
            Assert.Equal(BuyCheck.Maxed, SkillTree.Check(p, force));
            Assert.False(SkillTree.Buy(p, force));
            // Reset refunds every rank bought, 80 here, and returns the sum; Shards goes back to
            // the full 1000 earned.
            Assert.Equal(80, SkillTree.Reset(p));
            Assert.Equal(1000, p.Shards);

            float hp = new World(SkillTree.Loadout(p, 1), null).Player.Hp;
            p.Ranks[SkillTree.IndexOf("endurance")] = 1;
            // One rank of endurance adds 10 to the player's starting Hp.
            Assert.Equal(hp + 10f, new World(SkillTree.Loadout(p, 1), null).Player.Hp, 3);
        }

        [Fact]
        public void MissionsOfADayAreTrackedAfterARunAndPaidOnce()
        {
            var p = new Profile();
            var again = new Mission[Missions.Count];
            Assert.True(Missions.Roll(p, 9000));
            // ForDay fills an array for a day without any profile; the same day must give the same
            // list.
            Missions.ForDay(9000, again);
            Assert.Equal(p.Daily.List, again);
            Assert.Equal(Missions.Count, p.Daily.List.Select(m => m.Kind).Distinct().Count());

            // Une run avec le héros de la mission qui atteint sa vague.
            int h = Array.FindIndex(p.Daily.List, m => m.Kind == MissionKind.HeroWave);
            p.Hero = p.Daily.List[h].Hero;
            SimConfig config = SkillTree.Loadout(p, 1);
            config.StartWave = 10;
            // Track returns a bit mask of the missions completed, bit h for mission h.
            Assert.NotEqual(0, Missions.Track(p, new World(config, null), 9000) & 1 << h);
            Assert.True(Missions.Claim(p, h));
            // A second claim of the same mission returns false and pays nothing.
            Assert.False(Missions.Claim(p, h));
            Assert.Equal(p.Daily.List[h].Reward, p.ShardsEarned);
        }

        [Fact]
        public void BankPaysARunAndADemoBanksNothing()
        {
            var p = new Profile();
            SimConfig config = SkillTree.Loadout(p, 1);
            config.StartWave = 7;
            var w = new World(config, null);
            for (int i = 0; i < 120; i++) w.Step(new InputFrame());
            RunSummary s = Rewards.Bank(p, w);
            // From StartWave 7 the fixed part is 12 shards and 60 hero XP; bosses and elites
            // killed in the 120 steps add on top.
            Assert.Equal(2 * 6 + 20 * w.BossKills + w.EliteKills, s.Shards);
            Assert.Equal((s.Shards, 1, 7, w.Kills), (p.ShardsEarned, p.Runs, p.BestWave, p.TotalKills));
            Assert.Equal(10 * 6 + 40 * w.BossKills, p.HeroXp[(int)p.Hero]);

            SimConfig demo = SkillTree.Loadout(p, 2);
            demo.Demo = true;
            demo.StartWave = 9;
            var d = new World(demo, null);
            // A demo run still reports its wave but changes nothing in the profile and completes
            // no mission.
            Assert.Equal(9, Rewards.Bank(p, d).Wave);
            Assert.Equal(0, Missions.Track(p, d, 9000));
            Assert.Equal((s.Shards, 1, 7), (p.ShardsEarned, p.Runs, p.BestWave));
        }

        [Fact]
        public void KeyMapSwapsOnAConflictAndRepairsSharedKeys()
        {
            var o = new Options();
            Assert.True(KeyMap.Assign(o, KeyAction.Dash, "<Keyboard>/w"));
            // Giving dash the up key swaps them: up takes dash's old key.
            Assert.Equal(("<Keyboard>/w", "<Keyboard>/space"), (KeyMap.PathOf(o, KeyAction.Dash), KeyMap.PathOf(o, KeyAction.Up)));
            Assert.False(KeyMap.Assign(o, KeyAction.Dash, "<Keyboard>/escape"));
            Assert.False(KeyMap.Assign(o, KeyAction.Dash, KeyMap.StatsKey));
            Assert.False(KeyMap.Assign(o, KeyAction.Dash, "<Mouse>/left-button"));
            // Retour sur les touches d'origine : rien n'est plus stocké.
            Assert.True(KeyMap.Assign(o, KeyAction.Up, "<Keyboard>/w"));
            // Keys equal to the defaults are not stored, so the map counts as default again.
            Assert.True(KeyMap.IsDefault(o));

            o.Keys[(int)KeyAction.SpellA] = "<Keyboard>/e";
            KeyMap.Repair(o);
            Assert.True(KeyMap.IsDefault(o));
        }

        [Fact]
        public void TreePreviewListsWhatTheNextRankChanges()
        {
            var lines = new CardLine[TreePreview.MaxLines];
            var ranks = new int[SkillTree.All.Length];
            int force = SkillTree.IndexOf("force"), tempo = SkillTree.IndexOf("tempo");
            Assert.InRange(TreePreview.Lines(ranks, force, lines), 1, TreePreview.MaxLines);
            Assert.NotEqual(lines[0].Before, lines[0].After);
            Assert.NotNull(lines[0].Before);

            ranks[force] = 3;
            Assert.InRange(TreePreview.Lines(ranks, force, lines), 1, TreePreview.MaxLines);
            // At force's top rank, 3, the first line has no before value and is of kind Sheet.
            Assert.Equal((null, LineKind.Sheet), (lines[0].Before, lines[0].Kind));

            Assert.Equal("tempo", TreePreview.Card(tempo).Id);
            Assert.True(TreePreview.Lines(ranks, tempo, lines) > 0);
        }
    }
}
