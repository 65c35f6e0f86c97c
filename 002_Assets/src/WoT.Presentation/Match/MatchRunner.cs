/*
 * Runs the match-level housekeeping of the runner: reacting to a host change or a replaced
 * simulation, advancing and drawing turns, driving the scripted test bot, saving replays, results
 * and rejoin info, and reading command-line flags. Turns advance through RunTurn, which feeds the
 * event feed, the unit interpolator and the fog view. Render reads the same _sim every frame and
 * blends between turns using _clock / TurnSeconds. Whenever a new GameSimulation replaces the old
 * one, the unit view, fog, AI, alerts and feed are re-pointed or reset so none of them keeps
 * reading the old state. Finish runs at most once and writes the result before the replay, then
 * leaves the session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using WarOfTimes.AI;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Net;
using WarOfTimes.Net.Lobby;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;
using FogMode = WarOfTimes.Sim.Vision.FogMode;

namespace WarOfTimes.Presentation.Match
{
    /// <summary>
    /// Hosts one match: runs the lockstep session, draws each turn, hands input to the UI, and
    /// records a replay.
    /// </summary>
    public sealed partial class MatchRunner : MonoBehaviour
    {
        /// <summary>
        /// Called when the session moves hosting to another seat. A non-host only logs the change.
        /// The new host adopts every seat the session reports as AI that has no local AIPlayer yet,
        /// so those seats keep issuing orders.
        /// </summary>
        private void OnHostMigrated(int seat, int turn)
        {
            _hostMigrations++;
            // The stall counter restarts, so time spent waiting on the old host is not counted
            // against the new one.
            _stalledFor = 0;
            if (!_session.IsHost)
            {
                Note($"P{seat + 1} hosts the match now (from turn {turn})", false);
                return;
            }
            Note($"you host the match now (from turn {turn}): AI seats and dropped players run here", false);
            if (_sim == null || _ai == null) return;
            for (int seat2 = 0; seat2 < _ai.Length; seat2++)
            {
                // Seats that already have an AIPlayer are left alone, so their existing state is
                // kept instead of being rebuilt.
                if (seat2 == LocalPlayer || _ai[seat2] != null) continue;
                if (_session.SeatStatus(seat2) != LockstepSession.SeatKind.AI) continue;
                // A seat with no profile in the match settings falls back to Normal difficulty
                // with the Balanced personality.
                AIProfile profile = AIProfile.ForSeat(_sim.Settings, seat2) ??
                                    AIProfile.For(AIDifficulty.Normal, AIPersonality.Balanced);
                _ai[seat2] = new AIPlayer(new PlayerView(_sim, seat2), profile, _sim.Settings.Map.Seed,
                                          AIMode.Full);
                Note($"P{seat2 + 1}: {AiName(profile)} (now run here)", true);
            }
            // force bypasses the _rejoinSaved flag, so the rejoin file is written again now that
            // this copy hosts.
            SaveRejoinInfo(true);
        }

        /// <summary>
        /// Replaces the running game with another simulation. The unit view gets the new Sim before
        /// Capture, and the fog is snapped rather than blended from the old vision. Unlike
        /// OnSnapshotRestored, it clears _awaitingNewSim and drops the recording.
        /// </summary>
        private void SwapSimulation(GameSimulation restored, string why)
        {
            _awaitingNewSim = false;
            _sim = restored;
            _units.Sim = restored;
            _units.Capture(restored.Units);
            if (LocalPlayer >= 0) _fogView.UpdateTarget(restored.Vision, LocalPlayer, snap: true);
            CreateAi(true);
            _alerts.Rebase();
            _feed.Clear();
            // With no recording, SaveReplay writes nothing and WriteResult reports zero commands
            // recorded, because the recorded turns belong to the previous game.
            _recording = null;
            Note($"{why}: running its game from turn {restored.Turn}");
        }

        /// <summary>
        /// Adopts the host's state after a desync. It keeps the recording, unlike SwapSimulation,
        /// and counts the repair; WriteResult reports that count as "recoveries" and _repairedAt
        /// stamps when it happened.
        /// </summary>
        private void OnSnapshotRestored(GameSimulation restored)
        {
            _sim = restored;
            _units.Sim = restored;
            _units.Capture(restored.Units);
            if (LocalPlayer >= 0) _fogView.UpdateTarget(restored.Vision, LocalPlayer, snap: true);
            CreateAi(true);
            _alerts.Rebase();
            _feed.Clear();
            _repairedAt = Time.unscaledTime;
            _repairs++;
            Note($"desync repaired: running the host's state from turn {restored.Turn} " +
                 "(this copy's replay won't reproduce past it)");
        }

        /// <summary>
        /// Test hook: shifts unit 0 by (1, 0) without issuing any command, so this copy's state
        /// diverges from the others and the desync handling can be exercised.
        /// </summary>
        private void BreakLocalState()
        {
            _sim.Units.Position[0] += FixVec2.FromInts(1, 0);
            Note($"test: broke this copy's state at turn {_sim.Turn}", true);
        }

        private static string DesyncFolder => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "War of Times", "Desyncs");

        /// <summary>
        /// Reads the per-frame match keys. The AI overlay and jump-to-alert work for everyone, but
        /// pause and speed changes apply only on the host while the session is Running.
        /// </summary>
        private void MatchKeys()
        {
            if (KeyBindings.Pressed(GameAction.AiOverlay))
                _aiOverlay = !_aiOverlay;

            // The camera moves to the latest alert that Latest accepts with 60f as its argument,
            // keeping its current distance and yaw.
            if (KeyBindings.Pressed(GameAction.JumpToAlert) && _alerts.Latest(60f, out var latest))
                _rig.SnapTo(latest.At, _rig.Distance, _rig.Yaw);

            if (_session == null || !_session.IsHost || _session.State != LockstepSession.SessionState.Running) return;
            if (KeyBindings.Pressed(GameAction.Pause)) _session.SetPaused(!_session.IsPaused);
            bool slower = KeyBindings.Pressed(GameAction.SpeedDown);
            bool faster = KeyBindings.Pressed(GameAction.SpeedUp);
            // Each press doubles or halves the requested speed before ClampSpeed bounds it; for
            // example, 100 becomes 200 or 50. If both keys are pressed in one frame, faster wins.
            if (slower || faster)
            {
                int current = _session.RequestedSpeedPercent;
                _session.SetSpeed(ClampSpeed(faster ? current * 2 : current / 2));
            }
        }

        /// <summary>The one place a turn of simulation actually runs, for live, catch-up, and replay.</summary>
        private void RunTurn(TurnBundle bundle)
        {
            _sim.RunTurn(bundle);
            // The feed is skipped while seeking (_seekTo >= 0) or catching up, so turns replayed
            // in bulk don't flood it. Units and fog are still updated on every turn.
            if (_seekTo < 0 && (_session == null || !_session.IsCatchingUp))
                _feed.Capture(_sim, LocalPlayer, TurnSeconds, _world.GroundHeight);
            _units.Capture(_sim.Units);
            if (LocalPlayer >= 0)
                _fogView.UpdateTarget(_sim.Vision, LocalPlayer, snap: false);
        }

        /// <summary>
        /// Reports whether the props need a building-aware refresh. A different simulation object
        /// always counts as a change. Otherwise each event turn is checked once: _propsTurn is
        /// updated before scanning, so a second call in the same turn returns false even if the
        /// first one returned true.
        /// </summary>
        private bool BuildingsChanged()
        {
            if (!ReferenceEquals(_propsSim, _sim))
            {
                _propsSim = _sim;
                _propsTurn = _sim.Events.Turn;
                return true;
            }
            if (_sim.Events.Turn == _propsTurn) return false;
            _propsTurn = _sim.Events.Turn;
            for (int i = 0; i < _sim.Events.Count; i++)
            {
                SimEventType type = _sim.Events[i].Type;
                if (type == SimEventType.BuildingPlaced || type == SimEventType.BuildingDestroyed)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Draws one frame. blend is how far the clock is into the current turn, clamped to 0..1;
        /// half a turn in gives 0.5. With no local player (viewer &lt; 0) every unit and tile
        /// counts as visible and the fog view is disabled. Otherwise a unit is drawn if the viewer
        /// owns it or its grid cell is visible.
        /// </summary>
        private void Render(float dt)
        {
            int viewer = LocalPlayer;
            float blend = Mathf.Clamp01(_clock / TurnSeconds);
            UnitWorld units = _sim.Units;
            _units.Update(units, blend, dt, _world.GroundHeight,
                          i => viewer < 0 || units.Owner[i] == viewer ||
                              _sim.Vision.IsVisible(viewer, units.Grid.CellIndexOf(units.Position[i])));
            _units.TileVisible = viewer < 0 ? null : tile => _sim.Vision.IsVisible(viewer, tile);
            if (viewer >= 0) _fogView.Tick(dt);
            else FogView.Disable();
            _feed.Update(dt);
            _audio?.Update();

            _world.ApplyTerrainEdits(_sim.Placement.TerrainEdits);
            // BuildingsChanged is called here once per frame; calling it again elsewhere in the
            // same turn would return false and hide the change.
            _world.Props.Refresh(_sim.Resources, BuildingsChanged());
            _world.Props.Draw(viewCamera);
            _buildings.Draw(_sim, viewer);
            _vfx?.Fires(_sim, viewer, dt, _buildings);
            int selectedBuilding = _selection != null ? _selection.SelectedBuilding : -1;
            if (selectedBuilding >= 0)
                _buildings.DrawSelected(_sim, selectedBuilding, _sim.Buildings[selectedBuilding].Owner == viewer);
            if (!trailerMode)
                _buildings.DrawBars(_sim, viewer, viewCamera, selectedBuilding);
            // Idle markers are shown for the viewer only in Live mode; -1 turns them off.
            _units.IdlePlayer = _mode == Mode.Live ? viewer : -1;
            _units.Draw(viewCamera, units, _selection != null ? _selection.Selected : Array.Empty<int>());
            _placer?.Draw();

            // In trailer mode only the world is drawn; the icon pass below is skipped.
            if (trailerMode) return; // UI hidden in the trailer.

            _icons.Clear();
            // A building is only an icon once you've explored the ground it stands on.
            for (int i = 0; i < _sim.Buildings.Count; i++)
            {
                Building b = _sim.Buildings[i];
                if (!b.Alive || b.Def.IsWall || b.Def.IsGate) continue;
                // The centre tile uses integer division: a building at X=10 with Size 3 or 4 gives
                // cx 11 or 12. Only that tile's explored state decides whether an enemy building
                // gets an icon.
                int cx = b.X + b.Size / 2, cy = b.Y + b.Size / 2;
                if (viewer >= 0 && b.Owner != viewer &&
                    !_sim.Vision.IsExplored(viewer, _sim.Map.Index(cx, cy)))
                    continue;
                Vector3 p = _buildings.CentreOf(b.X, b.Y, b.Size);
                // Icons sit 2 units above the building centre. Buildings with Territory above zero
                // get a size of 20, others 10.
                _icons.Add(p + Vector3.up * 2f, IconRenderer.Shape.Square, TeamColours.For(b.Owner),
                           b.Def.Territory > 0 ? 20f : 10f);
            }
            // Unit icons follow the unit renderer: only units it currently marks as Shown get one,
            // at its interpolated position.
            for (int i = 0; i < units.Count; i++)
            {
                if (_units.Shown[i])
                    _icons.Add(_units.Position[i] + Vector3.up * 2f, IconRenderer.Shape.Circle,
                               TeamColours.For(units.Owner[i]), 7f);
            }
            _icons.Draw(viewCamera, _rig.StrategicBlend);
        }

        /// <summary>
        /// Scripted player for the local seat. It acts at most once per simulation turn and sorts
        /// the seat's active units into workers and soldiers. It then assigns idle workers, keeps
        /// workers training, places buildings near the first producer, and either launches a timed
        /// attack or, before the three-minute mark, gives random skirmish orders.
        /// </summary>
        private void BotOrders()
        {
            if (_sim.Turn == _botTurn) return;
            _botTurn = _sim.Turn;
            int me = LocalPlayer;
            int turn = _sim.Turn;
            UnitWorld units = _sim.Units;

            var workers = new List<int>();
            var idle = new List<int>();
            var soldiers = new List<int>();
            for (int i = 0; i < units.Count; i++)
            {
                if (units.Owner[i] != me || !units.IsActive(i)) continue;
                if (!_sim.Workers.IsWorker(i)) { soldiers.Add(i); continue; }
                workers.Add(i);
                // A worker that has an entry in _botOrdered counts as idle again only after more
                // than 15 turns, so it isn't re-ordered every turn while it still reads idle.
                if (_sim.Workers.IsIdle(i) && (!_botOrdered.TryGetValue(i, out int at) || turn - at > 15))
                    idle.Add(i);
            }

            // Put at most three idle workers to work each turn.
            int spread = Mathf.Min(idle.Count, 3);
            for (int k = 0; k < spread; k++)
                BotGather(idle[k]);

            // The worker kind is the first UnitDef flagged IsWorker. If there is none, it stays -1
            // and the producer search loop never runs.
            int worker = -1;
            foreach (UnitDef unit in _sim.Data.Units)
                if (unit.IsWorker) { worker = unit.Kind; break; }
            Building producer = null;
            for (int i = 0; i < _sim.Buildings.Count && worker >= 0; i++)
            {
                Building b = _sim.Buildings[i];
                if (b.Alive && b.Complete && b.Owner == me && b.Def.CanTrain(worker)) { producer = b; break; }
            }
            // Keep a couple of workers queued ahead.
            PlayerState state = _sim.Player(me);
            // Training needs fewer than 2 queued units, more than 10 turns since the last train
            // order, fewer than 30 workers, and enough resources for one worker.
            if (producer != null && producer.Queue.Count < 2 && turn - _botTrainTurn > 10 && workers.Count < 30 &&
                state.CanAfford(_sim.UnitCost(LocalPlayer, worker)))
            {
                _session.Submit(Command.Train(0, producer.Id, worker, 1));
                _botTrainTurn = turn;
            }
            // Build attempts come more than 25 turns apart. BotBuild stamps _botBuildTurn even
            // when it can't afford or place the building, so a failed attempt also waits out the
            // gap.
            if (producer != null && workers.Count > 0 && turn - _botBuildTurn > 25)
            {
                int houseDef = BotBuildingIndex("house");
                int nearX = producer.X + producer.Size / 2, nearY = producer.Y + producer.Size / 2;
                // Keep the population cap ahead of actual units, or training stops dead.
                if (houseDef >= 0 && state.PopCap - state.PopUsed <= 2 && state.PopCap < _sim.Data.Rules.MaxPopulation &&
                    _sim.Buildings.CountOf(me, houseDef, false) == _sim.Buildings.CountOf(me, houseDef, true))
                    BotBuild(houseDef, nearX + _botRng.Range(-10, 11), nearY + _botRng.Range(-10, 11), workers);
                else if (_botRng.Chance(4))
                {
                    // Slow expansion: farms by the base, camps by their resource.
                    int which = _botRng.NextInt(3);
                    string id = which == 0 ? "farm" : which == 1 ? "lumber_camp" : "mining_camp";
                    int def = BotBuildingIndex(id);
                    // Farms are capped at 4 and each camp type at 1. The count comes from CountOf
                    // with false as its last argument.
                    if (def >= 0 && _sim.Buildings.CountOf(me, def, false) < (which == 0 ? 4 : 1))
                    {
                        if (which == 0)
                            BotBuild(def, nearX + _botRng.Range(-8, 9), nearY + _botRng.Range(-8, 9), workers);
                        else
                        {
                            int node = _sim.Resources.FindNearest(
                                which == 1 ? ResourceKind.Tree : ResourceKind.Berries, producer.Center,
                                40);
                            if (node >= 0)
                            {
                                FixVec2 at = _sim.Resources.Center(node);
                                // The resource's world centre is converted to tile coordinates by
                                // dividing by TileSize and flooring.
                                BotBuild(def, (at.X / GameMap.TileSize).FloorToInt(),
                                         (at.Z / GameMap.TileSize).FloorToInt(), workers);
                            }
                        }
                    }
                }
            }

            // Attack: after three minutes, every 300 turns, at the nearest living enemy's start.
            if (soldiers.Count > 0 && turn * TurnMs >= 180_000 && turn - _botAttackTurn >= 300)
            {
                _botAttackTurn = turn;
                FixVec2 own = _sim.Map.StartPosition(me), target = own;
                Fix64 dist = Fix64.MaxValue;
                for (int p = 0; p < _sim.Players; p++)
                    if (p != me && !_sim.Player(p).Defeated &&
                        FixVec2.DistanceSquared(own, _sim.Map.StartPosition(p)) < dist)
                    { dist = FixVec2.DistanceSquared(own, _sim.Map.StartPosition(p)); target = _sim.Map.StartPosition(p); }
                if (dist != Fix64.MaxValue)
                {
                    _session.Submit(Command.Move(0, soldiers.ToArray(), target, attack: true));
                    // Returning after an attack keeps the skirmish orders below from overriding it
                    // in the same turn.
                    return;
                }
            }
            // Skirmish orders happen only before the three-minute mark, and only when Chance(20)
            // passes; each soldier then joins the group with Chance(40).
            if (turn * TurnMs >= 180_000 || soldiers.Count == 0 || !_botRng.Chance(20)) return;

            var raid = new List<int>();
            foreach (int unit in soldiers)
                if (_botRng.Chance(40)) raid.Add(unit);
            if (raid.Count == 0) return;

            // Mostly wander near home, sometimes change stance or hold position.
            int what = _botRng.NextInt(10);
            // Values below 7 move the group to a random offset of up to ±100 around home, and 6
            // makes that an attack move. Values 7 and 8 set a random stance from NextInt(4).
            // Anything else holds position.
            if (what < 7)
            {
                FixVec2 spot = _sim.Map.StartPosition(me) +
                    FixVec2.FromInts(_botRng.Range(-100, 101), _botRng.Range(-100, 101));
                _session.Submit(Command.Move(0, raid.ToArray(), spot, attack: what == 6));
            }
            else if (what < 9) _session.Submit(Command.Simple(0, CommandType.SetStance,
                                                              raid.ToArray(), (byte)_botRng.NextInt(4)));
            else _session.Submit(Command.Simple(0, CommandType.HoldPosition, raid.ToArray(), 0));
        }

        /// <summary>
        /// Sends one worker to gather. It tries a random kind from BotKinds within 60 and falls
        /// back to trees within 120. The worker is stamped in _botOrdered even when nothing is
        /// found, so it waits out the 15-turn gap instead of searching every turn.
        /// </summary>
        private void BotGather(int u)
        {
            FixVec2 workerAt = _sim.Units.Position[u];
            int node = _sim.Resources.FindNearest(BotKinds[_botRng.NextInt(BotKinds.Length)], workerAt, 60);
            if (node < 0) node = _sim.Resources.FindNearest(ResourceKind.Tree, workerAt, 120);
            _botOrdered[u] = _sim.Turn;
            if (node >= 0) _session.Submit(Command.Gather(0, new[] { u }, node));
        }

        /// <summary>
        /// Places one building: it checks the cost, asks Placement for a free spot within 16 of the
        /// requested tile, and picks the closest worker not already building. The distance is
        /// measured to the footprint centre (corner plus half its size; a size-3 building is 1.5
        /// tiles in), but the command itself carries the corner tile.
        /// </summary>
        private void BotBuild(int index, int nearX, int nearY, List<int> workers)
        {
            _botBuildTurn = _sim.Turn;
            BuildingDef def = _sim.Data.Buildings[index];
            if (!_sim.Player(LocalPlayer).CanAfford(_sim.BuildingCost(LocalPlayer, index))) return;
            if (!_sim.Placement.FindSpotNear(LocalPlayer, def, nearX, nearY, 16, out int x, out int y)) return;
            Fix64 half = GameMap.TileSize * def.Size / 2;
            var at = new FixVec2(GameMap.TileSize * x + half, GameMap.TileSize * y + half);
            int builder = -1;
            Fix64 best = Fix64.MaxValue;
            foreach (int w in workers)
            {
                if (_sim.Workers.TaskOf(w) == WorkerTask.Build) continue;
                Fix64 d = FixVec2.DistanceSquared(_sim.Units.Position[w], at);
                if (d < best) { best = d; builder = w; }
            }
            if (builder < 0) return;
            _session.Submit(Command.Build(0, new[] { builder }, index, x, y));
            _botOrdered[builder] = _sim.Turn;
        }

        /// <summary>
        /// Linear search by id. It returns -1 when no definition matches, and every caller checks
        /// for that.
        /// </summary>
        private int BotBuildingIndex(string id)
        {
            foreach (BuildingDef def in _sim.Data.Buildings)
                if (def.Id == id) return def.Index;
            return -1;
        }
        private static string ReplayFolder => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "War of Times", "Replays");

        /// <summary>
        /// Picks the .wotreplay file with the latest UTC write time. Returns null when the folder
        /// is missing or holds no replays.
        /// </summary>
        private static string LatestReplay()
        {
            if (!System.IO.Directory.Exists(ReplayFolder)) return null;
            string best = null;
            DateTime bestTime = DateTime.MinValue;
            foreach (string path in System.IO.Directory.GetFiles(ReplayFolder, "*.wotreplay"))
            {
                DateTime time = System.IO.File.GetLastWriteTimeUtc(path);
                if (time > bestTime) { bestTime = time; best = path; }
            }
            return best;
        }

        /// <summary>
        /// Stamps the final hash into the recording before encoding it. Clearing _recording
        /// afterwards means a second call writes nothing. On failure the recording is kept and only
        /// a note is logged.
        /// </summary>
        private void SaveReplay()
        {
            if (_recording == null || _recording.TurnCount == 0) return;
            try
            {
                _recording.FinalHash = _sim.ComputeHash();
                System.IO.Directory.CreateDirectory(ReplayFolder);
                // The timestamp uses local time, and the player is 1-based; seed 42 as player 0
                // ends in "_seed42_p1.wotreplay".
                string file = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_seed{_sim.Settings.Map.Seed}_p{LocalPlayer + 1}.wotreplay";
                string path = System.IO.Path.Combine(ReplayFolder, file);
                System.IO.File.WriteAllBytes(path, _recording.Encode());
                _savedReplay = path;
                Note($"replay saved: {path}", true);
                _recording = null;
            }
            catch (Exception ex) { Note($"couldn't save the replay: {ex.Message}"); }
        }

        /// <summary>
        /// Writes a hand-built JSON summary, only when -wotOut supplied a path. Finish calls this
        /// before SaveReplay because SaveReplay clears _recording, which commandsRecorded reads. A
        /// Winner of -1 is written as 0, the same value used when there is no simulation.
        /// matchSeconds uses the invariant culture so the decimal separator is always a dot. Write
        /// errors are logged, not thrown.
        /// </summary>
        private void WriteResult()
        {
            if (string.IsNullOrEmpty(_outPath)) return;
            string json = "{\n" +
                         $"  \"mode\": \"{(_session != null && _session.IsHost ? "host" : "client")}\",\n" +
                         $"  \"player\": {LocalPlayer + 1},\n" +
                         $"  \"turns\": {_sim?.Turn ?? 0},\n" +
                         $"  \"winner\": {(_sim != null ? _sim.Outcome.Winner + 1 : 0)},\n" +
                         $"  \"matchSeconds\": {_matchSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)},\n" +
                         $"  \"finalHash\": \"{_sim?.ComputeHash().ToString("X16") ?? ""}\",\n" +
                         $"  \"desyncTurn\": {_session?.DesyncTurn ?? -1},\n" +
                         $"  \"desyncs\": {_session?.Desyncs ?? 0},\n" +
                         $"  \"recoveries\": {_repairs},\n" +
                         $"  \"hashesCompared\": {_session?.HashesCompared ?? 0},\n" +
                         $"  \"stalls\": {_stalls},\n" +
                         $"  \"inputDelayTurns\": {_session?.InputDelay ?? 0},\n" +
                         $"  \"pingMs\": {_session?.RoundTripMs ?? 0},\n" +
                         $"  \"commandsRecorded\": {_recording?.CommandCount ?? 0},\n" +
                         "  \"ai\": [" + AiSummary() + "]\n}\n";
            try { System.IO.File.WriteAllText(_outPath, json); }
            catch (Exception e) { Debug.LogError(e); }
        }

        /// <summary>
        /// Returns one quoted entry per seat with an AIPlayer, joined by commas, or an empty string
        /// when no AI array exists; WriteResult places this inside the JSON "ai" array.
        /// </summary>
        private string AiSummary()
        {
            if (_ai == null) return "";
            var parts = new List<string>();
            for (int p = 0; p < _ai.Length; p++)
                if (_ai[p] != null)
                    parts.Add($"\"P{p + 1} {_ai[p].Profile.Difficulty} {_ai[p].Mode}, {_ai[p].CommandsIssued} orders\"");
            return string.Join(", ", parts);
        }

        private void Quit()
        {
            // Finish has to run before Application.Quit so the result and replay are written.
            Finish();
            Application.Quit();
        }

        private void OnApplicationQuit() => Finish();

        /// <summary>
        /// The _finished flag makes this idempotent, since both Quit and OnApplicationQuit reach
        /// it.
        /// </summary>
        private void Finish()
        {
            if (_finished) return;
            _finished = true;
            WriteResult();
            SaveReplay();
            _session?.Leave("quit");
            _lobby?.Update(NowMs);
            _lobby?.Dispose();
        }

        /// <summary>
        /// Destruction does not call Finish. It only flags _dioramaCancel, detaches the selection
        /// and turns the fog off.
        /// </summary>
        private void OnDestroy()
        {
            _dioramaCancel = true;
            _selection?.Detach();
            FogView.Disable();
        }

        // ---- diagnostics log ----

        private void Note(string text, bool debug = false)
        {
            // The three lists are kept parallel: each note adds one entry to each, and past 12 the
            // oldest entry is removed from all three.
            _log.Add(text);
            _logTimes.Add(Time.unscaledTime);
            _logDebug.Add(debug);
            if (_log.Count > 12)
            {
                _log.RemoveAt(0);
                _logTimes.RemoveAt(0);
                _logDebug.RemoveAt(0);
            }
            Debug.Log("[Match] " + text);
        }

        private static string K(GameAction a) => KeyBindings.KeyName(KeyBindings.Get(a));
        /// <summary>
        /// Converts turns to elapsed time with integer division, so partial seconds are dropped.
        /// 754 seconds prints as "12:34".
        /// </summary>
        private string FormatTime(int turns)
        {
            int seconds = turns * TurnMs / 1000;
            return $"{seconds / 60}:{seconds % 60:00}";
        }

        /// <summary>
        /// Lists only the nonzero resources, in a fixed order; Food 50 and Wood 20 give "50F 20W",
        /// and a zero cost gives an empty string.
        /// </summary>
        private static string CostText(Cost c)
        {
            var parts = new List<string>();
            if (c.Food > 0) parts.Add($"{c.Food}F");
            if (c.Wood > 0) parts.Add($"{c.Wood}W");
            if (c.Stone > 0) parts.Add($"{c.Stone}S");
            if (c.Gold > 0) parts.Add($"{c.Gold}G");
            if (c.Iron > 0) parts.Add($"{c.Iron}I");
            if (c.Coal > 0) parts.Add($"{c.Coal}C");
            return string.Join(" ", parts);
        }

        private void SaveRejoinInfo(bool force = false)
        {
            // Nothing is written without a session or with a zero token. Once saved, later calls
            // are ignored unless forced.
            if ((_rejoinSaved && !force) || _session == null || _session.RejoinToken == 0) return;
            // A lobby-hosted game whose code hasn't come back yet has nowhere to be rejoined.
            if (_session.IsHost && _lobbyCode == null) return;
            // A host reaches this point only once _lobbyCode is set, because of the check above.
            _rejoinSaved = true;
            var info = new RejoinInfo
            {
                Address = _address, Port = _port,
                Seat = _session.LocalPlayer, Token = _session.RejoinToken,
                Seed = _sim.Settings.Map.Seed,
            };
            // For a lobby game the rejoin target is the lobby address plus the code, with port 0,
            // instead of the direct address and port.
            if (_lobbyCode != null)
            {
                info.Address = _lobbyAddress;
                info.Port = 0;
                info.LobbyCode = _lobbyCode;
            }
            try { info.Save(RejoinFile); }
            catch (Exception ex) { Note($"could not save the rejoin file: {ex.Message}"); }
        }

        /// <summary>
        /// Each flag reads the following argument as its value, or an empty string when it is last.
        /// -wotJoin and -wotReplay set the mode only if none is set yet, while the other mode flags
        /// overwrite it. Bad numbers or enum names throw from Parse. -wotSpeed turns a multiplier
        /// into a percentage, so 1.5 becomes 150.
        /// </summary>
        private void ReadArguments(out string mode)
        {
            mode = null;
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "-wotMode": mode = next; break;
                    case "-wotJoin": _address = next; if (mode == null) mode = "join"; break;
                    case "-wotRejoin": mode = "rejoin"; break;
                    case "-wotPort": _port = int.Parse(next); break;
                    case "-wotReplay": _replayPath = next; if (mode == null) mode = "replay"; break;
                    case "-wotSeed": _seed = ulong.Parse(next); break;
                    case "-wotSize": _size = (MapSize)Enum.Parse(typeof(MapSize), next, true); break;
                    case "-wotPlayers": _players = int.Parse(next); break;
                    case "-wotHumans": _humans = int.Parse(next); break;
                    case "-wotFog": _fog = (FogMode)Enum.Parse(typeof(FogMode), next, true); break;
                    case "-wotStart": _start = (StartMode)Enum.Parse(typeof(StartMode), next, true); break;
                    case "-wotBot": _bot = true; break;
                    case "-wotMinutes": _quitAfterMinutes = float.Parse(next, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "-wotOut": _outPath = next; break;
                    case "-wotAi":
                    {
                        // "off" clears the level for every AI slot; any other value is parsed
                        // case-insensitively and applied to every slot alike.
                        AIDifficulty? level = next.Equals("off", StringComparison.OrdinalIgnoreCase)
                            ? null : (AIDifficulty?)Enum.Parse(typeof(AIDifficulty), next, true);
                        for (int i2 = 0; i2 < _aiLevels.Length; i2++) _aiLevels[i2] = level;
                        break;
                    }
                    case "-wotAiPersonality":
                    {
                        AIPersonality? personality = next.Equals("random", StringComparison.OrdinalIgnoreCase)
                            ? null : (AIPersonality?)Enum.Parse(typeof(AIPersonality), next, true);
                        for (int i3 = 0; i3 < _aiPersonalities.Length; i3++) _aiPersonalities[i3] = personality;
                        break;
                    }
                    case "-wotAiSelf": _aiSelf = true; break;
                    case "-wotSpeed": _startSpeed = Mathf.RoundToInt(100f * float.Parse(next,
                        System.Globalization.CultureInfo.InvariantCulture)); break;
                    case "-wotDesyncAt": _injectDesyncAt = int.Parse(next); break;
                    case "-wotLobby": _lobbyAddress = next; break;
                    case "-wotHostOnline": mode = "hostonline"; break;
                    case "-wotCode": _joinCode = next; mode = "code"; break;
                    case "-wotWatchCode": _joinCode = next; mode = "watchcode"; break;
                }
            }
            // The bot generator is created after the loop, so -wotSeed works in any position. A
            // joining bot gets 7 as the second argument and any other bot gets 3, so two bots
            // sharing a seed don't use identical streams.
            if (_bot) _botRng = new Pcg32(_seed, mode == "join" ? 7UL : 3UL);
        }
    }
}
