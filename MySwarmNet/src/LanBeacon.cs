/*
 * Runs a small UDP discovery exchange for one room code. On the host side, Start binds a socket
 * and a background thread answers each query whose bytes equal Query followed by the code with a
 * fixed reply holding Reply, the code and the TCP port. On the guest side, Find sends the query to
 * broadcast, loopback, per-interface directed broadcast and configured addresses every 300 ms, and
 * returns the sender of the first matching reply together with the port it carries. Dispose ends
 * the host thread by setting stopped and closing the socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace MySwarm.Net
{
    //Un invité ignore l'adresse de l'hôte: il trouve le relais du réseau local en interrogeant la diffusion,
    //sans dépendre d'un service de découverte du système
    public sealed class LanBeacon : IDisposable
    {
        private const string Query = "MSWQ", Reply = "MSWR";

        private readonly Socket socket;
        private readonly byte[] answer;
        private readonly string code;
        private volatile bool stopped;

        private LanBeacon(Socket socket, string code, int tcpPort)
        {
            this.socket = socket;
            this.code = code;
            // Built once for all queries: the Reply text, RoomCode.Length code characters, then
            // the TCP port as two bytes, low byte first.
            answer = new byte[Reply.Length + RoomCode.Length + 2];
            Encoding.ASCII.GetBytes(Reply, 0, Reply.Length, answer, 0);
            Encoding.ASCII.GetBytes(code, 0, RoomCode.Length, answer, Reply.Length);
            answer[answer.Length - 2] = (byte)tcpPort;
            answer[answer.Length - 1] = (byte)(tcpPort >> 8);

            NetUtil.StartThread("Balise réseau local", Loop);
        }

        public static LanBeacon Start(IPAddress bind, int udpPort, string code, int tcpPort)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(bind, udpPort));
                return new LanBeacon(socket, code, tcpPort);
            }
            catch (SocketException)
            {
                //On renonce seulement à l'annonce
                NetUtil.Close(socket);
                // A null return leaves the caller without an announcement; Matchmaker checks
                // beacon for null before disposing it.
                return null;
            }
        }

        public void Dispose()
        {
            // Set before closing, so the exception that unblocks ReceiveFrom in Loop is read as a
            // stop rather than retried.
            stopped = true;
            NetUtil.Close(socket);
        }

        private void Loop()
        {
            byte[] query = new byte[64];

            while (!stopped)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int count;
                // A SocketException is skipped while running but ends the loop once stopped is
                // set; a disposed socket ends it at once.
                try { count = socket.ReceiveFrom(query, ref from); }
                catch (SocketException) { if (stopped) break; continue; }
                catch (ObjectDisposedException) { break; }

                // Only an exact match of length and text gets an answer; other datagrams,
                // including queries for another code, are dropped silently.
                if (count != Query.Length + RoomCode.Length || Encoding.ASCII.GetString(query, 0, count) != Query + code) continue;

                // The reply goes to whichever endpoint sent the query; a failed send is ignored so
                // the loop keeps serving.
                try { socket.SendTo(answer, from); }
                catch (SocketException) { }
                catch (ObjectDisposedException) { break; }
            }
        }

        public static IPEndPoint Find(string code, int udpPort, int waitMs, string[] extraTargets)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Needed for SendTo toward the limited and directed broadcast targets.
                socket.EnableBroadcast = true;
                // Port 0 lets the system pick a free local port, which is where replies arrive.
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                byte[] query = Encoding.ASCII.GetBytes(Query + code);
                List<IPAddress> targets = Targets(extraTargets);
                long timeout = NetUtil.NowMs + waitMs;
                long nextPing = 0;
                byte[] reply = new byte[64];
                string expected = Reply + code;

                for (;;)
                {
                    long now = NetUtil.NowMs;
                    if (now >= timeout) return null;

                    if (now >= nextPing)
                    {
                        for (int i = 0; i < targets.Count; i++)
                        {
                            //Un échec d'envoi n'annule pas les autres cibles, par exemple une interface déconnectée
                            try { socket.SendTo(query, new IPEndPoint(targets[i], udpPort)); }
                            catch (SocketException) { }
                        }
                        // Queries are resent every 300 ms until waitMs runs out, so a lost
                        // datagram gets another chance.
                        nextPing = now + 300;
                    }

                    // Poll takes microseconds; it waits until the next resend or the end, at least
                    // 1 ms, and a false result just loops to recheck the time and resend.
                    int slice = (int)Math.Min(timeout, nextPing) - (int)now;
                    if (!socket.Poll(Math.Max(1, slice) * 1000, SelectMode.SelectRead)) continue;

                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int count;
                    try { count = socket.ReceiveFrom(reply, ref from); }
                    catch (SocketException) { continue; }

                    // A reply must be exactly Reply, the code and two port bytes.
                    if (count != expected.Length + 2 || Encoding.ASCII.GetString(reply, 0, expected.Length) != expected) continue;

                    // The port is little-endian: bytes 0xA1, 0xBA give 0xA1 | 0xBA00 = 47777. The
                    // address comes from the datagram sender, not the payload.
                    int port = reply[count - 2] | (reply[count - 1] << 8);
                    return new IPEndPoint(((IPEndPoint)from).Address, port);
                }
            }
        }

        //Diffusion limitée, boucle locale, et diffusion dirigée vers le réseau de chaque interface
        private static List<IPAddress> Targets(string[] extra)
        {
            List<IPAddress> targets = new List<IPAddress>();
            targets.Add(IPAddress.Broadcast);
            targets.Add(IPAddress.Loopback);

            // Interface enumeration errors are swallowed; limited broadcast and loopback stay in
            // the list regardless.
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 addresses with a known mask can yield a directed broadcast.
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null) continue;

                        byte[] bytes = unicast.Address.GetAddressBytes();
                        byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                        for (int i = 0; i < 4; i++) bytes[i] = (byte)(bytes[i] | ~mask[i]);

                        IPAddress directed = new IPAddress(bytes);
                        if (!targets.Contains(directed)) targets.Add(directed);
                    }
                }
            }
            catch (NetworkInformationException) { }
            catch (NotSupportedException) { }

            //Adresses connues, données par la configuration
            if (extra != null)
                for (int i = 0; i < extra.Length; i++)
                {
                    IPAddress parsed;
                    // Unparsable or duplicate entries are skipped without error.
                    if (IPAddress.TryParse(extra[i], out parsed) && !targets.Contains(parsed)) targets.Add(parsed);
                }
            return targets;
        }
    }
}
