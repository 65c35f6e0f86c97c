using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Combat;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;

namespace WarOfTimes.AI
{
    /// <summary>
    /// One player’s stance on the simulation.
    ///
    /// <para><b>The fairness boundary.</b> This is everything the AI may know: its own side in
    /// full, and the rest filtered through its OWN fog of war. It cannot reach
    /// <see cref="GameSimulation"/> or any of the systems inside it, and nothing here hands one
    /// out — so “the AI cheats” stops being a promise somebody has to keep, and starts being a
    /// connection that does not exist.</para>
    ///
    /// <para><b>This is where the work happens.</b> Most of an AI’s thinking is not “what to do”
    /// but “what is true”: is this mine still standing, who owns that corner, which of my cranes
    /// is idle, where is the nearest thing left to gather. Refreshed once a tick and queried all
    /// tick, every answer is the same cost whether a dozen agents ask or two hundred. Here it is
    /// one pass, counted in <see cref="Work"/> so the budget measures THAT.</para>
    ///
    /// <para>One PlayerView per player, shared by all of THAT player’s agents — eighteen agents
    /// must not mean eighteen pictures of the same map. Object churn goes with it: positions are
    /// exposed as fixed-point as they are, converting to <c>float</c> at the last moment.</para>
    /// </summary>
    public sealed class PlayerView
    {
        private readonly GameSimulation _sim;

        public readonly byte Player;
        public readonly GameData Data;
        public readonly int Players;
        public readonly int MapWidth;
        public readonly int MapHeight;
        public readonly int TicksPerSecond;
        public readonly int TicksPerTurn;
        public readonly FogMode Fog;
        public readonly int CapitalGraceSeconds;

        // Resource nodes have NO owner and do not die: one seen once is still there, and
        // one the fog lost is not gone either — its amount is the last reading taken.
        private readonly int[] _nodeAmount;

        // A coarse grid of nodes by kind (section 5.1): a worker asking for the nearest standing
        // node visits the few cells around it instead of walking the whole world once PER WORKER.
        private const int Bucket = 16;
        private readonly int _bucketsWide;
        private readonly int _bucketsHigh;
        private readonly List<int>[][] _buckets;

        /// <summary>Effort spent answering questions: every unit, building and node visited.
        /// Exposed so a test can hold this class to a budget.</summary>
        public long Work;

        // Rebuilt wholesale by Refresh, in id order. Own units and visible enemies are looked up
        // by Id with a binary search.
        public readonly System.Collections.Generic.List<UnitInfo> Own = new System.Collections.Generic.List<UnitInfo>();
        public readonly System.Collections.Generic.List<UnitInfo> Enemies = new System.Collections.Generic.List<UnitInfo>();
        public readonly System.Collections.Generic.List<BuildingInfo> OwnBuildings = new System.Collections.Generic.List<BuildingInfo>();
        public readonly System.Collections.Generic.List<BuildingInfo> SeenBuildings = new System.Collections.Generic.List<BuildingInfo>();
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
            // Ceiling division, so a partial last bucket still exists. A width of 100 gives (100 +
            // 15) / 16 = 7 buckets, and the last one covers tiles 96 to 99.
            _bucketsWide = (MapWidth + Bucket - 1) / Bucket;
            _bucketsHigh = (MapHeight + Bucket - 1) / Bucket;
            // Some kinds never occur on a given map but an empty list costs nothing.
            _buckets = new List<int>[7][];
            for (int k = 0; k < _buckets.Length; k++)
            {
                _buckets[k] = new List<int>[_bucketsWide * _bucketsHigh];
                for (int b = 0; b < _buckets[k].Length; b++) _buckets[k][b] = new List<int>();
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                _nodeAmount[i] = nodes[i].Amount;
                // A node is filed under the bucket of its top-left corner, and its kind's byte
                // value must be below 7. On a 100-wide map there are 7 buckets across, so a node
                // at (40, 20) goes to index (20 / 16) * 7 + 40 / 16 = 9.
                _buckets[(byte)nodes[i].Kind][(nodes[i].Y / Bucket) * _bucketsWide + nodes[i].X / Bucket].Add(i);
            }
        }

        // --- Clock and standing ------------------

        public int Turn => _sim.Turn;
        public int Tick => _sim.Tick;
        /// <summary>
        /// Integer division truncates, so tick 59 at 30 ticks per second reads as 1 second.
        /// </summary>
        public int Seconds => _sim.Tick / TicksPerSecond;

        /// <summary>Turns per second — the unit a plan is kept in; never less than one.</summary>
        public int TurnsPerSecond => System.Math.Max(1, TicksPerSecond / TicksPerTurn);

        /// <summary>
        /// These members read the simulation at call time, not the last Refresh, so they can
        /// disagree with Own and Enemies within a tick.
        /// </summary>
        public PlayerState Me => _sim.Player(Player);
        public int Stock(ResourceType r) => Me.Stock(r);
        public bool CanAfford(Cost c) => Me.CanAfford(c);

        /// <summary>True once THIS player is defeated.</summary>
        public bool Defeated => Me.Defeated;

        /// <summary>The building this player rules from.</summary>
        public int CapitalId => Me.Capital;

        /// <summary>True once our own capital has fallen and the grace is being spent.</summary>
        public bool CapitalLost => Me.CapitalLost;

        /// <summary>Grace seconds left, as the outcome reports them for this player.</summary>
        public Fix64 GraceSecondsLeft => _sim.Outcome.GraceSecondsLeft(Player);

        /// <summary>
        /// Unlike Defeated, this can ask about any player index and is not limited to this one.
        /// </summary>
        public bool IsDefeated(int player) => _sim.Player(player).Defeated;

        /// <summary>The winner as the simulation’s outcome reports it.</summary>
        public int Winner => _sim.Outcome.Winner;

        // --- Our standing ------------------

        /// <summary>This player’s general unit.</summary>
        public int GeneralUnit => _sim.Generals.UnitOf(Player);
        public bool GeneralDead => _sim.Generals.IsDead(Player);

        /// <summary>True while a fallen general is coming back (v0.5 section 2).</summary>
        public bool GeneralReviving => _sim.Generals.IsReviving(Player);

        /// <summary>Whether the PLAYER may ask for a revival right now.</summary>
        public bool CanReviveGeneral => _sim.Generals.CanRevive(Player);

        // --- Refreshed state (section 2.5) ------------------

        /// <summary>Rebuild this view from the current truth, ONCE per simulation tick.
        ///
        /// <para>This is where the fog is applied. Everything else in this class is how the AI asks
        /// questions, and that has to be an honest answer: our own side is ALL known — we ordered it,
        /// we can see where it is — and the rest is visible only where this player can see it. A
        /// building that has fallen out of the current sight is therefore GONE as far as the AI is
        /// concerned: that is the fog a human player has, and an AI that could read the map beyond
        /// its fog would not be playing the same game.</para></summary>
        public void Refresh()
        {
            // All four lists are emptied first, so anything seen last tick and not seen now is
            // absent, not stale.
            Own.Clear();
            Enemies.Clear();
            OwnBuildings.Clear();
            SeenBuildings.Clear();

            var units = _sim.Units;
            var nav = units.Grid;
            var vis = _sim.Vision;
            var combat = _sim.Combat;

            for (int i = 0; i < units.Count; i++)
            {
                // Every slot is charged, dead ones included, so Work grows with the size of the
                // unit table, not only the live count.
                Work++;
                if (!units.Alive[i]) continue;
                byte owner = units.Owner[i];
                bool mine = owner == Player;
                // Another player's unit is listed only if it is active and the nav-grid cell under
                // its position is visible to this player. Units of ours are always listed.
                if (!mine && (units.IsActive(i) == false || !vis.IsVisible(Player, nav.CellIndexOf(units.Position[i])))) continue;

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
                    CryTarget = -1
                };

                if (mine)
                {
                    info.GarrisonedIn = units.GarrisonedIn[i];
                    info.Moving = units.IsMoving(i);
                    info.Task = _sim.Workers.TaskOf(i);
                    info.TaskTarget = _sim.Workers.TargetOf(i);
                    // Workers and fishers take idleness from the worker system. Every other unit
                    // is idle when it is not moving and has no combat target, which is a negative
                    // id.
                    info.Idle = (def.IsWorker || def.IsFisher)
                        ? _sim.Workers.IsIdle(i)
                        : (!info.Moving && combat.TargetOf(i) < 0);
                    info.Carry = _sim.Workers.CarryOf(i);
                    info.CombatTarget = combat.TargetOf(i);
                    info.Stance = (Stance)units.StanceOf[i];
                    info.HeadingIntoGarrison = _sim.Garrisons.IsHeadingIn(i);
                    // CryTarget stays -1 unless the unit's kind has a battle cry and its current
                    // combat target is a unit.
                    if (def.BattleCry != null && combat.TargetKindOf(i) == TargetKind.Unit)
                        info.CryTarget = combat.BattleCryTarget(i, out info.CryGap, false);
                    // Own and Enemies come out in ascending Id because units are visited by index
                    // and Id is the index. The binary searches below depend on that order.
                    Own.Add(info);
                }
                else Enemies.Add(info);
            }

            var buildings = _sim.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Work++;
                var b = buildings[i];
                if (!b.Alive) continue;
                bool mine = b.Owner == Player;
                if (!mine && !BuildingInSight(b)) continue;

                var info = new BuildingInfo
                {
                    Id = b.Id,
                    Def = b.Def,
                    Owner = b.Owner,
                    X = b.X,
                    Y = b.Y,
                    Center = b.Center,
                    Complete = b.Complete,
                    HitPoints = b.HitPoints,
                    HpFraction = b.HpFraction,
                    CapitalOf = CapitalOwner(b.Id),
                    CaptureProgress = b.CaptureProgress,
                    CapturingPlayer = b.CapturingPlayer,
                    Capturable = _sim.Capture.IsCapturable(b),
                    Farmer = -1,
                    Research = -1,
                    Mine = b.Def.Mine == null ? -1 : (int)b.MineResource,
                    Deposit = b.Deposit
                };
                if (mine)
                {
                    info.GarrisonCount = b.Garrison.Count;
                    info.QueueCount = b.Queue.Count;
                    info.Farmer = b.Farmer;
                    info.TrainingBlockedByHousing = b.Housed;
                    info.HasRally = b.Rally != RallyKind.None;
                    info.Research = b.Research;
                    if (b.Def.Mine != null)
                    {
                        info.Miners = _sim.Workers.MinersOf(b);
                        // MinersOf is charged in proportion to the unit count, so 400 units add 50
                        // to Work for each of our mines.
                        Work += units.Count / 8;
                    }
                    OwnBuildings.Add(info);
                }
                else SeenBuildings.Add(info);
            }
        }

        // A player owns at most one capital, so this is a scan, not a per-building table that
        // would have to be kept in step.
        private int CapitalOwner(int building)
        {
            // The first player whose capital is this building wins, and -1 means it is nobody's
            // capital. The scan is charged nothing to Work.
            for (int p = 0; p < Players; p++)
                if (_sim.Player(p).Capital == building) return p;
            return -1;
        }

        private bool BuildingInSight(Building b)
        {
            var vis = _sim.Vision;
            if (vis.Mode == FogMode.None) return true;   // the fight’s own sandbox switch
            // A building is in sight if any tile of its Size × Size footprint is visible, and out
            // of sight only when all of them are hidden.
            for (int y = b.Y; y < b.Y + b.Size; y++)
            for (int x = b.X; x < b.X + b.Size; x++)
                if (vis.IsVisible(Player, _sim.Map.Index(x, y))) return true;
            return false;
        }

        public bool TryGetOwnBuilding(int id, out BuildingInfo info)
        {
            // A linear scan that returns the first match. The out value is default when the id is
            // not one of our buildings.
            for (int i = 0; i < OwnBuildings.Count; i++) if (OwnBuildings[i].Id == id) { info = OwnBuildings[i]; return true; }
            info = default;
            return false;
        }

        /// <summary>Any building we can see right now — our own always, theirs through fog.</summary>
        public bool TryGetBuilding(int id, out BuildingInfo info)
        {
            // Our own buildings are searched first, so an id present in both lists answers from
            // OwnBuildings.
            if (TryGetOwnBuilding(id, out info)) return true;
            for (int i = 0; i < SeenBuildings.Count; i++) if (SeenBuildings[i].Id == id) { info = SeenBuildings[i]; return true; }
            info = default;
            return false;
        }

        public bool TryGetOwn(int id, int generation, out UnitInfo info)
        {
            // Own is id-ordered within the pass; binary search keeps dozens in hand cheap.
            int lo = 0, hi = Own.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int midId = Own[mid].Id;
                // On a generation mismatch the id now belongs to a different unit. info is still
                // filled with that unit, but the result is false.
                if (midId == id) { info = Own[mid]; return info.Generation == generation; }
                if (midId < id) lo = mid + 1; else hi = mid - 1;
            }
            info = default;
            return false;
        }

        /// <summary>Own unit by id alone, without checking its generation.</summary>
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

        /// <summary>An enemy unit we can see right now (false through the fog).</summary>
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

        // --- Terrain (informational: the simulation rejects a bad placement, the AI simply
        //     must not try) ------------

        public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < MapWidth && y < MapHeight;

        /// <summary>
        /// There is no bounds check here, so x and y must already pass InBounds or the index lands
        /// on another row or off the map.
        /// </summary>
        public int TileIndex(int x, int y) => y * MapWidth + x;

        /// <summary>The tile a point stands on.</summary>
        public int TileOf(FixVec2 p)
        {
            // Points off the map clamp to the nearest edge tile. FloorToInt takes a slightly
            // negative coordinate to -1, and the clamp turns that into 0.
            int x = System.Math.Max(0, System.Math.Min(MapWidth - 1, (p.X / GameMap.TileSize).FloorToInt()));
            int y = System.Math.Max(0, System.Math.Min(MapHeight - 1, (p.Z / GameMap.TileSize).FloorToInt()));
            return y * MapWidth + x;
        }

        /// <summary>A point already on the map, so fixed-point to float is the only conversion coming.</summary>
        public FixVec2 TileCenter(int tile) => _sim.Map.TileCenter(tile);

        /// <summary>The centre of the map.</summary>
        public FixVec2 MapCentre => new FixVec2(GameMap.TileSize * MapWidth / 2, GameMap.TileSize * MapHeight / 2);

        public bool IsVisible(int tile) => _sim.Vision.IsVisible(Player, tile);
        public bool IsExplored(int tile) => Fog != default(FogMode) || _sim.Vision.IsExplored(Player, tile);
        /// <summary>
        /// A tile not yet explored never counts as navigable, even if the map says it is.
        /// </summary>
        public bool IsNavigable(int tile) => IsExplored(tile) && _sim.Map.IsNavigable(tile);

        /// <summary>True when the tile is navigable water of the same body as the map’s first tile.</summary>
        public bool IsSea(int tile) => IsNavigable(tile) && _sim.Map.WaterBodyAt(tile) == _sim.Map.WaterBodyAt(0);

        /// <summary>The navigable body a tile is in, or -1 when the tile is not known to be
        /// navigable water.</summary>
        public int WaterBodyAt(int tile) => IsNavigable(tile) ? _sim.Map.WaterBodyAt(tile) : -1;

        public bool IsNaval(int kind) => Data.Units[kind].Naval;

        /// <summary>Unexplored tiles count as walkable; known ones go by their terrain.</summary>
        public bool IsWalkable(int tile) => !IsExplored(tile) || GameMap.IsWalkableTerrain(_sim.Map.Terrain[tile]);

        // --- Buildings and territory ------------------

        /// <summary>Whether the tile lies inside our territory.</summary>
        public bool IsOwnTerritory(int tile) => _sim.Territory.IsOwnedBy(tile, Player);

        /// <summary>The player whose territory covers a tile.</summary>
        public int TerritoryOwner(int tile) => _sim.Territory.OwnerAt(tile);

        /// <summary>How many tiles our territory covers.</summary>
        public int OwnTerritoryTiles => _sim.Territory.CountOwned(Player);

        // --- Civilisations (section 3.2) ------------------

        public CivDef Civ => _sim.CivOf(Player);

        /// <summary>Whether a pick has happened, and what if it has not.</summary>
        public bool HasPickedCiv => _sim.HasPickedCiv(Player);
        public int PendingCiv => _sim.PendingCiv(Player);

        /// <summary>What a unit of ours costs: OUR civilisation’s price, not the shared default.</summary>
        public Cost UnitCost(int kind) => Civ.UnitCost(kind);

        /// <summary>What a building of ours costs to begin.</summary>
        public Cost BuildingCost(int index) => Civ.BuildingCost(index);

        // --- Eras and research (section 3.3–3.7) ------------------

        public int Era => _sim.EraOf(Player);
        public bool HasResearched(int tech) => _sim.Research.HasResearched(Player, tech);

        /// <summary>What a kind turns into for us — itself, or its promotion.</summary>
        public int TrainKind(int kind) => _sim.TrainKind(Player, kind);

        /// <summary>Whether we may queue it: era, promotion, and capacity.</summary>
        public bool CanTrainKind(int kind) => _sim.CanTrainKind(Player, kind);

        /// <summary>Whether a building may be BUILT: its own era and its civilisation’s.</summary>
        public bool BuildingInEra(int index) => _sim.Research.BuildingAvailable(Player, index);

        /// <summary>What the research check would say, charged at five units of effort.</summary>
        public ResearchResult CheckResearch(int building, int tech)
        {
            // The check is charged a fixed five units of effort whatever it costs inside the
            // simulation, and the two checks below are charged 20 and 4 the same way.
            Work += 5;
            return _sim.CheckResearch(Player, building, tech);
        }

        public int TerritoryRadiusAt(int buildingIndex, int x, int y)
        {
            Work += 20;
            return _sim.TerritoryRadiusAt(buildingIndex, x, y);
        }

        public PlacementResult CheckPlacement(int buildingIndex, int x, int y)
        {
            Work += 4;
            return _sim.CheckPlacement(Player, buildingIndex, x, y);
        }

        /// <summary>Whether a blocking building covers this tile — ours always, anyone else’s
        /// only while the tile is in sight.</summary>
        public bool BuildingOn(int x, int y)
        {
            int id = _sim.Buildings.At(x, y);
            if (id < 0) return false;
            var b = _sim.Buildings[id];
            // Our own blocking building counts regardless of sight. Anyone else's counts only when
            // this exact tile is visible, so a remembered wall under fog does not block.
            return b.Def.Blocks && (b.Owner == Player || IsVisible(TileIndex(x, y)));
        }

        // --- Resource nodes ------------------

        /// <summary>The number of resource nodes on the map.</summary>
        public int NodeCount => _nodeAmount.Length;

        /// <summary>Whether the TILE a node stands on is one this player has seen — that is the
        /// whole of what a worker has to have seen to know the node is there (section 5.2).</summary>
        public bool NodeKnown(int node) => IsExplored(NodeTile(node));

        public ResourceKind NodeKind(int node) => _sim.Map.Resources[node].Kind;
        public NodeDef NodeDef(int node) => _sim.Resources.Def(node);
        public FixVec2 NodeCenter(int node) => _sim.Resources.Center(node);

        private int NodeTile(int node)
        {
            var r = _sim.Map.Resources[node];
            // This is the tile under the node's centre. For a node at (10, 20) of size 3 it is
            // (11, 21). An even size picks the lower-right of the middle tiles.
            return (r.Y + r.Size / 2) * MapWidth + r.X + r.Size / 2;
        }

        /// <summary>What is left in a node: exact in sight, the last reading otherwise
        /// (section 15.6 — it is never absent, it is just old).</summary>
        public int NodeAmount(int node)
        {
            // The cached amount is overwritten only while the node's tile is visible or fog is
            // off. Otherwise the last reading stands, and before any sighting that is the map's
            // starting amount.
            if (IsVisible(NodeTile(node)) || Fog == FogMode.None) _nodeAmount[node] = _sim.Resources.Amount(node);
            return _nodeAmount[node];
        }

        /// <summary>The nearest node of a kind whose TILE is known, has something in it, and is not
        /// under a building — by the same exact distance the simulation uses. Indices rather than copies.
        ///
        /// <para>Visits the buckets that could hold a node inside the radius, ring by ring, and stops
        /// the moment a ring’s nearest possible point is beyond the best found — at a 16 cell
        /// margin (section 5.1).</para></summary>
        public int FindNearestNode(ResourceKind kind, FixVec2 from, int radiusTiles, System.Func<int, bool> skip = null)
        {
            var radius = GameMap.TileSize * radiusTiles;
            var radiusSq = radius * radius;
            // Anything beaten already cannot win, whatever it is: a ring whose every point is
            // farther than the best found so far ends the search (section 15.7).
            var best = Fix64.MaxValue;
            // Stays -1 when no node of the kind passes every check within the radius, including
            // when skip rejects all of them.
            int bestNode = -1;
            var lists = _buckets[(byte)kind];
            int tile = TileOf(from);
            int bx = (tile % MapWidth) / Bucket, by = (tile / MapWidth) / Bucket;
            // The ring count covers the radius plus one extra ring for a start point sitting at a
            // bucket edge. A radius of 40 tiles gives rings 0 through 3.
            int maxRing = radiusTiles / Bucket + 1;
            for (int r = 0; r <= maxRing; r++)
            {
                // Points in ring r are at least this far away — once that is more than the best,
                // no further ring matters.
                if (bestNode >= 0)
                {
                    // Points in ring r lie at least r - 1 whole buckets from any point of the
                    // centre bucket, so the floor is (r - 1) * 16 tiles, squared to match best. At
                    // r = 3 that is 32 tiles. Rings 0 and 1 are always visited because their floor
                    // is zero or below.
                    var floor = GameMap.TileSize * (Bucket * (r - 1));
                    if (r > 1 && floor * floor > best) break;
                }
                for (int y = by - r; y <= by + r; y++)
                for (int x = bx - r; x <= bx + r; x++)
                {
                    // Only the border cells of the square, at Chebyshev distance exactly r, belong
                    // to this ring; the inner cells were visited by earlier rings.
                    if (System.Math.Max(System.Math.Abs(x - bx), System.Math.Abs(y - by)) != r) continue;
                    if (x < 0 || y < 0 || x >= _bucketsWide || y >= _bucketsHigh) continue;
                    var list = lists[y * _bucketsWide + x];
                    for (int i = 0; i < list.Count; i++)
                    {
                        Work++;
                        int n = list[i];
                        var d = FixVec2.DistanceSquared(_sim.Resources.Center(n), from);
                        if (d > radiusSq) continue;
                        // A tie goes to the LOWER node id, so moving between buckets never
                        // changes an answer.
                        if (d > best || (d == best && n > bestNode)) continue;
                        // A node with nothing left, an unexplored tile or a blocking building on
                        // its corner is passed over. The search then goes on to the next-best
                        // candidate instead of failing.
                        if (!NodeKnown(n) || NodeAmount(n) <= 0 || NodeCovered(n)) continue;
                        if (skip != null && skip(n)) continue;
                        best = d; bestNode = n;
                    }
                }
            }
            return bestNode;
        }

        /// <summary>True when a blocking building we know of stands on the node’s corner tile
        /// (section 5.2): a node under a building is not one the AI may hand an idle worker.</summary>
        public bool NodeCovered(int node)
        {
            var r = _sim.Map.Resources[node];
            return BuildingOn(r.X, r.Y);
        }

        /// <summary>The node’s top-left tile (it never moves).</summary>
        public void NodeCorner(int node, out int x, out int y)
        {
            var r = _sim.Map.Resources[node];
            x = r.X;
            y = r.Y;
        }

        /// <summary>Every KNOWN, uncovered node of a kind whose centre is within <paramref name="radiusTiles"/>
        /// tiles, into <paramref name="into"/> ascending by id (section 15.7: by id, never by a
        /// platform-dependent order). Visits the buckets the radius touches.</summary>
        public void DepositsNear(ResourceKind kind, FixVec2 from, int radiusTiles, System.Collections.Generic.List<int> into)
        {
            into.Clear();
            var radius = GameMap.TileSize * radiusTiles;
            var radiusSq = radius * radius;
            var lists = _buckets[(byte)kind];
            int tile = TileOf(from);
            // Integer division truncates toward zero, and the result is clamped to the grid. A
            // tile x of 5 with a radius of 20 gives -15 / 16 = 0.
            int minX = System.Math.Max(0, (tile % MapWidth - radiusTiles) / Bucket);
            int maxX = System.Math.Min(_bucketsWide - 1, (tile % MapWidth + radiusTiles) / Bucket);
            int minY = System.Math.Max(0, (tile / MapWidth - radiusTiles) / Bucket);
            int maxY = System.Math.Min(_bucketsHigh - 1, (tile / MapWidth + radiusTiles) / Bucket);
            for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                var list = lists[y * _bucketsWide + x];
                for (int i = 0; i < list.Count; i++)
                {
                    Work++;
                    int n = list[i];
                    if (FixVec2.DistanceSquared(_sim.Resources.Center(n), from) > radiusSq) continue;
                    // DepositsNear includes empty nodes, since it does not check the amount.
                    // into.Contains keeps the list free of repeats.
                    if (!NodeKnown(n) || NodeCovered(n) || into.Contains(n)) continue;
                    into.Add(n);
                }
            }
            // The list is sorted by node id so the result does not depend on the order the buckets
            // were walked.
            into.Sort();
        }

        /// <summary>Every known node of a kind with something in it within a radius, added to
        /// <paramref name="into"/> (section 5.9).</summary>
        public void NodesNear(ResourceKind kind, FixVec2 from, int radiusTiles, System.Collections.Generic.List<int> into)
        {
            var radius = GameMap.TileSize * radiusTiles;
            var radiusSq = radius * radius;
            var lists = _buckets[(byte)kind];
            int tile = TileOf(from);
            int minX = System.Math.Max(0, (tile % MapWidth - radiusTiles) / Bucket);
            int maxX = System.Math.Min(_bucketsWide - 1, (tile % MapWidth + radiusTiles) / Bucket);
            int minY = System.Math.Max(0, (tile / MapWidth - radiusTiles) / Bucket);
            int maxY = System.Math.Min(_bucketsHigh - 1, (tile / MapWidth + radiusTiles) / Bucket);
            for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                var list = lists[y * _bucketsWide + x];
                for (int i = 0; i < list.Count; i++)
                {
                    Work++;
                    int n = list[i];
                    if (FixVec2.DistanceSquared(_sim.Resources.Center(n), from) > radiusSq) continue;
                    if (!NodeKnown(n) || NodeAmount(n) <= 0 || into.Contains(n)) continue;
                    into.Add(n);
                }
            }
        }

        /// <summary>How many such nodes we know about, and how much is left in them, within a tile
        /// radius — the rule reads this so “we have nothing worth of this kind to reach” is an
        /// answer we can give, instead of a promise we cannot keep.</summary>
        public int CountNodesNear(ResourceKind kind, FixVec2 from, int radiusTiles, out int amount)
        {
            var radius = GameMap.TileSize * radiusTiles;
            var radiusSq = radius * radius;
            amount = 0;
            int count = 0;
            var lists = _buckets[(byte)kind];
            int tile = TileOf(from);
            int minX = System.Math.Max(0, (tile % MapWidth - radiusTiles) / Bucket);
            int maxX = System.Math.Min(_bucketsWide - 1, (tile % MapWidth + radiusTiles) / Bucket);
            int minY = System.Math.Max(0, (tile / MapWidth - radiusTiles) / Bucket);
            int maxY = System.Math.Min(_bucketsHigh - 1, (tile / MapWidth + radiusTiles) / Bucket);
            for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                var list = lists[y * _bucketsWide + x];
                for (int i = 0; i < list.Count; i++)
                {
                    Work++;
                    int n = list[i];
                    if (FixVec2.DistanceSquared(_sim.Resources.Center(n), from) > radiusSq) continue;
                    if (!NodeKnown(n)) continue;
                    // For nodes out of sight the amount summed is the last reading, so the total
                    // can be stale. Empty nodes add to neither count nor amount.
                    int a = NodeAmount(n);
                    if (a > 0) { count++; amount += a; }
                }
            }
            return count;
        }
    }
}
