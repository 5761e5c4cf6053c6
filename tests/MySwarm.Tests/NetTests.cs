/*
 * Exercises the networking layer in-process, with no game window. `Matchmaker.Host` or `Join`
 * settles into Ready or Failed and yields a link, a code and an online flag; `NetSession` builds
 * on those. Each frame then follows a fixed order: Poll, Tick, Flush, on both sides. One test
 * swaps the link for `HandLink`, a queue the test carries by hand, so it can decode the exact
 * bytes the host sends. Other tests cover the LAN beacon and the parsing of relay addresses and
 * room codes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using MySwarm.Core;
using MySwarm.Meta;
using MySwarm.Net;
using MySwarm.Sim;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// MySwarm.Net sur la boucle locale, piloté comme GameLoop le fait. Les tests qui ouvrent des
    /// ports (47777, 47778) sont dans une seule collection : jamais deux à la fois.
    /// </summary>
    [Collection("Réseau")]
    public class NetTests
    {
        /// <summary>
        /// Both sessions must give the same string; a guest with another one is refused with
        /// RefuseReason.Version.
        /// </summary>
        const string Build = "essai/1/24/1";

        /// <summary>GameLoop.MakeNetConfig avec -reseau-local et sans relais.</summary>
        static NetConfig Config()
        {
            // Binds the LAN side to loopback only, so the tests never reach the real network.
            var config = new NetConfig { LanBind = IPAddress.Loopback };
            config.SetRelay("");
            return config;
        }

        /// <summary>
        /// `Ranks` has one entry per skill tree node, all zero.
        /// </summary>
        static PlayerInfo Me(string name, HeroKind kind)
            => new PlayerInfo { Name = name, Kind = kind, Ranks = new int[SkillTree.All.Length] };

        /// <summary>Attend la condition, au plus quelques secondes.</summary>
        static bool Until(Func<bool> done, int ms = 5000)
        {
            // The deadline is fixed once. `done` is checked before the deadline, so a true
            // condition returns at once; false comes only after `ms` has passed.
            long end = Environment.TickCount64 + ms;
            while (!done())
            {
                if (Environment.TickCount64 > end) return false;
                Thread.Sleep(2);
            }
            return true;
        }

        /// <summary>
        /// Fails the test if the matchmaker is still Working after 5 s; otherwise it returns it
        /// whether it ended Ready or Failed.
        /// </summary>
        static Matchmaker Settled(Matchmaker m)
        {
            Assert.True(Until(() => m.State != MatchState.Working));
            return m;
        }

        [Fact]
        public void HostAndGuestPlayInLockStepUntilTheHostLeaves()
        {
            using Matchmaker host = Settled(Matchmaker.Host(Config(), new Random(1)));
            using Matchmaker guest = Settled(Matchmaker.Join(Config(), host.Code));
            Assert.Equal((MatchState.Ready, MatchState.Ready), (host.State, guest.State));
            using NetSession hs = NetSession.Host(host.Link, host.Code, host.Online, Me("Hôte", (HeroKind)0), Build);
            using NetSession gs = NetSession.Join(guest.Link, guest.Code, guest.Online, Me("Invitée", (HeroKind)3), Build);

            // Each side handles incoming messages only in its own Poll, so both must be polled
            // until the guest sees itself seated.
            Assert.True(Until(() => { hs.Poll(); gs.Poll(); return gs.Phase == SessionPhase.Lobby && gs.Seats[1].Present; }));
            // Host sees 2 players; the guest sees the host in seat 0 and itself as peer 1.
            Assert.Equal((2, "Hôte", 1), (hs.Players, gs.Seats[0].Name, gs.LocalPeer));

            Assert.True(hs.StartRun(7));
            Assert.True(Until(() => { gs.Poll(); return gs.Phase == SessionPhase.Running; }));
            // The guest hero's x on the host world before any input, compared at the end.
            float x = hs.World.Team[1].Player.Pos.X;
            // Une frame de chaque côté : Poll, un Tick par pas fixe, Flush.
            var right = new InputFrame { Move = new Vec2(1f, 0f) };
            // Returns false so Until keeps looping; only the `Applied` count ends the wait. The
            // host ticks with no input while the guest moves right.
            Func<bool> frame = () => { hs.Poll(); hs.Tick(default); hs.Flush(); gs.Poll(); gs.Tick(right); gs.Flush(); return false; };
            // 150 steps applied by the guest before the forced divergence below.
            Assert.True(Until(() => frame() || gs.Applied >= 150));
            // Un pas que l'hôte n'a jamais fait : l'invité diverge, l'état de l'hôte le recale.
            gs.World.Step(new InputFrame[gs.World.TeamSize]);
            // The next 270 steps must include exactly one resync, triggered by the extra step.
            Assert.True(Until(() => frame() || gs.Applied >= 420, 10000));
            Assert.Equal(1, gs.Resyncs);

            hs.ReturnToLobby();
            // The guest keeps ticking so its buffered steps drain; `Buffered == 0` means no step
            // is left pending.
            Assert.True(Until(() => { hs.Poll(); gs.Poll(); gs.Tick(right); return gs.Phase == SessionPhase.Lobby && gs.Buffered == 0; }));
            // Equal step counts and world hashes show the resynced guest matches the host exactly.
            Assert.Equal((hs.Applied, hs.World.ComputeHash()), (gs.Applied, gs.World.ComputeHash()));
            // The guest's right moves reached the host world: over 1 unit past the start.
            Assert.True(hs.World.Team[1].Player.Pos.X > x + 1f);

            // GameLoop.LeaveGame côté hôte.
            hs.Dispose();
            // Disposing the matchmaker closes the link; the guest sees the closure on its next
            // Poll.
            host.Dispose();
            Assert.True(Until(() => { gs.Poll(); return gs.Phase == SessionPhase.Closed; }));
            Assert.Equal(CloseReason.HostLeft, gs.ClosedBy);
        }

        [Fact]
        public void JoinsAreRefusedForABadCodeAnUnknownCodeAFullRoomAndAnotherBuild()
        {
            using Matchmaker bad = Settled(Matchmaker.Join(Config(), "BCDFGA"));
            // A code that breaks the room code rules still fails as NotFound, the same reason as
            // an unhosted code.
            Assert.Equal((MatchState.Failed, CloseReason.NotFound), (bad.State, bad.Failure));

            using Matchmaker host = Settled(Matchmaker.Host(Config(), new Random(2), "BCDFGH"));
            using NetSession hs = NetSession.Host(host.Link, host.Code, host.Online, Me("Hôte", (HeroKind)0), Build);
            using Matchmaker nobody = Settled(Matchmaker.Join(Config(), "CDFGHJ"));
            Assert.Equal((MatchState.Failed, CloseReason.NotFound), (nobody.State, nobody.Failure));

            var guests = new List<Matchmaker>();
            try
            {
                // With the host holding a seat, `MaxPlayers` joins fill the free seats and the
                // last is refused. With 4 seats, guests 0 to 2 are Ready and guest 3 fails as
                // Full.
                for (int i = 0; i < NetSession.MaxPlayers; i++) guests.Add(Settled(Matchmaker.Join(Config(), "BCDFGH")));
                Assert.Equal(MatchState.Ready, guests[2].State);
                Assert.Equal((MatchState.Failed, CloseReason.Full), (guests[3].State, guests[3].Failure));

                using NetSession other = NetSession.Join(guests[0].Link, "BCDFGH", false, Me("Autre", (HeroKind)1), "autre/1/24/1");
                Assert.True(Until(() => { hs.Poll(); other.Poll(); return other.Phase == SessionPhase.Closed; }));
                // The refusal reaches the guest as a Version refusal and closes it as Kicked.
                Assert.Equal((RefuseReason.Version, CloseReason.Kicked), (other.Refused, other.ClosedBy));
            }
            finally
            {
                // Guests are disposed even when an assert above throws, so their links do not
                // outlive the test.
                foreach (Matchmaker g in guests) g.Dispose();
            }
        }

        [Fact]
        public void LanBeaconAnswersItsOwnCodeOnly()
        {
            using LanBeacon beacon = LanBeacon.Start(IPAddress.Loopback, 47778, "BCDFGH", 4321);
            // The beacon answers with the port it advertises, 4321, not the port it listens on,
            // 47778.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 4321), LanBeacon.Find("BCDFGH", 47778, 1000, null));
            // Another code gets no answer within 300 ms, and Find returns null.
            Assert.Null(LanBeacon.Find("CDFGHJ", 47778, 300, null));
        }

        /// <summary>Un lien que le test relaie à la main : l'hôte y voit ce qu'il envoie.</summary>
        sealed class HandLink : INetLink
        {
            public readonly Queue<LinkEvent> In = new Queue<LinkEvent>();
            public readonly List<byte[]> Sent = new List<byte[]>();
            public LinkState State => LinkState.Open;
            public CloseReason Reason => CloseReason.None;
            public bool IsHost => true;
            public int PeerId => 1;
            public bool Poll(out LinkEvent e) => In.TryDequeue(out e);
            public void Send(byte[] data) => Sent.Add(data);
            public void SendTo(int peer, byte[] data) => Sent.Add(data);
            public void Kick(int peer) { }
            public void SetLocked(bool locked) { }
            public void Dispose() { }

            public void PassTo(HandLink to, int peer)
            {
                // Every payload arrives as a Data event from the given peer. Clearing afterwards
                // means the next pass carries only newer messages.
                foreach (byte[] d in Sent) to.In.Enqueue(new LinkEvent { Kind = LinkEventKind.Data, Peer = peer, Data = d });
                Sent.Clear();
            }
        }

        [Fact]
        public void HostRepeatsAQuietGuestsLastInputWithoutItsPresses()
        {
            var hl = new HandLink();
            var gl = new HandLink();
            var hs = NetSession.Host(hl, "BCDFGH", false, Me("Hôte", (HeroKind)0), Build);
            var gs = NetSession.Join(gl, "BCDFGH", false, Me("Invitée", (HeroKind)1), Build);
            // The guest's join reaches the host as coming from peer 1.
            gl.PassTo(hl, 1);
            hs.Poll();
            Assert.True(hs.StartRun(3));
            // The host's messages reach the guest as coming from peer 0, the host seat.
            hl.PassTo(gl, 0);
            gs.Poll();
            // One guest frame: move right plus a one-shot Dash press.
            gs.Tick(new InputFrame { Move = new Vec2(1f, 0f), Pressed = Buttons.Dash });
            gs.Flush();
            gl.PassTo(hl, 1);
            hs.Poll();

            // Two host steps but only one guest input, so the host must fill the guest's second
            // step itself.
            hs.Tick(default);
            hs.Tick(default);
            hs.Flush();
            // Steps : type, I32 premier pas, U8 héros, U8 pas, puis 8 octets par héros et par pas.
            byte[] steps = hl.Sent[0];
            // The header is 1 + 4 + 1 + 1 = 7 bytes. Frames go step by step, hero 0 then hero 1,
            // so the guest's frame in step 0 starts at 7 + Size and in step 1 at 7 + 3 × Size.
            // With 8-byte frames that is 15 and 31.
            InputFrame first = InputCodec.Read(steps, 7 + InputCodec.Size), second = InputCodec.Read(steps, 7 + 3 * InputCodec.Size);
            Assert.Equal((Buttons.Dash, 1f), (first.Pressed, first.Move.X));
            // The repeated frame keeps the move but drops the press, so a Dash is not fired twice.
            Assert.Equal(((Buttons)0, 1f), (second.Pressed, second.Move.X));
        }

        [Fact]
        public void RelayAddressAndRoomCodeAcceptWhatTheirCommentsSay()
        {
            var c = new NetConfig();
            // Surrounding spaces are trimmed, and an address with no port gets 47777.
            Assert.True(c.SetRelay(" relais.example "));
            Assert.Equal(("relais.example", 47777), (c.RelayAddress, c.RelayPort));
            Assert.True(c.SetRelay("[::1]:5000"));
            Assert.Equal(("::1", 5000), (c.RelayAddress, c.RelayPort));
            // A bare IPv6 address without brackets is taken whole as the address, with the default
            // port.
            Assert.True(c.SetRelay("fe80::1"));
            Assert.Equal(("fe80::1", 47777), (c.RelayAddress, c.RelayPort));
            // Refused: empty brackets, port 0, a port above 65535 and a non-numeric port.
            foreach (string refused in new[] { "[]", "hote:0", "1.2.3.4:99999", "hote:port" }) Assert.False(c.SetRelay(refused), refused);
            // After a refusal the last accepted address (fe80::1) is not kept.
            Assert.Equal("", c.RelayAddress);

            // Normalize uppercases and drops spaces, dashes and underscores.
            Assert.Equal("BCDFGH", RoomCode.Normalize(" bcd-fgh_"));
            Assert.True(RoomCode.IsValid(RoomCode.Generate(new Random(4))));
            // IsValid refuses lowercase, so raw input must go through Normalize first. It also
            // refuses a vowel, five letters and null.
            foreach (string refused in new[] { "bcdfgh", "BCDFGA", "BCDFG", null }) Assert.False(RoomCode.IsValid(refused), refused);
        }
    }
}
