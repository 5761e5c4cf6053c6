/*
 * Tests multiplayer by running two game processes against each other on the loopback. Each
 * two-game test starts a host, waits with HostIsUp until something accepts connections on TCP
 * 47777, then starts a guest, and feeds both their input lines through Game.Send. Lines that
 * depend on the other game are held back behind Until polls on its output or on its save file.
 * Every test finishes all of its games before its first assertion. The fixed port is shared with
 * the other tests in the "Réseau" collection, which xUnit runs one at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// Le multijoueur joué par deux lancements du jeu sur la boucle locale : les menus comme une
    /// personne les mène, puis les options de lancement (-heberger, -rejoindre, -lancer, -bot,
    /// -relais, -controle-reseau). Les lignes d'un jeu qui dépendent de l'autre ne partent qu'une
    /// fois l'autre prêt (relais ouvert, dossier de la sonde créé, sauvegarde écrite).
    /// </summary>
    [Collection("Réseau")]
    public class MultiplayerTests
    {
        /// <summary>
        /// Bounds every Until wait and every Finish call, so a test with two games can run for
        /// several multiples of 90 s before it fails.
        /// </summary>
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);

        /// <summary>Attend la condition, au plus Patience. Vérifiée après la fin des deux jeux, pour
        /// qu'un échec n'en laisse aucun tourner.</summary>
        static bool Until(Func<bool> done) => SpinWait.SpinUntil(() => { Thread.Sleep(50); return done(); }, Patience);

        /// <summary>Attend que le relais de l'hôte écoute sur TCP 47777.</summary>
        static bool HostIsUp() => Until(() =>
        {
            // A refused connection throws SocketException and counts as not up yet; any completed
            // connect counts as up.
            try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, 47777); return true; }
            catch (SocketException) { return false; }
        });

        /// <summary>Du titre à la page Multijoueur.</summary>
        static readonly string[] ToMulti = { "wait 1.5", "point Multijoueur", "click", "wait 1" };
        /// <summary>Du menu réseau (Échap), « Quitter la partie » deux fois.</summary>
        static readonly string[] LeaveRun = { "key escape", "wait 0.5", "screen", "point Quitter la partie", "click", "wait 0.3", "point Confirmer", "click", "wait 1", "screen", "quit" };

        [Fact]
        public void BadCodeIsRefusedAndAnUnknownOneIsNotFound()
        {
            // Only this game gets a save path, so its pseudo can be read back from the save file
            // afterwards.
            string home = Game.Home(), save = Path.Combine(home, "s.json");
            var game = new Game(home, "-sauvegarde", save);
            game.Send(ToMulti);
            // The save must hold only "Zoé au pseudo b", so the long name is cut short. "bcd" goes
            // through the clipboard and Ctrl+V, and Enter on three letters must give the
            // six-letter message. Typing "fgh" then completes BCDFGH.
            game.Send("type Zoé au pseudo bien trop long", "wait 0.3", "key backspace", "wait 0.3", "point 6 lettres", "wait 0.3",
                "copy bcd", "down leftCtrl", "key v", "up leftCtrl", "key enter", "wait 0.3", "screen",
                "type fgh", "wait 0.3", "key enter", "wait 0.2", "screen", "wait 5", "screen", "quit");
            string output = game.Finish(Patience);

            // The pasted lowercase letters must show upper-cased in the focused field.
            Assert.Contains("> BCD", output);
            Assert.Contains("  Le code fait 6 lettres, sans voyelle.\n", output);
            Assert.Contains("  Recherche de la partie BCDFGH", output);
            // With no host running, the screen printed after the 5 s wait must show the code as
            // not found.
            Assert.Contains("  Code introuvable.\n", Game.Screen(output));
            Assert.Contains("\"pseudo\": \"Zoé au pseudo b\"", File.ReadAllText(save));
        }

        [Fact]
        public void HostAndGuestMeetInOneLobbyAndStartTheRun()
        {
            // The host gets the fixed code through -code, so the guest can type the same code.
            var host = new Game(Game.Home(), "-code", "BCDFGH");
            host.Send(ToMulti);
            // The click on Héberger is what opens the port that HostIsUp probes.
            host.Send("type Hôte", "wait 0.3", "point Héberger une partie", "click");
            bool up = HostIsUp();
            string save = Path.Combine(Game.Home(), "s.json");
            var guest = new Game(Game.Home(), "-sauvegarde", save);
            guest.Send(ToMulti);
            guest.Send("type Invitée", "wait 0.3", "point 6 lettres", "wait 0.3", "type BCDFGH", "wait 0.3", "point Rejoindre", "click");
            bool found = Until(() => guest.Output.Contains("Multijoueur : partie trouvée"));
            // The right arrow and Enter pick the next hero, which the guest's save then records as
            // "sabreur".
            guest.Send("wait 2", "point Changer de héros", "click", "wait 1", "key rightArrow", "wait 0.3", "key enter", "wait 2", "screen", "wait 10", "quit");
            // A read that throws IOException counts as not written yet, and the poll tries again.
            bool picked = Until(() => { try { return File.ReadAllText(save).Contains("\"sabreur\""); } catch (IOException) { return false; } });
            // The host's screen is printed only after the guest's pick, so both lobbies can show
            // LE SABREUR.
            host.Send("wait 2", "screen", "point Lancer la run", "click", "wait 2", "quit");
            string h = host.Finish(Patience), g = guest.Finish(Patience);

            // The waits are checked only here, after both processes have ended.
            Assert.True(up && found && picked);

            foreach (string screen in new[] { Game.Screen(h), Game.Screen(g) })
                foreach (string line in new[] { "SALON", "2 / 4 JOUEURS", "BCDFGH", "Hôte", "HÔTE", "TOI", "Invitée", "LE SABREUR", "LA TIREUSE" })
                    Assert.Contains("  " + line + "\n", screen);
            // The host plays hero 0 and the guest, checked on the next line, plays hero 1.
            Assert.Contains("Multijoueur : run 1 lancée, 2 joueurs, héros local 0", h);
            Assert.Contains("Multijoueur : run 1 lancée, 2 joueurs, héros local 1", g);
        }

        [Fact]
        public void BotsPlayTheStartedRunInLockStepUnderTheProbe()
        {
            string dir = Game.Home();
            // Both bots write to the same probe folder. The host's -duree 28 outlasts the guest's
            // 16, which is why the guest is finished first.
            var host = new Game(Game.Home(), "-heberger", "-code", "BCDFGH", "-pseudo", "Hote", "-reseau-local", "-lancer", "2", "-bot",
                "-controle-reseau", dir, "-duree", "28");
            bool up = HostIsUp();
            var guest = new Game(Game.Home(), "-rejoindre", "BCDFGH", "-pseudo", "Invite", "-bot", "-controle-reseau", dir, "-duree", "16");
            string g = guest.Finish(Patience), h = host.Finish(Patience);

            Assert.True(up);
            Assert.Equal((0, 0), (host.ExitCode, guest.ExitCode));
            Assert.Contains("Multijoueur : partie ouverte, code BCDFGH, réseau local", h);
            Assert.Contains("Multijoueur : run 1 lancée, 2 joueurs, héros local 1", g);
            // The tick only has to start with a nonzero digit; the guest must stay in phase
            // Running with 2 players and 0 resyncs.
            Assert.Matches(@"\[Réseau\] Invite fin du contrôle : écran Run \(run à plusieurs\), phase Running, joueurs 2, hôte False, run 1, .*resyncs 0, tick [1-9]", g);
            Assert.Contains("[Réseau] Hote fin du contrôle : écran Run (run à plusieurs), phase Running", h);
            // Each probe must leave an image named after its pseudo in the shared folder.
            Assert.True(File.Exists(Path.Combine(dir, "Hote-0.png")) && File.Exists(Path.Combine(dir, "Invite-0.png")));
        }

        [Fact]
        public void HostLeavingEndsTheGuestsRunWithItsReason()
        {
            // Neither game here has a -duree; the host ends the run itself through LeaveRun.
            var host = new Game(Game.Home(), "-heberger", "-code", "BCDFGH", "-lancer", "2", "-bot");
            bool up = HostIsUp();
            var guest = new Game(Game.Home(), "-rejoindre", "BCDFGH", "-bot");
            // The host only leaves once the guest's run has started.
            bool joined = Until(() => guest.Output.Contains("Multijoueur : run 1 lancée"));
            host.Send("wait 1");
            host.Send(LeaveRun);
            bool closed = Until(() => guest.Output.Contains("Multijoueur : partie fermée"));
            // After the closure the guest goes back to Multijoueur, and that page is the last
            // screen it prints.
            guest.Send("wait 1", "screen", "point Multijoueur", "click", "wait 1", "screen", "quit");
            string h = host.Finish(Patience), g = guest.Finish(Patience);

            Assert.True(up && joined && closed);
            // Reprendre may show unfocused: a menu that first reads the pointer where it rests hides the focus.
            foreach (string line in new[] { "MENU", " Reprendre", "  Inventaire", "  Options", "  Quitter la partie" })
                Assert.Contains(line + "\n", h);
            // The host's last screen, printed after Confirmer, gives its own reason for leaving.
            Assert.Contains("  Tu as fermé la partie.\n", Game.Screen(h));
            Assert.Contains("Multijoueur : partie fermée, HostLeft", g);
            Assert.Contains("  L'hôte a quitté la partie.\n", g);
            Assert.Contains("  MULTIJOUEUR\n", Game.Screen(g));
        }

        [Fact]
        public void GuestLeavingLeavesTheHostPlayingOn()
        {
            // The host's probe runs for 26 s and is expected to end with one player still in phase
            // Running.
            var host = new Game(Game.Home(), "-heberger", "-code", "BCDFGH", "-pseudo", "Hote", "-lancer", "2", "-bot",
                "-controle-reseau", Game.Home(), "-duree", "26");
            bool up = HostIsUp();
            // This guest has no bot; it leaves through the menu with LeaveRun.
            var guest = new Game(Game.Home(), "-rejoindre", "BCDFGH");
            bool joined = Until(() => guest.Output.Contains("Multijoueur : run 1 lancée"));
            guest.Send("wait 1");
            guest.Send(LeaveRun);
            string g = guest.Finish(Patience), h = host.Finish(Patience);

            Assert.True(up && joined);
            Assert.Contains("  Tu as quitté la partie.\n", Game.Screen(g));
            // Seul en run bien plus longtemps que les 15 s de silence du lien : toujours là.
            Assert.Matches(@"\[Réseau\] Hote fin du contrôle : écran \w+ \(run à plusieurs\), phase Running, joueurs 1", h);
        }

        [Fact]
        public void RelayOfAnotherGameCarriesTheJoin()
        {
            // With -reseau-local the host still listens on 47777, which HostIsUp probes.
            var host = new Game(Game.Home(), "-heberger", "-code", "BCDFGH", "-reseau-local");
            bool up = HostIsUp();
            // The guest joins through the host's relay address with -relais and must report the
            // game as Internet.
            var guest = new Game(Game.Home(), "-relais", "127.0.0.1:47777", "-rejoindre", "BCDFGH");
            bool found = Until(() => guest.Output.Contains("Multijoueur : partie trouvée"));
            guest.Send("wait 1", "screen", "quit");
            string g = guest.Finish(Patience);
            // The host has no end of its own here, so it is told to quit only after the guest is
            // done.
            host.Send("quit");
            host.Finish(Patience);

            Assert.True(up && found);
            Assert.Contains("Multijoueur : partie trouvée, code BCDFGH, Internet", g);
            Assert.Contains("  Partie sur Internet : donne ce code à tes amis.\n", Game.Screen(g));
            Assert.Contains("  2 / 4 JOUEURS\n", Game.Screen(g));
        }
    }
}
