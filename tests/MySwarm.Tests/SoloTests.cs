using System;
using System.IO;
using System.Linq;
using MySwarm.Meta;
using MySwarm.Sim;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// Une run en solo depuis l'écran titre, jouée comme un joueur la joue : choix du héros, offre
    /// de cartes, pause, fin de run et ce que la sauvegarde en garde.
    /// </summary>
    public class SoloTests
    {
        /// Title "Jouer", then Enter on the hero page: the run starts.
        const string Run = "wait 1|point Jouer|click|wait 0.5|key enter|wait 1.5";

        /// <summary>Lance le jeu sur une sauvegarde `json` (null : aucune), joue `input` (étapes
        /// séparées par |), puis quitte. Rend chaque écran imprimé et le profil sauvé.</summary>
        static string[] Play(string json, string input, out Profile saved, int seconds = 30)
        {
            string home = Game.Home();
            string save = Path.Combine(home, "s.json");
            if (json != null) File.WriteAllText(save, json);
            var game = new Game(home, "-sauvegarde", save);
            game.Send((input + "|quit").Split('|'));
            string output = game.Finish(TimeSpan.FromSeconds(seconds + 20));
            Assert.True(game.ExitCode == 0, output);
            saved = SaveFile.Load(save, out _);
            return output.Split("----- écran -----\n").Skip(1).Select(s => s.Substring(0, s.IndexOf("----- fin", StringComparison.Ordinal))).ToArray();
        }

        [Fact]
        public void PickedHeroIsSavedPlayedAndItsRunBankedOnQuit()
        {
            string[] s = Play(null, "wait 1|point Jouer|click|wait 0.5|point SABREUR|click|wait 0.3|screen"
                + "|point Jouer|click|wait 1.5|screen", out Profile p);
            Assert.Contains("  LE SABREUR\n", s[0]);
            Assert.Contains("  150 / 150\n", s[1]); // the Sabreur's health: the run is his
            Assert.Equal(HeroKind.Sabreur, p.Hero);
            Assert.Equal(1, p.Runs);                // quitting mid-run banks it
        }

        [Fact]
        public void OfferRerollsThenIgnoresAPickUnderTheLockThenTakesTheNext()
        {
            string[] s = Play("{\"version\": 1, \"eclats_gagnes\": 200, \"arbre\": {\"force\": 1, \"depart_arme\": 1, \"savoir\": 1, \"relance\": 1}}",
                Run + "|screen|key tab|key 1|wait 0.1|screen|wait 0.5|key 2|wait 0.5|screen", out _);
            Assert.Contains("  Départ armé : choisis ton arme\n", s[0]);
            Assert.Contains("  Relancer (Tab) : 1\n", s[0]);
            // The reroll spent the only charge; the 1 pressed right after it was dropped.
            Assert.Contains("  Départ armé : choisis ton arme\n", s[1]);
            Assert.DoesNotContain("Relancer", s[1]);
            string[] lines = s[1].Split('\n');
            string second = lines.Where((l, i) => i > 0 && lines[i - 1] == "  AUTOMATISMES").ElementAt(1);
            Assert.DoesNotContain("Départ armé", s[2]);
            Assert.Contains(second + "\n", s[2]);   // the second card is now in the HUD's weapons
        }

        [Fact]
        public void PauseHoldsTheClockAndAbandonTakesTwoPresses()
        {
            string[] s = Play(null, Run + "|key escape|wait 0.2|screen|wait 1.5|screen|point Reprendre|click|wait 2|screen"
                + "|key escape|wait 0.2|point Abandonner la run|click|wait 0.2|screen|point Confirmer l'abandon|click|wait 0.5|screen"
                + "|point Menu|click|wait 0.5|screen", out Profile p);
            string Clock(string screen) => screen.Split('\n').First(l => l.StartsWith("  00:"));
            Assert.Contains("  PAUSE\n", s[0]);
            Assert.Equal(Clock(s[0]), Clock(s[1]));
            Assert.DoesNotContain("PAUSE", s[2]);
            Assert.NotEqual(Clock(s[1]), Clock(s[2]));
            Assert.Contains("> Confirmer l'abandon\n", s[3]);
            Assert.Contains("  RUN ABANDONNÉE\n", s[4]);
            Assert.Contains("  1\n  RUNS\n", s[5]);
            Assert.Equal(1, p.Runs);
        }

        [Fact]
        public void DeathShowsTheSummaryAndBanksTheRun()
        {
            string[] s = Play("{\"version\": 1, \"eclats_gagnes\": 7, \"records\": {\"runs\": 2, \"meilleure_vague\": 3, \"meilleurs_elimines\": 500, \"elimines\": 40}}",
                Run + "|wait 24|screen", out Profile p, 40);
            Assert.Contains("  TU ES TOMBÉ\n", s[0]);
            Assert.Contains("  +0 Éclats\n", s[0]);
            string[] lines = s[0].Split('\n');
            int kills = int.Parse(lines[Array.IndexOf(lines, "  ÉLIMINÉS") - 1].Trim());
            Assert.Equal(3, p.Runs);
            Assert.Equal(40 + kills, p.TotalKills);
            Assert.Equal(7, p.ShardsEarned);
            Assert.Equal(3, p.BestWave);
        }
    }
}
