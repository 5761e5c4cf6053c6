/*
 * Runs a TCP rendez-vous relay: an acceptor thread checks each new client against global and
 * per-address caps, then gives it a reader thread and a writer thread. The reader first handles a
 * handshake (Hello with version 1, then Host or Join with a room code) that opens or joins a room.
 * After that it relays frames: guest Data goes to the host tagged with the guest's slot, and host
 * HostData goes to one guest or to all of them. Rooms, connections, per-address counts and room
 * slots share one lock. Every write goes through a per-connection SendQueue, so that lock is never
 * held while a socket blocks. When a reader ends, Remove releases its counts and either closes its
 * room or tells the host which guest left.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MySwarm.Net
{
    /// Rendez-vous relay. The host opens a room under a readable code and
    /// guests join it; frames are copied between the host and each guest
    /// (star topology). Broadcast traffic is sent once to the relay over the
    /// same connection and fanned out here, so a player-to-player IP is
    /// never exposed.
    public sealed class RelayServer : IDisposable
    {
        private readonly IPAddress bind;
        private readonly int requestedPort;
        /// <summary>
        /// Shared by every connection. It sizes the send queue, drives the token bucket and sets
        /// the handshake, idle, send and linger timeouts.
        /// </summary>
        internal readonly RelayLimits Limits;
        /// <summary>
        /// Guards rooms, connections and perAddress, and also each Room's Guests, Locked and the
        /// Room and Peer fields that the server methods assign to a connection.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        private readonly HashSet<Connection> connections = new HashSet<Connection>();
        /// <summary>
        /// Holds the live registered connections per remote address. Remove deletes an entry when
        /// its count would reach zero, so only addresses with open connections stay. Loopback is
        /// counted but never capped.
        /// </summary>
        private readonly Dictionary<IPAddress, int> perAddress = new Dictionary<IPAddress, int>();
        private Socket listener;
        /// <summary>
        /// Volatile because the acceptor thread reads it without taking the lock.
        /// </summary>
        private volatile bool stopped;

        /// <summary>
        /// The port actually bound, set by Start. With a requested port of 0 the system picks one
        /// and this reports it.
        /// </summary>
        public int Port { get; private set; }
        public int RoomCount { get { lock (gate) return rooms.Count; } }
        public int ConnectionCount { get { lock (gate) return connections.Count; } }

        public RelayServer(IPAddress bind, int port, RelayLimits limits = null)
        {
            this.bind = bind;
            requestedPort = port;
            // A null limits argument falls back to the default limits.
            Limits = limits ?? new RelayLimits();
        }

        public void Start()
        {
            // The socket is IPv4, so bind must be an IPv4 address for Bind to succeed.
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // No other socket may bind the same port while this one holds it.
            listener.ExclusiveAddressUse = true;
            try
            {
                listener.Bind(new IPEndPoint(bind, requestedPort));
                listener.Listen(64);
            }
            catch
            {
                // A failed Bind or Listen closes the socket before rethrowing, so no listener is
                // left open and Port stays 0.
                NetUtil.Close(listener);
                throw;
            }
            // Read after Bind, so that a requested port of 0 resolves to the real one.
            Port = ((IPEndPoint)listener.LocalEndPoint).Port;
            // Accepting runs on its own thread, and Start returns at once.
            NetUtil.StartThread("Relais : accueil", AcceptLoop);
        }

        public void Dispose()
        {
            // A second Dispose returns here without touching anything.
            if (stopped) return;
            stopped = true;
            // Closing the listener makes the blocked Accept throw, which ends AcceptLoop.
            NetUtil.Close(listener);
            Connection[] everyone;
            lock (gate)
            {
                // The snapshot is taken under the lock and the fails run outside it. The readers
                // that these fails end call Remove, which takes the same lock.
                everyone = new Connection[connections.Count];
                connections.CopyTo(everyone);
            }
            // The server is a hosting game's relay: stopping it is its host leaving, and every
            // peer is told so rather than cut mid-stream.
            for (int i = 0; i < everyone.Length; i++) everyone[i].Fail(RelayError.HostLeft);
        }

        private void AcceptLoop()
        {
            while (!stopped)
            {
                Socket socket;
                // A SocketException is retried unless the server is stopping.
                // ObjectDisposedException means the listener was closed.
                try { socket = listener.Accept(); }
                catch (SocketException) { if (stopped) break; continue; }
                catch (ObjectDisposedException) { break; }

                // Disables Nagle batching, so small relay frames are sent without delay.
                socket.NoDelay = true;
                IPAddress address = ((IPEndPoint)socket.RemoteEndPoint).Address;
                // The connection is built whether or not it will be refused, because Refuse needs
                // its socket to send the error frame.
                var connection = new Connection(this, socket, address);

                // Everything is counted and the connection registered under one
                // lock, so a flood cannot slip past the limits between two
                // connections being accepted.
                bool refused;
                lock (gate)
                {
                    int forThisAddress;
                    perAddress.TryGetValue(address, out forThisAddress);
                    // Checking stopped inside the lock means a client is either in Dispose's
                    // snapshot or refused, never registered after it. Example: with
                    // MaxConnectionsPerAddress 4 and four open from one remote address, the fifth
                    // is refused. From loopback only MaxConnections applies.
                    refused = stopped || connections.Count >= Limits.MaxConnections
                        || !IPAddress.IsLoopback(address) && forThisAddress >= Limits.MaxConnectionsPerAddress;
                    if (!refused)
                    {
                        connections.Add(connection);
                        perAddress[address] = forThisAddress + 1;
                    }
                }
                // A refused connection never entered the tables, so Remove is never needed for it.
                if (refused) connection.Refuse(RelayError.ServerBusy);
                else connection.Start();
            }
        }

        /// <summary>
        /// Opens the room and makes the caller its host, all under the lock. A taken code reports
        /// CodeTaken even when MaxRooms is also reached.
        /// </summary>
        internal RelayError OpenRoom(Connection host, string code, int maxGuests)
        {
            lock (gate)
            {
                if (rooms.ContainsKey(code)) return RelayError.CodeTaken;
                if (rooms.Count >= Limits.MaxRooms) return RelayError.ServerBusy;
                // The requested count comes from one handshake byte and is clamped to
                // 1..RelayFrame.MaxGuests, so 0 becomes 1 and anything above the cap becomes the
                // cap.
                var room = new Room { Code = code, Host = host, MaxGuests = Math.Max(1, Math.Min(RelayFrame.MaxGuests, maxGuests)) };
                rooms.Add(code, room);
                host.Room = room;
                // Peer 0 is what marks the host; Relay decides host rights from it.
                host.Peer = 0;
                return RelayError.None;
            }
        }

        /// <summary>
        /// Places the guest in the lowest free slot from 1 up to MaxGuests. Example: with MaxGuests
        /// 3 and slots 1 and 3 taken, the guest gets 2.
        /// </summary>
        internal RelayError JoinRoom(Connection guest, string code)
        {
            Connection host;
            int peer = -1;
            lock (gate)
            {
                Room room;
                if (!rooms.TryGetValue(code, out room)) return RelayError.NotFound;
                if (room.Locked) return RelayError.Locked;
                for (int i = 1; i <= room.MaxGuests && peer < 0; i++)
                    if (room.Guests[i] == null) peer = i;
                if (peer < 0) return RelayError.Full;
                room.Guests[peer] = guest;
                guest.Room = room;
                guest.Peer = peer;
                host = room.Host;
            }
            // Both notices are only queued outside the lock. The guest's JoinOk is queued before
            // the host's PeerJoined.
            guest.Send(RelayFrame.Encode(FrameType.JoinOk, (byte)peer));
            host.Send(RelayFrame.Encode(FrameType.PeerJoined, (byte)peer));
            return RelayError.None;
        }

        internal Connection Guest(Room room, int peer)
        {
            // Slot numbers outside 1..RelayFrame.MaxGuests give null. A host byte of 0 or above
            // the cap therefore targets nobody.
            lock (gate) return peer >= 1 && peer <= RelayFrame.MaxGuests ? room.Guests[peer] : null;
        }

        internal Connection[] Guests(Room room)
        {
            lock (gate)
            {
                // Returns a copy, so callers can send to every guest without holding the lock.
                var list = new List<Connection>(RelayFrame.MaxGuests);
                for (int i = 1; i <= RelayFrame.MaxGuests; i++) if (room.Guests[i] != null) list.Add(room.Guests[i]);
                return list.ToArray();
            }
        }

        internal void SetLocked(Room room, bool locked)
        {
            // Locking only stops JoinRoom; guests already seated stay.
            lock (gate) room.Locked = locked;
        }

        /// <summary>
        /// Called from every reader's finally. A connection already gone from the set makes a
        /// repeat call return here with no effect.
        /// </summary>
        internal void Remove(Connection connection)
        {
            Connection[] dropped = null;
            Connection hostToTell = null;
            int peerGone = 0;
            lock (gate)
            {
                if (!connections.Remove(connection)) return;
                int count;
                if (perAddress.TryGetValue(connection.Address, out count))
                {
                    if (count <= 1) perAddress.Remove(connection.Address);
                    else perAddress[connection.Address] = count - 1;
                }
                Room room = connection.Room;
                // A connection that never finished its handshake has no room and only needs its
                // counts released.
                if (room == null) return;
                if (room.Host == connection)
                {
                    // Removing the code frees it for a new room, and every slot is cleared before
                    // the guests are failed with HostLeft.
                    rooms.Remove(room.Code);
                    var remaining = new List<Connection>();
                    for (int i = 1; i <= RelayFrame.MaxGuests; i++)
                    {
                        if (room.Guests[i] != null) remaining.Add(room.Guests[i]);
                        room.Guests[i] = null;
                    }
                    dropped = remaining.ToArray();
                }
                else if (room.Guests[connection.Peer] == connection)
                {
                    // The slot is cleared only while it still holds this connection.
                    room.Guests[connection.Peer] = null;
                    hostToTell = room.Host;
                    peerGone = connection.Peer;
                }
            }
            // Outside the lock: writing to a guest may block, and every other
            // host thread needs this lock to relay.
            if (dropped != null) for (int i = 0; i < dropped.Length; i++) dropped[i].Fail(RelayError.HostLeft);
            // The host learns which slot emptied from the PeerLeft byte.
            if (hostToTell != null) hostToTell.Send(RelayFrame.Encode(FrameType.PeerLeft, (byte)peerGone));
        }

        /// <summary>
        /// Guests is indexed by peer number. The host is peer 0 and is held in Host, so index 0
        /// stays unused.
        /// </summary>
        internal sealed class Room
        {
            public string Code;
            public Connection Host;
            public readonly Connection[] Guests = new Connection[4];
            public int MaxGuests;
            public bool Locked;
        }

        /// <summary>
        /// One accepted socket. Its reader thread runs the handshake and then the relay loop, and
        /// its writer thread drains the queue. Other threads reach it only through Send, Fail and
        /// Abort.
        /// </summary>
        internal sealed class Connection
        {
            private readonly RelayServer server;
            private readonly Socket socket;
            private readonly SendQueue queue;
            private readonly FrameReader reader = new FrameReader();
            public readonly IPAddress Address;
            public Room Room;
            /// <summary>
            /// Stays -1 until a successful Host or Join places the connection.
            /// </summary>
            public int Peer = -1;
            /// <summary>
            /// Token bucket balance and its last refill time, touched only by the reader thread
            /// through Charge.
            /// </summary>
            private double tokens;
            private long refilled;
            /// <summary>
            /// Once set, Send drops frames, and Relay stops after its current frame.
            /// </summary>
            private volatile bool failing;
            /// <summary>
            /// Set through Interlocked, so the socket is closed once even when the reader, the
            /// writer and other connections' threads all abort it.
            /// </summary>
            private int closed;

            public Connection(RelayServer server, Socket socket, IPAddress address)
            {
                this.server = server;
                this.socket = socket;
                Address = address;
                queue = new SendQueue(server.Limits.SendQueueBytes);
                tokens = server.Limits.BurstBytes;
                refilled = NetUtil.NowMs;
                // Bounds a blocking write, so a peer that stops reading makes the writer's send
                // fail and abort instead of hanging.
                socket.SendTimeout = server.Limits.SendTimeoutMs;
            }

            public void Start()
            {
                NetUtil.StartThread("Relais : lecture", ReadLoop);
                NetUtil.StartThread("Relais : écriture", WriteLoop);
            }

            /// A client over the limits is turned away before it can hold a
            /// room. The goodbye is written on its own throwaway thread so an
            /// acceptor is never parked in a send.
            public void Refuse(RelayError error)
            {
                // The linger before closing gives the client time to read the error before the
                // socket goes.
                NetUtil.StartThread("Relais : refus", () =>
                {
                    try
                    {
                        NetUtil.SendAll(socket, RelayFrame.Error(error));
                        Thread.Sleep(server.Limits.CloseLingerMs);
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                    NetUtil.Close(socket);
                });
            }

            public void Send(byte[] frame)
            {
                if (failing) return;
                // A full queue means the peer is not keeping up. It is dropped outright, and its
                // queued frames are discarded.
                if (!queue.Add(frame)) Abort();
            }

            public void Fail(RelayError error)
            {
                failing = true;
                // The error becomes the last queued frame; the writer then half-closes, lingers
                // and closes.
                queue.Finish(RelayFrame.Error(error));
            }

            public void Abort()
            {
                failing = true;
                // Immediate end with no goodbye frame.
                queue.Abort();
                Close();
            }

            private void Close()
            {
                if (Interlocked.Exchange(ref closed, 1) != 0) return;
                NetUtil.Close(socket);
            }

            /// Token bucket of the bytes a connection sends to the relay. One
            /// that outruns it is violating the contract of its profile, not
            /// suffering: it is cut off.
            private bool Charge(int bytes)
            {
                // Example: BytesPerSecond 10000 and BurstBytes 20000, with 500 ms since the last
                // frame, add 5000 tokens, capped at 20000. A 30000-byte frame taken from a full
                // bucket leaves -10000 and fails.
                RelayLimits limits = server.Limits;
                // Zero or less turns the limit off.
                if (limits.BytesPerSecond <= 0) return true;
                long now = NetUtil.NowMs;
                tokens = Math.Min(limits.BurstBytes, tokens + (now - refilled) * (limits.BytesPerSecond / 1000.0));
                refilled = now;
                tokens -= bytes;
                return tokens >= 0;
            }

            private void ReadLoop()
            {
                try
                {
                    if (!Handshake()) return;
                    Relay();
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                catch (TimeoutException) { }
                catch (System.IO.IOException) { }
                catch (System.IO.InvalidDataException)
                {
                    Fail(RelayError.BadRequest);
                }
                finally
                {
                    // Remove runs first; a connection already failing is left to its writer, so a
                    // queued error frame is still delivered.
                    server.Remove(this);
                    if (!failing) Abort();
                }
            }

            private bool Handshake()
            {
                // One deadline covers both handshake frames.
                long deadline = NetUtil.NowMs + server.Limits.HandshakeTimeoutMs;
                if (!reader.Read(socket, 0, deadline)) return false;
                byte version;
                if (reader.Type != FrameType.Hello || !RelayFrame.ReadHello(reader.Bytes, reader.Offset, reader.Count, out version))
                {
                    Fail(RelayError.BadRequest);
                    return false;
                }
                if (version != 1)
                {
                    Fail(RelayError.Version);
                    return false;
                }
                if (!reader.Read(socket, 0, deadline)) return false;
                RelayError error;
                // A Host payload is the code followed by one byte giving the guest count. A Join
                // payload is exactly the code.
                if (reader.Type == FrameType.Host && reader.Count == RoomCode.Length + 1)
                {
                    string code = RelayFrame.ReadCode(reader.Bytes, reader.Offset);
                    error = code == null ? RelayError.BadRequest : server.OpenRoom(this, code, reader.Bytes[reader.Offset + RoomCode.Length]);
                    // HostOk is sent only once the room exists.
                    if (error == RelayError.None) Send(RelayFrame.Encode(FrameType.HostOk));
                }
                else if (reader.Type == FrameType.Join && reader.Count == RoomCode.Length)
                {
                    string code = RelayFrame.ReadCode(reader.Bytes, reader.Offset);
                    error = code == null ? RelayError.BadRequest : server.JoinRoom(this, code);
                }
                else
                {
                    error = RelayError.BadRequest;
                }
                // A successful join has already queued JoinOk inside JoinRoom.
                if (error == RelayError.None) return true;
                Fail(error);
                return false;
            }

            private void Relay()
            {
                // Host rights are fixed once, from the slot the handshake assigned.
                bool host = Peer == 0;
                while (!failing)
                {
                    // Only the idle timeout applies here, with no overall deadline.
                    if (!reader.Read(socket, server.Limits.IdleTimeoutMs, long.MaxValue)) return;
                    // Every frame is charged, Ping included, with the size the reader reports.
                    if (!Charge(reader.Size))
                    {
                        Fail(RelayError.BadRequest);
                        return;
                    }
                    byte[] bytes = reader.Bytes;
                    int offset = reader.Offset;
                    int count = reader.Count;

                    switch (reader.Type)
                    {
                        case FrameType.Ping:
                            Send(RelayFrame.Encode(FrameType.Pong));
                            break;

                        // Guest → host. The host learns which guest it came from
                        // from the connection, never from the payload.
                        case FrameType.Data:
                            if (host) { Fail(RelayError.BadRequest); return; }
                            // The sender's slot comes from the connection, so a guest cannot pose
                            // as another.
                            Room.Host.Send(RelayFrame.Encode(FrameType.PeerData, (byte)Peer, bytes, offset, count));
                            break;

                        // Host → guests. Byte 0 of the inner payload addresses
                        // a guest; 0 means everyone.
                        case FrameType.HostData:
                        {
                            // At least one byte is needed for the target. Example: a payload of 2
                            // followed by two bytes sends just those two bytes to guest 2.
                            if (!host || count < 1) { Fail(RelayError.BadRequest); return; }
                            int to = bytes[offset];
                            // Encoded once, and the same array is queued for every recipient.
                            byte[] framed = RelayFrame.Encode(FrameType.Data, bytes, offset + 1, count - 1);
                            if (to == 0)
                                foreach (Connection guest in server.Guests(Room)) guest.Send(framed);
                            else
                            {
                                Connection guest = server.Guest(Room, to);
                                // An empty slot silently drops the frame.
                                if (guest != null) guest.Send(framed);
                            }
                            break;
                        }

                        case FrameType.Kick:
                        {
                            if (!host || count != 1) { Fail(RelayError.BadRequest); return; }
                            Connection guest = server.Guest(Room, bytes[offset]);
                            // Once the kicked guest's reader ends, Remove frees its slot and sends
                            // PeerLeft to the host.
                            if (guest != null) guest.Fail(RelayError.Kicked);
                            break;
                        }

                        case FrameType.Lock:
                            if (!host || count != 1) { Fail(RelayError.BadRequest); return; }
                            // Any nonzero byte locks; zero unlocks.
                            server.SetLocked(Room, bytes[offset] != 0);
                            break;

                        case FrameType.Pong:
                            break;

                        // Any other frame type ends the connection with BadRequest.
                        default:
                            Fail(RelayError.BadRequest);
                            return;
                    }
                }
            }

            private void WriteLoop()
            {
                while (true)
                {
                    byte[] frame;
                    // An infinite wait means Idle only arrives without a frame, and it is simply
                    // skipped.
                    var result = queue.Take(-1, out frame);
                    if (result == SendQueue.Result.Idle) continue;
                    // An abort discards whatever was still queued.
                    if (result == SendQueue.Result.Aborted) { Close(); return; }
                    if (result == SendQueue.Result.Finished)
                    {
                        // Half-close, wait for the peer to stop writing so the
                        // last frames are read before the rest of the stream is
                        // discarded, then close.
                        try { socket.Shutdown(SocketShutdown.Send); }
                        catch (SocketException) { }
                        catch (ObjectDisposedException) { }
                        // Lets the peer read the final frames before the socket is closed.
                        Thread.Sleep(server.Limits.CloseLingerMs);
                        Close();
                        return;
                    }
                    // A failed write aborts, so later Sends to this connection are dropped.
                    try { NetUtil.SendAll(socket, frame); }
                    catch (SocketException) { Abort(); break; }
                    catch (ObjectDisposedException) { Abort(); break; }
                }
            }
        }
    }
}
