/*
 * Turns mouse and keyboard input into a unit or building selection and into sim commands, all sent
 * through Submit. Update runs each frame: it drops dead entries, gives the frame to an active
 * BuildPlacer, tracks left-button clicks and drags, then reads grid, selection-group and order
 * keys. Right-clicks arrive from the camera rig's RightClicked event and try targets first, then
 * work, then a plain move. Selected, SelectedBuilding, the ten control groups and the armed flags
 * are shared state that every input path reads and rewrites. OnTurn reads the sim's event feed so
 * that units trained at a building join that building's rally group.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Presentation.Match
{
    /// <summary>
    /// RTS selection and order input: left-drag box, click pick, shift-add,
    /// control groups, one-key combat groups, build and train keys, and
    /// right-click orders overloaded by what is under the pointer — attack,
    /// repair, garrison, shelter, gather, fish, rally; formation, stance and
    /// battle cry on their bindings. Everything goes through Submit.
    /// </summary>
    public sealed class SelectionController
    {
        /// <summary>
        /// Unit indices into UnitWorld; only the local player's units, except when one foreign unit
        /// is clicked and shown alone.
        /// </summary>
        public readonly List<int> Selected = new List<int>();
        /// <summary>
        /// Index into sim.Buildings of the inspected building, or -1; a selected building and
        /// selected units never coexist.
        /// </summary>
        public int SelectedBuilding { get; private set; } = -1;
        public string Notice { get; private set; }
        /// <summary>
        /// Time.unscaledTime of the last Notify; -100 until the first one.
        /// </summary>
        public float NoticeTime { get; private set; } = -100f;

        /// <summary>The user's command path — the session's Submit.</summary>
        public Action<Command> Submit;
        /// <summary>The match sim, for buildings, units and resources.</summary>
        public Func<GameSimulation> Sim;
        /// <summary>Building placement; null disables placement.</summary>
        public BuildPlacer Placer;
        /// <summary>Whether a screen point is over the HUD. UI Elements panels are
        /// invisible to uGUI's EventSystem, so they answer the question directly.</summary>
        public Func<Vector2, bool> IsOverUi;

        /// <summary>
        /// Screen-pixel thresholds: a left press must travel more than 6 px to become a box, and a
        /// click picks units within 22 px. DoubleClickSeconds is shared by unit double-clicks and
        /// group-bar double-taps.
        /// </summary>
        const float DragPixels = 6f, PickPixels = 22f, DoubleClickSeconds = 0.35f;

        static readonly Color AttackColour = new Color(0.95f, 0.25f, 0.2f);

        readonly Func<UnitWorld> _units;
        readonly UnitRenderer _renderer;
        readonly WorldView _world;
        readonly Camera _camera;
        readonly RtsCamera _rig;
        readonly Func<int> _localPlayer;
        /// <summary>
        /// Slot 0 is never saved or recalled by the digit keys; it is the "no group" value for
        /// rally groups.
        /// </summary>
        readonly List<int>[] _groups = new List<int>[10];

        bool _leftDown, _boxing, _attackArmed;
        Vector2 _leftStart;
        float _lastClickTime = -1f;
        int _lastClickUnit = -1, _lastGroupKey = -1;
        float _lastGroupTime = -1f;
        UnitGroup _lastBarGroup;
        /// <summary>
        /// Index of the last idle worker picked; -1 makes the first search start at unit 0.
        /// </summary>
        int _lastIdle = -1;
        float _lastBarTime = -1f;
        /// <summary>
        /// Building id to the control group (1..9) its trainees join; absent means none.
        /// </summary>
        readonly Dictionary<int, int> _rallyGroup = new Dictionary<int, int>();
        /// <summary>
        /// Built lazily on the first PickNode call and then kept: tile index to resource index for
        /// resources that do not block movement.
        /// </summary>
        Dictionary<int, int> _animalAt;

        public bool AttackArmed => _attackArmed;
        public bool IsBoxing => _boxing;
        public Rect BoxRect { get; private set; }

        public SelectionController(Func<UnitWorld> units, UnitRenderer renderer,
            WorldView world, Camera camera, RtsCamera rig, Func<int> localPlayer)
        {
            _units = units;
            _renderer = renderer;
            _world = world;
            _camera = camera;
            _rig = rig;
            _localPlayer = localPlayer;
            for (int g = 0; g < _groups.Length; g++) _groups[g] = new List<int>();
            // The rig raises right-clicks; Detach must remove this handler, or a discarded
            // controller keeps receiving clicks and submitting orders.
            rig.RightClicked += OnRightClick;
        }

        public void Detach()
        {
            _rig.RightClicked -= OnRightClick;
        }

        public void Update()
        {
            // Without both devices there is nothing to read; the frame is skipped whole.
            if (Mouse.current == null || Keyboard.current == null) return;
            bool shift = Keyboard.current.shiftKey.isPressed;
            bool ctrl = Keyboard.current.ctrlKey.isPressed;
            Vector2 pointer = Mouse.current.position.ReadValue();
            bool overUi = IsOverUi != null && IsOverUi(pointer);

            GameSimulation sim = Sim?.Invoke();
            // A destroyed building, or a missing sim, ends the inspection before anything below
            // indexes it.
            if (SelectedBuilding >= 0 && (sim == null || !sim.Buildings[SelectedBuilding].Alive))
                SelectedBuilding = -1;
            // Runs before the placer and every order so each command built from Selected carries
            // only active units.
            Prune();

            // Placement owns the frame: the placer gets the pointer and selection, and any
            // half-made drag is abandoned so releasing the button after placing does not select.
            if (Placer != null && Placer.Active)
            {
                Command cmd = Placer.Update(pointer, Mouse.current, Keyboard.current, Selected, overUi);
                if (cmd != null) Send(cmd);
                _leftDown = _boxing = false;
                return;
            }

            if (Mouse.current.leftButton.wasPressedThisFrame && !overUi)
            {
                // An armed attack-move is spent by this click and replaces the start of a drag.
                if (_attackArmed)
                {
                    _attackArmed = false;
                    OrderMoveAt(pointer, attack: true);
                }
                else
                {
                    _leftDown = true;
                    _boxing = false;
                    _leftStart = pointer;
                }
            }
            // Squared lengths avoid a square root: the drag threshold of 6 px compares against 36.
            if (_leftDown && Mouse.current.leftButton.isPressed && !_boxing
                && (pointer - _leftStart).sqrMagnitude > DragPixels * DragPixels)
                _boxing = true;
            if (_boxing)
                BoxRect = Rect.MinMaxRect(Mathf.Min(_leftStart.x, pointer.x),
                    Mathf.Min(_leftStart.y, pointer.y), Mathf.Max(_leftStart.x, pointer.x),
                    Mathf.Max(_leftStart.y, pointer.y));
            // Release decides between box and click; both flags reset so the next press starts
            // fresh.
            if (_leftDown && Mouse.current.leftButton.wasReleasedThisFrame)
            {
                if (_boxing) BoxSelect(BoxRect, shift);
                else ClickSelect(pointer, shift);
                _leftDown = _boxing = false;
            }

            // Grid keys when a building or placement is the thing: they outrank the
            // combat bar.
            if (sim != null && GridKeys(Keyboard.current, sim, shift)) return;

            // Ctrl+A: every visible unit of the local player.
            if (ctrl && Keyboard.current.aKey.wasPressedThisFrame)
                SelectWhere(i => true, false);

            // Type groups: ctrl+1..9 save, 1..9 recall (double-tap snaps the camera).
            Key[] digits = { Key.Digit0, Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
                Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9 };
            // Index 0 is skipped; digits[g] maps 1..9 to the matching key, and ctrl saves a copy
            // of the selection rather than recalling.
            for (int g = 1; g <= 9; g++)
            {
                if (!Keyboard.current[digits[g]].wasPressedThisFrame) continue;
                if (ctrl)
                {
                    _groups[g].Clear();
                    _groups[g].AddRange(Selected);
                }
                else RecallGroup(g, shift);
            }

            // Idle-worker cycling and the One-Key Select groups.
            if (KeyBindings.Pressed(GameAction.IdleWorker)) SelectNextIdleWorker();
            // The array index is cast to UnitGroup, so BarActions must list its actions in the
            // same order as the enum values.
            for (int b = 0; b < BarActions.Length; b++)
                if (KeyBindings.Pressed(BarActions[b]))
                    SelectGroup((UnitGroup)b, shift);

            // Escape first disarms an attack-move; only a second press clears the selection. When
            // build keys are armed, GridKeys has already consumed Escape and returned.
            if (Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                if (_attackArmed) _attackArmed = false;
                else { Selected.Clear(); SelectedBuilding = -1; }
            }
            // The order keys below act on units, so nothing is sent for an empty selection.
            if (Selected.Count == 0) return;

            if (KeyBindings.Pressed(GameAction.AttackMove)) _attackArmed = true;
            // Stop and HoldPosition carry no argument; the final 0 is the unused parameter byte.
            if (KeyBindings.Pressed(GameAction.Stop))
                Send(Command.Simple(0, CommandType.Stop, Selected.ToArray(), 0));
            if (KeyBindings.Pressed(GameAction.HoldPosition))
                Send(Command.Simple(0, CommandType.HoldPosition, Selected.ToArray(), 0));
            if (KeyBindings.Pressed(GameAction.Formation)) CycleFormation();
            if (KeyBindings.Pressed(GameAction.Stance)) CycleStance();
            if (KeyBindings.Pressed(GameAction.BattleCry)) BattleCry();
        }

        void OnRightClick(Vector2 screen)
        {
            // While a wall is being laid, a right-click completes it; any other active placement
            // is cancelled and the click then goes on as an order.
            if (Placer != null && Placer.LayingWall) { Placer.Finish(); return; }
            if (Placer != null && Placer.Active) Placer.Cancel();
            if (IsOverUi != null && IsOverUi(screen)) return;
            // A selected building turns the right-click into a rally point, whatever lies under
            // the pointer.
            if (SelectedBuilding >= 0) { OrderRally(screen); return; }
            if (Selected.Count == 0) return;
            // A right-click spends any pending attack-move arm.
            _attackArmed = false;
            bool ctrl = Keyboard.current != null && Keyboard.current.ctrlKey.isPressed;
            bool alt = Keyboard.current != null && Keyboard.current.altKey.isPressed;
            // Targets first, so a move on empty ground never swallows an attack
            // meant for a unit two tiles away; ctrl forces a move.
            if (!ctrl && OrderAtTarget(screen, alt)) return;
            if (!ctrl && OrderWorkAt(screen)) return;
            // With ctrl held, the target and work checks are skipped and the move becomes an
            // attack-move.
            OrderMoveAt(screen, attack: ctrl);
        }

        /// <summary>
        /// Selection keeps only active units, while control groups lose units only once they are no
        /// longer alive. Both loops walk backwards so RemoveAt does not skip the next element.
        /// </summary>
        void Prune()
        {
            UnitWorld units = _units();
            for (int i = Selected.Count - 1; i >= 0; i--)
                if (!units.IsActive(Selected[i])) Selected.RemoveAt(i);
            foreach (var g in _groups)
                for (int i = g.Count - 1; i >= 0; i--)
                    if (!units.Alive[g[i]]) g.RemoveAt(i);
        }

        /// <summary>
        /// Right-click on something: an enemy unit or building is attacked;
        /// an own damaged building is repaired by the selected workers and an
        /// own garrison building takes the combatants in; alt sends workers
        /// to shelter instead of repairing. False when nothing was ordered,
        /// so the click falls through.
        /// </summary>
        bool OrderAtTarget(Vector2 screen, bool alt)
        {
            // Only the local player's active units take part; a selection holding just a foreign
            // unit orders nothing and the click falls through.
            GameSimulation sim = Sim?.Invoke();
            if (sim == null) return false;
            int me = _localPlayer();
            var mine = new List<int>();
            foreach (int u in Selected) if (sim.Units.Owner[u] == me && sim.Units.IsActive(u)) mine.Add(u);
            if (mine.Count == 0) return false;

            // Any shown unit not owned by the local player within 22 px counts as an enemy here.
            int enemy = PickUnit(screen, i => _units().Owner[i] != me);
            if (enemy >= 0)
            {
                var ground = new List<int>();
                var walls = new List<int>();
                // Units whose attack hits buildings only cannot target a unit, so they get an
                // attack-move to the enemy's current position instead.
                foreach (int u in mine) (BuildingsOnly(sim, u) ? walls : ground).Add(u);
                if (ground.Count > 0) Send(Command.AttackUnit(0, ground.ToArray(), enemy));
                if (walls.Count > 0) Send(Command.Move(0, walls.ToArray(), sim.Units.Position[enemy], true));
                _renderer.AddClickMarker(_renderer.Position[enemy], AttackColour);
                return true;
            }

            // With no unit under the pointer, buildings are tried, foreign ones too if the local
            // player has explored their centre tile.
            Ray ray = _camera.ScreenPointToRay(screen);
            int b = PickBuilding(sim, ray, ownOnly: false);
            if (b < 0) return false;
            Building building = sim.Buildings[b];
            // BuildingCentre gives height 0, so the marker is lifted onto the terrain.
            Vector3 centre = BuildingCentre(building);
            Vector3 marker = new Vector3(centre.x, _world.GroundHeight(centre.x, centre.z), centre.z);

            // Every selected own unit, workers included, is sent against a foreign building.
            if (building.Owner != me)
            {
                Send(Command.AttackBuilding(0, mine.ToArray(), b));
                _renderer.AddClickMarker(marker, AttackColour);
                return true;
            }

            var workers = new List<int>();
            var combatants = new List<int>();
            foreach (int u in mine) (sim.Workers.IsWorker(u) ? workers : combatants).Add(u);
            bool ordered = false;
            // Repair needs a finished building below full hp; workers who take it are cleared so
            // they are not also garrisoned. Holding alt skips repair and leaves the workers free
            // to shelter.
            if (building.Complete && building.HpFraction < Fix64.One && workers.Count > 0 && !alt)
            {
                Send(Command.Repair(0, workers.ToArray(), b));
                workers.Clear();
                ordered = true;
            }
            // Combatants enter only when their definition allows garrisoning; the order is sent
            // even when it overfills the building.
            if (building.Complete && building.Def.Garrison > 0)
            {
                var take = new List<int>();
                foreach (int u in combatants)
                    if (sim.UnitDefOf(u).CanGarrison) take.Add(u);
                // Workers join only on request — a worker inside a building
                // cannot repair or be targeted any more than a soldier can.
                if (alt && building.Def.Shelter) take.AddRange(workers);
                if (take.Count > 0)
                {
                    Send(Command.Garrison(0, take.ToArray(), b));
                    ordered = true;
                    // Example: capacity 5, 3 already inside, 4 sent: 3 + 4 = 7 > 5, so the notice
                    // appears and the sim handles the extra units.
                    if (building.Garrison.Count + take.Count > building.Def.Garrison)
                        Notify($"{building.Def.Name} holds {building.Def.Garrison}: the rest wait outside");
                }
            }
            // Nothing ordered returns false so OnRightClick goes on to OrderWorkAt.
            if (ordered) _renderer.AddClickMarker(marker, new Color(0.98f, 0.8f, 0.25f));
            return ordered;
        }

        /// <summary>
        /// Siege-like test: true only when the unit's attack exists and targets buildings only.
        /// </summary>
        static bool BuildingsOnly(GameSimulation sim, int unit)
        {
            var a = sim.UnitDefOf(unit).Attack;
            return a != null && a.BuildingsOnly;
        }

        /// <summary>
        /// Picks the shown unit passing the filter whose screen point is nearest the pointer,
        /// strictly within 22 px (484 squared); -1 when none.
        /// </summary>
        int PickUnit(Vector2 pointer, Func<int, bool> filter)
        {
            UnitWorld units = _units();
            int best = -1;
            float bestDistance = PickPixels * PickPixels;
            for (int i = 0; i < units.Count; i++)
            {
                if (!_renderer.Shown[i] || !filter(i)) continue;
                if (OnScreen(i, out Vector2 p))
                {
                    float d = (p - pointer).sqrMagnitude;
                    if (d < bestDistance) { bestDistance = d; best = i; }
                }
            }
            return best;
        }

        /// <summary>
        /// Right-click on a resource, a farm, own building — or in the
        /// field: workers gather, farm or build, the rest go there.
        /// True when the workers were ordered.
        /// </summary>
        bool OrderWorkAt(Vector2 screen)
        {
            // Boats get first claim: a selection with own fishing units over a fish node is fully
            // handled by OrderFishing.
            GameSimulation sim = Sim?.Invoke();
            if (sim == null) return false;
            if (OrderFishing(sim, screen)) return true;
            var workers = new List<int>();
            var others = new List<int>();
            // Own workers split from everything else; the rest only follow to the ground point
            // after the workers get an order.
            foreach (int u in Selected)
                (sim.Units.Owner[u] == _localPlayer() && sim.Workers.IsWorker(u) ? workers : others).Add(u);
            // Without own workers the click falls through to a plain move.
            if (workers.Count == 0) return false;
            Ray ray = _camera.ScreenPointToRay(screen);
            bool onGround = _world.Raycast(ray, out Vector3 hit);
            // Only own buildings are considered; foreign ones were handled by OrderAtTarget.
            int building = PickBuilding(sim, ray, ownOnly: true);
            Command workCommand = null;
            // The marker defaults to the ground hit and moves to a building or node centre when
            // one is chosen.
            Vector3 markerAt = hit;
            if (building >= 0)
            {
                Building b = sim.Buildings[building];
                Vector3 bc = BuildingCentre(b);
                markerAt = new Vector3(bc.x, _world.GroundHeight(bc.x, bc.z), bc.z);
                // A finished farm spreads the workers over farms instead of sending them all to
                // one.
                if (b.Complete && b.Def.IsFarm)
                {
                    OrderFarms(sim, b, workers);
                    if (others.Count > 0 && onGround)
                        Send(Command.Move(0, others.ToArray(), ToFix(hit), false));
                    _renderer.AddClickMarker(markerAt, new Color(0.98f, 0.8f, 0.25f));
                    return true;
                }
                // An own building takes workers to finish it, as a drop-off
                // for any resource, or as a mine.
                if (!b.Complete || b.Def.AcceptsAnyDropOff || b.Def.IsMine)
                    workCommand = Command.WorkAt(0, workers.ToArray(), building);
            }
            else if (onGround)
            {
                // On open ground the nearest gatherable non-fish node in the 3x3 tiles around the
                // hit is used.
                int node = PickNode(sim, hit);
                if (node >= 0 && sim.Resources.Kind(node) == ResourceKind.Coal)
                {
                    // Coal is dug only where a Coal Mine stands on the seam.
                    Notify("Coal is dug only by a Coal Mine on the seam (Industrial era)");
                    // Clearing the node lets the click fall through to a plain move after the
                    // notice.
                    node = -1;
                }
                if (node >= 0)
                {
                    workCommand = Command.Gather(0, workers.ToArray(), node);
                    FixVec2 c = sim.Resources.Center(node);
                    markerAt = new Vector3(c.X.ToFloat(), hit.y, c.Z.ToFloat());
                }
            }
            // An own building that is finished and neither drop-off nor mine yields no work; the
            // click then becomes a move.
            if (workCommand == null) return false;
            Send(workCommand);
            if (others.Count > 0 && onGround)
                Send(Command.Move(0, others.ToArray(), ToFix(hit), false));
            _renderer.AddClickMarker(markerAt, new Color(0.98f, 0.8f, 0.25f));
            return true;
        }

        /// <summary>Whether a navigable tile lies within eight tiles of the point.</summary>
        static bool NearWater(GameSimulation sim, Vector3 hit)
        {
            float tile = TerrainMeshBuilder.TileSize;
            int cx = Mathf.FloorToInt(hit.x / tile), cz = Mathf.FloorToInt(hit.z / tile);
            for (int r = 0; r <= 8; r++)
                for (int y = cz - r; y <= cz + r; y++)
                    for (int x = cx - r; x <= cx + r; x++)
                        if (System.Math.Abs(x - cx) == r || System.Math.Abs(y - cz) == r)
                            if (sim.Map.IsNavigable(x, y)) return true;
            return false;
        }

        /// <summary>
        /// Mirrors OrderWorkAt for own fishing units: they gather the nearest fish node around the
        /// hit and every other selected unit moves to the hit point.
        /// </summary>
        bool OrderFishing(GameSimulation sim, Vector2 screen)
        {
            var boats = new List<int>();
            var others = new List<int>();
            foreach (int u in Selected)
                (sim.Units.Owner[u] == _localPlayer() && sim.Workers.IsFisher(u) ? boats : others).Add(u);
            if (boats.Count == 0) return false;
            // A ray that misses the terrain yields no fishing order.
            if (!_world.Raycast(_camera.ScreenPointToRay(screen), out Vector3 hit)) return false;
            int fish = PickNode(sim, hit, fish: true);
            if (fish < 0) return false;
            Send(Command.Gather(0, boats.ToArray(), fish));
            if (others.Count > 0) Send(Command.Move(0, others.ToArray(),
                ToFix(hit), false));
            FixVec2 c = sim.Resources.Center(fish);
            _renderer.AddClickMarker(new Vector3(c.X.ToFloat(), hit.y, c.Z.ToFloat()), new Color(0.98f, 0.8f, 0.25f));
            return true;
        }

        /// <summary>
        /// Right-clicking a farm: a free farm takes the nearest selected
        /// worker, preferring one not already farming. The other workers
        /// spread over the player's free farms, nearest first; workers
        /// already farming stay put.
        /// </summary>
        void OrderFarms(GameSimulation sim, Building clicked, List<int> workers)
        {
            // Workers still to place; the clicked farm gets at most one of them.
            var rest = new List<int>(workers);
            bool overflow = false;
            // The clicked farm's own farmer stays on it. A farmer from outside the selection marks
            // overflow, and the whole selection is spread over other free farms.
            if (clicked.Farmer >= 0 && rest.Contains(clicked.Farmer)) rest.Remove(clicked.Farmer);
            else if (clicked.Farmer >= 0) overflow = true;              // farmed by a worker outside the selection
            else if (rest.Count > 0)
            {
                // An empty farm takes the nearest worker, an idle one before one already farming
                // elsewhere.
                int nearest = NearestWorker(sim, rest, clicked);
                Send(Command.WorkAt(0, new[] { nearest }, clicked.Id));
                rest.Remove(nearest);
            }
            int me = _localPlayer();
            var frees = new List<Building>();
            // Free farms: alive, finished, unfarmed, the local player's, and not the clicked one.
            for (int i = 0; i < sim.Buildings.Count; i++)
                if (sim.Buildings[i] is { Alive: true, Complete: true, Farmer: < 0 } d
                    && d.Owner == me && d.Def.IsFarm && d.Id != clicked.Id)
                    frees.Add(d);
            int assigned = 0, withdrawn = 0;
            foreach (int u in rest)
            {
                // A farmer already on his plot stays put.
                if (sim.Workers.TaskOf(u) == WorkerTask.Farm) continue;
                Building best = null;
                float bestD = float.MaxValue;
                // Each worker takes the nearest remaining free farm and removes it, so no farm
                // gets two workers.
                foreach (Building f in frees)
                {
                    float dd = DistanceSquared(sim, u, f);
                    if (dd < bestD) { bestD = dd; best = f; }
                }
                if (best == null) { withdrawn++; continue; }
                frees.Remove(best);
                Send(Command.WorkAt(0, new[] { u }, best.Id));
                assigned++;
            }
            // Example: 3 workers on a farmed plot with 2 free farms: two are assigned and one is
            // withdrawn, giving "build more farms". With assigned 2 and withdrawn 0 the softer
            // notice appears.
            if (withdrawn > 0 || (overflow && assigned == 0))
                Notify("Farm already has a farmer: build more farms");
            else if (overflow)
                Notify("That farm has a farmer: sent to the nearest free farm");
        }

        /// <summary>Idle workers outrank farmers already on other farms.</summary>
        static int NearestWorker(GameSimulation sim, List<int> pool, Building b)
        {
            // Pass 0 skips workers already farming; pass 1 runs only when pass 0 found nobody. An
            // empty pool returns -1.
            int best = -1;
            float bd = float.MaxValue;
            for (int pass = 0; pass < 2 && best < 0; pass++)
                foreach (int u in pool)
                {
                    if (pass == 0 && sim.Workers.TaskOf(u) == WorkerTask.Farm) continue;
                    float d = DistanceSquared(sim, u, b);
                    if (d < bd) { bd = d; best = u; }
                }
            return best;
        }

        /// <summary>
        /// Squared planar distance between the unit and the building centre, with fixed-point
        /// coordinates converted to float; the var pattern always matches, so the 0f branch is
        /// never taken.
        /// </summary>
        static float DistanceSquared(GameSimulation sim, int unit, Building b)
        {
            FixVec2 p = sim.Units.Position[unit], c = b.Center;
            return new Vector2(p.X.ToFloat(), p.Z.ToFloat()) - new Vector2(c.X.ToFloat(), c.Z.ToFloat()) is var d
                ? d.sqrMagnitude : 0f;
        }

        /// <summary>
        /// Right-clicking with an own training building selected sets its
        /// rally point: on a resource node, on the ground, or clears it when
        /// the building itself is clicked. Ships rally on water.
        /// </summary>
        void OrderRally(Vector2 screen)
        {
            GameSimulation sim = Sim?.Invoke();
            if (sim == null) return;
            Building b = sim.Buildings[SelectedBuilding];
            // Only own buildings that train something take a rally point.
            if (!b.Alive || b.Owner != _localPlayer() || b.Def.Trains.Count == 0) return;
            Ray ray = _camera.ScreenPointToRay(screen);
            var yellow = new Color(0.98f, 0.8f, 0.25f);
            // Clicking the building itself removes its rally point rather than setting one on it.
            if (PickBuilding(sim, ray, ownOnly: true) == b.Id)
            {
                Send(Command.ClearRally(0, b.Id));
                Vector3 c = BuildingCentre(b);
                _renderer.AddClickMarker(new Vector3(c.x, _world.GroundHeight(c.x, c.z), c.z), yellow);
                Notify("Rally point cleared");
                return;
            }
            if (!_world.Raycast(ray, out Vector3 hit)) return;
            // Shore buildings look for fish nodes, others for land resources.
            int node = PickNode(sim, hit, fish: b.Def.Shore);
            // A shore building with no fish node picked needs a navigable tile within eight tiles
            // of the click; otherwise nothing is sent.
            if (node < 0 && b.Def.Shore && !NearWater(sim, hit))
            {
                Notify("Ships rally on water: click the water");
                return;
            }
            if (node >= 0)
            {
                Send(Command.SetRallyNode(0, b.Id, node));
                FixVec2 n = sim.Resources.Center(node);
                _renderer.AddClickMarker(new Vector3(n.X.ToFloat(), hit.y, n.Z.ToFloat()), yellow);
            }
            else
            {
                Send(Command.SetRally(0, b.Id, ToFix(hit)));
                _renderer.AddClickMarker(hit, new Color(0.35f, 0.95f, 0.35f));
            }
        }

        /// <summary>
        /// Notices overwrite one another; only the latest text and its time are kept.
        /// </summary>
        public void Notify(string text)
        {
            Notice = text;
            NoticeTime = Time.unscaledTime;
        }

        /// <summary>Select the next idle worker and frame him.</summary>
        public void SelectNextIdleWorker()
        {
            GameSimulation sim = Sim?.Invoke();
            if (sim == null) return;
            UnitWorld units = sim.Units;
            int me = _localPlayer(), best = -1;
            // Walks every unit index once, starting after the last pick and wrapping. Example: 10
            // units, last pick 7, checks 8, 9, 0 … 7, so repeated presses cycle through the idle
            // workers.
            for (int step = 1; step <= units.Count; step++)
            {
                int u = (_lastIdle + step) % units.Count;
                if (units.Owner[u] != me || !units.IsActive(u)) continue;
                if (sim.Workers.IsIdle(u)) { best = u; break; }
            }
            if (best < 0) { Notify("No idle workers"); return; }
            _lastIdle = best;
            _attackArmed = false;
            Selected.Clear();
            Selected.Add(best);
            SelectedBuilding = -1;
            // Keeps the rig's zoom and yaw and moves only its focus.
            _rig.SnapTo(_renderer.Position[best], _rig.Distance, _rig.Yaw);
        }

        /// <summary>Inspecting a building steps aside when units are picked.</summary>
        public void ClearBuildingSelection() { SelectedBuilding = -1; }
        /// <summary>
        /// Choosing a building drops the unit selection to keep the two exclusive.
        /// </summary>
        public void SelectBuilding(int id) { Selected.Clear(); SelectedBuilding = id; }

        /// <summary>
        /// Footprint centre in world units, with y left at 0. Example: X = 10, Size = 3 gives x =
        /// (10 + 1.5) · t for tile size t.
        /// </summary>
        static Vector3 BuildingCentre(Building b)
        {
            float t = TerrainMeshBuilder.TileSize;
            return new Vector3((b.X + b.Size * 0.5f) * t, 0f, (b.Y + b.Size * 0.5f) * t);
        }

        /// <summary>
        /// Nearest building the pointer's ray crosses: the bounds grown from
        /// the tile footprint up the building's height, tested against the
        /// camera ray. ownOnly restricts the pick to the local player's
        /// buildings; otherwise explored foreign buildings count too.
        /// </summary>
        int PickBuilding(GameSimulation sim, Ray ray, bool ownOnly)
        {
            int best = -1;
            float bestT = float.MaxValue;
            float tile = TerrainMeshBuilder.TileSize;
            int me = _localPlayer();
            for (int i = 0; i < sim.Buildings.Count; i++)
            {
                Building b = sim.Buildings[i];
                if (!b.Alive) continue;
                // Own buildings always count; foreign ones need a local player (me >= 0) and an
                // explored centre tile, and only when ownOnly is false.
                if (b.Owner == me || (!ownOnly && me >= 0
                    && sim.Vision.IsExplored(me, sim.Map.Index(b.X + b.Size / 2, b.Y + b.Size / 2))))
                {
                    Vector3 c = BuildingCentre(b);
                    float half = b.Size * tile * 0.5f;
                    float ground = _world.GroundHeight(c.x, c.z);
                    // Foundations are low; finished buildings grow with their size.
                    float height = b.Complete ? 3.5f + b.Size : 1.5f;
                    // The box centre sits at ground + height/2 − 0.3, so the box reaches 0.3 below
                    // the ground sample and clicks near the base still hit.
                    var bounds = new Bounds(new Vector3(c.x, ground + height * 0.5f - 0.3f, c.z),
                        new Vector3(half * 2f, height, half * 2f));
                    // Among all buildings the ray crosses, the one whose entry point is nearest
                    // the camera wins.
                    if (bounds.IntersectRay(ray, out float dist) && dist < bestT)
                    { bestT = dist; best = i; }
                }
            }
            return best;
        }

        int PickNode(GameSimulation sim, Vector3 hit, bool fish = false)
        {
            if (_animalAt == null)
            {
                _animalAt = new Dictionary<int, int>();
                // Resources that do not block movement have no map Occupant entry, so their tile
                // is recorded here for lookup by tile.
                for (int r = 0; r < sim.Map.Resources.Count; r++)
                    if (!sim.Map.Resources[r].BlocksMovement)
                        _animalAt[sim.Map.Index(sim.Map.Resources[r].X, sim.Map.Resources[r].Y)] = r;
            }
            float tile = TerrainMeshBuilder.TileSize;
            int cx = Mathf.FloorToInt(hit.x / tile), cz = Mathf.FloorToInt(hit.z / tile);
            int best = -1; float bestD = float.MaxValue;
            // Examines the hit tile and its eight neighbours, skipping tiles outside the map.
            for (int y = cz - 1; y <= cz + 1; y++)
                for (int x = cx - 1; x <= cx + 1; x++)
                {
                    if (!sim.Map.InBounds(x, y)) continue;
                    int idx = sim.Map.Index(x, y);
                    int node = sim.Map.Occupant[idx];
                    // A tile's Occupant gives a node first; the lazy map fills in non-blocking
                    // resources.
                    if (node < 0 && !_animalAt.TryGetValue(idx, out node)) continue;
                    // Only live nodes of the asked kind: fish for boats, the
                    // rest for workers.
                    if (!sim.Resources.IsGatherable(node)) continue;
                    // fish = true keeps only fish nodes; fish = false keeps only non-fish nodes.
                    if ((sim.Resources.Kind(node) == ResourceKind.Fish) != fish) continue;
                    FixVec2 c = sim.Resources.Center(node);
                    float d = (new Vector2(c.X.ToFloat(), c.Z.ToFloat())
                              - new Vector2(hit.x, hit.z)).sqrMagnitude;
                    // Nearest node centre to the hit point in the ground plane wins.
                    if (d < bestD) { bestD = d; best = node; }
                }
            return best;
        }

        /// <summary>
        /// Float to fixed point: each coordinate times Fix64.OneRaw, truncated toward zero by the
        /// long cast; world y is dropped.
        /// </summary>
        static FixVec2 ToFix(Vector3 p)
        {
            return new FixVec2(Fix64.FromRaw((long)(p.x * Fix64.OneRaw)), Fix64.FromRaw((long)(p.z * Fix64.OneRaw)));
        }

        void OrderMoveAt(Vector2 screen, bool attack)
        {
            // Also runs when a left-click spends an armed attack-move; a ray that misses the
            // terrain sends nothing.
            if (Selected.Count == 0) return;
            Ray ray = _camera.ScreenPointToRay(screen);
            if (!_world.Raycast(ray, out Vector3 hit)) return;

            Send(Command.Move(0, Selected.ToArray(), ToFix(hit), attack));
            _renderer.AddClickMarker(hit, attack ? AttackColour
                : new Color(0.35f, 0.95f, 0.35f));
        }

        /// <summary>True while the build keys are armed.</summary>
        public bool BuildKeysArmed { get; private set; }

        /// <summary>Whether the selection holds a worker of the local player.</summary>
        public bool WorkersSelected(GameSimulation sim)
        {
            // A foreign unit in the selection never counts, even when it is a worker.
            int me = _localPlayer();
            foreach (int u in Selected)
                if (sim.Units.Owner[u] == me && sim.Workers.IsWorker(u)) return true;
            return false;
        }

        /// <summary>
        /// Build keys can arm with own workers selected, or with nothing
        /// selected at all.
        /// </summary>
        public bool CanBuild(GameSimulation sim)
        {
            // Requires a local player index of 0 or more, and either own workers or no selection
            // of any kind; a selected building blocks building.
            return _localPlayer() >= 0 && (WorkersSelected(sim)
                || (Selected.Count == 0 && SelectedBuilding < 0));
        }

        /// <summary>Starts placing a building or gate.</summary>
        public void BeginPlacing(GameSimulation sim, int building, bool gate)
        {
            // Starting a placement disarms the keys; without own workers the placer is told the
            // selection has none.
            BuildKeysArmed = false;
            Placer?.Begin(building, gate, !WorkersSelected(sim));
        }

        public void ArmBuildKeys(bool on) { BuildKeysArmed = on; }

        /// <summary>The grid's attack button: the next left-click orders it.</summary>
        public void ArmAttack()
        {
            // With nothing selected the attack button stays unarmed.
            if (Selected.Count > 0) _attackArmed = true;
        }

        /// <summary>
        /// The command grid's keys: with the build keys armed, a slot key starts
        /// placing its building; the build key arms them; with an own training
        /// building selected, the train keys queue its units. True when a key
        /// was used.
        /// </summary>
        bool GridKeys(Keyboard kb, GameSimulation sim, bool shift)
        {
            // Armed keys drop when the selection changes so that building is no longer allowed.
            if (BuildKeysArmed && !CanBuild(sim)) BuildKeysArmed = false;
            if (BuildKeysArmed)
            {
                // Escape here only disarms the build keys; returning true stops Update from also
                // clearing the selection.
                if (kb.escapeKey.wasPressedThisFrame)
                {
                    BuildKeysArmed = false;
                    return true;
                }
                // Slots without a key are skipped; the first pressed slot key starts placement.
                foreach (CommandGrid.BuildSlot slot in CommandGrid.BuildSlots(sim.Data))
                    if (slot.Key != Key.None && kb[slot.Key].wasPressedThisFrame)
                    {
                        BeginPlacing(sim, slot.Building, slot.Gate);
                        return true;
                    }
                // Armed build keys also block the train keys and everything Update does after this
                // check for the frame.
                return false;
            }
            if (kb[CommandGrid.BuildKey].wasPressedThisFrame && CanBuild(sim))
            {
                BuildKeysArmed = true;
                return true;
            }
            if (SelectedBuilding < 0) return false;
            Building b = sim.Buildings[SelectedBuilding];
            // Train keys only act for an own building that trains units.
            if (b.Owner != _localPlayer() || b.Def.Trains.Count == 0) return false;
            List<int> kinds = Trainable(sim, b);
            // Key k trains the k-th trainable kind; kinds beyond the key count have no key.
            for (int k = 0; k < CommandGrid.TrainKeys.Length && k < kinds.Count; k++)
                if (kb[CommandGrid.TrainKeys[k]].wasPressedThisFrame)
                {
                    Train(sim, b, kinds[k], shift);
                    return true;
                }
            return false;
        }

        /// <summary>The units a building trains that its owner's civilisation has.</summary>
        public static List<int> Trainable(GameSimulation sim, Building b)
        {
            // Keeps the building's definition order, which the train keys index into.
            var kinds = new List<int>();
            foreach (int k in b.Def.Trains)
                if (sim.CivOf(b.Owner).HasUnit(k)) kinds.Add(k);
            return kinds;
        }

        /// <summary>
        /// Queues a unit at a finished building; fill queues as many as the
        /// queue has room for and the owner can afford.
        /// </summary>
        public void Train(GameSimulation sim, Building b, int kind, bool fill)
        {
            // TrainKind may replace the requested kind for this owner; the checks and cost below
            // use the replacement.
            kind = sim.TrainKind(b.Owner, kind);
            if (!sim.CanTrainKind(b.Owner, kind)) return;
            Cost cost = sim.UnitCost(b.Owner, kind);
            PlayerState player = sim.Player(b.Owner);
            int queueSize = sim.Data.Rules.QueueSize;
            // An unfinished building, a full queue or an unaffordable single unit sends nothing.
            if (!b.Complete || b.Queue.Count >= queueSize || !player.CanAfford(cost)) return;
            int count = 1;
            if (fill)
            {
                // Example: queue size 5 with 2 queued gives 3; if only 2 are affordable the loop
                // stops at 2. One is already known to be affordable.
                count = queueSize - b.Queue.Count;
                while (count > 1 && !player.CanAfford(cost.Times(count))) count--;
            }
            Send(Command.Train(0, b.Id, kind, count));
        }

        /// <summary>Moves the selection to a world point, as an attack-move when armed or with ctrl.</summary>
        public void OrderMoveToWorld(Vector3 world)
        {
            // The armed flag is spent even when nothing is selected.
            bool attack = _attackArmed || (Keyboard.current?.ctrlKey.isPressed ?? false);
            _attackArmed = false;
            if (Selected.Count == 0) return;
            // The marker and target sit on the terrain whatever height the caller passed.
            world.y = _world.GroundHeight(world.x, world.z);
            Send(Command.Move(0, Selected.ToArray(), ToFix(world), attack));
            _renderer.AddClickMarker(world, attack ? AttackColour
                : new Color(0.35f, 0.95f, 0.35f));
        }

        /// <summary>Cycles the selection's formation through its four shapes.</summary>
        public void CycleFormation()
        {
            if (Selected.Count == 0) return;
            // The first selected unit's formation decides the next one for the whole selection.
            // Example: formation 3 wraps to 0.
            byte next = (byte)((_units().FormationOf[Selected[0]] + 1) % 4);
            Send(Command.Simple(0, CommandType.SetFormation, Selected.ToArray(), next));
        }

        /// <summary>
        /// Selected units with a battle cry, in order: exactly the units
        /// BattleCry acts on, so the HUD shows the same set.
        /// </summary>
        public List<int> CryUnits(GameSimulation sim)
        {
            var result = new List<int>();
            if (sim == null) return result;
            // Inactive units and units without a battle cry are left out.
            foreach (int u in Selected)
                if (sim.Units.IsActive(u) && sim.UnitDefOf(u).BattleCry != null) result.Add(u);
            return result;
        }

        public void BattleCry()
        {
            GameSimulation sim = Sim?.Invoke();
            if (sim == null) return;
            var ready = new List<int>();
            foreach (int u in CryUnits(sim))
                if (sim.Combat.BattleCryReady(u)) ready.Add(u);
            if (ready.Count > 0) Send(Command.BattleCry(0, ready.ToArray()));
        }

        /// <summary>Cycles the selection's engagement stance through its four settings.</summary>
        public void CycleStance()
        {
            if (Selected.Count == 0) return;
            // Like CycleFormation: the first selected unit's stance plus one, wrapped into 0..3.
            byte next = (byte)((_units().StanceOf[Selected[0]] + 1) % 4);
            Send(Command.Simple(0, CommandType.SetStance, Selected.ToArray(), next));
        }

        public void Send(Command c)
        {
            // With no Submit set, commands are dropped.
            Submit?.Invoke(c);
        }

        // ────────────────────── selection ──────────────────────

        bool IsMine(int i) => _units().Owner[i] == _localPlayer();

        /// <summary>
        /// Projects a point 0.9 units above the unit; z &gt; 0 keeps points in front of the camera,
        /// and the rest keeps them within the pixel rectangle.
        /// </summary>
        bool OnScreen(int i, out Vector2 screen)
        {
            Vector3 sp = _camera.WorldToScreenPoint(_renderer.Position[i] + Vector3.up * 0.9f);
            screen = sp;
            return sp.z > 0 && sp.x >= 0 && sp.y >= 0 && sp.x <= _camera.pixelWidth && sp.y <= _camera.pixelHeight;
        }

        void ClickSelect(Vector2 pointer, bool add)
        {
            UnitWorld units = _units();
            int best = -1;
            float bestDistance = PickPixels * PickPixels;
            for (int i = 0; i < units.Count; i++)
            {
                if (!_renderer.Shown[i] || !OnScreen(i, out Vector2 p)) continue;
                float d = (p - pointer).sqrMagnitude;
                // A foreign unit loses to an own unit whose squared distance is at most 1 px²
                // worse, so own units win near-ties.
                if (d < bestDistance || (d <= bestDistance + 1f && best >= 0 && !IsMine(best) && IsMine(i)))
                { bestDistance = d; best = i; }
            }
            // A double-click is a second click on the same unit within 0.35 s.
            bool doubleClick = best >= 0 && best == _lastClickUnit
                               && Time.unscaledTime - _lastClickTime < DoubleClickSeconds;
            _lastClickUnit = best;
            _lastClickTime = Time.unscaledTime;

            // With no unit picked, a building under the pointer becomes the inspection; otherwise
            // a plain click clears and a shift-click keeps the selection.
            if (best < 0)
            {
                GameSimulation sim = Sim?.Invoke();
                int b = sim != null ? PickBuilding(sim, _camera.ScreenPointToRay(pointer), ownOnly: false) : -1;
                if (b >= 0) { Selected.Clear(); SelectedBuilding = b; return; }
                if (!add) { Selected.Clear(); SelectedBuilding = -1; }
                return;
            }
            SelectedBuilding = -1;
            // Double-clicking an own unit selects all own active units of that kind that are on
            // screen.
            if (doubleClick && IsMine(best))
            {
                byte kind = units.Kind[best];
                SelectWhere(i => units.Kind[i] == kind && OnScreen(i, out _), add);
                return;
            }

            if (!add) Selected.Clear();
            // A foreign unit is shown alone, even with shift held.
            if (!IsMine(best)) { Selected.Clear(); Selected.Add(best); return; }
            // Shift-click on an already selected unit removes it; a plain click has just cleared
            // the list, so it re-adds.
            if (Selected.Contains(best)) { if (add) Selected.Remove(best); }
            else Selected.Add(best);
            // Drops a lone foreign unit left from an earlier click when own units are added to it.
            Selected.RemoveAll(i => !IsMine(i));
        }

        void BoxSelect(Rect box, bool add)
        {
            UnitWorld units = _units();
            if (!add) Selected.Clear();
            for (int i = 0; i < units.Count; i++)
                if (IsMine(i) && _renderer.Shown[i] && OnScreen(i, out Vector2 p) && box.Contains(p) && !Selected.Contains(i))
                    Selected.Add(i);
            Selected.Sort();
            // A shift-box that catches nothing keeps an inspected building.
            if (!add || Selected.Count > 0) SelectedBuilding = -1;
        }

        void SelectWhere(Func<int, bool> predicate, bool add)
        {
            UnitWorld units = _units();
            if (!add) Selected.Clear();
            for (int i = 0; i < units.Count; i++)
                if (IsMine(i) && units.IsActive(i) && predicate(i) && !Selected.Contains(i)) Selected.Add(i);
            Selected.Sort();
            SelectedBuilding = -1;
        }

        public void RecallGroup(int g, bool add)
        {
            // An empty group changes nothing and does not count toward a double-tap.
            if (_groups[g].Count == 0) return;
            SelectedBuilding = -1;
            if (!add) Selected.Clear();
            UnitWorld units = _units();
            foreach (int i in _groups[g]) if (units.IsActive(i) && !Selected.Contains(i)) Selected.Add(i);
            Selected.Sort();
            // A second press of the same digit within 0.4 s moves the camera to the group's
            // centre.
            bool doubleTap = _lastGroupKey == g && Time.unscaledTime - _lastGroupTime < 0.4f;
            _lastGroupKey = g;
            _lastGroupTime = Time.unscaledTime;
            if (doubleTap) _rig.SnapTo(Centre(_groups[g]), _rig.Distance, _rig.Yaw);
        }

        /// <summary>
        /// Averages renderer positions; Max(1, …) keeps an empty list from dividing by zero.
        /// </summary>
        Vector3 Centre(List<int> group)
        {
            Vector3 c = Vector3.zero;
            foreach (int i in group) c += _renderer.Position[i];
            return c / Mathf.Max(1, group.Count);
        }

        // ────────────────────── groups bar ──────────────────────

        public static readonly GameAction[] BarActions =
        {
            GameAction.SelectArmy, GameAction.SelectInfantry, GameAction.SelectRanged,
            GameAction.SelectCavalry, GameAction.SelectSiege, GameAction.SelectNavy,
            GameAction.SelectWorkers, GameAction.SelectIdleWorkers,
        };

        /// <summary>
        /// The strip's membership test: ships form their own group; workers
        /// and idle workers are land workers; among land combatants, siege
        /// attacks buildings only, cavalry is mounted, ranged shoots and
        /// infantry is the rest; the army holds them all.
        /// </summary>
        public static bool InGroup(GameSimulation sim, int u, UnitGroup g)
        {
            // The tests run in order, so each land group excludes the earlier ones: siege, then
            // mounted cavalry, then ranged, with infantry as the rest.
            UnitDef d = sim.UnitDefOf(u);
            bool ship = sim.Units.IsNaval(u);
            switch (g)
            {
                case UnitGroup.Navy: return ship;
                // A ship is none of the land groups.
                default:
                    // Ships belong to Navy only, whatever their definition says.
                    if (ship) return false;
                    switch (g)
                    {
                    case UnitGroup.Workers: return d.IsWorker;
                    case UnitGroup.Idle: return d.IsWorker && sim.Workers.IsIdle(u);
                    }
                    // Workers, generals and units without an attack are in no combat group, the
                    // army included.
                    if (d.IsWorker || d.IsGeneral || d.Attack == null) return false;
                    switch (g)
                    {
                        case UnitGroup.Siege: return d.Attack.BuildingsOnly;
                        case UnitGroup.Cavalry: return !d.Attack.BuildingsOnly && d.Armour == ArmourClass.Mounted;
                        case UnitGroup.Ranged: return (!d.Attack.BuildingsOnly
                            && d.Armour != ArmourClass.Mounted) && d.Attack.IsRanged;
                        case UnitGroup.Infantry: return !d.Attack.BuildingsOnly && d.Armour != ArmourClass.Mounted
                            && !d.Attack.IsRanged;
                        default: return true;        // the whole army
                    }
            }
        }

        /// <summary>Counts the local player's active units per group.</summary>
        public void CountGroups(GameSimulation sim, int[] counts)
        {
            // Groups are counted up to counts.Length; a unit is counted in every group it matches,
            // so army and class totals overlap, as do workers and idle workers.
            Array.Clear(counts, 0, counts.Length);
            int me = _localPlayer();
            // A negative local player index gets all zeros.
            if (me < 0) return;
            UnitWorld units = sim.Units;
            for (int u = 0; u < units.Count; u++)
            {
                if (units.Owner[u] != me || !units.IsActive(u)) continue;
                for (int g = 0; g < counts.Length; g++)
                    if (InGroup(sim, u, (UnitGroup)g)) counts[g]++;
            }
        }

        public void SelectGroup(UnitGroup g, bool add)
        {
            GameSimulation sim = Sim?.Invoke();
            if (sim == null || _localPlayer() < 0) return;
            // A shift press adds the group to the selection; the selection's first use here is to
            // spend an armed attack-move.
            SelectWhere(i => InGroup(sim, i, g), add);
            _attackArmed = false;
            // A second press of the same bar group within 0.35 s moves the camera to the
            // selection's centre.
            bool doubleTap = _lastBarGroup == g && Time.unscaledTime - _lastBarTime < DoubleClickSeconds;
            _lastBarGroup = g;
            _lastBarTime = Time.unscaledTime;
            if (Selected.Count == 0)
            {
                Notify(g == UnitGroup.Idle ? "No idle workers" : "None of those");
            }
            else if (doubleTap) _rig.SnapTo(Centre(Selected), _rig.Distance, _rig.Yaw);
        }

        /// <summary>
        /// A live view, not a copy: later edits to the group show through.
        /// </summary>
        public IReadOnlyList<int> ControlGroup(int g) => _groups[g];

        /// <summary>The control group a building's trainees join: 0 = none.</summary>
        public int RallyGroupOf(int building)
            => _rallyGroup.TryGetValue(building, out int g) ? g : 0;

        /// <summary>
        /// Steps through 0..9 forward or back; 0 clears the entry. Example: forward from 9 gives 0,
        /// back from 0 gives 9.
        /// </summary>
        public void CycleRallyGroup(int building, bool back = false)
        {
            int g = (RallyGroupOf(building) + (back ? _groups.Length - 1 : 1)) % _groups.Length;
            if (g == 0) _rallyGroup.Remove(building);
            else _rallyGroup[building] = g;
        }

        /// <summary>
        /// Call once per sim turn, after events are published, so each trained unit is added once.
        /// </summary>
        public void OnTurn(GameSimulation sim)
        {
            if (_rallyGroup.Count == 0) return;
            int me = _localPlayer();
            SimEventFeed feed = sim.Events;
            for (int i = 0; i < feed.Count; i++)
            {
                SimEvent e = feed[i];
                // Only units the local player trained, with a valid unit index, are considered.
                if (e.Type != SimEventType.UnitTrained || e.Player != me || e.Unit < 0) continue;
                if (!_rallyGroup.TryGetValue(e.Building, out int g)) continue;
                // A lost or captured building drops its rally entry the first time one of its
                // events is seen; otherwise the trainee is added unless already in the group.
                if (!sim.Buildings[e.Building].Alive || sim.Buildings[e.Building].Owner != me)
                    _rallyGroup.Remove(e.Building);
                else if (!_groups[g].Contains(e.Unit)) _groups[g].Add(e.Unit);
            }
        }
    }
}
