using System;
using System.IO;
using System.Net;
using System.Text;
using MySwarm.Core;
using MySwarm.Meta;
using MySwarm.Net;
using MySwarm.Presentation;
using MySwarm.Sim;
using UnityEngine;

namespace MySwarm.App
{
    /// <summary>One fixed-rate loop drives the world; the menus and runs are phases around it.</summary>
    public sealed class GameLoop : MonoBehaviour
    {
        public World World { get; private set; }
        public float Alpha { get; private set; }
        public bool ShowHitboxes { get; private set; }
        public bool Paused { get; private set; }
        public GamePhase Phase { get; private set; }
        public Profile Profile { get; private set; }
        public LoadStatus SaveStatus { get; private set; }
        public bool SaveFailed { get; private set; }
        public Settings Settings { get; private set; }
        public LaunchOptions Launch { get; private set; }
        public RunSummary Summary { get; private set; }

        public bool Showcase;

        private InputReader _input;
        private Camera _camera;
        private readonly FixedClock _clock = new();
        private Buttons _latched;
        /// <summary>
        /// -1 means not dead yet.
        /// </summary>
        private float _deadSince = -1f;
        /// <summary>
        /// -1 means no debug pause is scheduled.
        /// </summary>
        private int _pauseAtTick = -1;

        // The match over the network, host and joiner alike.
        public string NetNotice { get; private set; } = "";
        public string NetEnd { get; private set; } = "";

        public InputReader Input => _input;
        /// <summary>
        /// Counts 60 ticks a second, so 3600 ticks read as 60 seconds.
        /// </summary>
        public float RunSeconds => World.Tick / 60f;
        public Vector2 MousePixel => _input == null ? Vector2.zero : _input.MousePixel;

        private uint _nextSeed;
        public uint NextSeed { get => _nextSeed; set => _nextSeed = value; }
        /// <summary>The run is shown behind a full-screen card, not in-sim.</summary>
        public bool FullScreenMenu { get; set; }
        /// <summary>The sim keeps stepping, but its picture is not drawn (contribution menu over a run).</summary>
        public bool WorldHidden { get; set; }

        /// <summary>Freeze the run once <paramref name="delayTicks"/> frames pass after the condition first holds.</summary>
        public void DebugPauseWhen(Func<World, bool> condition, int delayTicks = 0)
        {
            _pauseWhen = condition;
            _pauseDelay = delayTicks;
            _pauseAtTick = -1;
            Paused = false;
            DebugFrozen = false;
        }
        private Func<World, bool> _pauseWhen;
        private int _pauseDelay;
        /// <summary>True when the run stopped itself for the debug tools, not at the player's pause menu.</summary>
        public bool DebugFrozen { get; private set; }
        /// <summary>Tests: send input to the run as the player would. <paramref name="buttons"/>
        /// are held until consumed by the next fixed tick; the sim sees them exactly as a keypress.</summary>
        public void DebugPress(Buttons buttons)
        {
            // Presses add up until the next tick consumes them.
            _latched |= buttons;
        }

        /// <summary>Tests: hold world time still once <paramref name="ticks"/> further ticks have passed.</summary>
        public void DebugPauseAfter(int ticks)
        {
            _pauseAtTick = World.Tick + ticks;
            Paused = false;
            DebugFrozen = false;
        }

        public static string DefaultSavePath() => Path.Combine(Application.persistentDataPath,
            // The editor and a player build must never share a save.
            Application.isEditor ? "sauvegarde-editeur.json" : "sauvegarde.json");

        public void Init(Camera gameCamera, LaunchOptions launch)
        {
            _camera = gameCamera;
            Launch = launch ?? LaunchOptions.FromCommandLine(DefaultSavePath());
            _input = new InputReader();

            if (Launch.SavePath != null)
            {
                Profile = SaveFile.Load(Launch.SavePath, out var status);
                SaveStatus = status;
                // Legacy settings are imported only when no save exists and the run may write.
                if (status == LoadStatus.Missing && !Launch.ReadOnly)
                    App.Settings.ImportLegacy(Profile.Options); // only ever on a true first run
            }
            else
            {
                Profile = new Profile();
                SaveStatus = LoadStatus.Missing;
            }
            // A hero id on the command line overrides the saved hero. With no match, the saved one
            // stays.
            for (int i = 0; i < HeroKits.All.Length; i++)
                if (HeroKits.All[i].Id == Launch.Hero) Profile.Hero = (HeroKind)i;
            Settings = new Settings(Profile.Options);
            // A capture must not repaint the display it is reading back, and a run key must not bite one.
            Settings.KeepWindow = Launch.ReadOnly;
            Settings.ApplyAll();
            _input.ApplyKeys(Profile.Options);

            // A seed of 0 means none was given. OR-ing in 1 keeps a clock-based seed from ever
            // being 0.
            NextSeed = Launch.Seed != 0 ? Launch.Seed : (uint)(Environment.TickCount | 1);

            // A capture script lands where it needs to be.
            if (Launch.Screen == "jeu" || Launch.Screen == "pause" || Launch.Screen == "bilan")
                StartRun();
            else if (Launch.Screen == "evolution" || Launch.Screen == "inventaire")
                StartCaptureRun(Launch.Screen == "evolution");
            else
                ShowTitle();

            // The pause and summary screens first need the run that StartRun created.
            if (Launch.Screen == "pause") Pause();
            if (Launch.Screen == "bilan") EndRun();

            // The matchmaker runs itself, but only once the main menu exists to show its progress and to
            // take the result back.
            if (Launch.AutoHost) HostGame();
            else if (!string.IsNullOrEmpty(Launch.AutoJoin)) JoinGame(Launch.AutoJoin);
        }

        public void ShowTitle()
        {
            Phase = GamePhase.Title;
            // A fixed seed with no spawns and no fire keeps the title scene the same every time.
            SetWorld(new World(new SimConfig { Kind = Profile.Hero, Seed = 1, SpawnerEnabled = false, HoldFire = true }, null));
        }

        /// <summary>Show the hero the player chose on the title screen. Only between runs, never mid-combat.</summary>
        public void PreviewHero(HeroKind kind)
        {
            if (Phase != GamePhase.Title || World == null || World.Kind == kind) return;
            SetWorld(new World(new SimConfig { Kind = kind, Seed = 1, SpawnerEnabled = false, HoldFire = true }, null));
        }

        public void StartRun()
        {
            DemoCard = -1;
            Phase = GamePhase.Run;
            // The persistent skill tree grants its bonuses at the start of every run.
            var config = SkillTree.Loadout(Profile, NextSeed++);
            // Only a start wave above 1 overrides the loadout.
            if (Launch != null && Launch.Wave > 1) config.StartWave = Launch.Wave;
            SetWorld(new World(config, null));
        }

        /// <summary>The prototype run that backs the inventory display: the constellation's starting
        /// kit, plus every weapon so both tabs read as populated.</summary>
        private static readonly string[] CaptureKit =
        {
            "arme_lames", "arme_lames", "arme_lames", "arme_lames", "arme_lames",
            "arme_arc", "arme_arc", "arme_arc", "arme_arc", "arme_arc",
            "arme_nova", "arme_nova", "arme_nova",
            "amplitude", "amplitude", "amplitude", "amplitude", "amplitude",
            "evo_lames",
            "precision", "precision", "precision", "precision", "precision",
            "cadence", "cadence", "cadence", "cadence", "cadence",
            "puissance", "puissance", "puissance",
            "vitalite", "vitalite",
            "tir_salve", "a_degats", "conducteur",
        };

        private void StartCaptureRun(bool offer)
        {
            DemoCard = -1;
            Phase = GamePhase.Run;
            var config = SkillTree.Loadout(Profile, NextSeed++);
            config.StartWeaponChoice = false;
            config.StartCards = CaptureKit;
            config.UnlockAll = true;
            if (Launch.Wave > 1) config.StartWave = Launch.Wave;
            SetWorld(new World(config, null));
            if (offer) World.Player.PendingLevelUps = 1; // the offer screens present a pending pick
            else Pause();                                // the inventory capture wants the board behind it
        }

        /// <summary>The card the playtest run was started with, or -1.</summary>
        public int DemoCard { get; private set; } = -1;

        /// <summary>Playtest build: run the real game already holding one card, as if it had been drafted —
        /// its own hero, then the super-card it now unlocks. The skill tree's permanent bonuses still apply.</summary>
        public void StartDemo(int card)
        {
            if (card < 0 || card >= Cards.All.Length) return;
            DemoCard = card;
            var c = SkillTree.Loadout(Profile, NextSeed++);
            // A card reserved to one hero starts that hero. Any other card uses the profile's
            // hero.
            c.Kind = Cards.All[card].OnlyFor(out var owner) ? owner : Profile.Hero;
            c.HeroLevel = Profile.HeroLevel(c.Kind);
            c.Demo = true;
            c.StartWave = 4; // the wave the playtest build opens on
            c.StartCards = Cards.DemoKit(card);
            c.UnlockAll = true;
            Phase = GamePhase.Run;
            SetWorld(new World(c, null));
        }

        private void SetWorld(World world)
        {
            World = world;
            // Every per-world field is reset here, so nothing from the previous world carries
            // over.
            Paused = false;
            DebugFrozen = false;
            _pauseAtTick = -1;
            _pauseWhen = null;
            _deadSince = -1f;
            _choosing = false;
            _viewWidth = 0;
            RefreshViewExtents();
            // The clock is reset so a new world does not catch up on time spent before it existed.
            _clock.Reset();
            _latched = 0;
            Alpha = 0f;
            TargetSpell = -1;
            if (_input != null) _input.Flush();
        }

        public void EndRun()
        {
            // The phase guard means a run is banked and saved at most once, even if several paths
            // call this.
            if (Phase != GamePhase.Run) return;
            var summary = Rewards.Bank(Profile, World);
            summary.MissionsDone = Missions.Track(Profile, World, Missions.Today());
            Summary = summary;
            Save();
            Phase = GamePhase.Summary;
            Paused = false;
            TargetSpell = -1;
            DebugFrozen = false;
            Alpha = 1f; // not used here, but the views may read it
        }
        public void Pause()
        {
            // A net run cannot be frozen. Pausing only opens the menu while the shared sim keeps
            // going.
            if (IsNetRun) { NetMenuOpen = true; return; }
            if (Phase == GamePhase.Run && !World.Player.Dead) { Paused = true; DebugFrozen = false; }
        }
        public void Resume()
        {
            NetMenuOpen = false;
            Paused = false;
            DebugFrozen = false;
            // Paused real time is discarded, not replayed as a burst of ticks, and input held
            // across the pause is flushed.
            _clock.Reset();
            _latched = 0;
            _input.Flush();
        }

        public void Save()
        {
            if (Launch.SavePath == null || Launch.ReadOnly) return; // a playtest screenshot never bumps the player's own best wave
            SaveFailed = !SaveFile.Save(Launch.SavePath, Profile);
            if (SaveFailed) Debug.LogWarning("Sauvegarde impossible : " + Launch.SavePath);
        }

        public void Quit()
        {
            // EndRun already saves, so the save is called directly only outside a run.
            if (Phase == GamePhase.Run) EndRun(); else Save();
            LeaveGame();
            Application.Quit();
        }

        private void OnApplicationQuit()
        {
            // Shutdown can arrive before Init sets a world.
            if (Phase == GamePhase.Run && World != null) EndRun();
            LeaveGame();
        }

        private void OnDestroy()
        {
            LeaveGame();
            _input?.Dispose();
        }

        // ===================================================================== multijoueur

        private World _netWorld;
        private bool _matchHost;
        private int _runNumber;
        private string _sentProfile = "";
        private string[] _heroNames = new string[0];

        public NetSession Session { get; private set; }
        public Matchmaker Matching { get; private set; }
        public bool NetMenuOpen { get; private set; }
        /// <summary>
        /// A net run is only the session's world while it is current. Any SetWorld, such as the
        /// title screen, ends it without clearing _netWorld.
        /// </summary>
        public bool IsNetRun => _netWorld != null && World == _netWorld;
        public int LocalHero { get; private set; }
        /// <summary>
        /// True only while a hosted room waits for its peer. Once the session exists, Hosting is
        /// false.
        /// </summary>
        public bool Hosting => Matching != null && Session == null && _matchHost;

        /// <summary>Both sides of a match must run the same build, or two peers could simulate other rules.</summary>
        public static string BuildId => Application.version + "/" + Cards.All.Length + "/" + SkillTree.All.Length + "/" + EnemyDefs.All.Length;

        /// <summary>The host runs the LAN server first, so a game on this machine, a phone on the same Wi-Fi
        /// and a friend elsewhere all find the same seat.</summary>
        private NetConfig MakeNetConfig()
        {
            var config = new NetConfig
            {
                LanBind = Launch.NetLoopback ? IPAddress.Loopback : IPAddress.Any,
            };
            config.SetRelay(!string.IsNullOrEmpty(Launch.Relay) ? Launch.Relay : Profile.Relay);
            return config;
        }
        public PlayerInfo Me()
        {
            Vec2 view;
            // Fallback half extents used when the camera cannot be measured.
            if (_camera == null || !TryGetViewHalfExtents(_camera, out view)) view = new Vec2(19.5f, 11f);
            var ranks = new int[Profile.Ranks.Length];
            for (int i = 0; i < ranks.Length; i++) ranks[i] = Profile.Ranks[i];
            return new PlayerInfo
            {
                Name = PlayerName,                       // what the lobby shows
                Kind = Profile.Hero,
                HeroLevel = Profile.HeroLevel(Profile.Hero),
                Ranks = ranks,
                ViewHalfWidth = view.X,
                ViewHalfHeight = view.Y,
            };
        }
        /// <summary>The name this player goes by, in the lobby and on every other seat, never an
        /// empty label.</summary>
        public string PlayerName
        {
            get
            {
                string p = !string.IsNullOrEmpty(Launch.Pseudo) ? Launch.Pseudo : Profile.Pseudo;
                return string.IsNullOrEmpty(p) ? "Joueur" : p;
            }
        }
        /// <summary>A hero's name, by its seat in the match, so the banner can call a foreign player by theirs.</summary>
        public string HeroName(int hero) => hero >= 0 && hero < _heroNames.Length && !string.IsNullOrEmpty(_heroNames[hero])
            ? _heroNames[hero] : "Joueur " + (hero + 1);
        public void SetPseudo(string pseudo)
        {
            Profile.Pseudo = (pseudo ?? "").Trim();
            // Names are cut to 16 characters after trimming.
            if (Profile.Pseudo.Length > 16) Profile.Pseudo = Profile.Pseudo.Substring(0, 16);
            Launch.Pseudo = null; // a typed name wins over the one the capture script set
        }
        public void SetRelay(string address) { Profile.Relay = (address ?? "").Trim(); }

        /// <summary>Start hosting a match, dropping any match already under way.</summary>
        public void HostGame()
        {
            LeaveGame();
            NetNotice = "";
            _matchHost = true;
            Matching = Matchmaker.Host(MakeNetConfig(), new (), Launch.FixedCode);
        }
        public void JoinGame(string typed)
        {
            string code = RoomCode.Normalize(typed);
            // A bad code is rejected before LeaveGame, so the current match is kept.
            if (!RoomCode.IsValid(code)) { NetNotice = "Le code fait 6 lettres, sans voyelle."; return; }
            LeaveGame();
            NetNotice = "";
            _matchHost = false;
            Matching = Matchmaker.Join(MakeNetConfig(), code);
        }
        /// <summary>Leave the match, whatever state it is in.</summary>
        public void LeaveGame()
        {
            // Disposes then clears both. A second call finds nulls and does nothing more.
            Session?.Dispose();
            Matching?.Dispose();
            Session = null;
            Matching = null;
            NetMenuOpen = false;
        }
        /// <summary>The host calls it once the lobby is ready. Refused unless every player is still there.</summary>
        public void StartNetRun()
        {
            // CanStart gates the start, so a click while a seat is empty does nothing.
            if (Session == null || !Session.CanStart) return;
            Session.UpdateMe(Me());             // a level-up just before the start must reach the others
            _sentProfile = ProfileStamp();
            Session.StartRun(NextSeed++);
        }
        /// <summary>A finished run has no way back on its own: the host's button takes the
        /// table back to the lobby, a joiner's just closes the summary.</summary>
        public void BackToLobby()
        {
            if (Session == null) return;
            // Only the host sends the table back. A joiner only leaves the summary locally.
            if (Session.IsHost) Session.ReturnToLobby();
            ShowTitle();
        }
        public void LeaveNetRun()
        {
            if (!IsNetRun) return;
            // The leaver's own chosen words, kept through the end screen rather than the server's tail frames.
            NetEnd = Session != null && Session.IsHost ? "Tu as fermé la partie." : "Tu as quitté la partie.";
            // EndRun banks and saves while the session is still up. The session is closed
            // afterwards.
            if (Phase == GamePhase.Run) EndRun();
            LeaveGame();
        }

        public static string Describe(CloseReason why, RefuseReason refused)
        {
            // A refusal outranks the close reason that came with it.
            switch (refused)
            {
                case RefuseReason.BuildMismatch: return "Version différente de celle de l'hôte.";
                case RefuseReason.AlreadyStarted: return "La partie a déjà commencé.";
                case RefuseReason.Full: return "Partie complète.";
            }
            switch (why)
            {
                case CloseReason.UnknownCode: return "Code introuvable.";
                case CloseReason.RoomFull: return "Partie complète.";
                case CloseReason.AlreadyStarted: return "La partie a déjà commencé.";
                case CloseReason.HostLeft: return "L'hôte a quitté la partie.";
                case CloseReason.Kicked: return "L'hôte t'a retiré de la partie.";
                case CloseReason.BadProtocol: return "Le serveur relais a une autre version.";
                case CloseReason.ServerFull: return "Serveur relais saturé, réessaie plus tard.";
                case CloseReason.ServerLost: return "Serveur injoignable.";
                case CloseReason.HostNameTaken: return "Code déjà pris, réessaie.";
                // A voluntary leave shows no notice.
                case CloseReason.Left: return "";
                default: return "Connexion perdue.";
            }
        }

        private void UpdateNet()
        {
            if (Matching != null && Session == null)
            {
                if (Matching.State == MatchState.Matched)
                {
                    var me = Me();
                    Session = _matchHost
                        ? NetSession.Host(Matching.Link, Matching.Code, Matching.Online, me, BuildId)
                        : NetSession.Join(Matching.Link, Matching.Code, Matching.Online, me, BuildId);
                    _sentProfile = ProfileStamp();
                    // A new session counts its runs afresh, so any run number it reports differs
                    // from 0 and starts the run.
                    _runNumber = 0;
                    Debug.Log("Multijoueur : " + (_matchHost ? "partie ouverte" : "partie trouvée")
                        + ", code " + Matching.Code + (Matching.Online ? ", Internet" : ", réseau local"));
                }
                else if (Matching.State == MatchState.Failed)
                {
                    // A matchmaking failure has no refusal, so only its close reason is described.
                    NetNotice = Describe(Matching.Failure, RefuseReason.None);
                    Debug.Log("Multijoueur : échec de la mise en relation, " + Matching.Failure);
                    Matching.Dispose();
                    Matching = null;
                }
            }
            if (Session == null) return;

            Session.Poll();
            if (Session.Phase == SessionPhase.Gone)
            {
                string text = Describe(Session.ClosedBy, Session.Refused);
                Debug.Log("Multijoueur : partie fermée, " + Session.ClosedBy + " " + Session.Refused);
                // A live run ends with the reason on its summary. A summary already showing gets
                // the reason added. Outside a run it becomes the menu notice.
                if (IsNetRun && Phase == GamePhase.Run) { NetEnd = text; EndRun(); }
                else if (Phase == GamePhase.Summary && IsNetRun) NetEnd = text; // the end screen stays, but it says what happened
                else NetNotice = text;
                LeaveGame();
                return;
            }
            // A joiner whose host goes back to the lobby without a Gone frame still has to leave the run.
            if (IsNetRun && Phase == GamePhase.Run && !Session.IsHost && Session.Phase == SessionPhase.Lobby && Session.Buffered == 0)
            {
                // A world that already ended keeps the ending it had rather than this message.
                if (!World.Over) NetEnd = "L'hôte est revenu au salon.";
                EndRun();
            }

            // _runNumber is 0 from session creation, so the first run, and every later one, starts
            // once here. The return skips the lobby work for this frame.
            if (Session.Phase == SessionPhase.Running && Session.RunNumber != _runNumber)
            {
                _runNumber = Session.RunNumber;
                BeginNetRun();
                return;
            }
            if (Session.Phase != SessionPhase.Lobby) return;

            // The lobby keeps each peer's card current; a level-up on the title screen is worth a packet.
            string stamp = ProfileStamp();
            if (stamp != _sentProfile) { _sentProfile = stamp; Session.UpdateMe(Me()); }
            // A capture run has no button to press, so it can ask for the run outright.
            if (Session.IsHost && Launch.AutoStart > 0 && Session.Players >= Launch.AutoStart && Phase == GamePhase.Title) StartNetRun();
        }
        private string ProfileStamp()
        {
            Vec2 v;
            // An unmeasured view stamps as zero, so it still compares equal until a measure
            // succeeds.
            if (_camera == null || !TryGetViewHalfExtents(_camera, out v)) v = Vec2.Zero;
            var sb = new StringBuilder(PlayerName);
            for (int i = 0; i < Profile.Ranks.Length; i++) sb.Append(',').Append(Profile.Ranks[i]);
            sb.Append('/').Append((int)(v.X * 4)).Append('/').Append((int)(v.Y * 4))
              .Append('/').Append((int)Profile.Hero).Append('/').Append(Profile.HeroLevel(Profile.Hero));
            return sb.ToString();
        }

        private void BeginNetRun()
        {
            Phase = GamePhase.Run;
            NetEnd = "";
            NetMenuOpen = false;
            _netWorld = Session.World;
            LocalHero = Session.LocalHero;

            // Name every offered unit's hero after the player holding it, so the banner can call out a foreign pick.
            _heroNames = new string[Session.World.TeamSize];
            for (int s = 0; s < _heroNames.Length; s++)
            {
                int peer = Session.HeroPeer != null && s < Session.HeroPeer.Length ? Session.HeroPeer[s] : -1;
                // A seat with no peer gets an empty name, so HeroName falls back to its numbered
                // label.
                _heroNames[s] = peer >= 0 && Session.Seats[peer] != null ? Session.Seats[peer].Name : "";
            }
            // A pick left over from the last level-up must not fire on the first frame of this run.
            _choicePending = false;
            _choiceToken = "";
            SetWorld(Session.World);
            Debug.Log("Multijoueur : run " + Session.RunNumber + " lancée, " + Session.World.TeamSize
                + " joueurs, héros local " + LocalHero);
        }

        /// <summary>One game's pick, taken from the mouse, the keyboard or the numbers.</summary>
        private bool _choicePending;
        private InputFrame _choice;
        /// <summary>What the offer the player is looking at was, so a new one clears an old click.</summary>
        private string _choiceToken = "";
        private float _choiceSentAt = -10f;
        /// <summary>Any spell key; pressing one drops the target.</summary>
        private const Buttons AnySpell = Buttons.Nova | Buttons.Rebond | Buttons.Barriere;
        /// <summary>The spell button under the mouse, or -1.</summary>
        public int HoveredSpell { get; set; } = -1;
        /// <summary>The spell waiting for a click to fire, or -1.</summary>
        public int TargetSpell { get; private set; } = -1;

        private void UpdateNetRun()
        {
            var w = World;
            if (_input.ToggleHitboxesPressed) ShowHitboxes = !ShowHitboxes;

            if (!NetMenuOpen) CancelTargetingOnEscape();
            if (!NetMenuOpen && _input.PausePressed) { _input.PausePressed = false; NetMenuOpen = true; }
            if (w.Over)
            {
                if (_deadSince < 0) _deadSince = Time.unscaledTime;
                if (Time.unscaledTime - _deadSince >= DeathDelaySeconds) { EndRun(); return; }
            }

            var you = w.Team[LocalHero];
            // Targeting is parked while a choice is on offer and while the menu is up: the sim refuses a fire
            // in either state, and a mode left armed would fire the moment the overlay closes.
            var inputs = new InputFrame { AimPoint = _input.AimPoint };
            bool menu = NetMenuOpen;
            // Play input is read only when nothing is offered, the menu is closed, this player is
            // alive and the world is not waiting on a choice.
            bool play = you.OfferCount == 0 && !menu && !you.Player.Dead && !w.AwaitingChoice;
            if (!play) CancelTargeting();

            if (you.OfferCount > 0) ReadNetChoice(w, menu);
            else
            {
                _choiceToken = "";
                if (play)
                {
                    LatchSpellClicks();
                    _latched |= _input.Pressed;
                    inputs.Move = _input.Move;
                    inputs.Revive = _input.ReviveHeld;
                }
            }
            if (Launch.BotPlay && !w.Over && !menu)
            {
                // The bot plays this player's own seat; its pick goes through the same pending slot as a click.
                var profile = BotProfile.Of(LocalHero % Paths.All.Length);
                inputs = Bot.Decide(w, profile, LocalHero);
                // The bot's pick only enters the pending slot, at most once per 0.6 seconds and
                // only while an offer is open. It never rides in its own frame.
                if (you.OfferCount > 0 && inputs.Pick > 0 && !_choicePending && Time.unscaledTime - _choiceSentAt > 0.6f)
                { _choice = inputs; _choicePending = true; }
                // These fields are cleared so a pick reaches the session only through the pending
                // slot on the first tick.
                inputs.Pick = 0; inputs.Reroll = false; inputs.Banish = 0;
            }
            int ticks = _clock.Advance(Time.unscaledDeltaTime);
            for (int i = 0; i < ticks; i++)
            {
                var frame = inputs;
                if (i == 0)
                {
                    // Only the first tick of the frame carries the latched presses and any pending
                    // pick. The later ticks send movement and aim alone.
                    frame.Pressed |= _latched;
                    if (_choicePending)
                    {
                        frame.Pick = _choice.Pick; frame.Reroll = _choice.Reroll; frame.Banish = _choice.Banish;
                        _choicePending = false;
                        // Stamps the send so the 2 second guard in ReadNetChoice and the bot's 0.6
                        // second spacing count from here.
                        _choiceSentAt = Time.unscaledTime;
                    }
                }
                else frame.Pressed = 0;
                Session.Tick(frame);
            }
            // Same rule as Advance: presses survive a frame that ran no tick.
            if (ticks > 0) _latched = 0;
            Session.Flush();
            Alpha = _clock.Alpha;
        }

        private void ReadNetChoice(World w, bool menu)
        {
            _latched = 0;
            var me = w.Team[LocalHero];
            // The token changes whenever the offer, the rerolls left or the banishes left change.
            // For example, three offers 5, 9, 12 with 2 rerolls and 1 banish give "3:2:1,5,9,12".
            string token = me.OfferCount.ToString() + ':' + me.RerollsLeft + ':' + me.BanishesLeft;
            for (int i = 0; i < me.OfferCount; i++) token += "," + me.Offer[i];
            if (token != _choiceToken)
            {
                _choiceToken = token;
                _offerShownAt = Time.unscaledTime;
                // -10 puts the last send well past the 2 second guard, so a fresh offer can be
                // answered as soon as the pick lock ends.
                _choiceSentAt = -10f;
            }
            // The menu is up, so no pick is read behind it.
            if (menu) return;
            if (_choicePending || Time.unscaledTime - _offerShownAt < PickLockSeconds) return;
            // The host's answer may still be on its way: refusing a second click costs a bounce, spending it
            // blind can cost a wasted reroll.
            if (Time.unscaledTime - _choiceSentAt < 2f) return;

            var frame = new InputFrame();
            // Keyboard and the card buttons share one path: a number picks that card now, the reroll key asks for fresh ones.
            if (_input.RerollPressed) frame.Reroll = true;
            else if (_input.PickPressed > 0) frame.Pick = (byte)_input.PickPressed;
            else if (_input.ClickPressed)
            {
                switch (CardPanelLayout.Locate(_input.MousePixel, me.OfferCount, UnityEngine.Screen.width, UnityEngine.Screen.height, out int index))
                {
                    case CardZone.Card: frame.Pick = (byte)(index + 1); break;
                    case CardZone.Banish: if (w.CanBanish(index)) frame.Banish = (byte)(index + 1); break;
                    case CardZone.Reroll: frame.Reroll = true; break;
                }
            }
            if (frame.Reroll && me.RerollsLeft <= 0) return;
            if (frame.Pick > me.OfferCount) return;
            if (frame.Pick == 0 && frame.Banish == 0 && !frame.Reroll) return;

            _choice = frame;
            _choicePending = true;
        }

        private static readonly Buttons[] SpellButtons = { Buttons.Nova, Buttons.Rebond, Buttons.Barriere };
        public void CancelTargeting() => TargetSpell = -1;
        /// <summary>Esc backs out of targeting one step at a time: the Menu binding is released before it can pause the run.</summary>
        private bool CancelTargetingOnEscape()
        {
            // Esc is consumed only while a spell is armed. Otherwise it is left for the pause
            // check.
            if (TargetSpell < 0 || !_input.PausePressed) return false;
            _input.PausePressed = false;
            TargetSpell = -1;
            return true;
        }

        private void LatchSpellClicks()
        {
            if (_input.CancelPressed) TargetSpell = -1;
            // Any pressed bits that map to AnySpell cancel targeting.
            if ((_input.Pressed & AnySpell) != 0) TargetSpell = -1;
            if (!_input.ClickPressed) return;
            if (HoveredSpell >= 0) { TargetSpell = TargetSpell == HoveredSpell ? -1 : HoveredSpell; return; }
            // A click on open ground fires the armed spell as a keypress. While it is still
            // cooling down the click does nothing and the spell stays armed.
            if (TargetSpell < 0 || World.SpellCooldownLeft(TargetSpell) > 0) return;
            _latched |= SpellButtons[TargetSpell];
            TargetSpell = -1;
        }

        private void Update()
        {
            if (World == null) return;
            RefreshViewExtents();
            // Last frame's events were already drawn, so they are cleared before this frame's
            // steps add new ones.
            World.ClearEvents();
            _input.Sample(_camera);
            // UpdateNet can end the run or start a new one, so it runs before the phase checks
            // below.
            UpdateNet();
            if (IsNetRun && Phase == GamePhase.Run) { UpdateNetRun(); return; }
            // The summary never steps the world.
            if (Phase == GamePhase.Summary) return;

            // The title world steps with aim only: no movement and no presses.
            if (Phase == GamePhase.Title) { Advance(false); return; }

            if (_input.ToggleHitboxesPressed) ShowHitboxes = !ShowHitboxes;
            // Presses made behind the pause menu are dropped, not saved for the resume.
            if (Paused) { _latched = 0; CancelTargeting(); return; }
            // Give Esc back to the game before the menu can see it. Without this, releasing a held spell can pause on the same frame.
            CancelTargetingOnEscape();
            // A dead player cannot pause. The death timer below runs instead.
            if (_input.PausePressed && !World.Player.Dead) { _input.PausePressed = false; Pause(); return; }

            if (World.Player.Dead)
            {
                CancelTargeting();
                // _deadSince starts at -1, and SetWorld puts it back to -1, so each run counts its
                // own DeathDelaySeconds from the first dead frame.
                if (_deadSince < 0) _deadSince = Time.unscaledTime;
                if (Time.unscaledTime - _deadSince >= DeathDelaySeconds) EndRun();
                return;
            }

            if (World.AwaitingChoice)
            {
                CancelTargeting();
                UpdateCardChoice(); return;
            }

            // Leaving the choice clears the flag, so the next offer restarts its pick lock.
            _choosing = false;
            LatchSpellClicks();
            Advance(true);
        }

        private void Advance(bool play)
        {
            if (play) _latched |= _input.Pressed;
            int ticks = _clock.Advance(Time.unscaledDeltaTime);
            for (int i = 0; i < ticks; i++)
            {
                // Trip the pause between frames, at exactly a preset world tick, the same in every build.
                if (_pauseWhen != null && _pauseWhen(World)) { _pauseWhen = null; _pauseAtTick = World.Tick + _pauseDelay; }
                // Checked before each step, so the world freezes with exactly World.Tick == the
                // target already simulated. The break drops the rest of this frame's ticks, and
                // the clock reset keeps the real time they stood for from bursting out on resume.
                if (_pauseAtTick >= 0 && World.Tick >= _pauseAtTick) { _pauseAtTick = -1; Paused = true; DebugFrozen = true; _clock.Reset(); break; }
                var frame = new InputFrame { AimPoint = _input.AimPoint };
                if (play)
                {
                    frame.Move = _input.Move;
                    // Every tick after the first in a frame gets no presses, so one keypress is
                    // never applied twice when a slow frame runs several ticks.
                    frame.Pressed = i == 0 ? _latched : 0; // a latched press fires once, on the first tick it offers
                }
                World.Step(in frame);
            }
            // Presses are cleared only once a tick has consumed them. A frame shorter than one
            // fixed step runs zero ticks and keeps them for the next frame.
            if (ticks > 0) _latched = 0;
            // Alpha is the fraction of a step left in the clock, used to blend between states. A
            // paused world is drawn fully at its last state.
            Alpha = Paused ? 1f : _clock.Alpha;
        }

        private bool _choosing;
        private float _offerShownAt;
        /// <summary>Before this long a pick is read as a thumb that was still on the trigger, not a choice.</summary>
        private const float PickLockSeconds = .30f;
        public const float DeathDelaySeconds = 1.6f;

        private void UpdateCardChoice()
        {
            // The lock counts from the first frame the overlay shows.
            if (!_choosing) { _choosing = true; _offerShownAt = Time.unscaledTime; }

            // Mouse buttons latched during cooldown (real time while the world is frozen)
            // must not fire the instant the overlay clears — that pick a card by surprise.
            _latched = 0;
            if (Time.unscaledTime - _offerShownAt < PickLockSeconds) return;

            InputFrame frame = new();
            // A scripted pick fires once, 2 seconds after the offer shows, then is spent.
            if (Launch != null && Launch.Pick > 0 && Time.unscaledTime - _offerShownAt >= LaunchOptions.PickAfter)
            { frame.Pick = (byte)Launch.Pick; Launch.Pick = 0; Launch.PickedAt = Time.unscaledTime; }
            else if (_input.RerollPressed) frame.Reroll = true;
            else if (_input.PickPressed > 0) frame.Pick = (byte)_input.PickPressed;
            else if (_input.ClickPressed)
            {
                switch (CardPanelLayout.Locate(_input.MousePixel, World.OfferCount, UnityEngine.Screen.width, UnityEngine.Screen.height, out int index))
                {
                    // Card indices are stored plus one, because 0 means no pick.
                    case CardZone.Card: frame.Pick = (byte)(index + 1); break;
                    // A banish that would leave nothing to offer reaches neither prompt.
                    case CardZone.Banish: if (World.CanBanish(index)) frame.Banish = (byte)(index + 1); break;
                    case CardZone.Reroll: frame.Reroll = true; break;
                }
            }
            // No charges left means no reroll, whatever the key or the click asked for.
            if (frame.Reroll && World.RerollsLeft <= 0) return;
            if (frame.Pick > World.OfferCount) return;          // a number with no card behind it
            if (frame.Pick == 0 && frame.Banish == 0 && !frame.Reroll) return;
            World.Step(in frame);
            // Restarts the lock after each answer, so a reroll or a following offer is not picked
            // by the same held key.
            _offerShownAt = Time.unscaledTime;
        }

        /// <summary>The camera size the world was last measured at: the sim is sized from one fact, the
        /// ground the screen edge reaches, and only re-derived when that fact might have moved. Nine
        /// hand-written bounds copies would leave the hero free to walk past where the player could see
        /// him.</summary>
        private int _viewWidth, _viewHeight;

        /// <summary>Re-measure only when it could have changed and was not a call that failed.</summary>
        private void RefreshViewExtents()
        {
            // A net run's world is never re-sized from this camera.
            if (_camera == null || IsNetRun) return;
            // SetWorld zeroes _viewWidth, so a new world is always measured on its first refresh.
            if (_camera.pixelWidth == _viewWidth && _camera.pixelHeight == _viewHeight) return;
            // A failed measure keeps the old extents and the old cached size, so the next frame
            // tries again.
            if (!TryGetViewHalfExtents(_camera, out var half)) return;
            _viewWidth = _camera.pixelWidth;
            _viewHeight = _camera.pixelHeight;
            World.Config.ViewHalfWidth = half.X;
            World.Config.ViewHalfHeight = half.Y;
        }

        /// <summary>
        /// How far from the hero's ground point the visible ground reaches, in metres: the walk bound and the
        /// spawn ring follow the actual camera. False when the ground cannot be measured, so the caller keeps
        /// the value it has instead of collapsing to zero.
        /// </summary>
        /// <remarks>
        /// The camera is put at its rig pose over the origin for the measurement, then restored.
        /// </remarks>
        public static bool TryGetViewHalfExtents(Camera cam, out Vec2 half)
        {
            var t = cam.transform;
            var position = t.position;
            var rotation = t.rotation;
            // The measure is taken at the rig pose over the origin, so it does not depend on where
            // the hero is. The pose is restored whatever the result.
            CameraRig.Place(t, Vector3.zero);
            bool measured = MeasureView(cam, out half);
            t.SetPositionAndRotation(position, rotation);
            return measured;
        }

        private static bool MeasureView(Camera cam, out Vec2 half)
        {
            half = Vec2.Zero;
            // Any ray that misses the ground fails the whole measure, and no partial extents are
            // returned.
            if (!GroundMath.ScreenToGround(cam, new Vector2(cam.pixelWidth * 0.5f, cam.pixelHeight * 0.5f), out var centre)) return false;
            float dx = 0f, dz = 0f;
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 of i picks the left or right edge, bit 1 the bottom or top, giving all
                // four corners.
                var corner = new Vector2((i & 1) == 0 ? 0 : cam.pixelWidth, (i & 2) == 0 ? 0 : cam.pixelHeight);
                if (!GroundMath.ScreenToGround(cam, corner, out var g)) return false;
                // The tilted view reaches further at one edge than the other, so the widest offset
                // on each axis is kept. For example, corners at ±18 and ±21 across give 21.
                dx = Mathf.Max(dx, Mathf.Abs(g.X - centre.X));
                dz = Mathf.Max(dz, Mathf.Abs(g.Y - centre.Y));
            }
            half = new Vec2(dx, dz);
            return true;
        }
    }
}
