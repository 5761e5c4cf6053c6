using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// Les options de lancement lues par GameBootstrap : capture d'un écran (-capture -ecran -profil
    /// -graine -vague -choix -delai), sauvegarde et héros (-sauvegarde -heros).
    /// </summary>
    public class LaunchTests
    {
        /// <summary>Lance une capture vers home/capture.png, lit l'écran une fois l'image prise,
        /// attend qu'elle quitte d'elle-même ; l'image doit exister à la taille de l'écran et le
        /// journal la citer.</summary>
        static string Capture(string home, params string[] args)
        {
            string png = Path.Combine(home, "capture.png");
            var game = new Game(home, new[] { "-capture", png }.Concat(args).ToArray());
            // Le jeu reste encore 1,5 s après l'image : le temps d'imprimer l'écran.
            bool taken = SpinWait.SpinUntil(() => game.Output.Contains("Capture : "), TimeSpan.FromSeconds(45));
            game.Send("screen");
            string output = game.Finish(TimeSpan.FromSeconds(60));
            Assert.True(taken && game.ExitCode == 0, output);
            Assert.Contains("Capture : " + png + " | ", output);
            // Signature PNG, puis l'en-tête IHDR : 1920 x 1080, la taille de l'écran.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 7, 128, 0, 0, 4, 56 },
                File.ReadAllBytes(png).Take(24));
            return output;
        }

        [Fact]
        public void CaptureOpensTheScreenOnTheProfileWithoutWritingIt()
        {
            string home = Game.Home();
            string profile = Path.Combine(home, "profil.json");
            File.WriteAllText(profile, "{\"version\": 1, \"heros\": \"calligraphe\"}");
            string screen = Game.Screen(Capture(home, "-ecran", "heros", "-profil", profile, "-delai", "2"));
            Assert.Contains("  CHOIX DU HÉROS\n", screen);
            Assert.Contains("  LA CALLIGRAPHE\n", screen);
            // Ni le profil, ni sauvegarde, ni PlayerPrefs : rien d'autre que l'image n'est écrit.
            Assert.Equal("{\"version\": 1, \"heros\": \"calligraphe\"}", File.ReadAllText(profile));
            Assert.Equal(new[] { "capture.png", "profil.json" }, Directory.GetFiles(home, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void CaptureWaitsForTheCardPickedOnTheSeededOffer()
        {
            string screen = Game.Screen(Capture(Game.Home(),
                "-ecran", "evolution", "-graine", "42", "-vague", "5", "-choix", "2", "-delai", "1"));
            Assert.Contains("  VAGUE 5\n", screen);
            Assert.Contains("  RAFALE INFINIE\n", screen);
        }

        [Fact]
        public void CaptureShrugsOffBadValues()
        {
            // Écran inconnu : le titre ; graine, vague, choix et délai illisibles : leurs défauts,
            // donc la capture à 5 s sans attendre de carte.
            string screen = Game.Screen(Capture(Game.Home(),
                "-ecran", "nulle-part", "-graine", "-5", "-vague", "sept", "-choix", "x", "-delai", "abc"));
            Assert.Contains("  MYSWARM\n", screen);
            Assert.Contains("  VAGUE MAX\n", screen);
        }

        [Fact]
        public void SavePathAndHeroComeFromTheCommandLine()
        {
            string home = Game.Home();
            string save = Path.Combine(home, "dossier", "s.json");
            Directory.CreateDirectory(Path.GetDirectoryName(save));
            File.WriteAllText(save, "{\"version\": 1, \"heros\": \"danseur\"}");
            var game = new Game(home, "-sauvegarde", save, "-heros", "harmoniste");
            game.Send("wait 1", "key enter", "wait 1", "screen", "key enter", "wait 2", "quit");
            string output = game.Finish(TimeSpan.FromSeconds(30));

            Assert.True(game.ExitCode == 0, output);
            Assert.Contains("  L'HARMONISTE\n", Game.Screen(output));
            string json = File.ReadAllText(save);
            Assert.Contains("\"heros\": \"harmoniste\"", json);
            Assert.Contains("\"runs\": 1,", json);
            Assert.False(File.Exists(Path.Combine(home, ".config", "unity3d", "MySwarm", "MySwarm", "sauvegarde.json")));
        }

        /// <summary>La capture du salon ouvre des ports : avec les autres tests réseau, un à la fois.</summary>
        [Collection("Réseau")]
        public class Salon
        {
            [Fact]
            public void CaptureOfTheHostedLobby()
            {
                string output = Capture(Game.Home(), "-heberger", "-reseau-local", "-delai", "3");
                Assert.Contains("Multijoueur : partie ouverte, code ", output);
                Assert.Contains("  SALON\n", Game.Screen(output));
            }
        }
    }
}
