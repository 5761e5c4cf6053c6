/*
 * Launches the game on a save JSON written by each test, plays a pipe-separated script from the
 * title screen, and checks both the printed screens and the save left behind. `Play` appends the
 * final quit, checks a zero exit code, cuts the output into screens between the screen and end
 * markers, and returns the save's text through its out parameter. Expected mission, reward and
 * patch-note text comes from the Meta classes, so the tests follow today's missions and the latest
 * note rather than fixed strings.
 */
using System;
using System.IO;
using System.Linq;
using MySwarm.Meta;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// Ce que l'écran titre ouvre, joué comme un joueur le joue : arbre de compétences, missions du
    /// jour, notes de patch, bibliothèque et guide des évolutions, sur des sauvegardes écrites à la main.
    /// </summary>
    public class TitleTests
    {
        /// <summary>
        /// Leaves the title time to appear before the first step.
        /// </summary>
        const string Start = "wait 1.5";
        /// <summary>
        /// Pipe-separated like Play's input, so it can be spliced into the middle of a script.
        /// </summary>
        const string Abandon = "key escape|wait 0.5|point Abandonner la run|click|wait 0.3|point Confirmer l'abandon|click|wait 0.8";

        /// <summary>Lance le jeu sur une sauvegarde `json` (null : aucune), joue `input` (étapes
        /// séparées par |), puis quitte. Rend chaque écran imprimé et la sauvegarde qui reste.</summary>
        static string[] Play(string json, string input, out string save, params string[] args)
        {
            string home = Game.Home();
            save = Path.Combine(home, "s.json");
            // With null, no file is written and the game starts from a new save at that path.
            if (json != null) File.WriteAllText(save, json);
            var game = new Game(home, new[] { "-sauvegarde", save }.Concat(args).ToArray());
            game.Send((input + "|quit").Split('|'));
            string output = game.Finish(TimeSpan.FromSeconds(60));
            Assert.True(game.ExitCode == 0, output);
            // From here `save` holds the file's text, not its path.
            save = File.ReadAllText(save);
            // Skip(1) drops the output before the first screen. A screen with no end marker makes
            // IndexOf return -1 and Substring throw.
            return output.Split("----- écran -----\n").Skip(1).Select(s => s.Substring(0, s.IndexOf("----- fin", StringComparison.Ordinal))).ToArray();
        }

        static string Daily(int day, string progress, string claimed)
        {
            // `progress` and `claimed` are inserted verbatim as JSON array contents, one entry per
            // mission.
            return "{\"version\": 1, \"missions\": {\"jour\": " + day + ", \"progres\": [" + progress + "], \"recuperees\": [" + claimed + "]}}";
        }

        [Fact]
        public void TreeBuysWhatTheShardsPayAndNothingWhenShort()
        {
            // With 100 shards, two Force ranks cost 30 in all and leave 70. Départ armé costs 100,
            // so 30 are missing and nothing is bought.
            string[] s = Play("{\"version\": 1, \"eclats_gagnes\": 100}",
                Start + "|point Arbre de compétences|click|wait 0.5|point Force|click|wait 0.3|click|wait 0.3"
                + "|point Départ armé|click|wait 0.3|screen", out string save);
            Assert.Contains("  70 Éclats\n", s[0]);
            Assert.Contains("  Prix : 100 Éclats. Il en manque 30.\n", s[0]);
            Assert.Contains("\"arbre\": {\n  \"force\": 2\n }", save);
        }

        [Fact]
        public void TreeResetTakesTwoPressesAndPlayOpensTheHeroes()
        {
            // The first press only moves focus to Confirmer and refunds nothing; the second
            // returns all 100 and empties the tree.
            string[] s = Play("{\"version\": 1, \"eclats_gagnes\": 100, \"arbre\": {\"force\": 2}}",
                Start + "|point Arbre de compétences|click|wait 0.5|point Réinitialiser|click|wait 0.3|screen"
                + "|point Confirmer|click|wait 0.3|screen|point Jouer|click|wait 0.5|screen", out string save);
            Assert.Contains("  70 Éclats\n", s[0]);
            Assert.Contains("> Confirmer\n", s[0]);
            Assert.Contains("  100 Éclats\n", s[1]);
            Assert.Contains("  CHOIX DU HÉROS\n", s[2]);
            Assert.Contains("\"arbre\": {}", save);
        }

        [Fact]
        public void TreeFromTheSummaryPlaysARunWithTheBoughtNode()
        {
            // The only screen is taken in the second run, started from the tree. It still offers
            // the owned Départ armé choice at wave 1.
            string[] s = Play("{\"version\": 1, \"eclats_gagnes\": 110, \"arbre\": {\"force\": 1, \"depart_arme\": 1}}",
                Start + "|point Jouer|click|wait 0.5|key enter|wait 1.5|" + Abandon
                + "|point Arbre de compétences|click|wait 0.5|point Jouer|click|wait 1|screen", out string save);
            Assert.Contains("  Départ armé : choisis ton arme\n", s[0]);
            Assert.Contains("  VAGUE 1\n", s[0]);
            // Quitter pendant la seconde run la compte aussi.
            Assert.Contains("\"runs\": 2", save);
        }

        [Fact]
        public void ADoneMissionIsClaimedOnceAndAnOpenOneNot()
        {
            var today = new Mission[Missions.Count];
            Missions.ForDay(Missions.Today(), today);
            string reward = "RÉCUPÉRER  +" + today[0].Reward;
            // Mission 0 is at its target; the others are at 0 and none is claimed. Clicking open
            // mission 2 must leave the reward button unchanged.
            string[] s = Play(Daily(Missions.Today(), today[0].Target + ", 0, 0", "false, false, false"),
                Start + "|point " + Missions.Text(today[2]) + "|click|wait 0.3|screen"
                + "|point " + reward + "|click|wait 0.3|click|wait 0.3|screen", out string save);
            Assert.Contains("  " + reward + "\n", s[0]);
            Assert.Contains("  RÉCUPÉRÉE\n", s[1]);
            Assert.Contains("  " + today[0].Reward + "\n  ÉCLATS\n", s[1]);
            // Clicking the reward twice pays it only once.
            Assert.Contains("\"eclats_gagnes\": " + today[0].Reward + ",", save);
            Assert.Contains("\"recuperees\": [true, false, false]", save);
        }

        [Fact]
        public void YesterdaysMissionsGiveWayToTodaysAndARunCountsAtItsEnd()
        {
            int day = Missions.Today();
            var today = new Mission[Missions.Count];
            Missions.ForDay(day, today);
            int h = Array.FindIndex(today, m => m.Kind == MissionKind.HeroWave);
            // Hier : la première récupérée, les deux autres accomplies et payées au changement de jour.
            string[] s = Play(Daily(day - 1, "999, 999, 999", "true, false, false"),
                Start + "|point Jouer|click|wait 0.5|key enter|wait 1.5|" + Abandon + "|point Menu|click|wait 1|screen",
                out string save, "-heros", MySwarm.Sim.HeroKits.Of(today[h].Hero).Id);
            foreach (Mission m in today) Assert.Contains("  " + Missions.Text(m) + "\n", s[0]);
            Assert.Contains("  " + Missions.Text(today[h]) + "\n  1 / " + today[h].Target + "\n", s[0]);
            Assert.Contains("\"jour\": " + day + ",", save);
            Assert.Contains("\"eclats_gagnes\": " + (Missions.TierRewards[1] + Missions.TierRewards[2]) + ",", save);
        }

        [Fact]
        public void PatchNotesShowANoteAndTheBadgeIsGoneOnceSeen()
        {
            // With no save the NOUVEAU badge shows; opening note 0.7 records the latest version as
            // seen.
            string[] s = Play(null, Start + "|screen|point Notes de patch|click|wait 0.5|point 0.7|click|wait 0.3|screen"
                + "|point Retour|click|wait 0.5", out string save);
            Assert.Contains("  NOUVEAU\n", s[0]);
            Assert.Contains("  VERSION 0.7\n  9 DÉCEMBRE 2026\n  HUIT HÉROS\n", s[1]);
            Assert.Contains("\"notes_vues\": \"" + PatchNotes.Latest.Version + "\"", save);

            string home = Game.Home(), path = Path.Combine(home, "s.json");
            // The returned save is written to a fresh home, so only its content carries the seen
            // state.
            File.WriteAllText(path, save);
            var again = new Game(home, "-sauvegarde", path);
            again.Send(Start, "screen", "quit");
            string screen = Game.Screen(again.Finish(TimeSpan.FromSeconds(60)));
            Assert.Contains("  Notes de patch\n", screen);
            Assert.DoesNotContain("NOUVEAU", screen);
        }

        [Fact]
        public void LibraryFiltersCountsAndTriesAHeroCardThatBanksNothing()
        {
            // One seen card gives 1 of 32 discovered. Trying a hero card starts a demo at wave 4;
            // abandoning it pays +0 shards, counts no run and adds no seen card.
            string[] s = Play("{\"version\": 1, \"cartes_vues\": [\"arme_lames\"]}",
                Start + "|point Bibliothèque|click|wait 0.7|point ARMES|click|wait 0.3|screen"
                + "|point LE DANSEUR DE VENT|click|wait 0.3|point SORTS|click|wait 0.3|point Lame de vent|click|wait 0.3|screen"
                + "|point Essayer|click|wait 1|key escape|wait 0.5|point Inventaire|click|wait 0.5|screen"
                + "|point Retour|click|wait 0.3|point Abandonner la run|click|wait 0.3|point Confirmer l'abandon|click|wait 0.8|screen", out string save);
            Assert.Contains("  Découvertes 1 / 32\n", s[0]);
            // Un premier clic choisit la carte sans la lancer.
            Assert.Contains("  EFFET EN RUN\n", s[1]);
            Assert.Contains("  COMMENT L'OBTENIR\n", s[1]);
            Assert.Contains("  Démo avec Le Danseur de vent, vague 4, carte déjà prise. Rien n'est gagné.\n", s[1]);
            Assert.Contains("  Le Danseur de vent     Niveau ", s[2]);
            Assert.Contains("  Lame de vent\n", s[2]);
            Assert.Contains("  4\n  VAGUE\n", s[3]);
            Assert.Contains("  +0 Éclats\n", s[3]);
            Assert.Contains("\"runs\": 0", save);
            Assert.Contains("\"cartes_vues\": [\n  \"arme_lames\"\n ]", save);
        }

        [Fact]
        public void GuideCellShowsItsCardAndASecondPressTriesItsRecipe()
        {
            // The first click on Jumeaux shows its recipe. The bare second click starts a trial
            // whose inventory holds the evolution and both of its parts.
            string[] s = Play(null, Start + "|point Bibliothèque|click|wait 0.7|point GUIDE DES ÉVOLUTIONS|click|wait 0.5"
                + "|point Jumeaux|click|wait 0.3|screen|click|wait 1|key escape|wait 0.5|point Inventaire|click|wait 0.5|screen", out _);
            Assert.Contains("  Monter Chakram et Précision au niveau 5 : proposée d'office.", s[0]);
            foreach (string card in new[] { "Jumeaux", "Chakram", "Précision" }) Assert.Contains("  " + card + "\n", s[1]);
        }
    }
}
