/*
 * Runs one client connection to a relay server on two background threads and hands results to the
 * game through a queue of LinkEvent. The reader thread, started by the constructor, connects,
 * sends Hello then Host or Join, waits for the acknowledgment, starts the writer thread and then
 * turns incoming frames into events. Outgoing frames pass through SendQueue to the writer, which
 * also sends Ping. Whichever thread fails first calls Shut, which closes everything once and posts
 * a single Closed event; the game reads State, Reason and PeerId and drains events with Poll.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MySwarm.Net
{
    //Transporte les données du jeu par le relais, sans connaître leur protocole.
    //Une instance est soit l'hôte, soit un invité: les deux parlent le même format de trame.
    public sealed class RelayLink : INetLink, IDisposable
    {
        private const int PingEveryMs = 5000;      //Bien en deçà de la borne de silence
        /// <summary>
        /// Used as the receive timeout while open; since the writer pings every 5 s, an answering
        /// relay keeps it from expiring.
        /// </summary>
        private const int SilenceMs = 15000;       //Au-delà de ce silence, le lien est réputé coupé

        /// <summary>
        /// Filled by the reader thread and by Shut, drained by the game through Poll, hence a
        /// concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<LinkEvent> events = new ConcurrentQueue<LinkEvent>();
        private readonly SendQueue queue = new SendQueue(8 * 1024 * 1024);
        private readonly FrameReader reader = new FrameReader();
        private readonly string address;
        private readonly int port, timeoutMs, maxGuests;
        /// <summary>
        /// Volatile because Connect assigns it on the reader thread while Shut may read it on any
        /// thread.
        /// </summary>
        private volatile Socket socket;
        private volatile LinkState state;
        private volatile CloseReason reason;
        private volatile int peerId = -1;
        /// <summary>
        /// Set to 1 once by Shut through Interlocked.Exchange; Connect reads it to notice a Dispose
        /// that raced ahead.
        /// </summary>
        private int closed;

        public bool IsHost { get; private set; }
        public string Code { get; private set; }
        public LinkState State { get { return state; } }
        public CloseReason Reason { get { return reason; } }

        //-1 tant que le lien n'est pas ouvert
        public int PeerId { get { return peerId; } }

        private RelayLink(string address, int port, string code, bool host, int maxGuests, int timeoutMs)
        {
            this.address = address;
            this.port = port;
            this.timeoutMs = timeoutMs;
            this.maxGuests = maxGuests;
            Code = code;
            IsHost = host;

            // The constructor returns at once; connecting happens on this thread.
            NetUtil.StartThread("Lien : lecture", ReadLoop);
        }

        public static RelayLink Host(string address, int port, string code, int maxGuests, int timeoutMs)
        {
            if (!RoomCode.IsValid(code)) throw new ArgumentException("Code de salon invalide", "code");
            return new RelayLink(address, port, code, true, maxGuests, timeoutMs);
        }

        public static RelayLink Join(string address, int port, string code, int timeoutMs)
        {
            if (!RoomCode.IsValid(code)) throw new ArgumentException("Code de salon invalide", "code");
            return new RelayLink(address, port, code, false, 0, timeoutMs);
        }

        public bool Poll(out LinkEvent e)
        {
            return events.TryDequeue(out e);
        }

        public void Send(byte[] data)
        {
            if (data.Length > RelayFrame.MaxData) throw new ArgumentException("Envoi trop grand", "data");
            // The host's plain Send goes out as HostData with lead byte 0; SendTo puts the chosen
            // peer in that byte instead.
            if (IsHost) { Post(RelayFrame.Encode(FrameType.HostData, 0, data, 0, data.Length)); return; }
            Post(RelayFrame.Encode(FrameType.Data, data, 0, data.Length));
        }

        public void SendTo(int peer, byte[] data)
        {
            if (!IsHost) throw new InvalidOperationException("Réservé à l'hôte");
            if (data.Length > RelayFrame.MaxData) throw new ArgumentException("Envoi trop grand", "data");
            Post(RelayFrame.Encode(FrameType.HostData, (byte)peer, data, 0, data.Length));
        }

        public void Kick(int peer)
        {
            if (IsHost) Post(RelayFrame.Encode(FrameType.Kick, (byte)peer));
        }

        public void SetLocked(bool locked)
        {
            if (IsHost) Post(RelayFrame.Encode(FrameType.Lock, (byte)(locked ? 1 : 0)));
        }

        //Ferme le lien
        public void Dispose()
        {
            Shut(CloseReason.Local);
        }

        private void Post(byte[] frame)
        {
            if (state == LinkState.Closed) return;
            // Frames posted after Closed are dropped silently; if the queue refuses a frame the
            // link is shut as Lost.
            if (!queue.Add(frame)) Shut(CloseReason.Lost);
        }

        //Une fois: le lecteur et l'écrivain peuvent tomber en même temps
        private void Shut(CloseReason why)
        {
            // Only the first caller records its reason; later calls, such as Dispose after a
            // failure, change nothing.
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            reason = why;
            state = LinkState.Closed;
            // The queue is aborted and the socket closed so both threads stop, since closing the
            // socket unblocks the reader's Receive; the Closed event is queued last so it follows
            // every other event.
            queue.Abort();
            NetUtil.Close(socket);
            events.Enqueue(new LinkEvent { Kind = LinkEventKind.Closed, Reason = why });
        }

        private void ReadLoop()
        {
            CloseReason result = CloseReason.Lost;
            // Exceptions map to reasons: a receive timeout (SocketError.TimedOut) and
            // FrameReader's handshake-deadline TimeoutException become Timeout, its
            // InvalidDataException on a malformed frame becomes BadRequest.
            try
            {
                result = Connect();
                if (result == CloseReason.None)
                {
                    //L'écriture suit l'acquittement: aucune charge utile ne précède le Hello dans le flux
                    NetUtil.StartThread("Lien : écriture", WriteLoop);
                    result = Listen();
                }
            }
            catch (SocketException error)
            {
                result = error.SocketErrorCode == SocketError.TimedOut ? CloseReason.Timeout : CloseReason.Lost;
            }
            catch (ObjectDisposedException) { result = CloseReason.Local; }
            catch (TimeoutException) { result = CloseReason.Timeout; }
            catch (System.IO.IOException) { result = CloseReason.Lost; }
            catch (System.IO.InvalidDataException) { result = CloseReason.BadRequest; }

            // Shut runs after a normal Listen return too, so the reason from an Error frame
            // reaches State and the Closed event.
            Shut(result);
        }

        private CloseReason Connect()
        {
            // One deadline covers the connect and the acknowledgment read.
            long deadline = NetUtil.NowMs + timeoutMs;
            IPAddress target = Resolve(address);
            if (target == null) return CloseReason.Unreachable;

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;
            // A Send blocked longer than this throws, which the writer treats as a lost link.
            socket.SendTimeout = PingEveryMs;
            // If Dispose ran before socket was assigned, Shut had nothing to close, so the new
            // socket is closed here.
            if (closed != 0) { NetUtil.Close(socket); return CloseReason.Local; }

            try
            {
                IAsyncResult attempt = socket.BeginConnect(new IPEndPoint(target, port), null, null);
                // A bounded wait gives the connect a timeout; on expiry the pending socket is left
                // for Shut to close.
                if (!attempt.AsyncWaitHandle.WaitOne(timeoutMs)) return CloseReason.Unreachable;
                socket.EndConnect(attempt);
            }
            catch (SocketException) { return CloseReason.Unreachable; }

            // Sent with blocking sends on this thread; the relay's answer must be the first frame
            // read.
            NetUtil.SendAll(socket, RelayFrame.Hello(1));
            NetUtil.SendAll(socket, IsHost ? RelayFrame.Host(Code, maxGuests) : RelayFrame.Join(Code));

            // idleMs 0 leaves only the deadline: with a 3000 ms timeout and 400 ms spent
            // connecting, up to 2600 ms remain for the answer.
            if (!reader.Read(socket, 0, deadline)) return CloseReason.Lost;
            switch (reader.Type)
            {
                case FrameType.HostOk:
                    if (!IsHost) return CloseReason.BadRequest;
                    // The host is always peer 0; a guest learns its id from the one-byte JoinOk
                    // payload.
                    peerId = 0;
                    break;
                case FrameType.JoinOk:
                    if (IsHost || reader.Count != 1) return CloseReason.BadRequest;
                    peerId = reader.Bytes[reader.Offset];
                    break;
                case FrameType.Error:
                    if (reader.Count != 1) return CloseReason.Lost;
                    return RelayFrame.ToCloseReason((RelayError)reader.Bytes[reader.Offset]);
                default:
                    return CloseReason.BadRequest;
            }
            // A Dispose during the handshake wins over the acknowledgment, so the link never turns
            // Open after Shut set Closed.
            if (closed != 0) return CloseReason.Local;

            state = LinkState.Open;
            events.Enqueue(new LinkEvent { Kind = LinkEventKind.Opened, Peer = peerId });
            return CloseReason.None;
        }

        private static IPAddress Resolve(string address)
        {
            IPAddress parsed;
            // Literal addresses skip DNS; for names the first IPv4 result is used, and a failed
            // lookup gives null, reported as Unreachable.
            if (IPAddress.TryParse(address, out parsed)) return parsed;

            try
            {
                foreach (IPAddress candidate in Dns.GetHostAddresses(address))
                    if (candidate.AddressFamily == AddressFamily.InterNetwork) return candidate;
            }
            catch (SocketException) { }
            catch (ArgumentException) { }
            return null;
        }

        private CloseReason Listen()
        {
            for (;;)
            {
                // Each frame points into the reader's buffer, so payloads are copied before the
                // next Read reuses it.
                if (!reader.Read(socket, SilenceMs, long.MaxValue)) return CloseReason.Lost;

                byte[] bytes = reader.Bytes;
                int offset = reader.Offset, size = reader.Count;
                switch (reader.Type)
                {
                    case FrameType.Data:
                        // Data comes from the host, hence peer 0; PeerData starts with the sending
                        // peer's id.
                        events.Enqueue(new LinkEvent { Kind = LinkEventKind.Data, Peer = 0, Data = Copy(bytes, offset, size) });
                        break;

                    case FrameType.PeerData:
                        if (size < 1) return CloseReason.BadRequest;
                        events.Enqueue(new LinkEvent { Kind = LinkEventKind.Data, Peer = bytes[offset], Data = Copy(bytes, offset + 1, size - 1) });
                        break;

                    case FrameType.PeerJoined:
                        if (size != 1) return CloseReason.BadRequest;
                        events.Enqueue(new LinkEvent { Kind = LinkEventKind.PeerJoined, Peer = bytes[offset] });
                        break;

                    case FrameType.PeerLeft:
                        if (size != 1) return CloseReason.BadRequest;
                        events.Enqueue(new LinkEvent { Kind = LinkEventKind.PeerLeft, Peer = bytes[offset] });
                        break;

                    case FrameType.Error:
                        if (size != 1) return CloseReason.Lost;
                        // A relay Error ends the link with the mapped reason; a malformed one
                        // counts as Lost.
                        return RelayFrame.ToCloseReason((RelayError)bytes[offset]);

                    //Ping et Pong ne servent qu'à réarmer la borne de silence
                    case FrameType.Ping:
                    case FrameType.Pong:
                        break;

                    default:
                        return CloseReason.BadRequest;
                }
            }
        }

        private void WriteLoop()
        {
            byte[] ping = RelayFrame.Encode(FrameType.Ping);
            long pingAt = NetUtil.NowMs + PingEveryMs;
            for (;;)
            {
                byte[] frame;
                // Take waits at most PingEveryMs, so even an empty queue wakes the writer often
                // enough to ping.
                SendQueue.Result result = queue.Take(PingEveryMs, out frame);
                if (result == SendQueue.Result.Aborted || result == SendQueue.Result.Finished) return;

                // A busy link pings on time too: the relay answers only pings, so a host whose
                // frames reach no guest would otherwise hear nothing for SilenceMs.
                bool due = result == SendQueue.Result.Idle || NetUtil.NowMs >= pingAt;
                if (due) pingAt = NetUtil.NowMs + PingEveryMs;
                try
                {
                    if (due) NetUtil.SendAll(socket, ping);
                    // When both are due, the ping goes out before the frame.
                    if (result == SendQueue.Result.Frame) NetUtil.SendAll(socket, frame);
                }
                catch (SocketException) { Shut(CloseReason.Lost); break; }
                catch (ObjectDisposedException) { break; }
            }
        }

        private static byte[] Copy(byte[] bytes, int offset, int count)
        {
            byte[] copy = new byte[count];
            Buffer.BlockCopy(bytes, offset, copy, 0, count);
            return copy;
        }
    }
}
