/*
 * Builds the match HUD once and refreshes it while the match runs. BuildHud creates the top bar,
 * log column, army bar, side panel with minimap and tabs, selection panel, banners, replay and
 * spectator bars and the results screen, and it stores each element in a field. UpdateHud and its
 * helpers then read those fields together with the simulation and network session, so BuildHud
 * must run before any update. The mode decides what is shown: live play, live spectating or
 * replay. StatusText and WaitingText turn the lockstep session's state into text lines.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using WarOfTimes.AI;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Net;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Presentation.UI;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;

namespace WarOfTimes.Presentation.Match
{
    public sealed partial class MatchRunner : MonoBehaviour
    {
        // ---- HUD ----
        void BuildHud()
        {
            // Every element is created here exactly once. Later updates only change text,
            // visibility, style classes and enabled state, so a new widget also needs a field
            // assigned here.
            VisualElement hud = _hudLayer;
            _topbar = Ui.El("topbar", hud);
            Ui.Ignore(Ui.El("topbar__ledge", _topbar));
            _resGroup = Ui.El("row", _topbar);
            // UpdateTopBar writes six amounts (Food, Wood, Stone, Gold, Iron, Coal) into
            // _resValues by index. ResourceIds must therefore list at least six ids in that order,
            // or the chips will show the wrong numbers.
            _resValues = new Label[ResourceIds.Length];
            for (int i = 0; i < ResourceIds.Length; i++)
            {
                VisualElement chip = Ui.El("res", _resGroup);
                Ui.Icon(ResourceIds[i], null, chip);
                _resValues[i] = Ui.Text("0", "res__value", chip);
                // Iron and coal get explanatory tooltips. Every other id is shown with its first
                // letter capitalised, so "wood" becomes "Wood". An empty id would throw on [0].
                string label = ResourceIds[i] == "iron" ? "Iron: dug only at Iron Mines (Gunpowder era)"
                            : ResourceIds[i] == "coal" ? "Coal: dug only at Coal Mines on coal seams (Industrial era)"
                            : char.ToUpperInvariant(ResourceIds[i][0]) + ResourceIds[i].Substring(1);
                _uiHost.Tip(chip, () => label);
                // The iron and coal chips are kept so UpdateTopBar can hide them until the player
                // has a use for those resources.
                if (ResourceIds[i] == "iron") _ironChip = chip;
                if (ResourceIds[i] == "coal") _coalChip = chip;
            }
            VisualElement popRes = Ui.El("res", _resGroup);
            Ui.Icon("pop", null, popRes);
            _popValue = Ui.Text("0/0", "res__value", popRes);
            _uiHost.Tip(popRes, () => "Population: used / housed (build houses for more)");
            Ui.El("grow", _topbar);
            VisualElement era = Ui.El("row", _topbar);
            _eraLabel = Ui.Text("Ancient Age", "era", era);
            Ui.El("gap", era);
            Ui.Icon("clock", null, era);
            _clockLabel = Ui.Text("0:00", "res__value", era);
            Ui.El("grow", _topbar);
            _netLabel = Ui.Text("", "netinfo", _topbar);
            _speedButton = Ui.Btn("1x", CycleSpeed, "speed-chip", _topbar);
            // The tooltip is built lazily, so the host-only note reflects the session's current
            // role each time it is shown.
            _uiHost.Tip(_speedButton, () => new TipCard
            {
                Title = "Game speed",
                Body = K(GameAction.SpeedDown) + " slower  ·  " + K(GameAction.SpeedUp) + " faster  ·  " + K(GameAction.Pause) + " pause",
                Note = _session != null && _session.IsHost ? "Click: faster (after the fastest, back to the slowest)" : "Only the host sets the speed",
            });
            _idleButton = Ui.IconBtn("idle", "0", () => _selection?.SelectNextIdleWorker(), parent: _topbar);
            // The count label is taken as child 1 of the icon button. This depends on IconBtn
            // placing its text there, and the same assumption is made for the army buttons.
            _idleText = (Label)_idleButton[1];
            _uiHost.Tip(_idleButton, () => "Idle workers: select the next one (" + K(GameAction.IdleWorker) + ")");
            var settingsButton = Ui.IconBtn("settings", "", () => _settings.Open(), "btn--icon", _topbar);
            _uiHost.Tip(settingsButton, () => "Settings (" + K(GameAction.Menu) + ")");

            _leftColumn = Ui.El("log", hud);
            Ui.Ignore(_leftColumn);
            _logBox = Ui.El(parent: _leftColumn);
            Ui.Ignore(_logBox);
            // This box is filled by UpdateAiOverlay, which runs on every HUD update.
            _aiBox = Ui.El("panel panel--soft", _leftColumn);
            _aiBox.style.marginTop = 4;
            _aiBox.style.width = 720;
            _armyPanel = Ui.El("panel armybar", hud);
            VisualElement armyRow = Ui.El("armybar__row", _armyPanel);
            _generalChip = Ui.El("armybar__btn armybar__general", armyRow);
            Ui.Ignore(Ui.Icon("general", parent: _generalChip));
            _generalBar = Ui.Bar("armybar__hp", _generalChip);
            Ui.Ignore(_generalBar);
            _uiHost.Tip(_generalChip, () => _generalTip);
            _reviveButton = Ui.IconBtn("revive", "", ReviveGeneral, "armybar__btn", armyRow);
            _uiHost.Tip(_reviveButton, () => _reviveTip);
            _capitalLost = Ui.Text("", "big-text bad", hud);
            _capitalLost.style.position = Position.Absolute;
            _capitalLost.style.left = 0;
            _capitalLost.style.right = 0;
            _capitalLost.style.top = 96;
            Ui.Ignore(_capitalLost);
            _sidePanel = Ui.Slab("sidepanel", hud);
            _minimapFrame = Ui.El("minimap-frame inset", _sidePanel);
            _minimapEl = Ui.El("minimap", _minimapFrame);
            // The view overlay and the ping layer both stretch over the whole minimap, so they
            // stack on top of it at the same size.
            _minimapView = Ui.El(parent: _minimapEl);
            _minimapView.style.position = Position.Absolute;
            _minimapView.style.left = 0;
            _minimapView.style.top = 0;
            _minimapView.style.right = 0;
            _minimapView.style.bottom = 0;
            Ui.Ignore(_minimapView);
            _minimapPings = Ui.El(parent: _minimapEl);
            _minimapPings.style.position = Position.Absolute;
            _minimapPings.style.left = 0;
            _minimapPings.style.top = 0;
            _minimapPings.style.right = 0;
            _minimapPings.style.bottom = 0;
            Ui.Ignore(_minimapPings);
            // Pings are painted into a square of _minimapSize on each side. While _minimap is
            // null, nothing is drawn.
            _minimapPings.generateVisualContent = ctx =>
                _minimap?.DrawPings(ctx.painter2D, new Vector2(_minimapSize, _minimapSize));
            _minimapEl.RegisterCallback<PointerDownEvent>(OnMinimapDown);
            _minimapEl.RegisterCallback<PointerMoveEvent>(OnMinimapMove);
            _minimapEl.RegisterCallback<PointerUpEvent>(OnMinimapUp);
            _alertBox = Ui.El("alerts", hud);
            Ui.Ignore(_alertBox);
            _tabRow = Ui.El("tabs", _sidePanel);
            string[] tabIcons = { "attack", "build", "research" };
            string[] tabNames = { "Orders", "Build", "Research" };
            for (int tab = 0; tab < tabIcons.Length; tab++)
            {
                // The loop index is copied so each click handler captures its own tab. The cast
                // assumes HudTab orders its values Orders, Build, Research to match the icon and
                // name arrays.
                HudTab current = (HudTab)tab;
                _tabButtons[tab] = Ui.IconBtn(tabIcons[tab], tabNames[tab], () => PickTab(current), "tab", _tabRow);
            }
            _uiHost.Tip(_tabButtons[(int)HudTab.Orders], () => "Orders: what the selection can do (train, research, unit orders)");
            _uiHost.Tip(_tabButtons[(int)HudTab.Build], () => new TipCard
            {
                Title = "Build",
                Key = K(GameAction.BuildMenu),
                Body = "Selected workers build; with none selected, the nearest idle workers go",
            });
            _uiHost.Tip(_tabButtons[(int)HudTab.Research], () => "Research: everything you can research now, at any of your buildings");
            _grid = Ui.El("sidepanel__grid", _sidePanel);
            _gridHead = Ui.Text("Commands", "grid__head small-heading", _grid);
            _gridCells = Ui.El("grid__cells", _grid);
            Ui.El("grow", _sidePanel);
            _prodBox = Ui.El("production inset", _sidePanel);
            Ui.Text("Production", "small-heading", _prodBox);
            _prodRows = Ui.El(parent: _prodBox);
            _selPanel = Ui.Slab("selpanel", hud);
            _bottom = Ui.El("selpanel__body", _selPanel);
            _armyBar = Ui.El("armybar__list", armyRow);
            // These two arrays, the UnitGroup values and SelectionController.BarActions are all
            // indexed by the same i, so they must stay in the same order and length. _armyButtons
            // and _armyCounts must hold at least eight slots.
            string[] groupIcons = { "attack", "swordsman", "archer", "knight", "battering_ram", "galley", "worker", "idle" };
            string[] groupNames = { "Whole army", "Infantry", "Ranged", "Cavalry", "Siege", "Ships", "All workers", "Idle workers" };
            for (int i = 0; i < groupIcons.Length; i++)
            {
                UnitGroup group = (UnitGroup)i;
                // A divider is inserted just before the Workers button, which separates the
                // military groups from the worker groups in the bar.
                if (group == UnitGroup.Workers) _armyDivider = Ui.El("armybar__divider", _armyBar);
                // Shift is read when the button is clicked, not when it is built, so holding Shift
                // adds the group to the current selection.
                _armyButtons[i] = Ui.IconBtn(groupIcons[i], "0", () => _selection?.SelectGroup(group, Shift), "armybar__btn", _armyBar);
                _armyCounts[i] = (Label)_armyButtons[i][1];
                string name = groupNames[i];
                GameAction action = SelectionController.BarActions[i];
                _uiHost.Tip(_armyButtons[i], () => new TipCard
                {
                    Title = name,
                    Key = K(action),
                    Body = "Select them all",
                    Note = "Shift: add to the selection  ·  twice: the camera jumps there",
                });
            }
            _groupChips = Ui.El("armybar__row armybar__groups", _armyPanel);
            _bannerBox = Ui.El("banner", hud);
            Ui.Ignore(_bannerBox);
            _noticeText = Ui.Text("", "banner__text accent", _bannerBox); Ui.Ignore(_noticeText);
            _bannerText = Ui.Text("", "banner__text panel", _bannerBox); Ui.Ignore(_bannerText);
            _centre = Ui.El("centre-notice", hud);
            Ui.Ignore(_centre);
            _centreText = Ui.Text("", "big-text", _centre);
            _centreSub = Ui.Text("", "big-text", _centre);
            _centreSub.style.fontSize = 18;
            _topNotice = Ui.Text("", "banner__text good", hud);
            _topNotice.style.position = Position.Absolute;
            _topNotice.style.left = 0;
            _topNotice.style.right = 0;
            _topNotice.style.top = 56;
            Ui.Ignore(_topNotice);
            _replayBar = Ui.El("panel row", hud);
            _replayBar.style.position = Position.Absolute;
            _replayBar.style.bottom = 8;
            // Replay controls change only local playback state (_paused, _speed, _seekTo) and
            // never the simulation directly.
            _playButton = Ui.Btn("Pause", () => _paused = !_paused, parent: _replayBar);
            foreach (float speed in new[] { 1f, 2f, 4f, 8f })
            {
                float captured = speed;
                Ui.Btn(speed + "x", () => { _speed = captured; _paused = false; }, parent: _replayBar);
            }
            _viewButton = Ui.Btn("View: all", CycleViewPlayer, parent: _replayBar);
            // One minute in turns is 60*1000/TurnMs; if TurnMs were 100, that is 600 turns past
            // the current turn. The target is clamped to the replay's last turn.
            Ui.Btn("+1 min", () => _seekTo = System.Math.Min(_playback.TurnCount, _sim.Turn + 60 * 1000 / TurnMs), parent: _replayBar);
            Ui.Btn("End", () => _seekTo = _playback.TurnCount, parent: _replayBar);
            _spectatorBar = Ui.El("panel row", hud);
            _spectatorBar.style.position = Position.Absolute;
            _spectatorBar.style.bottom = 8;
            Ui.Text("Watching", "small-heading", _spectatorBar);
            _spectatorView = Ui.Btn("View: all", CycleViewPlayer, parent: _spectatorBar);

            // The results screen sits on the modal layer and starts hidden; UpdateResults decides
            // when to show it.
            _results = Ui.El("screen-dim results-screen", _modalLayer);
            Ui.Show(_results, false);
            BuildCivPicker();
            _selBox = Ui.El("selbox", _worldLayer);
            Ui.Ignore(_selBox);
        }

        void CycleViewPlayer()
        {
            // Cycles through -1 (all players, no fog), then 0 up to Players-1, then back to -1.
            // With 2 players the order is -1, 0, 1, -1.
            _viewPlayer = _viewPlayer + 1 >= _sim.Players ? -1 : _viewPlayer + 1;
            // Fog snaps straight to the chosen player's vision rather than blending. Choosing -1
            // leaves the fog view untouched here.
            if (_viewPlayer >= 0) _fogView.UpdateTarget(_sim.Vision, _viewPlayer, snap: true);
        }

        void ReviveGeneral()
        {
            // Without a local seat (player -1) or a selection controller, nothing is sent.
            // Otherwise the revive command goes out through the selection's command path,
            // targeting the player's capital.
            int player = LocalPlayer;
            if (player >= 0 && _selection != null) _selection.Send(Command.ReviveGeneral(0, _sim.Player(player).Capital));
        }

        void UpdateHud()
        {
            Vector2 screen = _uiHost.Size;
            // "interactive" means a live match the local user plays rather than watches. The
            // panels below that give orders are shown and refreshed only in that case.
            bool live = _mode == Mode.Live && _sim != null;
            bool interactive = live && !Spectating;
            _uiHost.SetCiv(_sim != null && LocalPlayer >= 0 && _sim.HasPickedCiv(LocalPlayer) ? _sim.CivOf(LocalPlayer).Id : null);
            // An era theme is applied only from era index 2 upward. The index is clamped to the
            // last defined era, so era 5 with four eras uses Eras[3]. Otherwise null is passed.
            _uiHost.SetEra(_sim != null && LocalPlayer >= 0 && _sim.EraOf(LocalPlayer) > 1
                ? _sim.Data.Eras[System.Math.Min(_sim.EraOf(LocalPlayer), _sim.Data.Eras.Count - 1)].Id : null);
            UpdateTopBar();
            UpdateLog();
            UpdateAiOverlay();
            UpdateNotices(screen);
            bool playing = _sim != null;
            Ui.Show(_sidePanel, playing);
            Ui.Show(_armyPanel, interactive && LocalPlayer >= 0);
            Ui.Show(_capitalLost, false);
            if (playing)
            {
                UpdateMinimap(screen);
                UpdateCommandStatus();
                UpdateCaptureBars();
            }
            else HideCaptureBars(0);
            Ui.Show(_selPanel, interactive);
            Ui.Show(_tabRow, interactive);
            Ui.Show(_grid, interactive);
            // Production is only forced hidden here. When the match is interactive,
            // UpdateProduction decides whether it shows.
            if (!interactive) Ui.Show(_prodBox, false);
            Ui.Show(_alertBox, interactive);
            Ui.Show(_bannerBox, interactive);
            Ui.Show(_replayBar, _mode == Mode.Replay && playing);
            // The spectator bar and the replay bar share the same bottom position. They never show
            // together, because one needs live mode and the other needs replay mode.
            Ui.Show(_spectatorBar, live && Spectating);
            if (interactive)
            {
                UpdateCommandGrid();
                UpdateSelectionPanel();
                UpdateAlerts();
                UpdateArmyBar();
                UpdateProduction();
                UpdateBanner();
            }
            if (_mode == Mode.Replay && playing)
            {
                Centre(_replayBar, screen.x);
                _playButton.text = _paused ? "Play" : "Pause";
                _viewButton.text = "View: " + (_viewPlayer < 0 ? "all" : "P" + (_viewPlayer + 1));
            }
            if (live && Spectating)
            {
                Centre(_spectatorBar, screen.x);
                _spectatorView.text = "View: " + (_viewPlayer < 0 ? "all" : "P" + (_viewPlayer + 1));
            }
            UpdateCivPicker();
            UpdateResults();
            UpdateSelectionBox();
        }

        /// <summary>
        /// resolvedStyle.width is NaN until the element has been laid out, so centring waits for a
        /// later frame. A 400-wide bar on a 1920-wide screen gets left = 760.
        /// </summary>
        static void Centre(VisualElement e, float width)
        {
            float w = e.resolvedStyle.width;
            if (!float.IsNaN(w)) e.style.left = (width - w) / 2;
        }

        void UpdateTopBar()
        {
            int player = LocalPlayer;
            bool playing = _sim != null && player >= 0;
            Ui.Show(_resGroup, playing);
            // The idle button starts disabled on each update and is enabled again only after a
            // non-zero idle count is found with a selection controller present.
            _idleButton.SetEnabled(false);
            if (playing)
            {
                PlayerState s = _sim.Player(player);
                int[] amounts = { s.Food, s.Wood, s.Stone, s.Gold, s.Iron, s.Coal };
                for (int i = 0; i < amounts.Length; i++) Ui.Set(_resValues[i], amounts[i].ToString());
                // The iron chip appears once the player holds iron, has ever gathered it, or has
                // reached the era that unlocks its mine. Coal follows the same rule.
                Ui.Show(_ironChip, s.Iron > 0 || s.Gathered(ResourceType.Iron) > 0 || MineEraReached(player, ResourceType.Iron));
                Ui.Show(_coalChip, s.Coal > 0 || s.Gathered(ResourceType.Coal) > 0 || MineEraReached(player, ResourceType.Coal));
                Ui.Set(_popValue, $"{s.PopUsed}/{s.PopCap}");
                Ui.Set(_eraLabel, EraName(_sim.EraOf(player)));
                // Population is marked low when used reaches the cap, as in 20/20, or goes past
                // it.
                _popValue.EnableInClassList("res__value--low", s.PopUsed >= s.PopCap);
                int idle = 0;
                UnitWorld units = _sim.Units;
                // Idle workers are counted by scanning every unit slot on each update, keeping
                // only active units owned by the local player.
                for (int id = 0; id < units.Count; id++)
                    if (units.Owner[id] == player && units.IsActive(id) && _sim.Workers.IsIdle(id)) idle++;
                Ui.Set(_idleText, idle.ToString());
                _idleButton.SetEnabled(idle > 0 && _selection != null);
            }
            Ui.Show(_idleButton, playing && _mode == Mode.Live && !Spectating);
            Ui.Set(_clockLabel, FormatTime(_sim?.Turn ?? 0));
            Ui.Set(_netLabel, StatusText());
            // The chip changes the speed the whole match runs at for everyone, so it only shows
            // in a running live networked match.
            bool speedControl = _mode == Mode.Live && _sim != null && _session != null && !Spectating
                && !_session.IsMigrating && _session.State == LockstepSession.SessionState.Running;
            Ui.Show(_speedButton, speedControl);
            if (speedControl)
            {
                string label = "Paused";
                // The speed percent is shown as a multiplier: 150 becomes "1.5x" and 200 becomes
                // "2x". The text is assigned only when it changes.
                if (!_session.IsPaused) label = (_session.SpeedPercent / 100f).ToString("0.##") + "x";
                if (_speedButton.text != label) _speedButton.text = label;
                // The fast style marks any speed other than normal (100%), whether slower or
                // faster.
                _speedButton.EnableInClassList("speed-chip--fast", !_session.IsPaused && _session.SpeedPercent != 100);
                // Non-hosts still see the chip, but it is disabled; CycleSpeed also rejects them.
                _speedButton.SetEnabled(_session.IsHost);
            }
        }

        void CycleSpeed()
        {
            if (_session == null || !_session.IsHost) return;
            int current = _session.RequestedSpeedPercent;
            // The top of the cycle is the smaller of 400 and the highest value ClampSpeed allows.
            int max = System.Math.Min(400, ClampSpeed(int.MaxValue));
            // Each click doubles the requested speed. Once the request has reached the maximum,
            // the next click wraps to ClampSpeed(0). If ClampSpeed kept values in 50–400, the
            // cycle would be 50, 100, 200, 400, 50.
            _session.SetSpeed(current >= max ? ClampSpeed(0) : ClampSpeed(current * 2));
        }

        /// <summary>
        /// Replay is checked first. Live matches return an empty line until the session is running
        /// and not migrating, and single-player matches also return empty. Spectators get a speed
        /// line, and _aiOverlay decides between a short and a detailed line for players.
        /// </summary>
        string StatusText()
        {
            if (_mode == Mode.Replay)
                return "REPLAY " + FormatTime(_sim?.Turn ?? 0) + " / " + FormatTime(_playback?.TurnCount ?? 0)
                    + "  ·  " + (_paused ? "paused" : _speed + "x") + "  ·  view " + (_viewPlayer < 0 ? "all (no fog)" : "P" + (_viewPlayer + 1));
            if (_session == null || _sim == null || _session.IsMigrating || _session.State != LockstepSession.SessionState.Running)
                return "";
            if (Spectating)
                return $"WATCHING  ·  speed {_session.SpeedPercent / 100f:0.##}x{(_session.IsPaused ? " PAUSED" : "")}"
                    + (!string.IsNullOrEmpty(_lobbyCode) ? "  ·  code " + _lobbyCode : "");
            if (_singlePlayer) return "";
            if (!_aiOverlay)
            {
                string simple = $"ping {_session.RoundTripMs} ms";
                if (_lobbyCode != null) simple += "  ·  code " + _lobbyCode;
                if (_session.Desyncs > 0) simple += $"  ·  desyncs {_session.Desyncs}";
                return simple;
            }
            var text = new System.Text.StringBuilder();
            text.Append(_session.IsHost ? "HOST" : "CLIENT").Append(" P").Append(LocalPlayer + 1);
            // The input delay is counted in turns and shown in ms. For example, 3 turns at 100 ms
            // per turn shows as 300 ms.
            text.Append("  ·  ping ").Append(_session.RoundTripMs).Append(" ms  ·  delay ").Append(_session.InputDelay * TurnMs).Append(" ms");
            text.Append("  ·  ").Append((_session.SpeedPercent / 100f).ToString("0.##")).Append('x');
            if (_session.IsPaused) text.Append(" PAUSED");
            if (_lobbyCode != null) text.Append("  ·  code ").Append(_lobbyCode).Append(_lobby?.Relayed == true ? " (relay)" : "");
            if (_hostMigrations > 0) text.Append("  ·  host moves ").Append(_hostMigrations);
            // The desync count is shown together with the number of repairs done so far.
            if (_session.Desyncs > 0) text.Append("  ·  desyncs ").Append(_session.Desyncs).Append(" repaired ").Append(_repairs);
            return text.ToString();
        }

        /// <summary>
        /// Returns null whenever there is nothing to wait for: not live, no session, a host
        /// migration in progress, or the match already running. The branches after that are checked
        /// in order, so a host never sees the spectator or rejoin text, and a rejoin takes priority
        /// over a plain join.
        /// </summary>
        string WaitingText()
        {
            if (_mode != Mode.Live || _session == null) return null;
            if (_session.IsMigrating) return null;
            if (_session.State == LockstepSession.SessionState.Running && _sim != null) return null;
            if (_session.IsHost)
            {
                // Without lobby hosting, the host is waiting on a direct port. With it, the join
                // code is shown once it is listed, along with the connected-player count.
                if (!_lobbyHosting) return "Hosting on port " + _port + ": waiting for players...";
                return "Hosting online\njoin code " + (_lobbyCode ?? "(listing...)")
                    + "\n" + _session.ConnectedHumans + " of " + _humans + " players in, waiting...";
            }
            if (Spectating)
                return "Watching " + (_lobbyCode != null ? "match " + _lobbyCode : _address + ":" + _port) + ": waiting for the host's game (shown about 10 s behind)..."
                    + (_session.SnapshotChunksTotal > 0 ? $"\nreceiving {_session.SnapshotChunksReceived}/{_session.SnapshotChunksTotal}" : "");
            if (_rejoin != null)
                return $"Rejoining {(_lobbyCode != null ? "match " + _lobbyCode : _address + ":" + _port)} as player {_rejoin.Seat + 1}..."
                    + (_session.SnapshotChunksTotal > 0 ? $"\nreceiving the game {_session.SnapshotChunksReceived}/{_session.SnapshotChunksTotal}" : "");
            if (_lobbyCode == null) return "Connecting to " + _address + ":" + _port + "...";
            return "Connected to match " + _lobbyCode + ": waiting for the host to start...";
        }

        void UpdateLog()
        {
            // _log, _logTimes and _logDebug are parallel lists indexed by i. Visible entries are
            // packed into the first "shown" labels of _logBox, which are reused from one update to
            // the next.
            int shown = 0;
            for (int i = 0; i < _log.Count; i++)
            {
                float age = Time.unscaledTime - _logTimes[i];
                // During a match a line disappears 20 s after it was logged; with no simulation
                // running, every line stays visible. Debug lines appear only while the AI overlay
                // is on.
                bool visible = ((age < 20f || _sim == null) && (!_logDebug[i] || _aiOverlay));
                // A new label is created only when the visible lines outnumber the existing
                // children, so the label pool grows but never shrinks.
                if (shown >= _logBox.childCount) Ui.Ignore(Ui.Text("", "log__line", _logBox));
                var line = (Label)_logBox[shown];
                if (visible)
                {
                    Ui.Set(line, _log[i]);
                    Ui.Show(line, true);
                    // Opacity fades over the last 4 of the 20 seconds. At age 18 it is 0.5, and at
                    // age 10 it is clamped to 1.
                    line.style.opacity = _sim == null ? 1f : Mathf.Clamp01((20f - age) / 4f);
                    shown++;
                }
            }
            // Leftover labels from earlier, longer logs are hidden rather than removed.
            for (int i = shown; i < _logBox.childCount; i++) Ui.Show(_logBox[i], false);
        }

    }
}
