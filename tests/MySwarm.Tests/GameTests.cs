using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// Le jeu lancé comme un joueur le lance : le programme Player dans son propre processus, sa
    /// ligne de commande à lui, ce qu'une personne fait sur l'entrée standard.
    /// </summary>
    public class GameTests
    {
        [Fact]
        public void TitleShowsItsItemsAndQuitterSaves()
        {
            string home = Game.Home();
            string save = Path.Combine(home, "sauvegarde.json");
            var game = new Game(home, "-sauvegarde", save);
            game.Send("wait 1", "key downArrow", "wait 0.3", "screen", "point Quitter", "click");
            string output = game.Finish(TimeSpan.FromSeconds(15));

            Assert.Equal(0, game.ExitCode);
            string screen = Game.Screen(output);
            // The first arrow press brings the focus back on the first button.
            foreach (string item in new[] { "> Jouer", "  Multijoueur", "  Arbre de compétences", "  Bibliothèque", "  Options", "  Quitter", "  ÉCLATS", "  VAGUE MAX", "  RUNS", "  MISSIONS DU JOUR", "  Notes de patch" })
                Assert.Contains(item + "\n", screen);
            Assert.True(File.Exists(save), output);
        }
    }

    /// <summary>
    /// Un lancement du jeu : `dotnet Player.dll args`, HOME dans un dossier à lui (données du
    /// joueur, PlayerPrefs), les lignes envoyées sur son entrée, sa sortie gardée.
    /// </summary>
    sealed class Game
    {
        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();

        internal Game(string home, params string[] args)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["HOME"] = home;
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (_, e) => Keep(e.Data);
            _process.ErrorDataReceived += (_, e) => Keep(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// -1 when the game was stopped at the timeout.
        internal int ExitCode { get; private set; }

        /// <summary>Un dossier neuf, vide.</summary>
        internal static string Home()
        {
            string dir = Path.Combine(Path.GetTempPath(), "myswarm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Le dernier écran imprimé par la ligne `screen`, entre ses deux lignes de cadre.</summary>
        internal static string Screen(string output)
        {
            int start = output.LastIndexOf("----- écran -----\n", StringComparison.Ordinal);
            Assert.True(start >= 0, output);
            int end = output.IndexOf("----- fin de l'écran -----", start, StringComparison.Ordinal);
            return output.Substring(start, end - start);
        }

        internal void Send(params string[] lines)
        {
            foreach (string line in lines) _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Ce que le jeu a écrit jusqu'ici.</summary>
        internal string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>Attend la fin du jeu, au plus `timeout` ; arrêté au-delà. Rend toute sa sortie.</summary>
        internal string Finish(TimeSpan timeout)
        {
            if (_process.WaitForExit(timeout))
            {
                ExitCode = _process.ExitCode;
            }
            else
            {
                _process.Kill(true);
                ExitCode = -1;
            }
            // Without a timeout it also waits for the last output lines.
            _process.WaitForExit();
            lock (_output) return _output.ToString();
        }

        void Keep(string line)
        {
            if (line == null) return;
            lock (_output) _output.Append(line).Append('\n');
        }
    }
}
