/*
 * Runs the network side of a multiplayer game between one host and up to three guests. The host
 * seats players in a lobby, picks the seed and hero order on start, simulates every step itself
 * and sends the steps plus periodic state hashes to guests. Guests send their inputs, replay the
 * host's steps from a buffer at a pace set by its length, and ask for a chunked full state when a
 * hash differs. Poll must be called to take in transport events; Tick advances one step; Flush
 * sends what Tick queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MySwarm.Core;
using MySwarm.Meta;
using MySwarm.Sim;

namespace MySwarm.Net
{
    /// <summary>Phase du menu réseau. L'invité reste <see cref="Joining"/>
    /// jusqu'à <see cref="Msg.Welcome"/>.</summary>
    public enum SessionPhase : byte { Joining, Lobby, Running, Closed,
        /// <summary>
        /// The second set of names are aliases of the first three values, so both sets compare
        /// equal.
        /// </summary>
        Connecting = Joining, InRun = Running, Gone = Closed } // les noms du salon et de GameLoop

    /// <summary>Raison d'un refus d'arrivée.</summary>
    public enum RefuseReason : byte
    {
        None,
        Version,
        Running,
        Full,
        /// <summary>
        /// Aliases share the numeric value of the reason they name, so a refusal byte decodes to
        /// the same member either way.
        /// </summary>
        BuildMismatch = Version,   // les noms de GameLoop.Describe
        AlreadyStarted = Running,
    }

    /// <summary>
    /// L'état réseau d'une partie : lobby, lancement, échange des pas,
    /// contrôle de cohérence et rejeu d'état complet.
    /// </summary>
    public sealed partial class NetSession : IDisposable
    {
        /// <summary>Version du protocole de session.</summary>
        public const int ProtocolVersion = 3;

        /// <summary>
        /// Also the size of Seats; peer ids from the transport are used directly as seat indexes,
        /// so ids outside 0..3 are ignored.
        /// </summary>
        public const int MaxPlayers = 4;

        /// <summary>Condensé de contrôle toutes les N étapes.</summary>
        public const int HashEvery = 60;

        /// <summary>
        /// Number of buffered steps a stalled guest waits for before it resumes, and the margin it
        /// keeps when catching up.
        /// </summary>
        public const int Reserve = 2;


        /// <summary>
        /// A state larger than this is split into several State messages of at most 16384 payload
        /// bytes each.
        /// </summary>
        private const int StateChunk = 16 * 1024;
        /// <summary>
        /// Host keeps at most this many pending inputs per guest; older ones are dropped first.
        /// </summary>
        private const int MaxQueue = 4;

        private readonly INetLink link;
        /// <summary>
        /// Compared verbatim with the build string in a guest's Hello; any difference is refused as
        /// a version mismatch.
        /// </summary>
        private readonly string build;

        public readonly bool IsHost;

        /// <summary>Le code de la salle.</summary>
        public readonly string Code;

        public readonly bool Online;
        /// <summary>Ce joueur.</summary>
        public readonly PlayerInfo Me;

        /// <summary>
        /// Both sides start in a phase set by Host or Join; Close and Dispose move it to Closed for
        /// good.
        /// </summary>
        public SessionPhase Phase { get; private set; }
        public CloseReason ClosedBy { get; private set; } = CloseReason.None;
        public RefuseReason Refused { get; private set; } = RefuseReason.None;

        /// <summary>Emplacement de ce pair, côté hôte 0.</summary>
        public int LocalPeer { get; private set; }

        public World? World { get; private set; }
        public int LocalHero { get; private set; }
        public int RunNumber { get; private set; }

        /// <summary>Étapes appliquées depuis le début de la partie courante.
        /// L'état reçu porte le sien, et tout se recale dessus.</summary>
        public int Applied { get; private set; }

        /// <summary>Étapes tenues en avance, en attente d'application.</summary>
        public int Buffered => _steps.Count;

        /// <summary>En attente de l'étape suivante (invité seulement). Repart à
        /// chaque partie.</summary>
        public bool Stalled { get; private set; }

        /// <summary>Rejeux d'état demandés pendant la partie courante.</summary>
        public int Resyncs { get; private set; }

        /// <summary><c>HeroPeer[i]</c> est l'emplacement du héros <c>i</c>.</summary>
        public int[] HeroPeer { get; private set; } = Array.Empty<int>();

        /// <summary>Les emplacements. L'hôte les remplit au fil des
        /// arrivées ; l'invité les reçoit dans <see cref="Msg.Lobby"/>.</summary>
        public readonly Seat[] Seats = new Seat[MaxPlayers];

        /// <summary>
        /// Guest only: full steps (one input per hero) received and not yet applied, oldest first.
        /// </summary>
        readonly Queue<InputFrame[]> _steps = new Queue<InputFrame[]>();
        /// <summary>
        /// Guest only: host hashes keyed by the Applied count they were taken at, waiting for the
        /// guest to reach that count.
        /// </summary>
        readonly Dictionary<int, uint> _hashes = new Dictionary<int, uint>();

        // Sortie accumulée entre deux Flush.
        readonly List<InputFrame> _outInputs = new List<InputFrame>();
        /// <summary>
        /// Host only: steps simulated since the last Flush; _outFirst is the Applied value of the
        /// first of them.
        /// </summary>
        readonly List<InputFrame[]> _outSteps = new List<InputFrame[]>();
        readonly List<KeyValuePair<int, uint>> _outHashes = new List<KeyValuePair<int, uint>>();
        int _outFirst;

        // Réception, invité.
        int _received;          // pas reçus, y compris ceux déjà appliqués
        /// <summary>
        /// Set while a Resync request is outstanding, so further mismatches do not send more
        /// requests.
        /// </summary>
        bool _awaitingState;
        /// <summary>
        /// Guest state reassembly: chunk slots by index, slots still empty, and the step count the
        /// state refers to.
        /// </summary>
        byte[][]? _chunks;
        int _chunksLeft;
        int _stateApplied;

        private NetSession(INetLink link, string code, bool online, PlayerInfo me, string build, bool host)
        {
            this.link = link;
            // A null build becomes the empty string, so the Hello comparison never deals with
            // null.
            this.build = build ?? "";
            Code = code;
            Online = online;
            Me = me;
            IsHost = host;
            // Every seat object exists from the start; emptiness is shown by Seat.Present, not by
            // null entries.
            for (int i = 0; i < MaxPlayers; i++) Seats[i] = new Seat();
        }

        /// <summary>L'hôte crée la partie et se trouve assis à l'emplacement 0.</summary>
        public static NetSession Host(INetLink link, string code, bool online, PlayerInfo me, string build)
        {
            // The host is seated at once with its own profile, so it always holds seat 0 and,
            // after start, hero 0.
            var s = new NetSession(link, code, online, me, build, host: true) { Phase = SessionPhase.Lobby, LocalPeer = 0 };
            s.Sit(0, me.Name, me.Ranks, me.ViewHalfWidth, me.ViewHalfHeight, me.Kind, me.HeroLevel);
            return s;
        }

        /// <summary>Un invité entre dans la partie — il n'a pas encore
        /// d'emplacement.</summary>
        public static NetSession Join(INetLink link, string code, bool online, PlayerInfo me, string build)
        {
            // LocalPeer is taken from the transport until Welcome gives the seat number the host
            // assigned.
            var s = new NetSession(link, code, online, me, build, host: false) { Phase = SessionPhase.Joining, LocalPeer = link.PeerId };
            // Field order here must match the reads in HostReceive's Hello case: version, build,
            // name, ranks, view width, view height, kind, level.
            s.link.Send(new MsgWriter(Msg.Hello).U16(ProtocolVersion).Text(build).Text(Clip(me.Name)).Ranks(me.Ranks)
                .F32(me.ViewHalfWidth).F32(me.ViewHalfHeight).U8((int)me.Kind).U8(HeroLevels.Clamp(me.HeroLevel)).ToArray());
            return s;
        }

        /// <summary>Nombre de joueurs assis.</summary>
        public int Players { get { int n = 0; for (int i = 0; i < MaxPlayers; i++) if (Seats[i].Present) n++; return n; } }

        /// <summary>L'hôte peut lancer : il est en lobby.</summary>
        public bool CanStart => IsHost && Phase == SessionPhase.Lobby;

        public void Dispose()
        {
            link.Dispose();
            // Closing by Dispose records Local as the reason, unless an earlier close already set
            // one.
            if (Phase != SessionPhase.Closed) { Phase = SessionPhase.Closed; ClosedBy = CloseReason.Local; }
        }

        static string Clip(string name)
        {
            // Null or blank names become "Joueur"; longer names are cut to 16 characters, so "
            // Bob  " gives "Bob".
            name = (name ?? "").Trim();
            if (name.Length == 0) name = "Joueur";
            return name.Length > 16 ? name.Substring(0, 16) : name;
        }

        void Sit(int peer, string name, int[] ranks, float viewW, float viewH, HeroKind kind, int heroLevel)
        {
            // Both the host's own profile and guests' Hello and Profile messages go through here,
            // so every seat gets the same bounds.
            var seat = Seats[peer];
            seat.Present = true;
            seat.Kind = kind;
            seat.HeroLevel = HeroLevels.Clamp(heroLevel);
            seat.Greeted = true;
            seat.Name = Clip(name);
            seat.Ranks = Fit(ranks);
            seat.TreeRanks = 0;
            // TreeRanks is the sum of the fitted ranks; only this total, not the per-skill ranks,
            // is sent in Lobby messages.
            for (int i = 0; i < seat.Ranks.Length; i++) seat.TreeRanks += seat.Ranks[i];
            // Views are held to 8..60 wide and 5..40 high half-extents; a width of 100 becomes 60.
            seat.ViewHalfWidth = Clamp(viewW, 8f, 60f);
            seat.ViewHalfHeight = Clamp(viewH, 5f, 40f);
        }

        static float Clamp(float v, float min, float max)
            => float.IsNaN(v) ? min : Math.Max(min, Math.Min(max, v));

        static int[] Fit(int[] ranks)
        {
            // The result always has one slot per skill in SkillTree.All; a null or short input
            // leaves the remaining slots at 0.
            var fitted = new int[SkillTree.All.Length];
            for (int i = 0; i < fitted.Length && ranks != null && i < ranks.Length; i++)
                fitted[i] = Math.Max(0, Math.Min(SkillTree.All[i].Costs.Length, ranks[i]));
            return fitted;
        }

        static HeroKind KindOf(int value)
            => value >= 0 && value < HeroKits.Count ? (HeroKind)value : default(HeroKind);

        /// <summary>La <see cref="SimConfig"/> d'une partie — construite
        /// <b>de la même façon par l'hôte et par l'invité</b>. L'emplacement
        /// <c>0</c> remplit la config elle-même, les suivants un allié chacun,
        /// dans le même ordre pour tout le monde.</summary>
        public static SimConfig Config(uint seed, float viewW, float viewH, IList<int[]> ranks, IList<HeroKind> kinds = null, IList<int> levels = null)
        {
            // ranks needs at least one entry; entry 0 configures the main hero and entries 1..n-1
            // become allies, so four players give three allies.
            var cfg = new SimConfig
            {
                Seed = seed,
                ViewHalfWidth = viewW,
                ViewHalfHeight = viewH,
                Allies = new HeroSetup[ranks.Count - 1],
            };
            for (int i = 0; i < ranks.Count; i++)
            {
                // For i above 0 the new HeroSetup is stored in Allies and also used as the target,
                // within one expression.
                var target = i == 0 ? cfg : cfg.Allies[i - 1] = new HeroSetup();
                SkillTree.Apply(Fit(ranks[i]), target);
                // kinds and levels are optional, but when given they must be as long as ranks,
                // since they are indexed by the same i.
                if (kinds != null) target.Kind = kinds[i];
                if (levels != null) target.HeroLevel = HeroLevels.Clamp(levels[i]);
            }
            return cfg;
        }

        // ─ Boucle ─────────────────────────────────────────────────────────

        /// <summary>Traite tous les événements de transport en attente.</summary>
        public void Poll()
        {
            LinkEvent e;
            // The loop stops as soon as a message or event closes the session, leaving later
            // events unread.
            while (Phase != SessionPhase.Closed && link.Poll(out e))
            {
                switch (e.Kind)
                {
                    case LinkEventKind.PeerJoined:
                        // A fresh connection on a seat wipes whatever a former occupant left there
                        // before the Hello arrives.
                        if (e.Peer > 0 && e.Peer < MaxPlayers) Seats[e.Peer].Clear();
                        break;

                    case LinkEventKind.PeerLeft:
                        // Guests ignore departures; they learn about seats only from the host's
                        // Lobby messages.
                        if (IsHost) Depart(e.Peer);
                        break;

                    case LinkEventKind.Data:
                        try
                        {
                            if (IsHost) HostReceive(e.Peer, e.Data);
                            else GuestReceive(e.Data);
                        }
                        catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or ArgumentException or IndexOutOfRangeException)
                        {
                            // A malformed message from one guest only removes that guest; a
                            // malformed message from the host ends the guest's session.
                            if (IsHost) link.Kick(e.Peer);               // un message ne tue jamais l'hôte
                            else Close(CloseReason.BadRequest);
                        }
                        break;

                    case LinkEventKind.Closed:
                        // The transport's own reason is kept as ClosedBy.
                        Close(e.Reason);
                        break;
                }
            }
        }

        /// <summary>Ferme la session, sans écraser la raison d'une fermeture déjà
        /// survenue.</summary>
        void Close(CloseReason why)
        {
            // Only the first reason is kept; later calls do nothing.
            if (Phase == SessionPhase.Closed) return;
            Phase = SessionPhase.Closed;
            ClosedBy = why;
            link.Dispose();
        }

        /// <summary>Un joueur quitte. En lobby, l'emplacement est libéré. En
        /// partie, son héros reste, marqué <see cref="Seat.Left"/>.</summary>
        void Depart(int peer)
        {
            // Seat 0 is the host's and is never freed here.
            if (peer <= 0 || peer >= MaxPlayers) return;
            var seat = Seats[peer];
            // During a run the hero index survives the clear, so hero slots and HeroTick's order
            // stay unchanged; Left then makes HostTick fill that hero's input itself.
            bool inWave = Phase == SessionPhase.Running && seat.Hero >= 0;
            int hero = seat.Hero;
            seat.Clear();
            if (inWave) { seat.Hero = hero; seat.Left = true; }
            BroadcastLobby();
        }

        void HostReceive(int peer, byte[] data)
        {
            // Data from ids outside 1..3 is dropped before any parsing.
            if (peer <= 0 || peer >= MaxPlayers) return;
            var r = new MsgReader(data);
            var seat = Seats[peer];

            switch (r.Type)
            {
                case Msg.Hello:
                    int pv = r.U16();
                    string theirBuild = r.Text();
                    string name = r.Text();
                    int[] theirRanks = r.Ranks();
                    float viewW = r.F32();
                    float viewH = r.F32();
                    HeroKind guestKind = KindOf(r.U8());
                    int guestLevel = r.U8();

                    RefuseReason refusal = RefuseReason.None;
                    // Version is checked before the running state, so an old build trying to join
                    // a game in progress is told Version.
                    if (pv != ProtocolVersion || theirBuild != build) refusal = RefuseReason.Version;
                    else if (Phase == SessionPhase.Running && World is { Over: false }) refusal = RefuseReason.Running;

                    if (refusal != RefuseReason.None)
                    {
                        link.SendTo(peer, new MsgWriter(Msg.Refuse).U8((byte)refusal).ToArray());
                        link.Kick(peer);
                        return;
                    }

                    // The seat number is the transport's peer id, and Welcome tells the guest that
                    // number.
                    Sit(peer, name, theirRanks, viewW, viewH, guestKind, guestLevel);
                    link.SendTo(peer, new MsgWriter(Msg.Welcome).U8(peer).ToArray());
                    BroadcastLobby();
                    break;

                case Msg.Input:
                    // Inputs from a connection that never completed Hello are ignored.
                    if (!seat.Greeted) return;
                    int count = r.U8();
                    for (int i = 0; i < count; i++)
                    {
                        // Every input is read even outside a run, so a malformed message still
                        // fails the read and gets the guest kicked.
                        var input = InputCodec.Read(r.Bytes(InputCodec.Size), 0);
                        // A guest cannot mark itself as departed; only the host sets Left, in
                        // HostTick.
                        input.Left = false;
                        if (Phase != SessionPhase.Running) continue;
                        while (seat.Inputs.Count >= MaxQueue) seat.Inputs.Dequeue();
                        seat.Inputs.Enqueue(input);
                    }
                    break;

                case Msg.Profile:
                    string pseudo = r.Text();
                    int[] lineage = r.Ranks();
                    float w = r.F32();
                    float h = r.F32();
                    HeroKind kind = KindOf(r.U8());
                    int level = r.U8();
                    // All fields are read first, so a truncated Profile still fails the read, even
                    // when it would be ignored.
                    if (!seat.Greeted || Phase == SessionPhase.Running) return;
                    Sit(peer, pseudo, lineage, w, h, kind, level);
                    BroadcastLobby();
                    break;
                case Msg.Resync:
                    // Only a seated player of the current run can ask for a state; the state goes
                    // only to that peer.
                    if (Phase == SessionPhase.Running && World is not null && seat.Hero >= 0)
                        SendState(peer);
                    break;

                default:
                    throw new InvalidDataException();
            }
        }

        void GuestReceive(byte[] data)
        {
            var r = new MsgReader(data);
            switch (r.Type)
            {
                case Msg.Welcome:
                    LocalPeer = r.U8();
                    // A Welcome arriving after the lobby phase updates the seat but leaves the
                    // phase unchanged.
                    if (Phase == SessionPhase.Joining) Phase = SessionPhase.Lobby;
                    break;

                case Msg.Refuse:
                    Refused = (RefuseReason)r.U8();
                    Close(CloseReason.Kicked);
                    break;

                case Msg.Lobby:
                    bool running = r.U8() != 0;
                    // Reads the same four-seat layout BroadcastLobby writes: present flag, name,
                    // rank total, kind, level.
                    for (int i = 0; i < MaxPlayers; i++)
                    {
                        var s = Seats[i];
                        s.Present = r.U8() != 0;
                        s.Name = r.Text();
                        s.TreeRanks = r.U16();
                        s.Kind = KindOf(r.U8());
                        s.HeroLevel = HeroLevels.Clamp(r.U8());
                    }
                    // A lobby with running cleared ends a guest's run and returns it to Lobby; a
                    // guest still Joining stays so until Welcome.
                    if (!running && Phase != SessionPhase.Joining) Phase = SessionPhase.Lobby;
                    break;

                case Msg.Start:
                    // The start message carries everything Config needs, so guest and host build
                    // the same world from the same seed and player list.
                    uint seed = r.U32();
                    float w = r.F32();
                    float h = r.F32();
                    int n = r.U8();
                    var peers = new int[n];
                    var cards = new List<int[]>(n);
                    var kinds = new List<HeroKind>(n);
                    var levels = new List<int>(n);
                    LocalHero = -1;
                    for (int i = 0; i < n; i++)
                    {
                        peers[i] = r.U8();
                        string name = r.Text();
                        cards.Add(r.Ranks());
                        kinds.Add(KindOf(r.U8()));
                        levels.Add(HeroLevels.Clamp(r.U8()));
                        // Seat details are overwritten from the start message so the guest's view
                        // of the table matches the host's hero order.
                        Seats[peers[i]].Kind = kinds[i];
                        Seats[peers[i]].HeroLevel = levels[i];
                        Seats[peers[i]].Present = true;
                        Seats[peers[i]].Name = name;
                        Seats[peers[i]].Hero = i;
                        if (peers[i] == LocalPeer) LocalHero = i;
                    }
                    // A start that does not list this guest's seat is treated as malformed, which
                    // closes the session.
                    if (LocalHero < 0) throw new InvalidDataException("Run sans ce joueur");
                    Begin(Config(seed, w, h, cards, kinds, levels), peers);
                    break;

                case Msg.Steps:
                    int first = r.I32();
                    int heroes = r.U8();
                    int steps = r.U8();
                    // Steps must continue exactly from the last one received and carry one input
                    // per hero; a gap or wrong count closes the session.
                    if (World is null || heroes != World.TeamSize || first != _received)
                        throw new InvalidDataException("Pas hors d'ordre");
                    for (int s = 0; s < steps; s++)
                    {
                        var step = new InputFrame[heroes];
                        for (int i = 0; i < heroes; i++) step[i] = InputCodec.Read(r.Bytes(InputCodec.Size), 0);
                        _steps.Enqueue(step);
                    }
                    // _received counts every step ever received in this run, including ones
                    // already applied or dropped after a state load.
                    _received += steps;
                    break;

                case Msg.Hash:
                    int at = r.I32();
                    uint hash = r.U32();
                    // A hash for a count already applied can no longer be checked, so it is not
                    // kept.
                    if (at > Applied) _hashes[at] = hash;    // déjà passé : plus de quoi comparer
                    break;

                case Msg.State:
                    int reference = r.I32();
                    int index = r.U16();
                    int of = r.U16();
                    var chunk = r.Rest();
                    // A new reference step or a different chunk total starts a fresh reassembly
                    // and drops chunks from an older state.
                    if (_chunks is null || _chunks.Length != of || _stateApplied != reference)
                    {
                        _chunks = new byte[of][];
                        _chunksLeft = of;
                        _stateApplied = reference;
                    }
                    // An index past the total or a chunk already received is treated as malformed.
                    if (index >= of || _chunks[index] is not null) throw new InvalidDataException();
                    _chunks[index] = chunk;
                    // The state is loaded once the last missing chunk arrives, in whatever order
                    // the chunks came.
                    if (--_chunksLeft == 0) LoadState();
                    break;

                default:
                    throw new InvalidDataException();
            }
        }

        void BroadcastLobby()
        {
            // Only the host sends lobby snapshots; guests return here without sending.
            if (!IsHost) return;
            // The first byte tells guests whether a run is in progress, so they know whether to
            // return to Lobby.
            var w = new MsgWriter(Msg.Lobby).U8(Phase == SessionPhase.Running ? 1 : 0);
            for (int i = 0; i < MaxPlayers; i++)
            {
                var s = Seats[i];
                w.U8(s.Present ? 1 : 0).Text(s.Name).U16(s.TreeRanks).U8((int)s.Kind).U8(HeroLevels.Clamp(s.HeroLevel));
            }
            link.Send(w.ToArray());
        }

        // ─ Réglages en direct ─────────────────────────────────────────────

        /// <summary>Le joueur change de profil en lobby : nom, voie, palier,
        /// rangs et fenêtre de vue.</summary>
        public void UpdateMe(PlayerInfo me)
        {
            // Profile changes are accepted only in the lobby; during a run or while joining
            // nothing changes and nothing is sent.
            if (Phase != SessionPhase.Lobby) return;
            Me.Name = me.Name;
            Me.Kind = me.Kind;
            Me.HeroLevel = me.HeroLevel;
            Me.Ranks = me.Ranks;
            Me.ViewHalfWidth = me.ViewHalfWidth;
            Me.ViewHalfHeight = me.ViewHalfHeight;
            // The host reseats itself and broadcasts; a guest sends Profile and waits for the
            // host's next Lobby message to see it applied.
            if (IsHost) { Sit(0, me.Name, me.Ranks, me.ViewHalfWidth, me.ViewHalfHeight, me.Kind, me.HeroLevel); BroadcastLobby(); }
            else link.Send(new MsgWriter(Msg.Profile).Text(Clip(me.Name)).Ranks(me.Ranks)
                .F32(me.ViewHalfWidth).F32(me.ViewHalfHeight).U8((int)me.Kind).U8(HeroLevels.Clamp(me.HeroLevel)).ToArray());
        }

        // ─ Début de partie ────────────────────────────────────────────────

        /// <summary>L'hôte lance la partie : il fixe la <c>seed</c> que
        /// <b>tous</b> utilisent, assigne les héros dans l'ordre des
        /// emplacements, puis ferme la salle aux arrivées.</summary>
        public bool StartRun(uint seed)
        {
            // Only the host in Lobby can start; otherwise nothing is reset and false is returned.
            if (!CanStart) return false;

            // Assemblée dans l'ordre des emplacements.
            var peers = new List<int>();
            var ranks = new List<int[]>();
            var kinds = new List<HeroKind>();
            var levels = new List<int>();
            float w = 0f, h = 0f;
            for (int i = 0; i < MaxPlayers; i++)
            {
                var s = Seats[i];
                // Every seat is reset first, so empty seats end with no hero and no leftover
                // inputs from a previous run.
                s.Hero = -1;
                s.Left = false;
                s.Inputs.Clear();
                s.Last = default;
                if (!s.Present) continue;
                // Hero indexes follow seat order among present seats, so seats 0, 2 and 3 give
                // heroes 0, 1 and 2.
                s.Hero = peers.Count;
                peers.Add(i);
                ranks.Add(s.Ranks);
                kinds.Add(s.Kind);
                levels.Add(HeroLevels.Clamp(s.HeroLevel));
                // The shared view is the largest half-width and half-height among players, so each
                // of them sees at least their own setting.
                w = Math.Max(w, s.ViewHalfWidth);
                h = Math.Max(h, s.ViewHalfHeight);
            }

            var msg = new MsgWriter(Msg.Start).U32(seed).F32(w).F32(h).U8(peers.Count);
            for (int i = 0; i < peers.Count; i++) msg.U8(peers[i]).Text(Seats[peers[i]].Name).Ranks(ranks[i]).U8((int)kinds[i]).U8(levels[i]);
            // The room is locked before the start message goes out, so new arrivals are turned
            // away by the transport during the run.
            link.SetLocked(true);
            link.Send(msg.ToArray());

            // Seat 0 is the host's and comes first in the loop, so the host's hero is always index
            // 0.
            LocalHero = 0;
            // The host builds its world from the same lists it just sent, which keeps it identical
            // to the guests'.
            Begin(Config(seed, w, h, ranks, kinds, levels), peers.ToArray());
            BroadcastLobby();
            return true;
        }

        void Begin(SimConfig config, int[] peers)
        {
            // Begin clears all per-run counters and buffers, so nothing from an earlier run leaks
            // into the new one.
            HeroPeer = peers;
            World = new World(config);
            World.Focus = LocalHero;
            Phase = SessionPhase.Running;
            RunNumber++;
            Applied = 0;
            Resyncs = 0;
            // Guests start stalled and wait for Reserve steps before applying any; the host never
            // stalls.
            Stalled = !IsHost;
            _received = 0;
            _steps.Clear();
            _hashes.Clear();
            _awaitingState = false;
            _chunks = null;
            _outInputs.Clear();
            _outSteps.Clear();
            _outFirst = 0;
            _outHashes.Clear();
        }

        /// <summary>Retour à la lobby après l'écran de fin : l'hôte garde les
        /// joueurs à la même table et rouvre la salle.</summary>
        public void ReturnToLobby()
        {
            if (!IsHost || Phase != SessionPhase.Running) return;
            // Steps still queued are sent before the lobby message, so guests can finish applying
            // the run's last steps.
            Flush();
            Phase = SessionPhase.Lobby;
            for (int i = 0; i < MaxPlayers; i++)
            {
                Seats[i].Hero = -1;
                Seats[i].Left = false;
                Seats[i].Inputs.Clear();
            }
            // Reopens the room that StartRun locked.
            link.SetLocked(false);
            BroadcastLobby();
        }

        // ─ Pas ────────────────────────────────────────────────────────────

        /// <summary>Un pas de simulation. L'hôte simule et diffuse ; l'invité
        /// envoie son entrée et applique les pas reçus, à un rythme fonction
        /// de la seule longueur de son buffer.</summary>
        public void Tick(InputFrame local)
        {
            if (World is null || Phase == SessionPhase.Closed) return;
            // A guest still holding buffered steps keeps applying them after the run has ended on
            // its side.
            if (Phase == SessionPhase.Running || (!IsHost && _steps.Count > 0))
            {
                if (IsHost) HostTick(local); else GuestTick(local);
            }
        }

        void HostTick(InputFrame local)
        {
            // Once the game is over the host stops producing steps, and guests stop applying them
            // at the same point.
            if (World!.Over) return;

            var step = new InputFrame[World.TeamSize];
            for (int i = 0; i < step.Length; i++)
            {
                int peer = HeroPeer[i];
                var seat = Seats[peer];
                // The host plays its own input as it will look after encoding, so its simulation
                // matches what guests decode.
                if (peer == 0) step[i] = InputCodec.RoundTrip(local);
                else if (seat.Left) step[i] = !World.Team[i].Player.Gone ? new InputFrame { Left = true } : default;
                else step[i] = TakeInput(seat);
            }

            // _outFirst records the Applied count before the first step of a new batch, which
            // guests check against their received count.
            if (_outSteps.Count == 0) _outFirst = Applied;
            _outSteps.Add(step);
            World.Step(step);
            Applied++;

            // A hash is taken after every 60th step, keyed by the new count; the step that reaches
            // 120 gets a hash at 120.
            if (Applied % HashEvery == 0) _outHashes.Add(new KeyValuePair<int, uint>(Applied, World.ComputeHash()));
            // Batches are sent at 200 steps even if the caller does not flush.
            if (_outSteps.Count >= 200) Flush();
        }

        void GuestTick(InputFrame local)
        {
            // Left is cleared so a guest never sends a departure flag.
            local.Left = false;
            if (Phase == SessionPhase.Running) _outInputs.Add(local);
            // Inputs are sent in batches of at most 120 even without a Flush call.
            if (_outInputs.Count >= 120) Flush();

            if (World!.Over) return;

            int held = _steps.Count;
            if (Stalled)
            {
                // A stalled guest waits until 2 steps are held, unless the run has ended, in which
                // case it drains what is left.
                if (held < Reserve && Phase == SessionPhase.Running) return;
                Stalled = false;
            }
            if (held == 0) { Stalled = true; return; }

            // Pace depends only on the buffer: 40 held applies 38 and keeps 2, 10 held applies 2,
            // 3 held applies 1.
            int n = held > 30 ? held - Reserve : held > 6 ? 2 : 1;
            for (int i = 0; i < n && _steps.Count > 0; i++) Apply(_steps.Dequeue());
        }

        void Apply(InputFrame[] step)
        {
            World!.Step(step);
            Applied++;

            // A step count without a stored host hash is not checked.
            if (!_hashes.TryGetValue(Applied, out uint theirs)) return;
            _hashes.Remove(Applied);
            // The hash is used up even while a state is awaited, so the same count is not checked
            // twice.
            if (_awaitingState) return;                   // déjà demandé : pas une rafale
            if (theirs == World.ComputeHash()) return;

            Resyncs++;
            _awaitingState = true;
            // A mismatch asks for a full state; the request has no payload, since the host replies
            // with its current state.
            link.Send(new MsgWriter(Msg.Resync).ToArray());
        }

        // ─ Envoi ──────────────────────────────────────────────────────────

        public void Flush()
        {
            if (Phase == SessionPhase.Closed) return;
            if (IsHost)
            {
                if (_outSteps.Count > 0)
                {
                    // Every step in a batch holds one input per hero, so the first step's length
                    // gives the per-step count.
                    int heroes = _outSteps[0].Length;
                    var w = new MsgWriter(Msg.Steps).I32(_outFirst).U8(heroes).U8(_outSteps.Count);
                    var b = new byte[InputCodec.Size];
                    for (int s = 0; s < _outSteps.Count; s++)
                        for (int i = 0; i < heroes; i++) { InputCodec.Write(_outSteps[s][i], b, 0); w.Bytes(b, 0, b.Length); }
                    link.Send(w.ToArray());
                    _outSteps.Clear();
                }
                // Hashes go after the steps batch, in the order they were taken.
                for (int i = 0; i < _outHashes.Count; i++)
                    link.Send(new MsgWriter(Msg.Hash).I32(_outHashes[i].Key).U32(_outHashes[i].Value).ToArray());
                _outHashes.Clear();
            }
            else if (_outInputs.Count > 0)
            {
                var w = new MsgWriter(Msg.Input).U8(_outInputs.Count);
                var b = new byte[InputCodec.Size];
                for (int i = 0; i < _outInputs.Count; i++) { InputCodec.Write(_outInputs[i], b, 0); w.Bytes(b, 0, b.Length); }
                link.Send(w.ToArray());
                _outInputs.Clear();
            }
        }

        void SendState(int peer)
        {
            // Queued steps are sent first, so the guest's step stream stays continuous up to the
            // state's reference count.
            Flush();          // l'état couvre les pas appliqués, donc tout doit être parti
            var bytes = WorldState.Save(World!);
            // Ceiling division: a 40000-byte state gives 3 chunks, the last of 7232 bytes; an
            // empty state sends no message.
            int total = (bytes.Length + StateChunk - 1) / StateChunk;
            for (int i = 0; i < total; i++)
            {
                int offset = i * StateChunk;
                int count = Math.Min(StateChunk, bytes.Length - offset);
                // Each chunk carries the host's Applied count, which the guest uses to group
                // chunks and to set its own count.
                link.SendTo(peer, new MsgWriter(Msg.State).I32(Applied).U16(i).U16(total).Bytes(bytes, offset, count).ToArray());
            }
        }

        void LoadState()
        {
            int total = 0;
            for (int i = 0; i < _chunks!.Length; i++) total += _chunks[i].Length;
            var bytes = new byte[total];
            // Chunks are joined in index order, not arrival order.
            for (int i = 0, at = 0; i < _chunks.Length; i++) { Buffer.BlockCopy(_chunks[i], 0, bytes, at, _chunks[i].Length); at += _chunks[i].Length; }
            _chunks = null;

            WorldState.Load(World!, bytes);

            // Les pas reçus couverts par cet état n'ont plus lieu d'être
            // rejoués : l'état décrit déjà jusqu'à _stateApplied.
            for (int already = _received - _steps.Count; _steps.Count > 0 && already < _stateApplied; already++) _steps.Dequeue();
            // The guest's count now matches the host's at the time of the state, so later hashes
            // are compared at the right steps.
            Applied = _stateApplied;

            var stale = new List<int>();
            // Hashes at or before the loaded count can no longer be checked and are discarded.
            foreach (int k in _hashes.Keys) if (k <= Applied) stale.Add(k);
            for (int i = 0; i < stale.Count; i++) _hashes.Remove(stale[i]);
            // Clearing the flag allows a new Resync if a later hash differs.
            _awaitingState = false;
        }
    }
}
