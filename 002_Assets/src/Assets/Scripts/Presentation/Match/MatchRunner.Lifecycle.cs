/*
 * Starts matches and steps them each frame. Start loads settings, UI and game data, then picks a
 * mode from the launch arguments. The Start methods build a LockstepSession over a loopback,
 * direct or lobby transport and call Begin, which sets _mode and subscribes to the session's
 * events. The world itself is built later: UpdateLive calls CreateMatch on the first frame the
 * session runs, and StartReplay calls it straight away. Each frame, Update routes to the diorama,
 * live or replay stepping and then renders; _session, _sim, _mode, _rejoin and _clock are the
 * state these paths share.
 */
using System;
using System.Diagnostics;
using System.IO;
using WarOfTimes.AI;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Net;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using WarOfTimes.Net.Lobby;
using WarOfTimes.Presentation.World;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace WarOfTimes.Presentation.Match
{
    /// <summary>
    /// Bootstraps a match from command-line flags (--host, --join, --sp, --replay) and from the
    /// in-game menu, builds the world, and drives the lockstep simulation in a fixed-timestep
    /// loop. Start (no flags): a main menu opens over a peaceful diorama.
    /// </summary>
    public sealed partial class MatchRunner : MonoBehaviour
    {
        /// <summary>
        /// The order matters here: saved settings load before the camera rebuilds its keys, and UI
        /// and game data are ready before any match can start. Trailer mode returns before the
        /// launch arguments are read.
        /// </summary>
        private void Start()
        {
            // Unity keeps calling Update while the window is unfocused, so the session keeps
            // taking turns in the background.
            Application.runInBackground = true;
            NetVersion.Game = Application.version;
            if (viewCamera == null) viewCamera = Camera.main;
            _rig = viewCamera.GetComponent<RtsCamera>();
            if (_rig == null) _rig = viewCamera.gameObject.AddComponent<RtsCamera>();
            // The audio and effects handlers are null-conditional because _audio exists only after
            // CreateMatch, and _vfx stays null when there is no vfxMaterial.
            _feed.Played += (e, at) =>
            {
                if (e.Type == SimEventType.AttackLanded) Shot(e, at);
                _audio?.OnEvent(e, at);
                _vfx?.OnEvent(e, at);
            };
            _icons = new IconRenderer(iconMaterial);
            Settings.GameSettings.Load();
            Settings.GameSettings.Current.Apply();
            _rig.RebuildKeys(); // the camera took its keys in Awake, before the saved bindings were loaded
            // Closing settings applies any rebinding to the camera and returns a menu left on the
            // Settings page to Main.
            _settings.Closed = () =>
            {
                _rig.RebuildKeys();
                if (_page == MenuPage.Settings) _page = MenuPage.Main;
            };
            BuildUi();
            LoadGameData();

            if (trailerMode)
            {
                StartTrailer();
                return;
            }
            ReadArguments(out string arg);
            // s_argumentsUsed is static, so it outlives a scene reload; only the first Start in
            // the process acts on the command-line flags.
            if (s_argumentsUsed) arg = null; // from the second scene on, start at the menu
            s_argumentsUsed = true;
            // A replay queued in s_openReplay takes precedence over any flag. It is cleared before
            // it is played, so it runs once.
            if (s_openReplay != null) { string p = s_openReplay; s_openReplay = null; StartReplay(p); return; }
            switch (arg)
            {
                case "sp": StartSinglePlayer(); break;
                case "host": StartHost(); break;
                case "join": StartJoin(); break;
                case "rejoin": StartRejoin(); break;
                case "hostonline": StartHostOnline(); break;
                case "code": StartJoinCode(_joinCode); break;
                case "watchcode": StartJoinCode(_joinCode, watch: true); break;
                case "watch": StartWatch(); break;
                // A replay flag without a path falls back to LatestReplay; StartReplay notes when
                // that finds nothing.
                case "replay": StartReplay(_replayPath ?? LatestReplay()); break;
                default: break; // menu
            }
        }

        // ---------------- match setup ----------------

        private void LoadGameData()
        {
            // In the editor the directory stays "data/" and GameData.Default is not reloaded, so
            // only a build reads the streaming-assets folder. If loading fails, whatever
            // GameData.Default held before stays in place and the error is only noted and logged.
            try
            {
                string dir = "data/";
                if (!Application.isEditor)
                {
                    dir = Path.Combine(Application.streamingAssetsPath, "data");
                    GameData.Default = Data.GameDataLoader.Load(Data.DataFiles.ReadDirectory(dir));
                }
                Note($"game data {GameData.Default.Hash:X16} from {dir}", true);
            }
            catch (Exception ex)
            {
                Note("can't load the game data: " + ex.Message);
                UnityEngine.Debug.LogException(ex);
            }
        }

        // each seat past the humans gets its AI setting; a human seat is -1
        private MatchSettings NewSettings(int humans)
        {
            // With _players 4 and humans 1, seat 0 gets -1 and seats 1 to 3 get their level and
            // personality. A seat with no chosen personality gets RandomPersonality(_seed, i).
            sbyte[] ai = new sbyte[_players];
            for (int i = 0; i < _players; i++)
                ai[i] = i < humans ? (sbyte)-1 : AIProfile.ToSetting(_aiLevels[i], _aiPersonalities[i] ?? AIProfile.RandomPersonality(_seed, i));
            return new MatchSettings
            {
                Map = new MapSettings(_seed, _size, _players, RiverMode.Random),
                Fog = _fog,
                Start = _start,
                AiDifficulty = ai,
            };
        }

        /// <summary>
        /// Single player hosts over a loopback hub with one human.
        /// </summary>
        private void StartSinglePlayer()
        {
            _session = LockstepSession.Host(new LoopbackHub().Create(), NewSettings(1), 1, GameData.Default.Hash);
            // This must come before ClampSpeed, which allows up to 3200 percent only once
            // _singlePlayer is set.
            _singlePlayer = true;
            _session.SetSpeed(ClampSpeed(_startSpeed));
            Begin(Mode.Live);
        }

        private void StartHost()
        {
            // CreateNetTransport has already noted the error when it returns null, so the player
            // stays at the menu.
            var t = CreateNetTransport(true);
            if (t == null) return;
            _session = LockstepSession.Host(t, NewSettings(_humans), _humans, GameData.Default.Hash);
            _session.MigrationNetwork = MigrationNetwork(false);
            _session.SetSpeed(ClampSpeed(_startSpeed));
            Begin(Mode.Live);
        }

        private void StartJoin()
        {
            var t = CreateNetTransport(false);
            if (t == null) return;
            // A joiner sends no MatchSettings and sets no speed; UpdateLive later builds its match
            // from _session.Settings or the session's simulation.
            _session = LockstepSession.Join(t, GameData.Default.Hash);
            _session.MigrationNetwork = MigrationNetwork(false);
            Begin(Mode.Live);
        }

        // watch (spectate): no seat, no player
        private void StartWatch()
        {
            var t = CreateNetTransport(false);
            if (t == null) return;
            BeginSpectating(t, viaLobby: false);
        }

        /// <summary>
        /// Clearing _rejoin matters: UpdateLive and StartJoinCode both branch on it, and a
        /// spectator must not be treated as a returning seat.
        /// </summary>
        private void BeginSpectating(ITransport t, bool viaLobby)
        {
            _rejoin = null;             // a spectator has no seat to rejoin
            _viewPlayer = -1;
            _session = LockstepSession.Spectate(t, GameData.Default.Hash);
            _session.MigrationNetwork = MigrationNetwork(viaLobby);
            Begin(Mode.Live);
        }

        // rejoin: take the saved seat back with its token. Through the lobby's code when
        // there is one, else straight to the saved address
        private void StartRejoin()
        {
            // ??= keeps the record already in memory across retries and reads the file only when
            // there is none. Setting _rejoinRetryAt to -1 lets UpdateLive decide afresh whether to
            // retry.
            _rejoin ??= RejoinInfo.Load(RejoinFile);
            if (_rejoin == null) { Note("rejoin: no match to rejoin"); return; }
            _rejoinRetryAt = -1;
            if (_rejoin.LobbyCode != null)
            {
                // The saved lobby address replaces _lobbyAddress so ParseLobby reaches the same
                // lobby. Because _rejoin is set, StartJoinCode's JoinReady handler goes to
                // BeginRejoin.
                _lobbyAddress = _rejoin.Address;
                Note($"rejoining match {_rejoin.LobbyCode} as player {_rejoin.Seat + 1} through the lobby...");
                StartJoinCode(_rejoin.LobbyCode);
            }
            else
            {
                _address = _rejoin.Address;
                _port = _rejoin.Port;
                var t = CreateNetTransport(false);
                if (t == null) return;
                Note($"rejoining {_rejoin.Address}:{_rejoin.Port} as player {_rejoin.Seat + 1}...");
                BeginRejoin(t);
            }
        }

        private void BeginRejoin(ITransport t)
        {
            // The session gets the saved seat and token. RejoinCompleted is subscribed after
            // Begin, and _rejoinedAt keeps the time the seat came back.
            _session = LockstepSession.Rejoin(t, _rejoin.Seat, _rejoin.Token, GameData.Default.Hash);
            _session.MigrationNetwork = MigrationNetwork(_rejoin.LobbyCode != null);
            Begin(Mode.Live);
            _session.RejoinCompleted += turn =>
            {
                _rejoinedAt = Time.unscaledTime;
                Note($"rejoined: you have your base back from turn {turn}");
            };
        }

        /// <summary>
        /// The rejoin record lives under the user's Documents folder, in War of Times/rejoin.txt.
        /// </summary>
        private static string RejoinFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "War of Times", "rejoin.txt");

        /// <summary>
        /// Host listens on _port; join connects to _address:_port. Any exception turns into a note
        /// and a null transport.
        /// </summary>
        private ITransport CreateNetTransport(bool host)
        {
            try
            {
                return host ? NetTransports.Host(_port) : NetTransports.Join(_address, _port);
            }
            catch (Exception ex)
            {
                Note("network: " + ex.Message);
                return null;
            }
        }

        private LobbyClient CreateLobby()
        {
            // The previous lobby client is detached and disposed before a new one is made, and its
            // list and version-mismatch text are dropped with it.
            var old = _lobby; _lobby = null; old?.Dispose();
            _lobbyList = null;
            _versionMismatch = null; // a fresh connection gets to re-report its own
            ParseLobby(out string host, out int port);
            try { _lobby = new LobbyClient(host, port); }
            catch (Exception ex) { Note("lobby: " + ex.Message); return null; }
            _lobby.Error += (request, reason) => Note($"lobby: {request}: {reason}");
            _lobby.VersionMismatchFound += text => _versionMismatch = text;
            // Disconnected only notes for the client still in _lobby, so a replaced client's late
            // disconnect stays quiet. A reason equal to the mismatch text already reported is not
            // repeated.
            var client = _lobby; // only report on the connection this question was asked of
            _lobby.Disconnected += reason => { if (client == _lobby && reason != _versionMismatch) Note(reason); };
            return _lobby;
        }

        /// <summary>
        /// An address ending in ":9000" gives port 9000 and the text before the colon as host. With
        /// no colon, a colon in first place, or a non-number after it, the whole trimmed text stays
        /// the host and the port is 7780.
        /// </summary>
        private void ParseLobby(out string host, out int port)
        {
            host = _lobbyAddress.Trim();
            port = 7780;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out int p)) { port = p; host = host.Substring(0, colon); }
        }

        // host migration is wired on both ends for every online match — direct included
        private IHostMigrationNetwork MigrationNetwork(bool viaLobby)
        {
            // A direct match gets a DirectMigrationNetwork. A lobby match gets one pointed at the
            // parsed lobby host and port.
            if (!viaLobby) return new DirectMigrationNetwork();
            ParseLobby(out string host, out int port);
            return new WarOfTimes.Net.Lobby.LobbyMigrationNetwork(host, port);
        }

        // play online: host on a UDP port, register on the public lobby, display the join code
        private void StartHostOnline()
        {
            LiteNetLibTransport transport;
            // If binding the typed port throws, port 0 takes any free one.
            try { transport = LiteNetLibTransport.Host(_port); }
            catch (Exception) { transport = LiteNetLibTransport.Host(0); } // the typed port is taken: any free one
            var lobby = CreateLobby();
            // Without a lobby client the transport just opened is disposed, so the port is not
            // left bound.
            if (lobby == null) { transport.Dispose(); return; }
            // Registered may fire before _session exists, since the session is made after
            // HostMatch returns; the null check means the host ticket is only handed over when
            // there is a session.
            lobby.Registered += code =>
            {
                _lobbyCode = code;
                if (_session != null) _session.LobbyTicket = lobby.HostTicket; // proof to survive this host dropping
                Note("listed in the lobby: join code " + code);
            };
            // The session runs on the ITransport that HostMatch returns, not on the raw LiteNetLib
            // transport.
            ITransport t = lobby.HostMatch(new LobbyListing
            {
                Name = _matchName, Size = _size, Players = _players, HumansWanted = _humans,
                DataHash = GameData.Default.Hash,
            }, transport);
            // _lobbyHosting makes the session's head-count handlers and UpdateLive keep the lobby
            // listing current.
            _lobbyHosting = true;
            _session = LockstepSession.Host(t, NewSettings(_humans), _humans, GameData.Default.Hash);
            _session.MigrationNetwork = MigrationNetwork(viaLobby: true);
            _session.SetSpeed(ClampSpeed(_startSpeed));
            Begin(Mode.Live);
        }

        /// <summary>
        /// Each refresh makes a new lobby client, which clears _lobbyList until ListReceived fills
        /// it again.
        /// </summary>
        private void RefreshLobbyList()
        {
            var lobby = CreateLobby();
            if (lobby == null) return;
            lobby.ListReceived += list => _lobbyList = list;
            lobby.RequestList(24, GameData.Default.Hash, true);
        }

        private void StartJoinCode(string code, bool watch = false)
        {
            var lobby = CreateLobby();
            if (lobby == null) return;
            // _lobbyJoining stays true until JoinFailed or JoinReady fires; meanwhile UpdateLive
            // does not treat an ended rejoin session as the host's answer.
            _lobbyJoining = true;
            lobby.JoinFailed += reason => { _lobbyJoining = false; Note("join: " + reason); };
            lobby.JoinReady += (t, relayed) =>
            {
                _lobbyJoining = false;
                // The code of the match actually joined is preferred; the typed code is the
                // fallback.
                _lobbyCode = lobby.JoinedMatch?.Code ?? code;
                Note("connected to match " + _lobbyCode + (relayed ? " through the lobby's relay" : " directly"));
                // Watching is checked first, then a pending rejoin, and only then a plain join.
                if (watch) BeginSpectating(t, viaLobby: true);
                else if (_rejoin != null) BeginRejoin(t);
                else
                {
                    _session = LockstepSession.Join(t, GameData.Default.Hash);
                    _session.MigrationNetwork = MigrationNetwork(viaLobby: true);
                    Begin(Mode.Live);
                }
            };
            lobby.JoinByCode(code, 24, GameData.Default.Hash, watch);
        }

        /// <summary>
        /// Begin runs before CreateMatch so _mode is already Replay, and CreateMatch then skips the
        /// recording, placer and selection. A missing file or a failed decode only notes and
        /// returns.
        /// </summary>
        private void StartReplay(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Note("no replay found"); return; }
            try { _playback = Replay.Decode(File.ReadAllBytes(path)); }
            catch (Exception ex) { Note("can't read replay: " + ex.Message); return; }
            // A replay is viewed from seat 0.
            _viewPlayer = 0;
            Begin(Mode.Replay);
            CreateMatch(_playback.Settings);
            Note($"replay: {Path.GetFileName(path)}, {_playback.TurnCount} turns, {_playback.CommandCount} commands", true);
        }

        /// <summary>
        /// Resets the loading-screen counters and sets _mode. If a session exists, Begin subscribes
        /// notes and handlers to its events, once per call.
        /// </summary>
        private void Begin(Mode mode)
        {
            StopDiorama();
            _loadingFrames = 0;
            _loadedAt = -1;
            _mode = mode; // the loading screen paints once the match exists, before any turn runs
            if (_session != null)
            {
                _session.Logged += t => Note(t);
                _session.DesyncDetected += turn => Note($"DESYNC at turn {turn}");
                _session.SeatRejoining += seat => Note($"P{seat + 1} is rejoining: sending them the game");
                _session.SeatRejoined += (seat, turn) =>
                {
                    _seatsRejoined++;
                    Note($"P{seat + 1} rejoined: their seat is theirs again from turn {turn}");
                };
                _session.HostLost += () => Note("the host left: moving the match to a new host...");
                _session.HostMigrated += OnHostMigrated;
                // a rejoin after a migration brings a brand-new simulation (the new host's world):
                // swap it in for ours instead of keeping the one that continued without this seat
                _session.RejoinRestarted += () =>
                {
                    // _awaitingNewSim is set only when a simulation already exists. It stops
                    // UpdateLive from taking turns until Rejoined swaps the host's world in.
                    _awaitingNewSim = _sim != null;
                    // Comparing against _stoodDownSeen handles each increase of StoodDown once.
                    if (_session.StoodDown > _stoodDownSeen)
                    {
                        _stoodDownSeen = _session.StoodDown;
                        // we came back after stepping down as host: drop our AI players before
                        // adopting the new host's world
                        _ai = null;
                        Note("you were cut off and another player took over hosting: you play on as a client");
                    }
                    Note("rejoining the new host: receiving its game");
                };
                _session.Rejoined += restored =>
                {
                    // SwapSimulation runs only for a rejoin that replaced a running simulation.
                    if (_awaitingNewSim) SwapSimulation(restored, "rejoined the new host");
                };
                _session.HumansChanged += n =>
                {
                    if (_lobbyHosting && _lobby != null) _lobby.UpdateMatch(n, !_lobbyClosed, -1);
                };
                _session.SpectatorsChanged += n =>
                {
                    // Only the host notes spectator counts: "1 spectator is watching", or "3
                    // spectators are watching" for three.
                    if (_session.IsHost) Note(n == 1 ? "1 spectator is watching" : $"{n} spectators are watching");
                    if (_lobbyHosting && _lobby != null) _lobby.UpdateMatch(_session.ConnectedHumans, !_lobbyClosed, n);
                };
            }
        }

        /// <summary>
        /// Builds the simulation first, then the views that read its map, units, data and vision.
        /// The renderers get ground height from _world. The minimap, audio and effects from any
        /// earlier match are released or disposed before being replaced.
        /// </summary>
        private void CreateMatch(MatchSettings settings, GameSimulation rejoined = null)
        {
            var sw = Stopwatch.StartNew();
            StopDiorama();
            _sim = rejoined ?? new GameSimulation(settings); // a restored game, or a fresh one from the seed
            _world = new WorldView(_sim.Map, terrainMaterial, waterMaterial, propMaterial, transform);
            _units = new UnitRenderer(_sim.Units, unitMaterial, ringMaterial);
            _units.Sim = _sim;
            _buildings = new BuildingRenderer(_sim.Data, unitMaterial,
                (x, z) => _world.GroundHeight(x, z), ringMaterial);
            _fogView = new FogView(_sim.Map.Width, _world.WorldSize, fogFadeMaterial);
            _minimap?.Release();
            _minimap = new Minimap(_sim.Map);
            _audio?.Dispose();
            _audio = new MatchAudio(viewCamera, _rig, () => LocalPlayer, () => _sim);
            _vfx?.Dispose();
            _vfx = vfxMaterial != null ? new MatchVfx(vfxMaterial) : null;
            _alerts = new Alerts
            {
                Raised = a =>
                {
                    _minimap.Ping(a.At, a.Colour);
                    _audio.Alert(a);
                },
            };
            _feed.Clear();
            // Max(0, LocalPlayer) maps a spectator's -1 to seat 0 for fog and the camera start.
            _fogView.UpdateTarget(_sim.Vision, System.Math.Max(0, LocalPlayer), snap: true);
            _rig.Configure(new Rect(0, 0, _world.WorldSize, _world.WorldSize), (x, z) => _world.GroundHeight(x, z));
            int me = System.Math.Max(0, LocalPlayer);
            var start = _sim.Map.StartPosition(me);
            _rig.SnapTo(new Vector3(start.X.ToFloat(), 0, start.Z.ToFloat()), 110f, 0f);
            if (_mode == Mode.Live)
            {
                // Live mode records only a game that started here. Placing buildings and selecting
                // units are wired to submit through the session.
                _recording = rejoined == null ? Replay.For(_sim) : null; // a rejoined game did not start here: no recording
                _placer = new BuildPlacer(() => _sim, _buildings, _world, viewCamera, ringMaterial, unitMaterial, () => LocalPlayer) { Refused = () => _audio?.Refused() };
                _selection = new SelectionController(() => _sim.Units, _units, _world, viewCamera, _rig, () => LocalPlayer)
                {
                    Submit = c => _session.Submit(c),
                    Sim = () => _sim, Placer = _placer, IsOverUi = p => _uiHost != null && _uiHost.IsOver(p),
                };
            }
            // The turn clock starts empty for the new match.
            _clock = 0f;
            Note($"match: seed {settings.Map.Seed}, {settings.Map.Size}, {settings.Map.Players} players, fog {settings.Fog}; built in {sw.ElapsedMilliseconds} ms; {(Spectating ? "watching" : $"you are player {LocalPlayer + 1}")}", true);
        }

        /// <summary>
        /// Trailer mode short-circuits all of this. The lobby client is polled in every mode, the
        /// diorama animates only on the menu, and rendering uses unscaled time.
        /// </summary>
        private void Update()
        {
            if (trailerMode) { UpdateTrailer(Time.deltaTime); TrailerCameraToShot(); if (_sim != null) Render(Time.deltaTime * _tSpeed); return; }
            float unscaled = Time.unscaledDeltaTime;
            _settings.Update();
            // The menu key closes settings, else closes the civ picker, else opens settings. It is
            // ignored on the main menu and while settings is capturing a key.
            if (_mode != Mode.Menu && !_settings.KeyTaken && Settings.KeyBindings.Pressed(Settings.GameAction.Menu))
            {
                if (_settings.IsOpen) _settings.Close();
                else if (CivPickerOpen) CloseCivPicker();
                else _settings.Open();
            }
            _rig.InputBlocked = _settings.IsOpen || _mode == Mode.Menu;
            _lobby?.Update(NowMs); // the lobby's own heartbeat/wire, paused or not
            if (_mode == Mode.Menu)
            {
                if (_sim == null || DioramaOn) UpdateDiorama(unscaled);
            }
            if (_mode == Mode.Live) UpdateLive(unscaled);
            else if (_mode == Mode.Replay) UpdateReplay(unscaled);
            if (_sim != null) Render(unscaled);
        }

        /// <summary>
        /// A rejoin session that ends before a world exists is retried or abandoned. Once the
        /// session runs, the first frame builds the match. After that, turns are taken from the
        /// session against _clock, recorded, hash-reported and followed by AI thinking.
        /// </summary>
        private void UpdateLive(float dt)
        {
            _session.Update(NowMs);
            if (_rejoin != null && _sim == null && _session.State == LockstepSession.SessionState.Ended)
            {
                if (_lobbyJoining) return; // still negotiating the code: not the host's answer yet
                // a rejoin attempt that ended: retry in 3 s while the host still sees the old
                // connection, else give up and go back to the menu
                if (_rejoinRetryAt < 0)
                {
                    // _rejoinRetryAt of -1 means undecided. An end reason containing "still
                    // connected" at time 100 sets the retry for 103; any other reason sets
                    // float.MaxValue, which never retries, and goes back to the menu.
                    bool retry = _session.EndReason != null && _session.EndReason.Contains("still connected");
                    Note("rejoin: " + _session.EndReason + (retry ? "; retrying in 3 s" : ""));
                    _rejoinRetryAt = retry ? Time.unscaledTime + 3f : float.MaxValue;
                    if (!retry) _mode = Mode.Menu;
                }
                else if (Time.unscaledTime >= _rejoinRetryAt) StartRejoin();
                return;
            }
            // A match that ends with a world built stays on screen; the process quits only when a
            // quit-after time is set.
            if (_session.State == LockstepSession.SessionState.Ended)
            {
                if (_sim == null) { Note("session ended: " + _session.EndReason); _mode = Mode.Menu; return; }
                if (_quitAfterMinutes > 0) { Note("session ended: " + _session.EndReason); Quit(); }
                return;
            }
            if (_session.State != LockstepSession.SessionState.Running) return;
            if (_sim == null)
            {
                // A rejoiner or spectator must wait for the host's simulation to arrive and then
                // adopts it; a fresh player builds its own from the settings.
                bool rejoining = _rejoin != null || Spectating;
                if (rejoining && _session.Simulation == null) return; // waiting for the host's game
                if (HoldForLoadingScreen()) return;
                CreateMatch(_session.Settings ?? _session.Simulation.Settings, rejoined: rejoining ? _session.Simulation : null);
                AttachSession();
                CreateAi(quiet: false);
                // The rejoin record is saved after the match and AI are set up.
                if (!Spectating) SaveRejoinInfo(false); // the token now lives in the simulation: remember it
                // The lobby listing is closed once, when the match actually starts.
                if (_lobbyHosting && !_lobbyClosed) { _lobbyClosed = true; _lobby.UpdateMatch(_session.ConnectedHumans, false, -1); }
            }
            if (_awaitingNewSim) return; // rejoining the new host's world: the turns resume on the new sim
            if (!_settings.IsOpen)
            {
                MatchKeys();
                if (!Spectating) _selection.Update();
            }

            _clock += dt;
            float interval = TurnSeconds;
            int processed = 0;
            // a few turns a frame at most, more at a faster pace
            int maxTurns = 5 * Mathf.CeilToInt(_session.SpeedPercent / 100f);
            bool catching = _session.IsCatchingUp;
            if (catching)
            {
                // catch-up: queued turns run back to back, the clock unused
                maxTurns = 40;
                // Setting _clock to the interval lets the loop run up to 40 queued turns whatever
                // the frame time.
                _clock = interval;
            }
            // processed++ is compared before it is incremented, so at most maxTurns turns run.
            while ((catching || _clock >= interval) && processed++ < maxTurns)
            {
                if (_bot) BotOrders();
                if (!_session.TryTakeTurn(_sim.Turn, out TurnBundle bundle))
                {
                    // _stalls counts a stall once, on the frame it passes 0.25 s. With dt 0.1,
                    // _stalledFor reaches 0.3 and 0.3 − 0.1 ≤ 0.25 counts it; the next frame gives
                    // 0.4 − 0.1 > 0.25 and does not.
                    if (_session.Waiting == LockstepSession.WaitReason.Players)
                    {
                        _stalledFor += dt;
                        if (_stalledFor > 0.25f && _stalledFor - dt <= 0.25f) _stalls++;
                    }
                    else _stalledFor = 0f;
                    _clock = interval; // hold the clock until the turn arrives
                    break;
                }
                _stalledFor = 0f;
                RunTurn(bundle);
                _recording?.Record(bundle);
                // The hash is tagged with _sim.Turn - 1, the turn number before the one now
                // current.
                _session.ReportHash(_sim.Turn - 1, _sim.ComputeHash());
                // a deliberate desync for testing: break the local state after the hash is reported
                if (_sim.Turn == _injectDesyncAt) BreakLocalState();
                // while catching up, alerts re-base instead of firing for every turn
                if (_session.IsCatchingUp) _alerts.Rebase();
                else if (!Spectating) { _alerts.Check(_sim, LocalPlayer); _selection?.OnTurn(_sim); }
                // AI runs after the turn's hash is reported; its orders go to the session for
                // later turns.
                ThinkAi();
                _clock -= interval;
                // During catch-up the clock is refilled each pass, so only IsCatchingUp and
                // maxTurns end the loop.
                if (catching)
                {
                    // keep going only while still catching up
                    _clock = interval;
                    catching = _session.IsCatchingUp;
                }
            }
            if (_session.IsCatchingUp) _clock = 0f; // still behind: bank no frame time for later
            // Match time comes from turns, not wall time: 600 turns at 100 ms per turn would be 60
            // s.
            _matchSeconds = _sim.Turn * (float)TurnMs / 1000f;
            if (_quitAfterMinutes > 0 && _matchSeconds >= _quitAfterMinutes * 60f) Quit();
        }

        /// <summary>
        /// At the end, the final hash is checked once, and a FinalHash of 0 counts as a match. A
        /// seek runs up to 40 turns a frame and ignores pause and speed. Normal play scales dt by
        /// _speed, runs up to 8 turns, and carries leftover time in _clock.
        /// </summary>
        private void UpdateReplay(float dt)
        {
            if (_sim.Turn >= _playback.TurnCount)
            {
                _seekTo = -1;
                if (!_replayChecked)
                {
                    _replayChecked = true;
                    bool ok = _playback.FinalHash == 0 || _sim.ComputeHash() == _playback.FinalHash;
                    Note(ok ? "replay finished: final state matches the recording" : "REPLAY DIVERGED from the recording");
                }
                return;
            }
            float interval = TurnMs / 1000f;
            // a seek runs more turns a frame
            int maxTurns = _seekTo > _sim.Turn ? 40 : 8;
            if (_seekTo > _sim.Turn)
            {
                for (int i = 0; i < maxTurns && _sim.Turn < _seekTo && _sim.Turn < _playback.TurnCount; i++)
                    RunTurn(_playback.BundleFor(_sim.Turn));
                if (_sim.Turn >= _seekTo) _seekTo = -1;
                _clock = 0f;
                return;
            }
            if (_paused) return;
            _clock += dt * _speed;
            for (int n = 0; n < maxTurns && _clock >= interval && _sim.Turn < _playback.TurnCount; n++)
            {
                RunTurn(_playback.BundleFor(_sim.Turn));
                _clock -= interval;
            }
        }

        // ---------------- AI ----------------

        // player-facing name for an AI profile
        private static string AiName(AIProfile profile) => $"{profile.Difficulty} {profile.Personality} AI";

        /// <summary>
        /// The arrays are sized to every seat even when spectating, so indexing by seat stays
        /// valid. The local seat gets an AI only with _aiSelf, and other seats only on the host
        /// where the seat is AI.
        /// </summary>
        private void CreateAi(bool quiet = false)
        {
            _ai = new AIPlayer[_sim.Players];
            _aiText = new string[_sim.Players];
            if (Spectating) return; // watching: no seat to steer
            ulong seed = _sim.Settings.Map.Seed;
            for (int i = 0; i < _ai.Length; i++)
            {
                AIProfile profile = null;
                if (i == LocalPlayer)
                {
                    // your own seat plays itself only when asked to
                    if (_aiSelf) profile = AIProfile.For(AIDifficulty.Normal, AIPersonality.Balanced);
                }
                else if (_session.IsHost && _session.SeatStatus(i) == LockstepSession.SeatKind.AI)
                    // a host's open seat gets the AI the match set up for it
                    profile = AIProfile.ForSeat(_sim.Settings, i);
                if (profile == null) continue;
                _ai[i] = new AIPlayer(new PlayerView(_sim, i), profile, seed);
                if (!quiet) Note($"P{i + 1}: {AiName(profile)}", true);
            }
        }

        // runs each seat's AI for the turn and submits its orders
        private void ThinkAi()
        {
            // On the host, a seat that dropped gets a caretaker once, and the caretaker is removed
            // when the seat is human again. The local seat's orders go through Submit, other
            // seats' through SubmitFor. The overlay keeps the last three log lines: with five
            // lines, k runs from 2 to 4.
            if (_ai == null) return;
            for (int i = 0; i < _ai.Length; i++)
            {
                // the host puts a caretaker on a dropped player's seat and takes it off when
                // the player is back
                if (_session.IsHost && i != LocalPlayer)
                {
                    var status = _session.SeatStatus(i);
                    if (status == LockstepSession.SeatKind.Dropped && _ai[i] == null)
                    {
                        _ai[i] = new AIPlayer(new PlayerView(_sim, i), AIProfile.For(AIDifficulty.Normal, AIPersonality.Balanced), _sim.Settings.Map.Seed, AIMode.Caretaker);
                        Note($"P{i + 1} dropped: a caretaker AI holds their base");
                    }
                    else if (status == LockstepSession.SeatKind.Human && _ai[i] != null
                             && _ai[i].Mode == AIMode.Caretaker)
                    {
                        _ai[i] = null;
                        Note($"P{i + 1} is back: caretaker off");
                    }
                }
                var ai = _ai[i];
                if (ai == null) continue;
                // a caretaker starts handing back while its player is rejoining
                if (ai.Mode == AIMode.Caretaker) ai.HandingBack = _session.IsSeatRejoining(i);
                foreach (var c in ai.Think())
                {
                    if (i == LocalPlayer) _session.Submit(c);
                    else _session.SubmitFor(i, c);
                }
                if (_aiOverlay)
                {
                    var info = ai.DebugInfo();
                    var text = info.ToString() + $"; work {info.LastWork}, orders {info.CommandsIssued}";
                    if (info.Log != null) for (int k = System.Math.Max(0, info.Log.Length - 3); k < info.Log.Length; k++) text += "\n    " + info.Log[k];
                    _aiText[i] = text;
                }
            }
        }

        /// <summary>
        /// A live session supplies its own turn interval; menus and replays use TurnMs.
        /// </summary>
        private float TurnSeconds
        {
            get
            {
                int ms = _mode == Mode.Live && _session != null ? _session.TurnIntervalMs : TurnMs;
                return ms / 1000f;
            }
        }

        /// <summary>
        /// Single player allows 50 to 3200 percent and networked play 50 to 200, so 400 online
        /// becomes 200.
        /// </summary>
        private int ClampSpeed(int percent) => Mathf.Clamp(percent, 50, _singlePlayer ? 3200 : 200);

        // hands the simulation to the session and wires its desync dumps and snapshot restores
        private void AttachSession()
        {
            // Runs after CreateMatch, so the session gets the world just built. The
            // snapshot-restore handler is subscribed here.
            _session.Attach(_sim);
            _session.DumpDirectory = DesyncFolder;
            _session.SnapshotRestored += OnSnapshotRestored;
        }
    }
}
