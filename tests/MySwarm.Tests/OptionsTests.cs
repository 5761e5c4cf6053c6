/*
 * Drives the Options page of a freshly launched game with scripted mouse and keyboard steps, then
 * relaunches on the same save to read the rows back. The first test seeds a legacy prefs text
 * file; the game imports its display keys into its own save and strips them from that file. `Rows`
 * checks that labels and values appear as consecutive screen lines.
 */
using System;
using System.IO;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// Les options et les touches, menées au clavier et à la souris depuis le titre du jeu lancé.
    /// </summary>
    public class OptionsTests
    {
        [Fact]
        public void LegacyPrefsImportThenEveryRowChangedIsReadBackNextStart()
        {
            string home = Game.Home();
            string save = Path.Combine(home, "sauvegarde.json");
            // The legacy prefs file sits under the test's own home folder, so each run imports
            // from a file it wrote itself.
            string prefs = Path.Combine(home, ".config", "unity3d", "MySwarm", "MySwarm", "PlayerPrefs.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(prefs));
            File.WriteAllLines(prefs, new[] { "display.vsync=0", "display.fpscap=144", "display.mode=3", "display.width=1600", "display.height=900" });

            var game = new Game(home, "-sauvegarde", save);
            // A click left of a value steps it back; arrows step the focused row.
            game.Send("wait 1.5", "point Options", "click", "wait 0.5", "screen",
                "point Résolution", "click", "point Mode", "click", "point Limite d'images", "click",
                "point Synchro verticale", "click", "point Échelle de rendu", "click", "point Qualité", "click",
                "mouse 0 0", "wait 0.3", "key downArrow", "key downArrow", "key leftArrow", "key downArrow", "key leftArrow",
                "key downArrow", "key rightArrow", "point Secousses d'écran", "click", "point Flashs", "click",
                "point Nombres de dégâts", "click", "point Couleurs", "click", "point Retour", "click", "wait 0.5", "quit");
            string first = game.Finish(TimeSpan.FromSeconds(30));
            // The first screen already shows the imported prefs values.
            Rows(first, "Résolution", "1600 x 900", "Mode", "Fenêtre", "Synchro verticale", "Coupée", "Limite d'images", "144 images/s");
            // The display keys are gone from the prefs file after import, so the next launch
            // cannot import them again.
            Assert.DoesNotContain("display.", File.ReadAllText(prefs));

            game = new Game(home, "-sauvegarde", save);
            game.Send("wait 1.5", "point Options", "click", "wait 0.5", "screen", "quit");
            string next = Game.Screen(game.Finish(TimeSpan.FromSeconds(20)));
            // After the changes: 1600 x 900 stepped back to 1366 x 768, and window mode changed to
            // exclusive fullscreen. The frame cap row reads "Suit l'écran" because vertical sync
            // is now on, while the save still holds the stepped cap checked below.
            Rows(next, "Résolution", "1366 x 768", "Mode", "Plein écran exclusif", "Synchro verticale", "Activée",
                "Limite d'images", "Suit l'écran", "Échelle de rendu", "85 %", "Qualité", "Basse", "SON", "Volume général", "90 %",
                "Effets", "90 %", "Musique", "80 %", "CONFORT", "Secousses d'écran", "Coupées", "Flashs", "Adoucis",
                "Nombres de dégâts", "Masqués", "Couleurs", "Daltonisme");
            // The frame cap stepped before vertical sync took over.
            Assert.Contains("\"limite_images\": 120", File.ReadAllText(save));
        }

        [Fact]
        public void RebindSwapCancelResetThenTheNewDashKeyDashes()
        {
            string home = Game.Home();
            string save = Path.Combine(home, "sauvegarde.json");
            var game = new Game(home, "-sauvegarde", save);
            // Trace: clicking the Dash row (ESPACE) waits for a key, and X binds Dash. Binding
            // Grenade (E) to X swaps them, so Dash gets E. Escape on the Haut row (W) cancels.
            // Defaults restore everything, then Dash is bound to X again before the run.
            game.Send("wait 1.5", "point Options", "click", "wait 0.5", "point ESPACE", "click", "wait 0.3", "key tab", "wait 0.3", "screen",
                "key x", "wait 0.3", "point E", "click", "wait 0.3", "key x", "wait 0.3", "point W", "click", "wait 0.3", "key escape", "wait 0.3", "screen",
                "point Touches par défaut", "click", "wait 0.3", "screen",
                "point ESPACE", "click", "wait 0.3", "key x", "wait 0.3", "point Retour", "click", "wait 0.5",
                "point Jouer", "click", "wait 0.5", "key enter", "wait 1.5", "key space", "wait 0.3", "screen", "key x", "wait 0.3", "screen", "quit");
            // Five "screen" steps make six parts; part 0 is the output before the first screen.
            string[] screens = game.Finish(TimeSpan.FromSeconds(40)).Split("----- écran -----");
            Assert.Equal(6, screens.Length);
            // Tab is reserved: the row still waits.
            Rows(screens[1], "Dash", "Appuie sur une touche");
            Rows(screens[1], "Échap pour annuler. Une touche déjà prise échange les deux actions.");
            Rows(screens[2], "Haut", "W");
            Rows(screens[2], "Dash", "E", "Tir perforant", "Q", "Grenade", "X");
            // "Touches par défaut" restores ESPACE for Dash and E for Grenade.
            Rows(screens[3], "Dash", "ESPACE", "Tir perforant", "Q", "Grenade", "E");
            // Only the final binding is saved, since the run starts after it.
            Assert.Contains("\"dash\": \"<Keyboard>/x\"", File.ReadAllText(save));
            // The dash slot comes first in the HUD: its key tag, after its seconds while it recharges.
            Assert.DoesNotMatch(@"\n  \d+\n  X\n", screens[4]);
            // After X, the dash slot shows its seconds, then X, then the next slot's Q.
            Assert.Matches(@"\n  \d+\n  X\n  Q\n", screens[5]);
        }

        /// <summary>Ces lignes se suivent sur l'écran.</summary>
        static void Rows(string screen, params string[] lines) =>
            Assert.Contains("\n  " + string.Join("\n  ", lines) + "\n", screen.Replace("\n> ", "\n  "));
    }
}
