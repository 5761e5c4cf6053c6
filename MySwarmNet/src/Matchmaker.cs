/*
 * Runs one player's connection attempt on a background thread and exposes its progress through
 * State, Failure and Link. Hosting tries the configured remote relay, then starts a local
 * RelayServer with a LanBeacon and joins it over loopback; joining tries the remote relay, a relay
 * on this machine, then a broadcast search. Each step waits on a RelayLink through Await, which
 * publishes the link so Dispose can cut a pending attempt, and Run turns the final CloseReason
 * into Ready or Failed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MySwarm.Net
{
    //Trouve un pair de même code, puis se tait: la propagation de l'état et la reprise appartiennent au jeu.
    public sealed class Matchmaker : IDisposable
    {
        private readonly NetConfig config;
        /// <summary>
        /// Written by the worker thread and read by the game thread, hence volatile.
        /// </summary>
        private volatile MatchState state;
        private volatile bool disposed;

        private RelayServer server;
        private LanBeacon beacon;
        private RelayLink link;              //Existe dès la tentative, afin que Dispose l'interrompe pendant l'attente

        public MatchState State { get { return state; } }
        public CloseReason Failure { get; private set; }
        public string Code { get; private set; }

        /// <summary>
        /// Hidden until Ready, so the game never sees a link that is still connecting or was
        /// discarded.
        /// </summary>
        public RelayLink Link { get { return state == MatchState.Ready ? link : null; } }

        //La partie s'appuie-t-elle sur un relais distant?
        //Faux lorsqu'elle repose sur le relais local ou un trajet direct
        public bool Online { get; private set; }

        private Matchmaker(NetConfig config) { this.config = config; }

        public static Matchmaker Host(NetConfig config, Random random, string code = null)
        {
            Matchmaker matchmaker = new Matchmaker(config);
            matchmaker.Code = RoomCode.IsValid(code) ? code : RoomCode.Generate(random);
            NetUtil.StartThread("Mise en relation", () => matchmaker.Run(() => matchmaker.DoHost(random)));
            return matchmaker;
        }

        public static Matchmaker Join(NetConfig config, string code)
        {
            Matchmaker matchmaker = new Matchmaker(config);
            matchmaker.Code = code;
            NetUtil.StartThread("Mise en relation", () => matchmaker.Run(matchmaker.DoJoin));
            return matchmaker;
        }

        public void Dispose()
        {
            // Called by the owner and also by Run after failure or interruption; disposed is set
            // first so the worker stops at its next check, and every member is null-checked
            // because any of them may not exist yet.
            disposed = true;
            if (link != null) link.Dispose();
            if (beacon != null) beacon.Dispose();
            if (server != null) server.Dispose();
        }

        private void Run(Func<CloseReason> body)
        {
            CloseReason result;
            // A SocketException escaping the body, such as from the second server.Start, counts as
            // Unreachable.
            try { result = body(); }
            catch (SocketException) { result = CloseReason.Unreachable; }

            //L'interruption prime sur l'erreur produite en conséquence
            if (disposed) { Dispose(); return; }

            // On success the link, server and beacon stay alive for the game; on failure
            // everything created so far is released.
            if (result == CloseReason.None) state = MatchState.Ready;
            else { Failure = result; state = MatchState.Failed; Dispose(); }
        }

        private CloseReason Await(RelayLink candidate)
        {
            //Publié avant l'attente, afin que Dispose interrompe aussi un relais qui ne répond pas
            link = candidate;
            // One second beyond RelayTimeoutMs, giving the link's own timeout room to expire and
            // report its own reason first.
            long deadline = NetUtil.NowMs + config.RelayTimeoutMs + 1000;

            while (candidate.State == LinkState.Connecting && !disposed && NetUtil.NowMs < deadline) Thread.Sleep(5);

            if (candidate.State == LinkState.Open) return CloseReason.None;

            // A link still connecting at the deadline is reported as Timeout, then discarded.
            CloseReason why = candidate.State == LinkState.Closed ? candidate.Reason : CloseReason.Timeout;
            candidate.Dispose();
            link = null;
            return why;
        }

        //Les échecs qui laissent espérer un autre chemin
        private static bool TryElsewhere(CloseReason why)
        {
            // Path failures only; Full, Locked, CodeTaken, HostLeft, Kicked, BadRequest and Local
            // are final and shown to the caller.
            return why == CloseReason.Unreachable || why == CloseReason.Timeout || why == CloseReason.ServerBusy
                || why == CloseReason.Lost || why == CloseReason.NotFound || why == CloseReason.Version;
        }

        private CloseReason DoHost(Random random)
        {
            bool tryRelay = !string.IsNullOrEmpty(config.RelayAddress);
            if (tryRelay)
            {
                // Only CodeTaken is retried, each time with a fresh code, for at most four
                // attempts; any other failure falls through to the local relay. Code can therefore
                // differ from the one passed to Host.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    CloseReason why = Await(RelayLink.Host(config.RelayAddress, config.RelayPort, Code, config.MaxGuests, config.RelayTimeoutMs));
                    if (why == CloseReason.None) { Online = true; return why; }
                    if (why != CloseReason.CodeTaken) break;
                    Code = RoomCode.Generate(random);
                }
            }
            if (disposed) return CloseReason.Local;

            // The host serves its own room: a RelayServer on the LAN port, announced by the
            // beacon, and a RelayLink to it over loopback; Online stays false on this path.
            server = new RelayServer(config.LanBind, config.LanTcpPort, null);
            try { server.Start(); }
            catch (SocketException)
            {
                //Port déjà pris: un port libre du système suffit, l'annonce porte le vrai
                server = new RelayServer(config.LanBind, 0, null);
                server.Start();
            }

            // The beacon announces server.Port, which is the system-chosen port when LanTcpPort
            // was taken.
            beacon = LanBeacon.Start(config.LanBind, config.LanUdpPort, Code, server.Port);
            return Await(RelayLink.Host(IPAddress.Loopback.ToString(), server.Port, Code, config.MaxGuests, config.RelayTimeoutMs));
        }

        private CloseReason DoJoin()
        {
            //Avant toute résolution ou socket
            if (!RoomCode.IsValid(Code)) return CloseReason.NotFound;

            bool tryRelay = !string.IsNullOrEmpty(config.RelayAddress);
            if (tryRelay)
            {
                CloseReason why = Await(RelayLink.Join(config.RelayAddress, config.RelayPort, Code, config.RelayTimeoutMs));
                if (why == CloseReason.None) { Online = true; return why; }
                if (!TryElsewhere(why)) return why;    //Full, Locked, CodeTaken...: l'appelant les montre
            }
            if (disposed) return CloseReason.Local;

            // A relay on this same machine is tried on the configured LAN port, with a short 500
            // ms connect timeout, before any broadcast.
            CloseReason local = Await(RelayLink.Join(IPAddress.Loopback.ToString(), config.LanTcpPort, Code, 500));
            if (local == CloseReason.None || !TryElsewhere(local)) return local;
            if (disposed) return CloseReason.Local;

            // Reached only after the local try ended with a path failure; the found endpoint
            // carries the host's real port.
            IPEndPoint found = LanBeacon.Find(Code, config.LanUdpPort, config.LanSearchMs, config.ExtraSearchTargets);
            if (found == null) return CloseReason.NotFound;

            return Await(RelayLink.Join(found.Address.ToString(), found.Port, Code, config.RelayTimeoutMs));
        }
    }
}
