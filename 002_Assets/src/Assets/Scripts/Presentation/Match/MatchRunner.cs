/*
 * Holds the state for every screen of a match and implements three parts of it: the civilisation
 * picker modal, the menu's background diorama, and the UI Toolkit layer stack with its per-frame
 * visibility pass. The civ picker is opened with a building and tech index, checked against the
 * simulation each time it updates, rebuilt only when its signature string changes, and sends a
 * research command that carries the chosen civ. The diorama builds a two-seat AI match,
 * fast-forwards it on a background thread, then installs it as _sim and renders it under a slowly
 * orbiting camera while the menu is up. StopDiorama cancels and joins that thread before tearing
 * the view down. BuildUi stacks the layers in creation order, and LateUpdate toggles them by mode
 * and drives the menu or HUD update.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Unity.Cinemachine;
using UnityEngine.Rendering;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using WarOfTimes.AI;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Net;
using WarOfTimes.Net.Lobby;
using WarOfTimes.Presentation.UI;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;

namespace WarOfTimes.Presentation.Match
{
    /// <summary>
    /// The whole match: lockstep session, camera, input, render, menu. All chrome is UI Toolkit,
    /// one themed sheet over <see cref="UiHost"/>.
    /// </summary>
    public sealed partial class MatchRunner : MonoBehaviour
    {
        // --- Civ picker ------------------------------------------------------------------

        private VisualElement _civPicker;
        /// <summary>
        /// Cache key for the picker's contents; setting it to null forces a rebuild on the next
        /// UpdateCivPicker.
        /// </summary>
        private string _civPickSig;

        // --- Menu diorama ----------------------------------------------------------------

        private const int DioramaWarmupSeconds = 540;
        /// <summary>
        /// Once the shown sim's tick time passes this many seconds (2400, forty minutes), a
        /// replacement diorama is warmed up.
        /// </summary>
        private const int DioramaMaxSeconds = 2400;
        /// <summary>
        /// After this much real time the camera moves to the next player's capital.
        /// </summary>
        private const float DioramaShotSeconds = 45f;
        private const float DioramaDistance = 62f;
        private const float DioramaPitch = 33f;
        private const float DioramaTurnRate = 2.2f;
        /// <summary>
        /// _diorama is the match on screen; _dioramaNext is the one warming up on the thread, and
        /// it is promoted only if its warm-up ends without cancel or game over.
        /// </summary>
        private AIMatch _diorama;
        private AIMatch _dioramaNext;
        private Thread _dioramaThread;
        /// <summary>
        /// Volatile because the main thread writes the cancel flag for the warm-up thread to read,
        /// and the warm-up thread writes the ready flag for the main thread.
        /// </summary>
        private volatile bool _dioramaCancel;
        private volatile bool _dioramaReady;
        private float _dioramaYaw;
        private float _dioramaShotTime;
        private int _dioramaShot;
        /// <summary>
        /// Set once building the AI match throws; StartDiorama then returns early for the rest of
        /// the session.
        /// </summary>
        private bool _noDiorama;

        // --- UI layers -------------------------------------------------------------------

        private UiHost _uiHost;
        private VisualElement _menuLayer;
        private VisualElement _hudLayer;
        private VisualElement _worldLayer;
        private VisualElement _modalLayer;
        private VisualElement _settingsLayer;

        // --- HUD -------------------------------------------------------------------------

        private VisualElement _ironChip;
        private VisualElement _coalChip;
        private VisualElement _topbar;
        private VisualElement _resGroup;
        private Label[] _resValues;
        private Label _popValue;
        private Label _eraLabel;
        private Label _clockLabel;
        private Label _netLabel;
        private Button _idleButton;
        private Label _idleText;
        private VisualElement _leftColumn;
        private VisualElement _logBox;
        private VisualElement _aiBox;
        private VisualElement _armyPanel;
        private VisualElement _generalChip;
        private VisualElement _generalBar;
        private TipCard _reviveTip;
        private Button _reviveButton;
        private Button _speedButton;
        private Label _capitalLost;
        private VisualElement _minimapFrame;
        private VisualElement _minimapEl;
        private VisualElement _minimapView;
        private VisualElement _minimapPings;
        private float _minimapSize;
        private VisualElement _alertBox;
        private VisualElement _sidePanel;
        private VisualElement _selPanel;
        private VisualElement _bottom;
        private VisualElement _grid;
        private VisualElement _gridCells;
        private VisualElement _tabRow;
        private VisualElement _prodBox;
        private VisualElement _prodRows;
        private HudTab _tab;
        private bool _tabPinned;
        private string _tabSelSig;
        private string _prodSig;
        private Label _gridHead;
        private VisualElement _bannerBox;
        private VisualElement _armyBar;
        private VisualElement _groupChips;
        private VisualElement _armyDivider;
        private string _chipSig;
        private Label _bannerText;
        private Label _noticeText;
        private VisualElement _centre;
        private Label _centreText;
        private Label _centreSub;
        private Label _topNotice;
        private VisualElement _replayBar;
        private VisualElement _spectatorBar;
        private Button _playButton;
        private Button _viewButton;
        private Button _spectatorView;
        private VisualElement _results;
        private VisualElement _selBox;
        private string _bottomSig;
        private string _gridSig;
        private string _alertSig;
        private string _resultsSig;
        private string _aiSig;
        private bool _minimapDragging;
        private const int GridColumns = 6;
        private const int GridRows = 6;

        // --- Menu ------------------------------------------------------------------------

        private VisualElement _menuBack;
        private VisualElement _menuBox;
        private VisualElement _menuPage;
        private VisualElement _menuOptions;
        private VisualElement _menuLobby;
        private VisualElement _menuLog;
        private string _optionsSig;
        private string _lobbySig;
        private string _menuLogSig;
        private const string Credits = "Fonts: Cinzel, Source Sans 3 (SIL OFL)  ·  Icons by Ann Doe, Bo Roe, Cy Poe, Di Loe and Ed Moe, game-icons.net (CC BY 3.0)  ·  Sounds: our own, made with Stable Audio 3 (Powered by Stability AI)";
        private VisualElement _menuNav;
        private VisualElement _menuFade;
        private VisualElement _menuFadeWide;
        private string _navSig;

        // --- Loading screen --------------------------------------------------------------

        private const float LoadingFadeSeconds = 0.6f;
        private VisualElement _loading;
        private VisualElement _loadingSeats;
        private Label _loadingMap;
        private Label _loadingStatus;
        private Label _loadingTip;
        private Button _loadingCancel;
        private string _loadingSeatSig;
        private int _loadingFrames;
        private bool _resultsClosed;
        /// <summary>
        /// Static, so it is shared by every MatchRunner instance rather than held per object.
        /// </summary>
        private static string s_openReplay;
        private static bool s_argumentsUsed;

        // --- Trailer ---------------------------------------------------------------------

        [SerializeField] private bool trailerMode;
        [SerializeField] private NoiseSettings trailerNoise;
        public const float TrailerPreroll = 1.5f;
        public static bool TrailerGo;
        private TrailerShot _tshot;
        private AIMatch _tmatch;
        private float _tTime;
        private bool _tWaiting;
        private CinemachineCamera _tcam;
        private CinemachineBasicMultiChannelPerlin _tnoise;
        private Volume _tvolume;
        private Light _tsun;
        private Vector3 _tLook;
        private const byte Red = 0;
        private const byte Blue = 1;
        private const ulong TrailerSeed = 20261116UL;
        private Vector2Int _tField;
        private Vector2Int _tSpot;
        private Vector3 _tFrom;

        // --- Scene references ------------------------------------------------------------

        [SerializeField] private Material terrainMaterial;
        [SerializeField] private Material waterMaterial;
        [SerializeField] private Material propMaterial;
        [SerializeField] private Material iconMaterial;
        [SerializeField] private Material fogFadeMaterial;
        [SerializeField] private Material unitMaterial;
        [SerializeField] private Material ringMaterial;
        [SerializeField] private Material vfxMaterial;
        [SerializeField] private Camera viewCamera;

        // --- Match state -----------------------------------------------------------------

        private Mode _mode;
        private MenuPage _page;
        private MapSize _size;
        private WarOfTimes.Sim.Vision.FogMode _fog;
        private StartMode _start;
        private string _replayPath;
        private string _outPath;
        private bool _bot;
        private float _quitAfterMinutes;
        private bool _aiSelf;
        private bool _aiOverlay;
        private bool _singlePlayer;
        private int _repairs;
        private RejoinInfo _rejoin;
        private bool _rejoinSaved;
        private int _seatsRejoined;
        private const string DefaultLobby = "203.0.113.16:37325";
        private LobbyClient _lobby;
        private string _versionMismatch;
        private IReadOnlyList<LobbyMatch> _lobbyList;
        private string _lobbyCode;
        private bool _lobbyHosting;
        private bool _lobbyJoining;
        private bool _lobbyClosed;
        private bool _awaitingNewSim;
        private int _hostMigrations;
        private int _stoodDownSeen;
        private LockstepSession _session;
        /// <summary>
        /// Shared by the match and the diorama: ShowDiorama points it at the diorama's sim and
        /// DropDioramaView clears it, so code reading _sim on the menu sees the diorama game.
        /// </summary>
        private GameSimulation _sim;
        private Replay _recording;
        private Replay _playback;
        private WorldView _world;
        private UnitRenderer _units;
        private BuildingRenderer _buildings;
        private BuildPlacer _placer;
        private FogView _fogView;
        private IconRenderer _icons;
        private SelectionController _selection;
        private Minimap _minimap;
        private Alerts _alerts;
        private MatchAudio _audio;
        private MatchVfx _vfx;
        private RtsCamera _rig;
        /// <summary>
        /// Real-time accumulator for turn stepping, used by the diorama as well; ShowDiorama resets
        /// it to 0.
        /// </summary>
        private float _clock;
        private float _stalledFor;
        private float _matchSeconds;
        private int _stalls;
        private float _deleteArmedAt;
        private AIPlayer[] _ai;
        private string[] _aiText;
        private GameSimulation _propsSim;
        private bool _paused;
        private int _viewPlayer;
        private bool _replayChecked;
        private string _savedReplay;
        private bool _finished;
        private RejoinInfo _rejoinMenu;

        // --- Civ pick after Nationalism -------------------------------------------------

        private bool CivPickerOpen => _civPickBuilding >= 0;

        /// <summary>
        /// Records which building and tech the picker is for. CivPickerOpen is true while the
        /// building index is 0 or more.
        /// </summary>
        private void OpenCivPicker(int building, int tech)
        { _civPickBuilding = building; _civPickTech = tech; _civPickSig = null; }

        /// <summary>
        /// The chained assignment sets both indices to -1, which ends CivPickerOpen. The Cancel
        /// button calls this too.
        /// </summary>
        private void CloseCivPicker()
        { _civPickBuilding = _civPickTech = -1; _civPickSig = null; }

        /// <summary>
        /// Creates only an empty dimmed container on the modal layer, hidden. UpdateCivPicker fills
        /// it lazily.
        /// </summary>
        private void BuildCivPicker()
        {
            _civPicker = Ui.El("screen-dim", _modalLayer);
            Ui.Show(_civPicker, false);
        }

        /// <summary>
        /// Decides whether the picker may stay open, closes it when the research is no longer
        /// valid, and rebuilds the cards only when the signature changes.
        /// </summary>
        private void UpdateCivPicker()
        {
            // Nothing to do before BuildCivPicker has run.
            if (_civPicker == null) return;
            // The bounds check must come before the Buildings lookup below, or a stale index would
            // throw.
            bool open = CivPickerOpen && _sim != null && LocalPlayer >= 0
                && _civPickBuilding < _sim.Buildings.Count;
            if (open)
            {
                Building building = _sim.Buildings[_civPickBuilding];
                // Stays open only while the building is alive, owned by the local player, and the
                // research check returns Ok; any other result closes the picker.
                open = building.Alive && building.Owner == LocalPlayer
                    && _sim.CheckResearch(LocalPlayer, building.Id, _civPickTech) == ResearchResult.Ok;
            }
            if (!open && CivPickerOpen) CloseCivPicker();  // the tech went elsewhere (rush / revive / machine)
            Ui.Show(_civPicker, open);
            if (!open) return;

            // Building, tech and civ count joined, for example "12|7|4". The card list is rebuilt
            // only when one of these changes, not on every frame.
            string sig = _civPickBuilding + "|" + _civPickTech + "|" + _sim.Data.Civs.Count;
            if (sig == _civPickSig) return;
            _civPickSig = sig;

            // Drops the old cards before rebuilding, so cards are never duplicated.
            _civPicker.Clear();
            TechDef tech = _sim.Data.Techs[_civPickTech];
            VisualElement card = Ui.Slab("civ-picker", _civPicker);
            Ui.Text("Choose your civilisation", "title", card);
            Ui.Text(tech.Name + ": your people become one of these for the rest of the match", "menu__sub", card);

            VisualElement row = Ui.El("civ-picker__cards", card);
            // One card per civ, in data order.
            foreach (CivDef civ in _sim.Data.Civs)
            {
                VisualElement panel = Ui.El("civ-card inset", row);
                Ui.Text(civ.Name, "civ-card__name", panel);
                // A civ with no blurb entry simply gets no blurb line.
                if (CivBlurbs.TryGetValue(civ.Id, out string blurb)) Ui.Text(blurb, "civ-card__blurb", panel);
                Ui.Text("Unique", "small-heading civ-card__heading", panel);
                VisualElement uniques = Ui.El("civ-card__uniques", panel);
                // UniqueUnits and UniqueBuildings hold indices into Data.Units and Data.Buildings.
                // The Id string picks the icon.
                foreach (int u in civ.UniqueUnits) Unique(uniques, _sim.Data.Units[u].Id, _sim.Data.Units[u].Name);
                foreach (int b in civ.UniqueBuildings) Unique(uniques, _sim.Data.Buildings[b].Id, _sim.Data.Buildings[b].Name);
                // The lambda captures this iteration's civ; C# gives each foreach iteration its
                // own variable, so each button picks its own civ.
                Ui.Btn("Play as " + civ.Name, () => PickCiv(civ.Index), "btn--lit civ-card__pick", panel);
            }

            VisualElement buttons = Ui.El("row", card);
            buttons.style.justifyContent = Justify.Center;
            buttons.style.marginTop = 12;
            Ui.Btn("Cancel", CloseCivPicker, null, buttons).style.width = 170;
        }

        /// <summary>
        /// Adds one row to a card's unique list: an icon chosen by id, followed by the name.
        /// </summary>
        private static void Unique(VisualElement list, string id, string name)
        {
            VisualElement row = Ui.El("row civ-card__unique", list);
            Ui.Icon(id, null, row);
            Ui.Text(name, null, row);
        }

        /// <summary>
        /// Closes the picker and issues the research command with the chosen civ attached.
        /// </summary>
        private void PickCiv(int civ)
        {
            // The indices are copied first because CloseCivPicker resets them to -1, and the
            // command would otherwise carry -1.
            int building = _civPickBuilding, tech = _civPickTech;
            CloseCivPicker();
            // Nothing is sent when the selection controller is absent.
            if (building >= 0 && _selection != null) _selection.Send(Command.Research(0, building, tech, civ));
        }

        // --- Menu diorama: a real game seen from far off ---------------------------------

        private bool DioramaOn => _diorama != null;

        private void StartDiorama()
        {
            // A second game on the side, fast-forwarded on its own thread and shown once it is
            // well into its duel: never a blank menu.
            if (_mode != Mode.Menu || _dioramaThread != null || _noDiorama) return;
            // The seed comes from the tick count, cast to uint first so a negative TickCount wraps
            // instead of sign-extending. This gives a different diorama on most starts.
            ulong seed = (uint)Environment.TickCount * 2654435761UL + 17;
            // A small map with two seats, matching the two AI seats below.
            MatchSettings settings = new MatchSettings { Map = new MapSettings(seed, MapSize.Small, 2, RiverMode.Random) };
            try
            {
                _dioramaNext = new AIMatch(settings, new[]
                {
                    SeatSettings.Ai(AIDifficulty.Normal, AIPersonality.Balanced, AIMode.Full),
                    SeatSettings.Ai(AIDifficulty.Normal, AIPersonality.Expander, AIMode.Full),
                });
            }
            catch (Exception e)
            {
                // A failure here would repeat, so the attract screen stands down for the whole
                // session rather than retrying every frame.
                Note("diorama: " + e.Message, false);
                _noDiorama = true;
                return;
            }
            // Both flags are reset before the thread starts, so a ready flag left from an earlier
            // run cannot promote this match.
            _dioramaReady = false;
            _dioramaCancel = false;
            // The turn count is worked out on the main thread before the thread exists.
            int turns = _dioramaNext.TurnsFor(DioramaWarmupSeconds);
            // Local copy for the closure, so the thread keeps working on this match even after
            // _dioramaNext is nulled.
            AIMatch match = _dioramaNext;
            _dioramaThread = new Thread(() =>
            {
                try
                {
                    // Cancel is checked on each turn, so StopDiorama's Join waits at most about
                    // one turn.
                    for (int t = 0; t < turns && !match.IsOver && !_dioramaCancel; t++) match.RunTurn();
                    // A match that ended during warm-up, or was cancelled, is discarded. An
                    // exception also leaves the flag false.
                    _dioramaReady = !_dioramaCancel && !match.IsOver;
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("diorama warm-up: " + e); }
            }) { IsBackground = true, Name = "Diorama warm-up", Priority = System.Threading.ThreadPriority.BelowNormal };
            // A background thread, so it does not keep the process alive on exit.
            _dioramaThread.Start();
        }

        /// <summary>
        /// Promotes a finished warm-up, steps the shown game in real time, and orbits the camera
        /// around a capital.
        /// </summary>
        private void UpdateDiorama(float dt)
        {
            if (_mode != Mode.Menu) return;
            // The warm-up has finished: its match is shown or discarded, and _dioramaNext is
            // cleared either way.
            if (_dioramaThread != null && !_dioramaThread.IsAlive)
            {
                _dioramaThread = null;
                if (_dioramaReady) ShowDiorama(_dioramaNext);
                _dioramaNext = null;
            }
            // With no diorama yet, a warm-up starts if none is running. After a failure
            // StartDiorama just returns each frame.
            if (_diorama == null) { if (_dioramaThread == null) StartDiorama(); return; }

            // Stepped by real time like a match.
            float step = TurnMs / 1000f;
            _clock += dt;
            // At most four turns per frame. For example, with a step of 0.1 and a dt of 0.55, four
            // turns run and the 0.15 left over is clamped to 0.1 below.
            for (int guard = 0; _clock >= step && guard < 4; guard++)
            {
                _clock -= step;
                // Think produces the AI players' bundle for this turn, and Advance applies it to
                // the sim.
                TurnBundle bundle = _diorama.Think();
                _diorama.Advance(bundle);
                // Passing -1 as the player feeds the renderer with no local viewpoint.
                _feed.Capture(_sim, -1, step, _world.GroundHeight);
                _units.Capture(_sim.Units);       // animation only; no rings without a local player
            }
            if (_clock > step) _clock = step;   // a stall must not buy a burst of backlog

            // A replacement warms up when the game ends or runs too long. The old game stays on
            // screen until ShowDiorama swaps in the new one.
            if (_diorama.IsOver || _sim.Tick / _sim.Settings.TicksPerSecond > DioramaMaxSeconds)
                if (_dioramaThread == null) StartDiorama();

            // A camera shot of the table, held a little off-centre so the menu text sits over the
            // map instead of on it. Every shot moves on to the next player's capital while the
            // turntable keeps turning.
            _dioramaShotTime += dt;
            // The shot counter only grows; DioramaSubject wraps it by the player count.
            if (_dioramaShotTime > DioramaShotSeconds)
            {
                _dioramaShotTime = 0;
                _dioramaShot++;
            }
            _dioramaYaw += DioramaTurnRate * dt;
            UnityEngine.Vector3 look = DioramaSubject(_dioramaShot);
            // The fraction of the distance the camera is shifted: 0.32 on the main page and 0.62
            // on the others.
            float offset = _page == MenuPage.Main ? 0.32f : 0.62f;
            // Frame-rate-independent easing. At 60 fps, 1 - exp(-2.5/60) is about 0.041, so each
            // frame closes about 4% of the gap.
            _dioramaOffset = UnityEngine.Mathf.Lerp(_dioramaOffset, offset, 1 - UnityEngine.Mathf.Exp(-2.5f * dt));
            // The +X axis turned by the current yaw, giving the horizontal direction the turntable
            // faces.
            UnityEngine.Vector3 dir = UnityEngine.Quaternion.Euler(0f, _dioramaYaw, 0f) * UnityEngine.Vector3.right;
            _rig.PitchOverride = DioramaPitch;
            // The point aimed at is pulled back along dir by the distance times the offset, for
            // example 62 × 0.32 ≈ 19.8 units, which keeps the subject off-centre.
            _rig.SnapTo(look - dir * (DioramaDistance * _dioramaOffset), DioramaDistance, _dioramaYaw);
        }

        /// <summary>
        /// Starts at player shot mod players and walks forward to the first player with a living
        /// capital in range. For example, with two players and shot 3 it tries player 1, then
        /// player 0.
        /// </summary>
        private UnityEngine.Vector3 DioramaSubject(int shot)
        {
            int players = _sim.Players;
            for (int i = 0; i < players; i++)
            {
                int player = (shot + i) % players;
                int cap = _sim.Player(player).Capital;
                if (cap < 0 || cap >= _sim.Buildings.Count) continue;
                Building b = _sim.Buildings[cap];
                if (b.Alive) return _buildings.CentreOf(b.X, b.Y, b.Size);
            }
            // With no living capital, it falls back to the first start position at height 0.
            FixVec2 s = _sim.Map.StartPosition(0);
            return new UnityEngine.Vector3(s.X.ToFloat(), 0, s.Z.ToFloat());
        }

        /// <summary>
        /// Replaces any shown diorama with this match: it builds the world and renderers for its
        /// sim and fits the camera rig to the square world.
        /// </summary>
        private void ShowDiorama(AIMatch match)
        {
            DropDioramaView();
            _diorama = match;
            _sim = match.Sim;
            _world = new WorldView(_sim.Map, terrainMaterial, waterMaterial, propMaterial, transform);
            _world.ApplyTerrainEdits(_sim.Placement.TerrainEdits);
            _units = new UnitRenderer(_sim.Units, unitMaterial, ringMaterial) { Sim = _sim };
            _units.Capture(_sim.Units);
            _units.Capture(_sim.Units);     // seat without lerping in
            _buildings = new BuildingRenderer(_sim.Data, unitMaterial, _world.GroundHeight, ringMaterial);
            // The old effects are disposed before the new ones are made. No MatchVfx is created
            // when no material is assigned.
            _vfx?.Dispose();
            _vfx = vfxMaterial != null ? new MatchVfx(vfxMaterial) : null;
            _feed.Clear();
            _rig.Configure(new UnityEngine.Rect(0, 0, _world.WorldSize, _world.WorldSize), _world.GroundHeight);
            _clock = 0;
            _dioramaShotTime = 0;
            _dioramaShot = 0;
            _dioramaYaw = 35f;
            FogView.Disable();      // no local player on the attract screen
            UnityEngine.Debug.Log($"[Match] menu diorama: seed {_sim.Settings.Map.Seed}");
        }

        /// <summary>
        /// Acts only while a diorama is shown, so it never tears down a real match's world.
        /// </summary>
        private void DropDioramaView()
        {
            if (_diorama == null) return;
            _world?.Destroy();      // props, terrain, water, atlases
            _world = null;
            _vfx?.Dispose();
            _vfx = null;
            _feed.Clear();          // references units of the dropped sim
            _units = null;
            _buildings = null;
            _sim = null;
            _diorama = null;
        }

        /// <summary>
        /// Setting cancel before Join makes the warm-up loop exit, and Join blocks until the thread
        /// returns, so no thread touches the match afterwards.
        /// </summary>
        private void StopDiorama()
        {
            _dioramaCancel = true;
            _dioramaThread?.Join();
            _dioramaThread = null;
            _dioramaNext = null;
            DropDioramaView();
            // Sets the pitch back to -1 after the fixed diorama pitch that UpdateDiorama applies.
            _rig.PitchOverride = -1f;
        }

        // --- UI Toolkit (one themed sheet over UiHost) -----------------------------------

        private void BuildUi()
        {
            // Layers are added to the root in order: world, HUD, menu, modal, loading, settings.
            // UI Toolkit draws later siblings on top, so settings sit above all the others.
            _uiHost = new UiHost(transform, "ancient");
            VisualElement app = _uiHost.Root;
            _worldLayer = Ui.El(null, app);
            Ui.Ignore(_worldLayer);
            // Absolute position with all four edges at 0 stretches the world layer over the whole
            // root.
            _worldLayer.style.position = Position.Absolute;
            _worldLayer.style.left = 0; _worldLayer.style.top = 0; _worldLayer.style.right = 0; _worldLayer.style.bottom = 0;
            _hudLayer = Ui.El("wot-root", app);
            Ui.Ignore(_hudLayer);
            _menuLayer = Ui.El("wot-root menu-theme", app);
            Ui.Ignore(_menuLayer);
            _modalLayer = Ui.El("wot-root", app); // picker and confirm on top of both
            Ui.Ignore(_modalLayer);
            VisualElement loadingLayer = Ui.El("wot-root", app);
            Ui.Ignore(loadingLayer);
            _settingsLayer = Ui.El("wot-root", app);  // above the match: the pause menu's cog uses it mid-play
            Ui.Ignore(_settingsLayer);
            BuildHud();     // panels start hidden; the screen controller shows them
            BuildLoading(loadingLayer);
            BuildMenu();
            // Both callbacks return null on the menu, and otherwise the Quit or LeaveMatch action.
            _settings.Build(_settingsLayer,
                // The cog shows in match modes only, so ESC from it lands on this match's menu.
                () => _mode == Mode.Menu ? null : new Action(Quit),
                () => _mode == Mode.Menu ? null : new Action(LeaveMatch));
        }

        /// <summary>
        /// Unity calls this after every Update, so the UI reflects this frame's mode and state.
        /// </summary>
        private void LateUpdate()
        {
            // Does nothing until BuildUi has created the host.
            if (_uiHost == null) return;
            // Trailer capture hides the entire UI and skips all of the updates below.
            if (trailerMode) { _uiHost.Root.style.display = DisplayStyle.None; return; }
            // The UI's own scale setting.
            _uiHost.Scale = Settings.GameSettings.Current.EffectiveUiScale;
            bool menu = _mode == Mode.Menu;
            bool settingsOpen = _settings.IsModal;
            // The menu layer hides while the settings modal is open.
            Ui.Show(_menuLayer, menu && !settingsOpen);
            Ui.Show(_hudLayer, !menu);
            Ui.Show(_worldLayer, !menu);
            // The modal layer is shown only in a match, so the civ picker never appears over the
            // menu.
            Ui.Show(_modalLayer, !menu);
            // The settings modal hovers across the menu (cog / main-nav link) AND the match
            // (Esc or the in-game cog): one modal above both layers.
            _settings.Refresh();
            if (menu) UpdateMenu(); else UpdateHud();
            UpdateLoading();

            // Mouse.current is null when no mouse is attached, so zero is passed instead.
            Vector2 screenMouse = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
            // The placer's hint is passed only in a match while placement is active; otherwise
            // null.
            _uiHost.Update(screenMouse, !menu && _placer != null && _placer.Active ? _placer.Message : null);
        }
    }
}
