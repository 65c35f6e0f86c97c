/*
 * Builds the menu pages, the replay list, the online lobby section, the loading screen and the
 * end-of-match results for MatchRunner, and reloads the scene to leave a match. BuildMenuPage
 * fills _menuPage for the current _page and nulls the lobby container and both signature fields.
 * The per-frame updaters (UpdateLobbySection, UpdateLoading and its seats, UpdateResults) each
 * build a signature string from what they would show, and clear and rebuild their part only when
 * it differs from the stored one. LeaveMatch and WatchThisReplay call Finish and reload the scene.
 * s_openReplay is a static, so it outlives that reload, and ResetStatics clears it at play start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using WarOfTimes.AI;
using WarOfTimes.Net;
using WarOfTimes.Net.Lobby;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Presentation.UI;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Combat;

namespace WarOfTimes.Presentation.Match
{
    public sealed partial class MatchRunner : MonoBehaviour
    {
        // =====================================================================
        //  Main menu
        // =====================================================================

        private void BuildMenuPage()
        {
            // Records which page was built. Nulling _lobbySig and _optionsSig means the next
            // signature check cannot match, since a null never equals a computed string, so each
            // new container is filled on its first update.
            _builtPage = _page;
            _menuPage.Clear();
            _menuOptions = null;
            _menuLobby = null;
            _optionsSig = null;
            _lobbySig = null;

            var page = _menuPage;
            switch (_page)
            {
                case MenuPage.Skirmish:
                    Ui.Text("Single player", "panel-title", page);
                    Ui.Text("You against the AI on a new map.", "panel-sub", page);
                    // An empty container kept in _menuOptions. This method adds nothing to it.
                    _menuOptions = Ui.El(parent: page);
                    Ui.El("menu-panel__rule", page);
                    Ui.Btn("Start", StartSinglePlayer, "btn--big btn--lit", page);
                    break;

                case MenuPage.Online:
                // Online and Direct share one panel with two tabs. The tab callbacks only assign
                // _page and build nothing themselves.
                case MenuPage.Direct:
                {
                    Ui.Text("Multiplayer", "panel-title", page);
                    var tabs = Ui.El("tabs", page);
                    // The Online tab passes the "tab--on" class with a true condition only while
                    // _page is Online; the Direct tab below does the same for Direct.
                    Ui.Lit(Ui.Btn("Online lobby", () => _page = MenuPage.Online, "tab", tabs),
                        _page == MenuPage.Online, "tab--on");
                    Ui.Lit(Ui.Btn("Direct connect (LAN)", () => _page = MenuPage.Direct, "tab", tabs),
                        _page == MenuPage.Direct, "tab--on");
                    _menuOptions = Ui.El(parent: page);
                    Ui.El("menu-panel__rule", page);
                    if (_page == MenuPage.Online)
                    {
                        BuildOnlineFields(page);
                        _menuLobby = Ui.El(parent: page);
                        // CreateLobby is not called while _lobbyJoining is set, so rebuilding this
                        // tab in the middle of a join does not call it again.
                        if (!_lobbyJoining) CreateLobby();
                    }
                    else
                    {
                        Ui.Text("On your network, or to a host whose port is forwarded.", "panel-sub", page);
                        var host = Ui.El("row", page);
                        Ui.Btn($"Host on port {_port}", StartHost, "grow btn--lit", host);
                        var join = Ui.El("row", page);
                        Ui.Text("Address", "label-col", join);
                        // Each edit is written back to _address, so the field and the stored
                        // address stay in step between rebuilds.
                        Ui.Field(_address, -1, "grow", join).RegisterValueChangedCallback(e => _address = e.newValue);
                        Ui.Btn("Join", StartJoin, parent: join).style.width = 80f;
                        Ui.Btn("Watch", StartWatch, parent: join).style.width = 80f;
                    }
                    break;
                }

                case MenuPage.Settings:
                    // The Settings page's contents come entirely from _settings.OpenIn.
                    _settings.OpenIn(page);
                    break;

                case MenuPage.Replays:
                    Ui.Text("Replays", "panel-title", page);
                    Ui.Text("Every match you play is saved here; watch one from the start, at any speed.", "panel-sub", page);
                    BuildReplayList(page);
                    break;
            }
        }

        /// <summary>Every replay in the folder, newest first; opening one plays it straight away.</summary>
        private void BuildReplayList(VisualElement page)
        {
            var files = new List<FileInfo>();
            // A missing folder is not an error and ends in the "No replays yet" message. Any
            // exception from listing the folder shows its message in place of the list and stops.
            try
            {
                if (Directory.Exists(ReplayFolder))
                    foreach (var p in Directory.GetFiles(ReplayFolder, "*.wotreplay"))
                        files.Add(new FileInfo(p));
            }
            catch (Exception ex)
            {
                Ui.Text($"Can't read the replay folder: {ex.Message}", "bad", page);
                return;
            }
            // Comparing b to a reverses the usual order, so a file written at 12:00 sorts before
            // one written at 11:00, giving newest first.
            files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            if (files.Count == 0) { Ui.Text("No replays yet: play a match first.", "muted", page); return; }

            var list = new ScrollView(ScrollViewMode.Vertical);
            list.AddToClassList("replay-list");
            page.Add(list);
            // The newest first; past a few dozen the rest open from 'Open folder'.
            for (int i = 0; i < files.Count && i < 30; i++)
            {
                var fi = files[i];
                // A loop-local copy, so each row's Watch callback starts its own file.
                string path = fi.FullName;
                var row = Ui.El("row inset lobby-row", list);
                var text = Ui.El("grow", row);
                Ui.Text(fi.LastWriteTime.ToString("ddd d MMM yyyy, HH:mm"), "bold", text);
                // Integer division rounds down: a 1,500-byte file shows "1 KB" and anything under
                // 1,024 bytes shows "0 KB".
                Ui.Text($"{Path.GetFileNameWithoutExtension(fi.Name)}  ·  {fi.Length / 1024} KB", "muted", text);
                // Only the newest replay's button gets the "btn--lit" class.
                Ui.Btn("Watch", () => StartReplay(path), i == 0 ? "btn--lit" : null, row).style.width = 80f;
            }

            var bottom = Ui.El("row", page);
            Ui.El("grow", bottom);
            Ui.Btn("Open folder", () => Application.OpenURL("file:///" + ReplayFolder.Replace('\\', '/')),
                parent: bottom);
        }

        /// <summary>The online tab: name a match and host it, or paste a code to join one, or browse the lobby.</summary>
        private void BuildOnlineFields(VisualElement page)
        {
            var name = Ui.El("row", page);
            Ui.Text("Match name", "label-col", name);
            Ui.Field(_matchName, 32, "grow", name).RegisterValueChangedCallback(e => _matchName = e.newValue);

            // The element names set here ("host-online", "join-code", "watch-code", "find") are
            // what UpdateLobbySection looks up to enable, disable and relabel these buttons.
            var host = Ui.Btn("Host online: get a join code", StartHostOnline, "btn--lit", page);
            host.name = "host-online";

            var join = Ui.El("row", page);
            Ui.Text("Join code", "label-col", join);
            var code = Ui.Field(_joinCode, 9, "grow", join);
            code.RegisterValueChangedCallback(e =>
            {
                // Codes are case-insensitive: fold them to upper case as they are typed.
                string u = e.newValue.ToUpperInvariant();
                if (u != e.newValue) code.SetValueWithoutNotify(u);
                _joinCode = u;
            });
            var joinBtn = Ui.Btn("Join", () =>
            {
                // A code that is empty or only spaces does nothing. Join clears _rejoin before
                // joining; Watch leaves it as it is.
                if (_joinCode.Trim().Length > 0) { _rejoin = null; StartJoinCode(_joinCode, watch: false); }
            }, parent: join);
            joinBtn.name = "join-code";
            var watchBtn = Ui.Btn("Watch", () =>
            {
                if (_joinCode.Trim().Length > 0) StartJoinCode(_joinCode, watch: true);
            }, parent: join);
            watchBtn.name = "watch-code";

            var list = Ui.Btn("Find matches", RefreshLobbyList, parent: page);
            list.name = "find";
        }

        /// <summary>
        /// The lobby refused the version handshake, or this client is older than
        /// the lobby supports: say so plainly rather than leaving a dead button.
        /// Single player and direct connect don't touch the lobby, so they stay.
        /// </summary>
        private void VersionNotice(VisualElement parent)
        {
            // An update is needed when there is no lobby client or its protocol lies outside 0 to
            // 3. For example, 4 gives "Update needed" and 2 gives "Lobby out of date".
            bool updateNeeded = _lobby == null
                || _lobby.ServerProtocol < 0
                || _lobby.ServerProtocol > 3;
            var note = Ui.El("notice", parent);
            Ui.Text(updateNeeded ? "Update needed" : "Lobby out of date", "notice__title", note);
            // Only called when _versionMismatch is non-null (the refused case in
            // UpdateLobbySection). A leading "different game version: " is cut off with an ordinal
            // match, and the first remaining letter is capitalised. An empty remainder is left
            // empty.
            var detail = _versionMismatch;
            if (detail.StartsWith("different game version: ", StringComparison.Ordinal))
                detail = detail.Substring("different game version: ".Length);
            if (detail.Length > 0)
                detail = char.ToUpperInvariant(detail[0]) + detail.Substring(1);
            Ui.Text(detail, parent: note);
            Ui.Text(updateNeeded
                    ? "Close the game and start it again from the War of Times launcher: it installs the update first."
                    : "Single player and Direct connect still work.",
                "muted", note);
        }

        /// <summary>A row of toggle buttons for a small enum or value list.</summary>
        private static void Choices<T>(VisualElement parent, T[] values, T current, Action<T> pick,
                                        Func<T, string> name = null)
        {
            // One button per value. The button whose value equals current under the default
            // equality comparer gets "btn--lit", and clicking any button passes its value to pick.
            foreach (var value in values)
            {
                var v = value;
                Ui.Lit(Ui.Btn(name != null ? name(value) : value.ToString(), () => pick(v), parent: parent),
                    EqualityComparer<T>.Default.Equals(value, current), "btn--lit");
            }
        }

        /// <summary>The online tab's status, disabled buttons, and match list. Called every frame for the
        /// online tab because the lobby reports back asynchronously, but we won't touch the page unless
        /// the message or the list has actually changed: nothing about it is animated.</summary>
        private void UpdateLobbySection()
        {
            // A join in progress or a refused handshake disables host, join and watch. Find stays
            // usable when refused, relabelled "Check again", and is disabled only while joining.
            bool refused = _versionMismatch != null;
            foreach (var id in new[] { "host-online", "join-code", "watch-code" })
                _menuPage.Q<Button>(id)?.SetEnabled(!_lobbyJoining && !refused);
            var find = _menuPage.Q<Button>("find");
            if (find != null)
            {
                find.SetEnabled(!_lobbyJoining);
                find.text = refused ? "Check again" : "Find matches";
            }
            var host = _menuPage.Q<Button>("host-online");
            // The host label is refreshed every call with the current _players and _humans counts,
            // outside the signature check.
            if (host != null) host.text = $"Host online ({_players} players, {_humans} humans): get a join code";

            string status = null;
            // While joining, the status names the join phase and adds the relay note only in the
            // Punching phase. Otherwise "Contacting the lobby..." shows only before any list has
            // arrived and while the client is connecting.
            if (_lobbyJoining && _lobby != null)
                status = $"Joining: {_lobby.Phase}{(_lobby.Phase == LobbyClient.JoinPhase.Punching ? " (direct connection; the relay after 5 s)" : "")}...";
            else if (_lobby != null && _lobbyList == null && _lobby.State == LobbyClient.Status.Connecting)
                status = "Contacting the lobby...";

            // Compare what's on screen, and rebuild only when it differs.
            string serverVersion = _lobby?.ServerGameVersion;
            // The signature joins status, join flag, mismatch text, server version and each listed
            // match's code, name, joined humans, open flag and spectator fields. When every part
            // is unchanged, the method returns before touching the page.
            var sig = new StringBuilder(status ?? "").Append('|').Append(_lobbyJoining).Append('|')
                .Append(_versionMismatch).Append('|').Append(serverVersion).Append('|');
            if (_lobbyList != null)
                foreach (var m in _lobbyList)
                    sig.Append(m.Code).Append(m.Listing.Name).Append(m.HumansJoined).Append(m.Open)
                        .Append(m.Spectators).Append(m.CanSpectate).Append(';');
            else sig.Append("none");
            string newSig = sig.ToString();
            if (newSig == _lobbySig) return;
            _lobbySig = newSig;

            // Relies on _menuLobby, which BuildMenuPage creates only on the Online tab.
            _menuLobby.Clear();
            if (status != null) Ui.Text(status, "accent", _menuLobby);
            // A refused handshake shows the version notice instead of any list or version line.
            if (refused) { VersionNotice(_menuLobby); return; }
            // The version line appears only when the lobby reports a non-empty version that
            // differs from Application.version.
            if (!string.IsNullOrEmpty(serverVersion) && serverVersion != Application.version)
                Ui.Text($"The lobby runs War of Times {serverVersion}; this game is {Application.version}.",
                    "muted", _menuLobby);
            if (_lobbyList == null) return;
            if (_lobbyList.Count == 0)
            {
                Ui.Text("No open or watchable matches for this version right now.", "muted", _menuLobby);
                return;
            }
            var rows = new ScrollView(ScrollViewMode.Vertical);
            rows.AddToClassList("lobby-list");
            _menuLobby.Add(rows);
            foreach (var m in _lobbyList)
            {
                var row = Ui.El("row inset lobby-row", rows);
                var text = Ui.El(parent: Ui.El("grow", row));
                Ui.Text(m.Listing.Name ?? "", "bold", text);
                Ui.Text($"code {m.Code}  ·  {m.Listing.Size}  ·  {m.HumansJoined}/{m.Listing.HumansWanted} players in  ·  {m.Listing.Players} seats{(m.Open ? "" : $"  ·  running, {m.Spectators} watching")}",
                    "muted", text);
                // A running match can be watched only if it allows spectators. Open gives "Join",
                // running and watchable gives "Watch", anything else gives a disabled "Started".
                bool watch = !m.Open && m.CanSpectate;
                string code = m.Code;
                var btn = Ui.Btn(m.Open ? "Join" : watch ? "Watch" : "Started", () =>
                {
                    _rejoin = null;   // a code join must not inherit a leftover reconnect identity
                    // The chosen row's code becomes _joinCode as well, so the stored code matches
                    // the join that was started.
                    _joinCode = code;
                    StartJoinCode(code, watch);
                }, m.Open ? "btn--lit" : null, row);
                btn.style.width = 80f;
                // Besides the "Started" case, every row's button is also disabled while a join is
                // in progress.
                btn.SetEnabled((m.Open || watch) && !_lobbyJoining);
            }
        }

        // =====================================================================
        //  Loading screen
        // =====================================================================

        /// <summary>
        /// The menu backdrop held over the match until it has settled, so the
        /// match scene's first frames never reach the screen. Covers the scene
        /// load, hosting or joining, and the first draw. It clears on its own once
        /// building is over - or if the match never gets there, which is what
        /// Back to menu is for.
        /// </summary>
        private void BuildLoading(VisualElement layer)
        {
            // Built hidden (see the last line of this method). UpdateLoading decides each frame
            // whether it shows and how opaque it is.
            _loading = Ui.El("menu-back loading menu-theme", layer);
            Ui.Ignore(Ui.El("menu-back__vignette", _loading));

            var col = Ui.El("loading__col", _loading);
            Ui.Text("War of",  "menu-side__pre", col);
            Ui.Text("Times",   "menu-side__title", col);
            Ui.El("menu-side__rule loading__rule", col);
            _loadingMap = Ui.Text("", "loading__map", col);
            _loadingSeats = Ui.El("loading__seats", col);
            _loadingStatus = Ui.Text("", "loading__status", col);
            // LeaveMatch reloads the scene. UpdateLoading shows this button only while still
            // waiting and not yet ready.
            _loadingCancel = Ui.Btn("Back to menu", LeaveMatch, null, col);
            _loadingCancel.AddToClassList("loading__cancel");
            var tip = Ui.El("loading__tip", _loading);
            Ui.Text("Tip", "small-heading", tip);
            _loadingTip = Ui.Text("", "loading__tip-text", tip);
            Ui.Show(_loading, false);
        }

        /// <summary>
        /// True while the loading screen still has a frame to show after the loop
        /// first reaches a ready state: the one Update that built the sim is also
        /// the one that hides the panels, so without this the player would see a
        /// single frame of the empty menu between the backdrop and the camera.
        /// </summary>
        private bool HoldForLoadingScreen()
        {
            // The post-increment counts every call: the first two calls (counter 0 and 1) return
            // true and every later one returns false.
            return _loadingFrames++ < 2;
        }

        private void UpdateLoading()
        {
            // Once the wait is over the backdrop gives way over a short dissolve, not a cut.
            bool waiting = _mode == Mode.Live && _sim == null;
            // _loadedAt stays -1 while waiting and is stamped once, on the first call that is no
            // longer waiting. Outside Live mode nothing waits, so it is stamped on the first call.
            if (waiting) _loadedAt = -1f;
            else if (_loadedAt < 0f) _loadedAt = Time.unscaledTime;
            // 1 while waiting, then fading from 1 to 0 once we have the world.
            float fade = _loadedAt < 0f ? 1f : 1f - (Time.unscaledTime - _loadedAt) / LoadingFadeSeconds;
            // Menu mode never shows the loading screen, whatever the fade.
            bool showing = _mode != Mode.Menu && (waiting || fade > 0f);
            Ui.Show(_loading, showing);
            if (!showing) return;
            _loading.style.opacity = Mathf.Clamp01(fade);
            // While waiting the backdrop takes pointer input so nothing beneath it can be clicked.
            // During the dissolve, clicks pass through.
            _loading.pickingMode = waiting ? PickingMode.Position : PickingMode.Ignore;

            // The tip is picked once, while _tip is negative. The uint cast keeps the index
            // non-negative even when TickCount has wrapped below zero.
            if (_tip < 0)
                _tip = (int)((uint)Environment.TickCount % (uint)Tips.Length);
            string tipText = Tips[_tip];
            foreach (var name in TipKeys)
            {
                // Each TipKeys entry must be a GameAction name, or Enum.Parse throws. Its "{Name}"
                // placeholder in the tip is replaced by K's result for that action.
                var act = (GameAction)Enum.Parse(typeof(GameAction), name);
                tipText = tipText.Replace("{" + name + "}", K(act));
            }
            Ui.Set(_loadingTip, tipText);

            // The sim's settings once it exists, else the session's. With neither, the map line is
            // empty.
            var settings = _sim != null ? _sim.Settings : _session?.Settings;
            Ui.Set(_loadingMap, settings == null ? ""
                : $"{settings.Map.Size} map  ·  {settings.Map.Players} players  ·  fog {settings.Fog}  ·  seed {settings.Map.Seed}");

            UpdateLoadingSeats(settings);

            string waitingFor = WaitingText();
            // A rejoiner's sim is still null until its state arrives, and so is a
            // watcher's until the first turn does; either way the fight is there.
            bool skipped = _rejoin != null || Spectating;
            bool ready = _mode != Mode.Live || _sim != null
                || (_session != null && _session.State == LockstepSession.SessionState.Running
                    && (!skipped || _session.Simulation != null));
            // Before ready, the text from WaitingText shows, or nothing if it is null. After that
            // it reads "Building the world...".
            Ui.Set(_loadingStatus, !ready ? waitingFor ?? "" : "Building the world...");
            // Back to menu shows only while waiting in Live mode and before ready.
            Ui.Show(_loadingCancel, waiting && !ready);
        }

        /// <summary>The players and who they are, until the world is built and the header does it.</summary>
        private void UpdateLoadingSeats(MatchSettings settings)
        {
            int local = LocalPlayer;
            // Seats are rebuilt only when the player count, the local seat or the AI difficulty
            // list changes. Null settings give an empty signature and an empty seat list.
            string sig = settings == null ? ""
                : settings.Map.Players + "|" + local + "|" + string.Join(",", settings.AiDifficulty ?? new sbyte[0]);
            if (sig == _loadingSeatSig) return;
            _loadingSeatSig = sig;

            _loadingSeats.Clear();
            if (settings == null) return;
            for (int p = 0; p < settings.Map.Players; p++)
            {
                var row = Ui.El("loading__seat", _loadingSeats);
                Ui.El("loading__swatch", row).style.backgroundColor = TeamColours.For(p);
                var profile = AIProfile.ForSeat(settings, p);
                // The local seat reads "You". A seat with an AI profile shows its difficulty and
                // personality, and any other seat reads "Player".
                string who = p == local ? "You"
                    : profile != null ? $"{profile.Difficulty} AI, {profile.Personality}" : "Player";
                var label = Ui.Text($"P{p + 1}   {who}", p == local ? "bold" : null, row);
                // Names are drawn in the team colour moved 45% toward white.
                label.style.color = Color.Lerp(TeamColours.For(p), Color.white, 0.45f);
            }
        }
        // =====================================================================
        //  End of match
        // =====================================================================

        private void UpdateResults()
        {
            bool showResults = false;
            MatchResult result = null;
            int localId = LocalPlayer;
            // Results show while a sim exists and the panel has not been closed, once the match is
            // over or the local player is defeated. A spectator (localId below 0) sees them only
            // when the match is over.
            if (_sim != null && !_resultsClosed)
            {
                bool finished = _sim.Outcome.IsOver;
                bool beaten = localId >= 0 && _sim.Player(localId).Defeated;
                showResults = finished || beaten;
                if (showResults) result = _sim.Outcome.Result();
            }
            Ui.Show(_results, showResults);
            // Clearing _resultsSig while hidden makes the panel rebuild in full the next time it
            // shows.
            if (!showResults) { _resultsSig = null; return; }

            // The results depend on nothing that changes after the match ends, so
            // they are rebuilt only when their signature changes.
            bool over = _sim.Outcome.IsOver;
            // The signature covers the over flag, the winner and each player's figures, defeat,
            // era and civ pick.
            var sigBuilder = new System.Text.StringBuilder().Append(over).Append(result.Winner).Append('|');
            foreach (var pr in result.Players)
                sigBuilder.Append(pr.UnitsKilled).Append(',').Append(pr.UnitsLost).Append(',')
                    .Append(pr.BuildingsDestroyed).Append(',').Append(pr.ResourcesGathered)
                    .Append(pr.Defeated).Append(_sim.EraOf(pr.Player)).Append(_sim.HasPickedCiv(pr.Player)).Append(';');
            string sig = sigBuilder.ToString();
            if (sig == _resultsSig) return;
            _resultsSig = sig;

            _results.Clear();
            bool iWon = over && result.Winner == localId;
            // Winning gives "Victory". A spectator sees "Player N wins", or "Draw" when Winner is
            // below 0: Winner 2 gives "Player 3 wins". A player who lost, or is beaten while the
            // match still runs, sees "Defeat".
            string banner = over ? (iWon ? "Victory" : localId < 0 ? (result.Winner >= 0 ? $"Player {result.Winner + 1} wins" : "Draw") : "Defeat") : "Defeat";
            var bannerPanel = Ui.El("results__banner", _results);
            Ui.Text(banner, "results__title" + (iWon ? " results__title--won" : ""), bannerPanel);
            Ui.El("results__rule", bannerPanel);
            // The "Player N wins" lead appears only for a local player who lost to an actual
            // winner.
            string lead = over && !iWon && localId >= 0 && result.Winner >= 0 ? $"Player {result.Winner + 1} wins  ·  " : "";
            Ui.Text($"{lead}{FormatTime(_sim.Turn)} played  ·  {_sim.Settings.Map.Size} map, seed {_sim.Settings.Map.Seed}",
                "results__sub", bannerPanel);

            var table = Ui.Slab("results", _results);

            // Nine columns: name, civ and era are words, and the last six are the figures from
            // Numbers, in the same order.
            string[] columns = { "Player", "Civ", "Era", "Killed", "Lost", "Razed",
                "Bldg lost", "Captured", "Gathered" };
            var headerRow = Ui.El("results__row", table);
            for (int c = 0; c < columns.Length; c++)
                Ui.Text(columns[c], (c == 0 ? "results__cell results__cell--name"
                    : c < 3 ? "results__cell results__cell--word" : "results__cell") + " small-heading",
                    headerRow);

            // Per figure column, the best and worst value across all players. Columns 1 and 3
            // (units lost, buildings lost) count lower as better, so they start from the opposite
            // extremes.
            var bestRow = new int[6];
            var worstRow = new int[6];
            for (int c = 0; c < 6; c++)
            {
                // "Best" means lowest for units and buildings lost, highest otherwise.
                bestRow[c] = (c == 1 || c == 3) ? int.MaxValue : int.MinValue;
                worstRow[c] = (c == 1 || c == 3) ? int.MinValue : int.MaxValue;
            }
            foreach (var pr in result.Players)
            {
                var v = Numbers(pr);
                for (int c = 0; c < 6; c++)
                {
                    bool lower = c == 1 || c == 3;
                    bestRow[c] = lower ? System.Math.Min(bestRow[c], v[c]) : System.Math.Max(bestRow[c], v[c]);
                    worstRow[c] = lower ? System.Math.Max(worstRow[c], v[c]) : System.Math.Min(worstRow[c], v[c]);
                }
            }
            // When best equals worst the column has no standout: if every player killed 4 units,
            // best and worst are both 4, and -int.MaxValue replaces best so no count of 4 gets
            // highlighted.
            for (int c = 0; c < 6; c++)
                if (bestRow[c] == worstRow[c]) bestRow[c] = -int.MaxValue;   // nothing to single out

            foreach (var pr in result.Players)
            {
                var row = Ui.El("results__row inset", table);
                if (pr.Player == result.Winner && over) row.AddToClassList("results__row--won");
                var name = Ui.El("results__cell results__cell--name row", row);
                Ui.El("loading__swatch", name).style.backgroundColor = TeamColours.For(pr.Player);
                var column = Ui.El(parent: name);
                var who = Ui.Text($"P{pr.Player + 1}{(pr.Player == localId ? " (you)" : "")}", "bold", column);
                who.style.color = Color.Lerp(TeamColours.For(pr.Player), Color.white, 0.35f);
                Ui.Text(pr.Player == result.Winner && over ? "winner"
                    : pr.Defeated ? (pr.DefeatedBy >= 0 ? $"beaten by P{pr.DefeatedBy + 1}" : "defeated")
                    : "standing", "muted results__state", column);

                var numbers = Numbers(pr);
                // The civ name shows only once that player has picked one, else "-". The era name
                // is looked up by EraOf's index.
                Ui.Text(_sim.HasPickedCiv(pr.Player) ? _sim.CivOf(pr.Player).Name : "-",
                    "results__cell results__cell--word", row);
                Ui.Text(_sim.Data.Eras[_sim.EraOf(pr.Player)].Name, "results__cell results__cell--word", row);
                for (int c = 0; c < numbers.Length; c++)
                {
                    var cell = Ui.Text(numbers[c].ToString(), "results__cell", row);
                    // A cell is highlighted only when it equals its column's best and there is
                    // more than one player.
                    if (numbers[c] == bestRow[c] && result.Players.Length > 1)
                        cell.AddToClassList("results__best");
                }
            }

            var buttons = Ui.El("row results__buttons", _results);
            // Live mode offers Keep watching, plus the replay button once the recording has at
            // least one turn. Replay mode offers Keep watching. Main menu is always there. Keep
            // watching sets _resultsClosed, which the check at the top of this method then reads
            // to hide the panel.
            if (_mode == Mode.Live)
                Ui.Btn("Keep watching", () => _resultsClosed = true, parent: buttons).style.width = 180f;
            if (_mode == Mode.Live && _recording != null && _recording.TurnCount > 0)
                Ui.Btn("Watch the replay", WatchThisReplay, parent: buttons).style.width = 180f;
            if (_mode == Mode.Replay)
                Ui.Btn("Keep watching", () => _resultsClosed = true, parent: buttons).style.width = 180f;
            Ui.Btn("Main menu", LeaveMatch, "btn--lit", buttons).style.width = 180f;
        }

        /// <summary>A player's figures, in the order the results table's number columns run.</summary>
        private static int[] Numbers(PlayerResult pr)
        {
            // Indexes 1 (units lost) and 3 (buildings lost) are the two columns UpdateResults
            // treats as lower-is-better.
            return new[] { pr.UnitsKilled, pr.UnitsLost, pr.BuildingsDestroyed,
                pr.BuildingsLost, pr.BuildingsCaptured, pr.ResourcesGathered };
        }

        // =====================================================================
        //  Scene plumbing
        // =====================================================================

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration when play starts, so a queued replay or the
            // used-arguments flag does not carry over from an earlier play session.
            s_openReplay = null;
            s_argumentsUsed = false;
        }

        /// <summary>Ends the match and reloads this scene, which starts at the menu.</summary>
        private void LeaveMatch()
        {
            Finish();
            var scene = gameObject.scene;
            // A scene outside the build list has a negative build index and is reloaded through
            // the active scene's name instead.
            SceneManager.LoadScene(scene.buildIndex >= 0 ? scene.name : SceneManager.GetActiveScene().name);
        }

        /// <summary>Ends the match and reloads this scene with the saved replay queued to open.</summary>
        private void WatchThisReplay()
        {
            Finish();
            // Read after Finish has run. As a static it survives the reload for the new scene to
            // find.
            s_openReplay = _savedReplay;
            var scene = gameObject.scene;
            SceneManager.LoadScene(scene.buildIndex >= 0 ? scene.name : SceneManager.GetActiveScene().name);
        }

        public static event Action<string> TrailerReady;

        public static event Action<string> TrailerFinished;
    }
}
