using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Combat;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;

namespace WarOfTimes.AI
{
    /// <summary>
    /// What one player is allowed to know about the game — the fog of war applied to the
    /// whole world, not just to how things are drawn.
    ///
    /// The point of fog for the AI: an opponent has to do what a player has to do — scout,
    /// keep an eye on things, remember where it last saw a thing. So every query here asks
    /// "is this visible" or "has this been explored" first.
    ///
    /// One subtlety: while you can SEE a unit, this gives you its exact hit points. A unit
    /// that has slipped back into the fog is not reported at all.
    ///
    /// COST: building the view scans EVERY unit and EVERY building in the world, so it is
    /// the most expensive thing the view does; Work counts it.
    /// </summary>
    public sealed class PlayerView
    {
        private readonly GameSimulation _sim;
        public readonly byte Player;
        public readonly GameData Data;

        public readonly int Players, MapWidth, MapHeight;
        public readonly int TicksPerSecond, TicksPerTurn;
        public readonly FogMode Fog;
        public readonly int CapitalGraceSeconds;

        public readonly List<UnitInfo> Own = new List<UnitInfo>();
        public readonly List<UnitInfo> Enemies = new List<UnitInfo>();
        public readonly List<BuildingInfo> OwnBuildings = new List<BuildingInfo>();
        public readonly List<BuildingInfo> SeenBuildings = new List<BuildingInfo>();

        // What we last saw each node with, per node. While a node is in the fog it can be
        // empty and we do not know — exactly as the player would not know.
        private readonly int[] _nodeAmount;

        // Resource nodes bucketed by kind and position, once. The buckets are 16x16 tiles,
        // so a "nearest within R" ends up looking at a handful of entries instead of all
        // of them, and still returns the lowest id among equally near nodes.
        private const int Bucket = 16;
        private readonly int _bucketsWide, _bucketsHigh;
        private readonly List<int>[][] _buckets;

        /// <summary>
        /// How much work the view has done — units and buildings scanned, plus what the
        /// resource queries walk.
        /// </summary>
        public long Work;

        public PlayerView(GameSimulation sim, int player)
        {
            _sim = sim;
            Player = (byte)player;
            Data = sim.Data;
            Players = sim.Players;
            MapWidth = sim.Map.Width;
            MapHeight = sim.Map.Height;
            TicksPerSecond = sim.Settings.TicksPerSecond;
            TicksPerTurn = sim.Settings.TicksPerTurn;
            Fog = sim.Settings.Fog;
            CapitalGraceSeconds = sim.Settings.CapitalGraceSeconds;

            var nodes = sim.Map.Resources;
            _nodeAmount = new int[nodes.Count];
            // Ceiling division, so a partial strip still gets a bucket: a 100-tile-wide map gives
            // (100 + 15) / 16 = 7 columns.
            _bucketsWide = (MapWidth + Bucket - 1) / Bucket;
            _bucketsHigh = (MapHeight + Bucket - 1) / Bucket;
            _buckets = new List<int>[7][];
            for (int k = 0; k < _buckets.Length; k++)
            {
                // Node kinds index the first dimension, so every ResourceKind value must be below
                // 7 or the constructor throws.
                _buckets[k] = new List<int>[_bucketsWide * _bucketsHigh];
                for (int b = 0; b < _buckets[k].Length; b++) _buckets[k][b] = new List<int>();
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                // Unseen nodes start out reporting the map's initial amount, not zero, until a
                // sighting updates them.
                _nodeAmount[i] = nodes[i].Amount;
                // A node is filed under the bucket holding its corner tile (X, Y), not its centre,
                // so its centre can sit up to Size/2 tiles into a neighbouring bucket.
                _buckets[(int)nodes[i].Kind][(nodes[i].Y / Bucket) * _bucketsWide + nodes[i].X / Bucket].Add(i);
            }
        }

        // --- Time and the economy ------------------------------------------------------

        public int Turn => _sim.Turn;
        public int Tick => _sim.Tick;
        /// <summary>Seconds of game time.</summary>
        public int Seconds => _sim.Tick / TicksPerSecond;
        /// <summary>
        /// Clamped to 1 so callers can divide by it; with 20 ticks a second and 30 ticks a turn the
        /// integer quotient would be 0.
        /// </summary>
        public int TurnsPerSecond => System.Math.Max(1, TicksPerSecond / TicksPerTurn);

        public PlayerState Me => _sim.Player(Player);
        public int Stock(ResourceType r) => Me.Stock(r);
        public bool CanAfford(Cost c) => Me.CanAfford(c);
        public bool Defeated => Me.Defeated;

        public int CapitalId => Me.Capital;
        public bool CapitalLost => Me.CapitalLost;

        /// <summary>
        /// Your own grace clock, in game seconds, as the simulation's outcome rules report
        /// it for this player.
        /// </summary>
        public Math.Fix64 GraceSecondsLeft => _sim.Outcome.GraceSecondsLeft(Player);

        // --- Watching opponents (the same fog rules apply) ------------------------------

        public bool IsDefeated(int player) => _sim.Player(player).Defeated;

        /// <summary>
        /// The player who has won, or -1. The win rule lives in the simulation's outcome.
        /// </summary>
        public int Winner => _sim.Outcome.Winner;

        // --- The general you are rescuing ----------------------------------------------

        /// <summary>
        /// Your general's unit, as the simulation reports it for this player.
        /// </summary>
        public int GeneralUnit => _sim.Generals.UnitOf(Player);
        public bool GeneralDead => _sim.Generals.IsDead(Player);
        public bool GeneralReviving => _sim.Generals.IsReviving(Player);
        public bool CanReviveGeneral => _sim.Generals.CanRevive(Player);

        public void Refresh()
        {
            // Everything handed out before this call is stale after it. Because units and
            // buildings are visited in ascending index, Own and Enemies come out sorted by Id,
            // which the binary searches below rely on.
            Own.Clear(); Enemies.Clear(); OwnBuildings.Clear(); SeenBuildings.Clear();
            var units = _sim.Units;
            var grid = units.Grid;
            var vis = _sim.Vision;
            var combat = _sim.Combat;

            for (int i = 0; i < units.Count; i++)
            {
                // Counted before the Alive check, so dead slots cost as much as live ones.
                Work++;
                if (!units.Alive[i]) continue;
                byte owner = units.Owner[i];
                bool mine = owner == Player;
                // Someone else's unit counts only if WE can see it this turn — that is
                // what fog means, through the player's own eyes. (IsActive, not IsSolid:
                // a unit ON a boat is tucked under the map and is not "seen" at all.)
                if (!mine && !(units.IsActive(i) && vis.IsVisible(Player, grid.CellIndexOf(units.Position[i])))) continue;

                var def = _sim.UnitDefOf(i);
                var info = new UnitInfo
                {
                    Id = i,
                    Generation = units.Generation[i],
                    Owner = owner,
                    Kind = def.Kind,
                    Position = units.Position[i],
                    Hp = combat.Hp(i),
                    MaxHp = def.Hp,
                    GarrisonedIn = -1,
                    TaskTarget = -1,
                    CombatTarget = -1,
                    CryTarget = -1,
                };
                if (mine)
                {
                    info.GarrisonedIn = units.GarrisonedIn[i];
                    info.Moving = units.IsMoving(i);
                    info.Task = _sim.Workers.TaskOf(i);
                    info.TaskTarget = _sim.Workers.TargetOf(i);
                    // Workers and fishers use the worker system's own idea of idle. Other units
                    // are idle when neither moving nor holding a combat target.
                    info.Idle = (def.IsWorker || def.IsFisher)
                        ? _sim.Workers.IsIdle(i)
                        : (!info.Moving && combat.TargetOf(i) < 0);
                    info.Carry = _sim.Workers.CarryOf(i);
                    info.CombatTarget = combat.TargetOf(i);
                    info.Stance = (Sim.Commands.Stance)units.StanceOf[i];
                    info.HeadingIntoGarrison = _sim.Garrisons.IsHeadingIn(i);
                    // The battle-cry target is only asked for when the current combat target is a
                    // unit; otherwise CryTarget stays -1 and CryGap stays at its default.
                    if (def.BattleCry != null && combat.TargetKindOf(i) == TargetKind.Unit)
                        info.CryTarget = combat.BattleCryTarget(i, out info.CryGap);
                    Own.Add(info);
                }
                else Enemies.Add(info);
            }

            var buildings = _sim.Buildings;
            for (int b = 0; b < buildings.Count; b++)
            {
                Work++;
                Building building = buildings[b];
                if (!building.Alive) continue;
                bool mine = building.Owner == Player;

                if (!mine && !BuildingInSight(building)) continue;

                var info = new BuildingInfo
                {
                    Id = building.Id,
                    Def = building.Def,
                    Owner = building.Owner,
                    X = building.X,
                    Y = building.Y,
                    Center = building.Center,
                    Complete = building.Complete,
                    HitPoints = building.HitPoints,
                    HpFraction = building.HpFraction,
                    CapitalOf = CapitalOwner(building.Id),
                    CaptureProgress = building.CaptureProgress,
                    CapturingPlayer = building.CapturingPlayer,
                    Capturable = _sim.Capture.IsCapturable(building),
                    Farmer = -1,
                    Research = -1,
                    Mine = building.Def.Mine != null ? (int)building.MineResource : -1,
                    Deposit = building.Deposit,
                };
                if (mine)
                {
                    info.GarrisonCount = building.Garrison.Count;
                    info.QueueCount = building.Queue.Count;
                    info.Farmer = building.Farmer;
                    info.TrainingBlockedByHousing = building.Housed;
                    // A zero Rally value is taken to mean no rally point is set.
                    info.HasRally = building.Rally != 0;
                    info.Research = building.Research;
                    if (building.Def.Mine != null)
                    {
                        info.Miners = _sim.Workers.MinersOf(building);
                        // Counting the workers parked here is a real scan of all of them,
                        // but it is one per mine and these are the handfuls an AI owns.
                        Work += units.Count / 8;
                    }
                    OwnBuildings.Add(info);
                }
                else SeenBuildings.Add(info);
            }
        }

        // The player whose capital this building is, or -1.
        private int CapitalOwner(int building)
        {
            for (int p = 0; p < Players; p++)
                if (_sim.Player(p).Capital == building) return p;
            return -1;
        }

        private bool BuildingInSight(Building b)
        {
            var vis = _sim.Vision;
            // With fog disabled every building is seen without touching the vision grid.
            if (vis.Mode == FogMode.Disabled) return true;
            // A building counts as seen if any cell it covers is visible — a big Castle
            // half in the fog is still partly known.
            for (int y = b.Y; y < b.Y + b.Size; y++)
                for (int x = b.X; x < b.X + b.Size; x++)
                    if (vis.IsVisible(Player, _sim.Map.Index(x, y))) return true;
            return false;
        }

        public bool TryGetOwnBuilding(int id, out BuildingInfo info)
        {
            // A linear scan over this turn's list; ids seen in the fog are not found here, only in
            // TryGetBuilding.
            foreach (var b in OwnBuildings) if (b.Id == id) { info = b; return true; }
            info = default;
            return false;
        }

        public bool TryGetBuilding(int id, out BuildingInfo info)
        {
            if (TryGetOwnBuilding(id, out info)) return true;
            foreach (var b in SeenBuildings) if (b.Id == id) { info = b; return true; }
            info = default;
            return false;
        }

        // Ascending id both lists, but binary search anyway: they are rebuilt every turn
        // and queried a lot, and ids number in the hundreds.
        public bool TryGetOwn(int id, int generation, out UnitInfo info)
        {
            // Valid only because Refresh fills Own in ascending Id.
            int lo = 0, hi = Own.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int midId = Own[mid].Id;
                // On a generation mismatch this returns false but still leaves `info` holding the
                // entry that now lives at that id.
                if (midId == id) { info = Own[mid]; return info.Generation == generation; }
                if (midId < id) lo = mid + 1; else hi = mid - 1;
            }
            info = default;
            return false;
        }

        /// <summary>
        /// The generation-free accessor: like TryGetOwn, but any own unit with this id is
        /// found, whatever its generation.
        /// </summary>
        public bool TryGetOwnUnit(int id, out UnitInfo info)
        {
            int lo = 0, hi = Own.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int midId = Own[mid].Id;
                if (midId == id) { info = Own[mid]; return true; }
                if (midId < id) lo = mid + 1; else hi = mid - 1;
            }
            info = default;
            return false;
        }

        /// <summary>
        /// Finds only enemies visible at the last Refresh; a unit that walked into the fog is
        /// simply absent.
        /// </summary>
        public bool TryGetEnemy(int id, out UnitInfo info)
        {
            int lo = 0, hi = Enemies.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int midId = Enemies[mid].Id;
                if (midId == id) { info = Enemies[mid]; return true; }
                if (midId < id) lo = mid + 1; else hi = mid - 1;
            }
            info = default;
            return false;
        }

        // --- The map: only as much as we have looked at ---------------------------------

        public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < MapWidth && y < MapHeight;
        /// <summary>
        /// No bounds check; pair with InBounds when x or y may fall off the map.
        /// </summary>
        public int TileIndex(int x, int y) => y * MapWidth + x;

        // The tile under a point, clamped to the map.
        public int TileOf(FixVec2 p)
        {
            // Floors before clamping, so a point slightly off the left or top edge lands on tile 0
            // rather than rounding toward it.
            int x = System.Math.Max(0, System.Math.Min(MapWidth - 1, (p.X / GameMap.TileSize).FloorToInt()));
            int y = System.Math.Max(0, System.Math.Min(MapHeight - 1, (p.Z / GameMap.TileSize).FloorToInt()));
            return y * MapWidth + x;
        }

        public FixVec2 TileCenter(int tile) => _sim.Map.TileCenter(tile);

        /// <summary>The middle of the map.</summary>
        public FixVec2 MapCentre => new FixVec2(GameMap.TileSize * MapWidth / 2, GameMap.TileSize * MapHeight / 2);

        public bool IsVisible(int tile) => _sim.Vision.IsVisible(Player, tile);

        /// <summary>
        /// Has this tile EVER been seen. Terrain never changes, so everything downstream
        /// of the map — sea, walkable, path distances — may use seen terrain and stay
        /// exact. Only "is the enemy standing there now" needs visibility (TryGetEnemy).
        /// Outside the full fog mode the whole map counts as explored.
        /// </summary>
        public bool IsExplored(int tile) => Fog != FogMode.Full || _sim.Vision.IsExplored(Player, tile);

        public bool IsNavigable(int tile) => IsExplored(tile) && _sim.Map.IsNavigable(tile);

        // A WATER BODY, not "sea": island B's surf is water and means nothing to a fleet
        // bound for island A. IsSea is kept for callers that mean the water body of tile 0.
        public bool IsSea(int tile) => IsNavigable(tile) && _sim.Map.WaterBodyAt(tile) == _sim.Map.WaterBodyAt(0);
        /// <summary>
        /// Gives -1 both for unexplored tiles and for tiles that are not navigable.
        /// </summary>
        public int WaterBodyAt(int tile) => IsNavigable(tile) ? _sim.Map.WaterBodyAt(tile) : -1;
        public bool IsNaval(int kind) => Data.Units[kind].Naval;

        /// <summary>
        /// Unexplored tiles count as walkable, so planning treats the unknown as open ground until
        /// it is seen.
        /// </summary>
        public bool IsWalkable(int tile)
            => !IsExplored(tile) || GameMap.IsWalkableTerrain(_sim.Map.Terrain[tile]);

        // --- Territory ------------------------------------------------------------------

        /// <summary>Whether a tile is in our country; TerritoryOwner gives -1 for nobody's.</summary>
        public bool IsOwnTerritory(int tile) => _sim.Territory.IsOwnedBy(tile, Player);
        public int TerritoryOwner(int tile) => _sim.Territory.OwnerAt(tile);
        public int OwnTerritoryTiles => _sim.Territory.CountOwned(Player);

        // --- Civilizations and eras -----------------------------------------------------

        public CivDef Civ => _sim.CivOf(Player);
        /// <summary>True once this player has chosen its civilization.</summary>
        public bool HasPickedCiv => _sim.HasPickedCiv(Player);
        /// <summary>The civilization choice the simulation holds as pending for this
        /// player, or -1.</summary>
        public int PendingCiv => _sim.PendingCiv(Player);
        /// <summary>This player's civilization's cost for a unit kind.</summary>
        public Cost UnitCost(int kind) => Civ.UnitCost(kind);
        /// <summary>This player's civilization's cost for building index.</summary>
        public Cost BuildingCost(int index) => Civ.BuildingCost(index);
        public int Era => _sim.EraOf(Player);
        public bool HasResearched(int tech) => _sim.Research.HasResearched(Player, tech);
        /// <summary>The unit a build button actually trains: its era/civ upgrade if that
        /// applies, otherwise the kind itself.</summary>
        public int TrainKind(int kind) => _sim.TrainKind(Player, kind);
        public bool CanTrainKind(int kind) => _sim.CanTrainKind(Player, kind);
        public bool BuildingInEra(int index) => _sim.Research.BuildingAvailable(Player, index);
        /// <summary>
        /// The Work charges on these simulation queries are fixed estimates, not measured costs.
        /// </summary>
        public ResearchResult CheckResearch(int building, int tech) { Work += 5; return _sim.CheckResearch(Player, building, tech); }
        /// <summary>The territory radius `building` would have AT `x,`y — the simulation's
        /// question, asked before placing rather than predicted here.</summary>
        public int TerritoryRadiusAt(int buildingIndex, int x, int y) { Work += 20; return _sim.TerritoryRadiusAt(buildingIndex, x, y); }
        public PlacementResult CheckPlacement(int buildingIndex, int x, int y) { Work += 4; return _sim.CheckPlacement(Player, buildingIndex, x, y); }
        /// <summary>Whether a blocking building covers that cell that is ours or stands
        /// on a visible cell.</summary>
        public bool BuildingOn(int x, int y)
        {
            int b = _sim.Buildings.At(x, y);
            if (b < 0) return false;
            var building = _sim.Buildings[b];
            // Another player's building is reported only when the queried cell itself is visible,
            // not any cell of its footprint.
            return building.Def.Blocks && (building.Owner == Player || IsVisible(TileIndex(x, y)));
        }

        // --- Resources, as far as we know them -------------------------------------------

        public int NodeCount => _nodeAmount.Length;

        // Whether the node's tile has been explored.
        public bool NodeKnown(int node) => IsExplored(NodeTile(node));
        public ResourceKind NodeKind(int node) => _sim.Map.Resources[node].Kind;
        public NodeDef NodeDef(int node) => _sim.Resources.Def(node);
        public FixVec2 NodeCenter(int node) => _sim.Resources.Center(node);

        private int NodeTile(int node)
        {
            var r = _sim.Map.Resources[node];
            // The middle tile of the node's footprint: a node at (10, 4) with Size 3 maps to tile
            // (11, 5).
            return (r.Y + r.Size / 2) * MapWidth + r.X + r.Size / 2;
        }

        public int NodeAmount(int node)
        {
            // Only a sighting, or fog being off, updates the remembered amount; otherwise the last
            // seen value is returned unchanged.
            if (IsVisible(NodeTile(node)) || Fog == FogMode.Disabled)
                _nodeAmount[node] = _sim.Resources.Amount(node);
            return _nodeAmount[node];
        }

        /// <summary>
        /// The nearest node of this kind WE know about — seen, and not empty. Ties go to
        /// the lower id, so the result does not depend on iteration order. `skip` lets a
        /// caller look for a different node when the nearest one is already spoken for.
        /// </summary>
        public int FindNearestNode(ResourceKind kind, FixVec2 from, int radiusTiles, Func<int, bool> skip = null)
        {
            var r = GameMap.TileSize * radiusTiles;
            var r2 = r * r;
            // No node found yet: any distance within the radius beats this.
            var best2 = Fix64.MaxValue;
            int best = -1;

            // Expand ring by ring: ring n is the set of buckets at distance n from the
            // start's own. Once a node has been found, a ring whose nearest edge is
            // farther away than it ends the search.
            var lists = _buckets[(int)kind];
            int homeTile = TileOf(from);
            int homeX = (homeTile % MapWidth) / Bucket;
            int homeY = (homeTile / MapWidth) / Bucket;
            // One ring more than the radius alone needs, covering the partial bucket at the edge;
            // a 20-tile radius searches rings 0 to 2.
            int maxRing = radiusTiles / Bucket + 1;
            for (int ring = 0; ring <= maxRing; ring++)
            {
                if (best >= 0)
                {
                    // Any bucket in ring n is at least n - 1 buckets from `from`, wherever `from`
                    // sits in its home bucket. Ring 3 is therefore at least 32 tiles away. Using n
                    // - 1 rather than n leaves room for node centres that spill past their
                    // corner's bucket.
                    var ringDist = GameMap.TileSize * (Bucket * (ring - 1));
                    // Rings 0 and 1 are always searched: ring 0's distance would come out negative
                    // and ring 1's zero.
                    if (ring > 1 && ringDist * ringDist > best2) break;
                }
                for (int by = homeY - ring; by <= homeY + ring; by++)
                    for (int bx = homeX - ring; bx <= homeX + ring; bx++)
                    {
                        // Only the square's perimeter belongs to this ring; the interior was
                        // covered by earlier rings.
                        if (System.Math.Max(System.Math.Abs(bx - homeX), System.Math.Abs(by - homeY)) != ring) continue;
                        if (bx < 0 || by < 0 || bx >= _bucketsWide || by >= _bucketsHigh) continue;
                        var list = lists[by * _bucketsWide + bx];
                        for (int k = 0; k < list.Count; k++)
                        {
                            Work++;
                            int node = list[k];
                            var d2 = FixVec2.DistanceSquared(_sim.Resources.Center(node), from);
                            // Cheap distance tests come first. A node farther than the current
                            // best is dropped before any fog or building lookup.
                            if (d2 > r2 || d2 > best2) continue;
                            // An equally near node replaces the best only if its id is lower,
                            // which keeps the result independent of bucket order.
                            if (d2 == best2 && node > best) continue;
                            // NodeAmount also refreshes the remembered amount when the node is
                            // visible, so this query can change what later ones report.
                            if (!NodeKnown(node) || NodeAmount(node) <= 0) continue;
                            if (NodeCovered(node)) continue;   // something has been built on it
                            // `skip` runs last, only for nodes that would otherwise become the new
                            // best.
                            if (skip != null && skip(node)) continue;
                            best2 = d2; best = node;
                        }
                    }
            }
            return best;
        }

        // Something has been built over this node's corner tile.
        public bool NodeCovered(int node)
        {
            var r = _sim.Map.Resources[node];
            return BuildingOn(r.X, r.Y);
        }

        // A node's own corner, as given.
        public void NodeCorner(int node, out int x, out int y)
        {
            var r = _sim.Map.Resources[node];
            x = r.X; y = r.Y;
        }

        /// <summary>
        /// Explored, uncovered deposits of this kind within radius, put into `into`
        /// (cleared first) and sorted by id, so callers consume them in a fixed order.
        /// </summary>
        public void DepositsNear(ResourceKind kind, FixVec2 from, int radiusTiles, List<int> into)
        {
            // `into` is cleared here, unlike NodesNear, which appends.
            into.Clear();
            var r2 = GameMap.TileSize * radiusTiles;
            r2 *= r2;
            var lists = _buckets[(int)kind];
            int homeTile = TileOf(from);
            // Integer division truncates toward zero, so a negative left edge such as -5 / 16
            // gives 0 before the clamp.
            int bx0 = System.Math.Max(0, ((homeTile % MapWidth) - radiusTiles) / Bucket);
            int bx1 = System.Math.Min(_bucketsWide - 1, ((homeTile % MapWidth) + radiusTiles) / Bucket);
            int by0 = System.Math.Max(0, ((homeTile / MapWidth) - radiusTiles) / Bucket);
            int by1 = System.Math.Min(_bucketsHigh - 1, ((homeTile / MapWidth) + radiusTiles) / Bucket);
            for (int by = by0; by <= by1; by++)
                for (int bx = bx0; bx <= bx1; bx++)
                {
                    var list = lists[by * _bucketsWide + bx];
                    for (int k = 0; k < list.Count; k++)
                    {
                        Work++;
                        int node = list[k];
                        if (FixVec2.DistanceSquared(_sim.Resources.Center(node), from) > r2) continue;
                        // Empty deposits are kept here; only unexplored or built-over ones are
                        // dropped.
                        if (!NodeKnown(node) || NodeCovered(node)) continue;
                        if (!into.Contains(node)) into.Add(node);
                    }
                }
            // Sorted by id so the order does not depend on bucket layout.
            into.Sort();
        }

        /// <summary>
        /// Known, non-empty resources of this kind within radius, appended to `into`.
        /// </summary>
        public void NodesNear(ResourceKind kind, FixVec2 from, int radiusTiles, List<int> into)
        {
            var r = GameMap.TileSize * radiusTiles;
            var r2 = r * r;
            var lists = _buckets[(int)kind];
            int homeTile = TileOf(from);
            int bx0 = System.Math.Max(0, ((homeTile % MapWidth) - radiusTiles) / Bucket);
            int bx1 = System.Math.Min(_bucketsWide - 1, ((homeTile % MapWidth) + radiusTiles) / Bucket);
            int by0 = System.Math.Max(0, ((homeTile / MapWidth) - radiusTiles) / Bucket);
            int by1 = System.Math.Min(_bucketsHigh - 1, ((homeTile / MapWidth) + radiusTiles) / Bucket);
            for (int by = by0; by <= by1; by++)
                for (int bx = bx0; bx <= bx1; bx++)
                {
                    var list = lists[by * _bucketsWide + bx];
                    for (int k = 0; k < list.Count; k++)
                    {
                        Work++;
                        int node = list[k];
                        if (FixVec2.DistanceSquared(_sim.Resources.Center(node), from) > r2) continue;
                        // Also drops empty nodes, and skips ids already in `into` so repeated
                        // calls with one list do not duplicate. Built-over nodes are not filtered,
                        // and the result is not sorted.
                        if (!NodeKnown(node) || NodeAmount(node) <= 0 || into.Contains(node)) continue;
                        into.Add(node);
                    }
                }
        }

        /// <summary>
        /// Returns the number of known, non-empty nodes of this kind within the radius; `amount` is
        /// the sum of their remembered amounts. Nodes under a building are still counted.
        /// </summary>
        public int CountNodesNear(ResourceKind kind, FixVec2 from, int radiusTiles, out int amount)
        {
            var r = GameMap.TileSize * radiusTiles;
            var r2 = r * r;
            int count = 0;
            amount = 0;
            var lists = _buckets[(int)kind];
            int homeTile = TileOf(from);
            int bx0 = System.Math.Max(0, ((homeTile % MapWidth) - radiusTiles) / Bucket);
            int bx1 = System.Math.Min(_bucketsWide - 1, ((homeTile % MapWidth) + radiusTiles) / Bucket);
            int by0 = System.Math.Max(0, ((homeTile / MapWidth) - radiusTiles) / Bucket);
            int by1 = System.Math.Min(_bucketsHigh - 1, ((homeTile / MapWidth) + radiusTiles) / Bucket);
            for (int by = by0; by <= by1; by++)
                for (int bx = bx0; bx <= bx1; bx++)
                {
                    var list = lists[by * _bucketsWide + bx];
                    for (int k = 0; k < list.Count; k++)
                    {
                        Work++;
                        int node = list[k];
                        if (FixVec2.DistanceSquared(_sim.Resources.Center(node), from) > r2) continue;
                        if (!NodeKnown(node)) continue;
                        int a = NodeAmount(node);
                        if (a > 0) { count++; amount += a; }
                    }
                }
            return count;
        }
    }
}
