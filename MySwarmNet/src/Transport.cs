using System;

namespace MySwarm.Net
{
    /// <summary>État d'un lien, tenu côté frame.</summary>
    public enum LinkState : byte { Connecting, Open, Closed }

    /// <summary>Pourquoi un lien est fermé.</summary>
    public enum CloseReason : byte
    {
        /// <summary>
        /// None means not closed and is the starting value of NetSession.ClosedBy.
        /// </summary>
        None,
        Local,
        Unreachable,
        Timeout,
        CodeTaken,
        NotFound,
        Full,
        Locked,
        HostLeft,
        Kicked,
        Version,
        ServerBusy,
        BadRequest,
        Lost,
        // Les noms de GameLoop.Describe.
        UnknownCode = NotFound,
        RoomFull = Full,
        AlreadyStarted = Locked,
        BadProtocol = Version,
        ServerFull = ServerBusy,
        ServerLost = Unreachable,
        HostNameTaken = CodeTaken,
        Left = Local,              // départ voulu : aucun avis
    }

    /// <summary>Résultat du décodage d'un cadre de transport.</summary>
    public enum FrameStatus : byte
    {
        Incomplete = 0,
        Ok = 1,
        Invalid = 2,
    }

    /// <summary>Types de cadre du transport.</summary>
    public enum FrameType : byte
    {
        Hello = 1,
        Host = 2,
        Join = 3,
        HostOk = 4,
        JoinOk = 5,
        Error = 6,
        Data = 7,
        PeerData = 8,
        HostData = 9,
        PeerJoined = 10,
        PeerLeft = 11,
        Kick = 12,
        Lock = 13,
        Ping = 14,
        Pong = 15,
    }

    /// <summary>
    /// Le transport tel que <see cref="NetSession"/> le voit. Il est sondé à
    /// chaque frame par <see cref="Poll"/>, jamais par événement.
    /// </summary>
    public interface INetLink : IDisposable
    {
        LinkState State { get; }
        CloseReason Reason { get; }
        bool IsHost { get; }

        /// <summary>
        /// The guest's own seat number, which NetSession.Join uses as LocalPeer until Welcome
        /// replaces it.
        /// </summary>
        int PeerId { get; }

        /// <summary>Prend le prochain événement, s'il y en a un. Ne bloque
        /// jamais.</summary>
        bool Poll(out LinkEvent e);

        /// <summary>Hôte : à tous. Invité : à l'hôte.</summary>
        void Send(byte[] data);

        /// <summary>Hôte seulement.</summary>
        void SendTo(int peer, byte[] data);

        /// <summary>Hôte seulement.</summary>
        void Kick(int peer);

        /// <summary>Hôte seulement : ferme ou rouvre la salle aux arrivées.</summary>
        void SetLocked(bool locked);
    }

    public enum MatchState : byte { Working, Ready, Failed,
        Connecting = Working, Matched = Ready } // les noms de GameLoop et du menu

    /// <summary>Un événement remonté par <see cref="INetLink.Poll"/>.</summary>
    public struct LinkEvent
    {
        public LinkEventKind Kind;

        /// <summary>Pour Data, PeerJoined et PeerLeft.</summary>
        public int Peer;

        /// <summary>Charge utile d'un événement Data.</summary>
        public byte[] Data;

        /// <summary>
        /// Set for Closed events, and NetSession keeps it as ClosedBy.
        /// </summary>
        public CloseReason Reason;
    }

    /// <summary>
    /// On the host, PeerJoined clears the newcomer's seat. PeerLeft frees the seat in the lobby, or
    /// marks the hero as left during a run.
    /// </summary>
    public enum LinkEventKind : byte { Opened, PeerJoined, PeerLeft, Data, Closed }
}
