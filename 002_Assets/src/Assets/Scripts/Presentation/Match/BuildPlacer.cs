/*
 * Turns mouse and keyboard input during a build-placement mode into simulation commands, and draws
 * the placement preview. Begin opens a mode for one building index, and Cancel or Finish closes
 * it. While the mode is active, Update runs once per frame: it raycasts the pointer to a tile,
 * handles an ordinary building, a wall line or a gate, and returns at most one Command for the
 * caller to submit. Update also leaves the cursor tile, the tinted tiles, the result and the
 * message in shared fields, which Draw then renders as instanced tile batches and a ghost mesh.
 * Workers come from the selection or, in auto mode, from the nearest idle workers or gatherers,
 * sorted by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;

namespace WarOfTimes.Presentation.Match
{
    /// <summary>
    /// Sends builders off to raise a building. Walls are laid as lines between the corners you click, snapped to
    /// the dominant axis, so a near-straight drag gives a straight wall along x or along z, while a diagonal drag
    /// builds a diagonal one.
    /// </summary>
    public sealed class BuildPlacer
    {
        /// <summary>
        /// Length of the matrix and colour arrays. Draw flushes a batch whenever this many
        /// instances are filled, so any number of tiles can still be drawn.
        /// </summary>
        private const int Batch = 1023;

        /// <summary>
        /// The workers a build order sends when you haven't picked any.
        /// </summary>
        public const int AutoIdle = 3, AutoGatherers = 2;
        /// <summary>
        /// Invoked only in the ordinary-building path, when a left-click lands on a spot that fails
        /// the placement check.
        /// </summary>
        public Action Refused;

        /// <summary>
        /// _building is an index into Data.Buildings, and -1 means no placement mode is open.
        /// </summary>
        public bool Active => _building >= 0;
        /// <summary>
        /// Why the current spot fails, or that no workers could be sent. Null when there is nothing
        /// to report, and rewritten by every Update.
        /// </summary>
        public string Message { get; private set; }
        /// <summary>Instructions for the placement mode you're in, or null if you're not placing anything.</summary>
        public string Banner
        {
            get
            {
                if (!Active) return null;
                BuildingDef def = Def;
                string auto = _auto ? "  ·  the nearest idle workers go" : "";
                // Gate mode is tested before the anchor check because gate placement also runs
                // under a wall definition.
                if (def.IsWall && _gateMode)
                    return "Placing " + _sim().Data.Buildings[def.Gate].Name + ": click a straight run of 3 of your wall pieces"
                        + auto + "  ·  Shift: keep placing  ·  right-click/Esc: cancel";
                if (def.IsWall && !_hasAnchor)
                    return "Placing " + def.Name + ": click where the wall starts" + auto + "  ·  right-click/Esc: cancel";
                // Length is pieces times tile size. For example, 5 pieces at a tile size of 2 read
                // as 10 m, with the cost of only the placeable pieces.
                if (def.IsWall)
                    return $"Placing {def.Name}: {_pieces} pieces, {_pieces * TerrainMeshBuilder.TileSize:0} m, {CostText(_lineCost)}"
                        + "  ·  click the next corner  ·  right-click/Enter: finish  ·  Esc: cancel";
                return "Placing " + def.Name + ": left-click to build" + auto + "  ·  Shift: keep placing  ·  right-click/Esc: cancel";
            }
        }

        /// <summary>
        /// True from the first wall corner through every chained stretch, until Finish or Cancel.
        /// </summary>
        public bool LayingWall => Active && _hasAnchor;

        /// <summary>
        /// A delegate rather than a stored instance, so every call reads whichever simulation is
        /// current.
        /// </summary>
        private readonly Func<GameSimulation> _sim;
        private readonly BuildingRenderer _buildings;
        private readonly WorldView _world;
        private readonly Camera _camera;
        private readonly Material _overlay, _ghost;
        private readonly Func<int> _localPlayer;
        /// <summary>
        /// One tile mesh serves both the territory ring and the placement tiles; only the
        /// per-instance colour differs.
        /// </summary>
        private readonly Mesh _tile = BuildingMeshes.Tile();

        /// <summary>
        /// Shader property ids are looked up once. Submit uses them to upload the per-instance
        /// colour array.
        /// </summary>
        private static readonly int RingColorId = Shader.PropertyToID("_RingColor");
        private static readonly int TeamColorId = Shader.PropertyToID("_TeamColor");
        /// <summary>
        /// Green tint for tiles that can be built on and red for those that can't. Alpha keeps the
        /// terrain visible beneath.
        /// </summary>
        private static readonly Color Good = new Color(0.30f, 0.95f, 0.35f, 0.45f), Bad = new Color(1.00f, 0.25f, 0.20f, 0.50f);

        /// <summary>
        /// Border rings and placement tiles are drawn as instanced batches of one tile mesh, coloured per instance.
        /// </summary>
        private readonly Matrix4x4[] _matrices = new Matrix4x4[Batch];
        private readonly Vector4[] _colours = new Vector4[Batch];
        private readonly List<MaterialPropertyBlock> _blocks = new List<MaterialPropertyBlock>();
        /// <summary>
        /// Reset to zero at the start of each Draw. Each Submit takes the next block in the list
        /// and adds one if needed, so every batch in a frame has its own block, and the blocks are
        /// reused in later frames.
        /// </summary>
        private int _blockIndex;

        private int _building = -1;
        /// <summary>How far around the cursor, in tiles, the territory border is drawn.</summary>
        private const int TerritoryRadius = 40;

        /// <summary>
        /// _x/_y is the top-left tile of the footprint under the cursor, _wallX/_wallY the start of
        /// the current wall stretch, and _endX/_endY its snapped end.
        /// </summary>
        private int _x, _y, _wallX, _wallY, _endX, _endY;
        /// <summary>
        /// Count of placeable wall pieces in this frame's line preview. Pieces over your own wall
        /// are not counted.
        /// </summary>
        private int _pieces;
        private bool _gateMode;
        /// <summary>
        /// _dragFromAnchor is set by the press that drops the first corner, so the release of that
        /// same press ends the first stretch. _hasSpot records whether this frame's raycast hit
        /// ground; without it Draw shows nothing.
        /// </summary>
        private bool _hasAnchor, _dragFromAnchor, _hasSpot, _auto;
        private Cost _lineCost;
        private PlacementResult _result;
        /// <summary>
        /// Tiles to tint, as x, y and whether each is placeable. Cleared and refilled on every
        /// Update that hits ground.
        /// </summary>
        private readonly List<ValueTuple<int, int, bool>> _tiles = new List<ValueTuple<int, int, bool>>();

        public BuildPlacer(Func<GameSimulation> sim, BuildingRenderer buildings, WorldView world, Camera camera,
            Material overlay, Material ghost, Func<int> localPlayer)
        { _sim = sim; _buildings = buildings; _world = world; _camera = camera; _overlay = overlay; _ghost = ghost; _localPlayer = localPlayer; }

        /// <summary>
        /// gate selects gate placement into an existing wall. auto lets an order go out with
        /// nothing selected, using the nearest idle workers or gatherers.
        /// </summary>
        public void Begin(int index, bool gate = false, bool auto = false)
        { _building = index; _gateMode = gate; _auto = auto; _hasAnchor = _dragFromAnchor = false; Message = null; }
        public void Cancel()
        { _building = -1; _hasAnchor = _dragFromAnchor = false; Message = null; }
        /// <summary>
        /// Same as Cancel: every wall stretch has already been sent as its own command, so nothing
        /// is left to submit.
        /// </summary>
        public void Finish() => Cancel();

        /// <summary>
        /// Looked up from the current simulation on every access, so it is only valid while Active.
        /// </summary>
        private BuildingDef Def => _sim().Data.Buildings[_building];

        public Command Update(Vector2 pointer, Mouse mouse, Keyboard kb, IReadOnlyList<int> workers, bool overUi)
        {
            if (!Active) return null;
            // With auto off, an empty selection leaves nobody to send, so the mode closes instead
            // of waiting.
            if (kb.escapeKey.wasPressedThisFrame || (!_auto && workers.Count == 0)) { Cancel(); return null; }
            GameSimulation sim = _sim();
            BuildingDef def = Def;

            Vector3 hit = default;
            // A pointer over UI never places. With no ground hit, _hasSpot stays false and Draw
            // skips the whole preview.
            _hasSpot = !overUi && _world.Raycast(_camera.ScreenPointToRay(pointer), out hit);
            if (!_hasSpot) { Message = null; return null; }

            float t = TerrainMeshBuilder.TileSize;
            // Centres the footprint on the cursor. With tile size 2, Size 3 and hit.x 10.4: 5.2 -
            // 1.5 = 3.7, which rounds to 4, so the footprint covers tiles 4 to 6 around tile 5.
            _x = Mathf.RoundToInt(hit.x / t - def.Size * 0.5f);
            _y = Mathf.RoundToInt(hit.z / t - def.Size * 0.5f);
            int player = _localPlayer();
            // Cleared before the branches so that each mode starts its own tint list.
            _tiles.Clear();

            // A mine's footprint is its deposit, so it snaps to the deposit under the cursor rather than
            // placing around the point.
            if (def.Mine is { Deposit: true })
                SnapToDeposit(sim, def, hit.x / t, hit.z / t);

            // Walls and gates check tile by tile, so they return here before the whole-footprint
            // check below.
            if (def.IsWall)
            {
                if (_gateMode) return UpdateGate(sim, def, player, mouse, kb, workers);
                return UpdateWall(sim, def, player, mouse, kb, workers);
            }

            // One check covers the whole footprint, so all Size×Size tiles share a single colour.
            _result = sim.CheckPlacement(player, def.Index, _x, _y);
            Message = _result == PlacementResult.Ok ? null : Describe(_result);
            for (int dy = 0; dy < def.Size; dy++) for (int dx = 0; dx < def.Size; dx++)
                _tiles.Add((_x + dx, _y + dy, _result == PlacementResult.Ok));

            // A refused click gets feedback.
            if (mouse.leftButton.wasPressedThisFrame && _result != PlacementResult.Ok) Refused?.Invoke();

            // Shift keeps you in the mode. A click with no worker to send does nothing.
            if (mouse.leftButton.wasPressedThisFrame && _result == PlacementResult.Ok)
            {
                // Auto-picked workers are measured from the footprint's centre.
                int[] gang = Workers(sim, workers, player, _x, _y, def.Size);
                if (gang.Length == 0) { Message = "No workers to send"; return null; }
                Command cmd = Command.Build(0, gang, def.Index, _x, _y);
                // Without Shift, a successful order ends the mode. With Shift held, the next click
                // places another copy.
                if (!kb.shiftKey.isPressed) Cancel();
                return cmd;
            }
            return null;
        }

        /// <summary>
        /// A mine's footprint is its deposit: the one nearest the cursor, so the building lands centred on it.
        /// </summary>
        private void SnapToDeposit(GameSimulation sim, BuildingDef def, float cx, float cy)
        {
            int best = -1;
            // A squared distance limit compared against squared distances to deposit centres, so
            // no square root is needed.
            float bestDist = 6.25f;   // within 2.5 tiles of the point under the cursor
            int cxi = Mathf.FloorToInt(cx), cyi = Mathf.FloorToInt(cy);
            // Scans a 7×7 tile square around the cursor tile. A deposit met on several of its
            // tiles gives the same distance each time, and the strict comparison keeps the first
            // match.
            for (int dy = -3; dy <= 3; dy++)
            for (int dx = -3; dx <= 3; dx++)
            {
                int d = sim.Resources.DepositAt(cxi + dx, cyi + dy);
                if (d < 0) continue;
                sim.Resources.Footprint(d, out int dx0, out int dy0, out int size);
                // Measured from the deposit's centre. For a deposit at (10,10) of size 2, the
                // centre is (11,11); a cursor at (11.3,12.1) gives 0.09 + 1.21 = 1.3, inside the
                // limit.
                float ex = dx0 + size * 0.5f - cx, ey = dy0 + size * 0.5f - cy;
                float dist = ex * ex + ey * ey;
                if (dist < bestDist) { bestDist = dist; best = d; }
            }
            if (best < 0) return;
            sim.Resources.Footprint(best, out int left, out int top, out int mineSize);
            // With Size 4 over a deposit of size 2 the offset is 1. With Size 3 it is 1/2 = 0, so
            // the extra tile falls to the right and below.
            _x = left - (def.Size - mineSize) / 2;    // centre the building on the deposit
            _y = top - (def.Size - mineSize) / 2;
        }

        private Command UpdateWall(GameSimulation sim, BuildingDef def, int player, Mouse mouse, Keyboard kb, IReadOnlyList<int> workers)
        {
            // Reset every frame, so the banner and the cost shown always describe the current
            // line.
            _pieces = 0; _lineCost = default;
            // Returns before the Enter check, so Enter has no effect while the cursor is off the
            // map.
            if (!sim.Map.InBounds(_x, _y)) { Message = Describe(PlacementResult.OutOfBounds); return null; }

            if (_hasAnchor && ((kb.enterKey.wasPressedThisFrame) || (kb.numpadEnterKey.wasPressedThisFrame)))
            { Finish(); return null; }   // everything already laid had its command submitted as you dragged

            // First-corner phase: only the cursor tile is previewed. The press that sets the
            // anchor also arms _dragFromAnchor.
            if (!_hasAnchor)
            {
                _result = sim.CheckPlacement(player, def.Index, _x, _y);
                // Starting on one of your own wall pieces is allowed.
                bool open = _result == PlacementResult.Ok || OwnWallAt(sim, player, _x, _y);
                Message = open ? null : Describe(_result);
                _tiles.Add((_x, _y, open));
                if (open && mouse.leftButton.wasPressedThisFrame)
                { _hasAnchor = _dragFromAnchor = true; _wallX = _x; _wallY = _y; }
                return null;
            }

            // Caps the steps from the anchor at MaxWallLength - 1 and keeps the end on the map.
            Snap(sim, _wallX, _wallY, _x, _y, sim.Data.Rules.MaxWallLength - 1, out _endX, out _endY);
            // Tiles come back as flat indices. With width 100, index 257 decodes to (57, 2).
            List<int> line = sim.WallLine(_wallX, _wallY, _endX, _endY);
            Cost each = sim.BuildingCost(player, def.Index);
            PlayerState ps = sim.Player(player);
            PlacementResult first = PlacementResult.Ok;

            foreach (int i in line)
            {
                int tx = i % sim.Map.Width, ty = i / sim.Map.Width;
                // Your own wall tiles add no piece, no cost and no tint.
                if (OwnWallAt(sim, player, tx, ty)) continue;            // laying over your own wall is fine
                PlacementResult r = sim.CheckPlacement(player, def.Index, tx, ty);
                // Affordability counts every piece of this line laid so far.
                if (r == PlacementResult.Ok && !ps.CanAfford(each.Times(_pieces + 1))) r = PlacementResult.CannotAfford;
                if (r == PlacementResult.Ok) _pieces++;
                else if (first == PlacementResult.Ok) first = r;
                _tiles.Add((tx, ty, r == PlacementResult.Ok));
            }

            _lineCost = each.Times(_pieces);
            // The line is shown as valid if even one piece can be placed.
            _result = _pieces > 0 ? PlacementResult.Ok : first;
            Message = first == PlacementResult.Ok ? null
                : _pieces > 0 ? Describe(first) + " (the red pieces are skipped)"
                : Describe(first);

            bool finish = false;
            if (mouse.leftButton.wasPressedThisFrame && !_dragFromAnchor) finish = true;
            // The drag's release clears _dragFromAnchor even when the stretch is empty, so from
            // then on each new press ends a stretch.
            if (mouse.leftButton.wasReleasedThisFrame && _dragFromAnchor) { _dragFromAnchor = false; finish = true; }

            // Each stretch becomes its own BuildWall command, and the next one starts where it ended.
            if (!finish || _endX == _wallX && _endY == _wallY) return null;
            if (_pieces == 0) return null;
            int[] gangW = Workers(sim, workers, player, _wallX, _wallY, 1);
            if (gangW.Length == 0) { Message = "No workers to send"; return null; }
            Command cmd = Command.BuildWall(0, gangW, def.Index, _wallX, _wallY, _endX, _endY);
            // Chains the corners: the end of this stretch becomes the anchor of the next, and the
            // mode stays open.
            _wallX = _endX; _wallY = _endY;
            return cmd;
        }

        private Command UpdateGate(GameSimulation sim, BuildingDef def, int player, Mouse mouse, Keyboard kb, IReadOnlyList<int> workers)
        {
            // The affordability check uses three times the gate's cost.
            Cost each = sim.BuildingCost(player, def.Gate).Times(3);
            int dx = 0, dy = 0;
            // On success, GateRun gives the run's direction (dx, dy). The tiles at -1, 0 and +1
            // along it are then tinted as the gate's span.
            bool ok = sim.Map.InBounds(_x, _y) && sim.GateRun(player, def.Index, _x, _y, out dx, out dy);
            bool afford = sim.Player(player).CanAfford(each);
            bool good = ok && afford;
            if (ok) for (int i = -1; i <= 1; i++) _tiles.Add((_x + i * dx, _y + i * dy, good));
            else _tiles.Add((_x, _y, false));
            // Any failure sets _result to CannotAfford. Message is what tells a bad spot apart
            // from too few resources.
            _result = good ? PlacementResult.Ok : PlacementResult.CannotAfford;
            Message = !ok ? "Click the middle of 3 of your wall pieces in a straight line"
                    : !afford ? Describe(PlacementResult.CannotAfford) : null;

            if (!good || !mouse.leftButton.wasPressedThisFrame) return null;
            // Workers are measured from the clicked middle tile.
            int[] gang = Workers(sim, workers, player, _x, _y, 1);
            if (gang.Length == 0) { Message = "No workers to send"; return null; }
            Command cmd = Command.PlaceGate(0, gang, def.Index, _x, _y);
            if (!kb.shiftKey.isPressed) Cancel();
            return cmd;
        }

        /// <summary>
        /// Which point along the drag is the wall's actual end. A drag within 22.5° of an axis snaps to that axis;
        /// anything else is a diagonal. The end is kept on the map.
        /// </summary>
        private static void Snap(GameSimulation sim, int ax, int ay, int x, int y, int max, out int ex, out int ey)
        {
            // 414/1000 approximates tan 22.5°. A drag of (10,3) gives 3000 ≤ 4140, so it runs
            // horizontal with length 10. A drag of (10,6) is diagonal with length (10+6+1)/2 = 8,
            // ending at anchor + (8,8). No drag at all snaps horizontal with length 0.
            int dx = x - ax, dy = y - ay;
            int ad = Mathf.Abs(dx), az = Mathf.Abs(dy);
            int sx = System.Math.Sign(dx), sz = System.Math.Sign(dy);
            int length;
            if (az * 1000 <= ad * 414) { sz = 0; length = ad; }         // within 22.5° of horizontal → horizontal
            else if (ad * 1000 <= az * 414) { sx = 0; length = az; }    // within 22.5° of vertical → vertical
            else length = (ad + az + 1) / 2;                            // a genuine diagonal keeps its reach

            length = Mathf.Min(length, max);

            // Pull the end back until it lies on the map.
            while (length > 0 && !sim.Map.InBounds(ax + sx * length, ay + sz * length)) length--;
            ex = ax + sx * length; ey = ay + sz * length;
        }

        /// <summary>Laying a wall over one of your own wall pieces is normal, so that cell isn't an error.</summary>
        private static bool OwnWallAt(GameSimulation sim, int player, int x, int y)
        {
            if (!sim.Map.InBounds(x, y)) return false;
            int idx = sim.Buildings.At(x, y);
            if (idx < 0) return false;
            Building b = sim.Buildings[idx];
            // Gates count as well, so a new line may run through one of your own gates.
            return b.Alive && b.Owner == player && (b.Def.IsWall || b.Def.IsGate);
        }

        private static string CostText(Cost c)
        {
            var bits = new List<string>();
            if (c.Food > 0) bits.Add($"{c.Food} food");
            if (c.Wood > 0) bits.Add($"{c.Wood} wood");
            if (c.Stone > 0) bits.Add($"{c.Stone} stone");
            if (c.Gold > 0) bits.Add($"{c.Gold} gold");
            if (c.Iron > 0) bits.Add($"{c.Iron} iron");
            if (c.Coal > 0) bits.Add($"{c.Coal} coal");
            // Lists only the non-zero resources, and an all-zero cost reads as free.
            return bits.Count == 0 ? "free" : string.Join(" ", bits);
        }

        /// <summary>
        /// Who's ordered to do it. Selected workers go; with none selected and auto on, the nearest idle workers,
        /// or failing that the nearest gatherers and woodcutters.
        /// </summary>
        private int[] Workers(GameSimulation sim, IReadOnlyList<int> selected, int player, int x, int y, int size)
        {
            var chosen = new List<int>();
            // The selection is filtered to your own workers. When any remain, or when auto is off,
            // they are the whole crew, possibly none.
            foreach (int u in selected) if (sim.Units.Owner[u] == player && sim.Workers.IsWorker(u)) chosen.Add(u);
            if (chosen.Count > 0 || !_auto) return chosen.ToArray();

            float t = TerrainMeshBuilder.TileSize;
            var at = new Vector2((x + size * 0.5f) * t, (y + size * 0.5f) * t);
            // Up to AutoIdle idle workers go. Gatherers, up to AutoGatherers, are taken only when
            // no idle worker exists.
            Nearest(sim, player, at, w => sim.Workers.IsIdle(w), AutoIdle, chosen);
            if (chosen.Count == 0)
                Nearest(sim, player, at, w => sim.Workers.TaskOf(w) == WorkerTask.Gather, AutoGatherers, chosen);
            chosen.Sort();   // the same order on every peer, which keeps the sim deterministic
            return chosen.ToArray();
        }

        private static void Nearest(GameSimulation sim, int player, Vector2 at, Func<int, bool> filter, int count, List<int> into)
        {
            var found = new List<ValueTuple<float, int>>();
            UnitWorld u = sim.Units;
            for (int i = 0; i < u.Count; i++)
            {
                if (u.Owner[i] != player || !u.IsActive(i) || !sim.Workers.IsWorker(i) || !filter(i)) continue;
                // Squared distance in world units on the ground plane, from the fixed-point X and
                // Z positions to the target point.
                Vector2 p = new Vector2(u.Position[i].X.ToFloat(), u.Position[i].Z.ToFloat());
                found.Add(((p - at).sqrMagnitude, i));
            }
            found.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));   // id is the tie-break that stays deterministic
            for (int n = 0; n < found.Count && n < count; n++) into.Add(found[n].Item2);
        }

        /// <summary>
        /// Any result without a listed text falls back to its enum name.
        /// </summary>
        public static string Describe(PlacementResult r) => r switch
        {
            PlacementResult.OutOfBounds => "Off the map",
            PlacementResult.NotOwnTerritory => "Outside your territory",
            PlacementResult.Water => "Can't build on water",
            PlacementResult.Cliff => "Can't build on a cliff",
            PlacementResult.TooSteep => "Too steep",
            PlacementResult.BuildingInTheWay => "A building is in the way",
            PlacementResult.ResourceInTheWay => "A tree, mine or animal is in the way",
            PlacementResult.CannotAfford => "Not enough resources",
            PlacementResult.NotThisCiv => "Your civ can't build this",
            PlacementResult.NeedsShore => "Needs a shore: water along one side",
            PlacementResult.NeedsEra => "Needs a later era",
            PlacementResult.NeedsDeposit => "Must cover a gold or stone deposit or its rubble",
            PlacementResult.Rubble => "Only a mine can be built on rubble",
            _ => r.ToString()
        };

        public void Draw()
        {
            // Renders the state left by the last Update, so it shows nothing without a ground hit
            // this frame.
            if (!Active || !_hasSpot) return;
            GameSimulation sim = _sim();
            BuildingDef def = Def;
            int player = _localPlayer();
            float t = TerrainMeshBuilder.TileSize;

            _blockIndex = 0;

            // Your territory's border near the cursor: owned tiles with at least one neighbour you don't own.
            var overlayRp = new RenderParams(_overlay) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, receiveShadows = false, worldBounds = new Bounds(Vector3.zero, Vector3.one * 100000f) };
            Color col = TeamColours.For(player);
            var ring = new Vector4(col.r, col.g, col.b, 0.55f);
            int count = 0;
            // Scans an 81×81 square around the footprint's centre, then keeps only tiles inside a
            // circle of radius 40.
            int cx = _x + def.Size / 2, cy = _y + def.Size / 2;
            for (int iy = cy - TerritoryRadius; iy <= cy + TerritoryRadius; iy++)
            for (int ix = cx - TerritoryRadius; ix <= cx + TerritoryRadius; ix++)
            {
                if (!Owned(sim, ix, iy, player)) continue;
                // Interior tiles, owned on all four sides, are skipped. Off-map neighbours count
                // as unowned, so the map edge also draws as border.
                if (Owned(sim, ix - 1, iy, player) && Owned(sim, ix + 1, iy, player) && Owned(sim, ix, iy - 1, player) && Owned(sim, ix, iy + 1, player)) continue;
                int ex = ix - cx, ey = iy - cy;
                if (ex * ex + ey * ey > TerritoryRadius * TerritoryRadius) continue;
                // The ring sits lower (0.08) than the placement tiles (0.15), so the tints draw on
                // top of it.
                _matrices[count] = TileMatrix(ix, iy, t, 0.08f);
                _colours[count] = ring;
                if (++count == Batch) { Submit(overlayRp, _tile, count, RingColorId); count = 0; }
            }
            if (count > 0) Submit(overlayRp, _tile, count, RingColorId);

            count = 0;
            foreach (var (x, y, ok) in _tiles)
            {
                // Tiles off the map, for example at the edge of a wall line, are left undrawn.
                if (!sim.Map.InBounds(x, y)) continue;
                _matrices[count] = TileMatrix(x, y, t, 0.15f);
                Color c = ok ? Good : Bad;
                _colours[count] = new Vector4(c.r, c.g, c.b, c.a);
                // The tile tints reuse the overlay material and its ring colour property, with
                // per-instance colours.
                if (++count == Batch) { Submit(overlayRp, _tile, count, RingColorId); count = 0; }
            }
            if (count > 0) Submit(overlayRp, _tile, count, RingColorId);

            if (!def.IsWall)
            {
                var ghostRp = new RenderParams(_ghost) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, receiveShadows = false, worldBounds = new Bounds(Vector3.zero, Vector3.one * 100000f) };
                // The ghost takes your team colour when placement is valid and turns red
                // otherwise.
                Color gc = _result == PlacementResult.Ok ? col : new Color(0.8f, 0.2f, 0.2f);
                Vector3 pos = _buildings.CentreOf(_x, _y, def.Size);
                Quaternion rot = Quaternion.identity;
                if (def.Shore)
                {
                    // A shore building is turned toward the water and raised to at least water
                    // level.
                    rot = BuildingRenderer.ShoreTurn(sim, _x, _y, def.Size);
                    pos.y = Mathf.Max(pos.y, TerrainMeshBuilder.WaterLevel);
                }
                _matrices[0] = Matrix4x4.TRS(pos, rot, Vector3.one);
                // The ghost's colour is converted to linear space before upload.
                _colours[0] = new Vector4(gc.linear.r, gc.linear.g, gc.linear.b, 1f);
                // The mesh depends on the building and on the player's current era.
                Submit(ghostRp, _buildings.MeshFor(def.Index, sim.EraOf(player)), 1, TeamColorId);
            }
        }

        private static bool Owned(GameSimulation sim, int x, int y, int player)
            => sim.Map.InBounds(x, y) && sim.Territory.IsOwnedBy(sim.Map.Index(x, y), player);

        private Matrix4x4 TileMatrix(int x, int y, float t, float lift)
        {
            // Centres the tile at ground height plus a lift, scaled to 94% of a tile so thin gaps
            // separate neighbouring tiles.
            float cx = (x + 0.5f) * t, cz = (y + 0.5f) * t;
            return Matrix4x4.TRS(new Vector3(cx, _world.GroundHeight(cx, cz) + lift, cz),
                Quaternion.identity, new Vector3(t * 0.94f, 1f, t * 0.94f));
        }

        private void Submit(RenderParams rp, Mesh mesh, int count, int colourId)
        {
            if (_blockIndex == _blocks.Count) _blocks.Add(new MaterialPropertyBlock());
            MaterialPropertyBlock props = _blocks[_blockIndex++];
            // Uploads the whole colour array, though only the first count entries belong to drawn
            // instances.
            props.SetVectorArray(colourId, _colours);
            rp.matProps = props;
            Graphics.RenderMeshInstanced(in rp, mesh, 0, _matrices, count);
        }
    }
}
