using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.AI
{
    /// <summary>
    /// Fishing and the navy. Once a dock is up, boats fish the banks near it
    /// in the home water, and warships are trained when enemy ships come
    /// close or an enemy dock on the same water is known. The fleet goes
    /// after the nearest of those, or waits by its own dock.
    /// </summary>
    public sealed class NavalManager
    {
        private readonly AIContext _ctx;
        private readonly BuildManager _build;
        private readonly IntelManager _intel;

        private readonly int _dock;
        private readonly int _fishingBoat, _galley, _treasureShip, _lodya;
        private readonly int _warCogs;

        /// <summary>
        /// A map 240 wide gives 40. This radius is used for counting fish banks and for picking
        /// them, with the same units as the dock's centre.
        /// </summary>
        private int FishRadius => _ctx.View.MapWidth / 6;   // how far from the berth it will boat

        public int Docks { get; private set; }
        public int FishingBoats => _boats.Count;
        public int Warships => _warships.Count;
        public int EnemyShipsSeen { get; private set; }

        private readonly int _galleons = -1, _ironclads = -1;

        // A dock that was lost is rebuilt somewhere else, but not straight
        // away, and not near the place it was lost for a while.
        private const int RetrySeconds = 180;
        private const int AvoidSeconds = 600, AvoidTiles = 16;

        // No enemy soldier may be this close to a new dock's site, and a
        // warship this close to its dock counts as home.
        private const int SiteClearMetres = 30;

        // Marks a target id as a building rather than a unit.
        private const int TargetBuilding = 16777216;
        private const int GuardRadius = 60;
        private const int DangerRadius = 24;
        private const int ChecksPerPass = 1500;
        private const int TreasureWorkers = 30;

        // Where the next dock will go. Searched once, then kept until it is
        // used or no longer fits.
        private int _siteTile = -1;
        /// <summary>
        /// Far in the past, so time checks against these turns pass from the start.
        /// </summary>
        private int _siteTurn = -100000;
        private int _searchRing;
        private int _coastTries;

        private bool _lodyaNext = true;
        /// <summary>
        /// Starts at -1 so the first step can never see a drop and report a lost dock.
        /// </summary>
        private int _docksHeld = -1;
        private int _lostTile = -1, _lostTurn = -100000;

        private readonly List<int> _boats = new List<int>();
        private readonly List<int> _warships = new List<int>();
        private readonly List<FixVec2> _enemyWarships = new List<FixVec2>();
        private readonly List<int> _idleWarships = new List<int>();
        private readonly Dictionary<int, int> _perFish = new Dictionary<int, int>();
        private readonly List<int> _spots = new List<int>();
        private readonly List<int> _send = new List<int>();

        /// <summary>The water around the dock: the body the fleet lives on.</summary>
        public int HomeWater { get; private set; } = -1;

        private int _target = -1, _orderTurn = -100000;

        public NavalManager(AIContext ctx, BuildManager build, IntelManager intel)
        {
            _ctx = ctx;
            _build = build;
            _intel = intel;

            var data = ctx.Data;
            _dock = _fishingBoat = _galley = _treasureShip = _lodya = _warCogs = -1;
            foreach (var b in data.Buildings) if (b.Id == "dock") _dock = b.Index;
            foreach (var u in data.Units)
            {
                if (u.Id == "fishing_boat") _fishingBoat = u.Kind;
                if (u.Id == "galley") _galley = u.Kind;
                if (u.Id == "treasure_ship") _treasureShip = u.Kind;
                if (u.Id == "lodya") _lodya = u.Kind;
            }
            foreach (var t in data.Techs) if (t.Id == "war_cogs") _warCogs = t.Index;
            foreach (var t in data.Techs) if (t.Id == "galleons") _galleons = t.Index;
            foreach (var t in data.Techs) if (t.Id == "ironclads") _ironclads = t.Index;
        }

        public void Step()
        {
            if (_ctx.Profile.Docks <= 0 || _dock < 0 || !_ctx.HasHome) return;
            var v = _ctx.View;

            BuildingInfo dock = default;
            bool haveDock = false;
            int docksStanding = 0, docksPending = 0;
            foreach (var b in v.OwnBuildings)
            {
                if (b.Def.Index != _dock) continue;
                if (!b.Complete) { docksPending++; continue; }
                // Of the completed docks, the one nearest home is used. Pending docks are only
                // counted.
                if (!haveDock || AIContext.Dist2(b.Center, _ctx.Home) < AIContext.Dist2(dock.Center, _ctx.Home))
                    dock = b;
                haveDock = true;
                docksStanding++;
            }
            Docks = docksStanding;

            // A dock that has gone was in the wrong place: remember where, and
            // search again from scratch.
            if (docksStanding + docksPending < _docksHeld)
            {
                _lostTurn = _ctx.Turn;
                if (_siteTile >= 0) _lostTile = _siteTile;
                _siteTile = -1;
                _searchRing = 0;
                _ctx.Note("lost a dock");
            }
            _docksHeld = docksStanding + docksPending;

            // Set before ListShips so the enemy warship filter uses this step's water. It is -1
            // with no dock, and then no enemy warship is listed.
            HomeWater = haveDock ? BodyBeside(dock) : -1;
            ListShips();

            if (docksStanding + docksPending < _ctx.Profile.Docks && !_ctx.Caretaker)
                PlanDock();

            if (!haveDock) return;
            Fish(dock);
            Train(dock);
            Fleet(dock);
        }

        private void ListShips()
        {
            var v = _ctx.View;
            _boats.Clear(); _warships.Clear(); _idleWarships.Clear(); _perFish.Clear();
            foreach (var u in v.Own)
            {
                if (!v.IsNaval(u.Kind)) continue;
                _ctx.Work++;
                if (_ctx.Data.Units[u.Kind].IsFisher)
                {
                    _boats.Add(u.Id);

                    // Where the boats are already going.
                    if (u.Task == WorkerTask.Gather && u.TaskTarget >= 0)
                        _perFish[u.TaskTarget] = _perFish.TryGetValue(u.TaskTarget, out var n) ? n + 1 : 1;
                }
                else if (u.Kind != _treasureShip && _ctx.Data.Units[u.Kind].Attack != null)
                {
                    _warships.Add(u.Id);
                    if (u.Idle) _idleWarships.Add(u.Id);
                }
            }

            EnemyShipsSeen = 0;
            _enemyWarships.Clear();
            foreach (UnitInfo e in v.Enemies)
            {
                if (!v.IsNaval(e.Kind)) continue;
                EnemyShipsSeen++;
                // Only warships on the home water are a danger to the boats.
                if (IsWarship(e.Kind) && HomeWater >= 0 && v.WaterBodyAt(v.TileOf(e.Position)) == HomeWater)
                    _enemyWarships.Add(e.Position);
            }
        }

        /// <summary>A ship that can attack and does not fish.</summary>
        private bool IsWarship(int kind)
            => !_ctx.Data.Units[kind].IsFisher && _ctx.Data.Units[kind].Attack != null;

        private bool Endangered(FixVec2 p)
        {
            foreach (FixVec2 e in _enemyWarships)
                if (AIContext.Within(e, p, DangerRadius)) return true;
            return false;
        }

        /// <summary>Within reach of the dock, or already near our own base.</summary>
        private bool NearHome(UnitInfo e, BuildingInfo dock, int radius)
            => AIContext.Within(e.Position, dock.Center, radius) || _intel.NearOwnBase(e.Position);

        // ------------------------------------------------------------------
        // Building the dock.
        // ------------------------------------------------------------------

        private void PlanDock()
        {
            var v = _ctx.View;
            if (_ctx.WorkerCount < _ctx.Profile.DockAtWorkers || v.Seconds < _ctx.Profile.DockSeconds) return;
            // No new dock for RetrySeconds after one was lost.
            if (_ctx.Turn - _lostTurn < RetrySeconds * _ctx.TurnsPerSecond) return;

            if (_siteTile >= 0 && !DockFits(_siteTile % v.MapWidth, _siteTile / v.MapWidth))
            {
                _siteTile = -1;
                _searchRing = 0;
            }

            if (_siteTile < 0)
            {
                // After a full search with nothing found, wait forty-five
                // seconds before searching again.
                if (_searchRing > MaxSearchRing)
                {
                    if (_ctx.Turn - _siteTurn < 45 * _ctx.TurnsPerSecond) return;
                    _searchRing = 0;
                }

                _siteTile = SearchDockSpot();
                if (_siteTile < 0) return;
            }

            Cost cost = _ctx.BuildingCost(_dock);
            if (!_ctx.CanSpend(cost)) return;
            // While expanding below the town-centre cap, wood for both a dock and a town centre
            // must be spendable before the dock goes ahead.
            if (_build.WantExpansion && _ctx.TownCentres.Count < _ctx.Profile.MaxTownCentres
                && _ctx.Spendable(ResourceType.Wood) < cost.Wood + _ctx.BuildingCost(_ctx.TownCentre).Wood)
                return;

            // No enemy soldiers at the site when it is laid down.
            int sq = _ctx.Data.Buildings[_dock].Size;
            // _siteTile is the footprint's top-left corner. Adding sq / 2 rows and sq / 2 columns
            // moves to the middle tile: for size 3 that is one down and one right, i.e. + MapWidth
            // + 1.
            FixVec2 at = v.TileCenter(_siteTile + (sq / 2) * (v.MapWidth + 1));
            foreach (UnitInfo e in v.Enemies)
            {
                UnitRole role = _ctx.RoleOf(e.Kind);
                // Only army and siege units block the site. Workers and ships do not.
                if ((role == UnitRole.Army || role == UnitRole.Siege) && AIContext.Within(e.Position, at, SiteClearMetres))
                    return;
            }

            _build.Request(_dock, at, BuildPriority.Expansion, 1);
        }

        /// <summary>How far out from home the dock search goes.</summary>
        private int MaxSearchRing => _ctx.View.MapWidth / 5;

        /// <summary>
        /// Expanding rings around home, at most <see cref="ChecksPerPass"/>
        /// tiles a pass; a ring is only left behind once it has been tested
        /// whole. When every ring is done and nothing fits, a worker is sent
        /// to look for the coast.
        /// </summary>
        private int SearchDockSpot()
        {
            var v = _ctx.View;
            int home = v.TileOf(_ctx.Home);
            int hx = home % v.MapWidth, hy = home / v.MapWidth;

            int done = 0;
            while (_searchRing <= MaxSearchRing)
            {
                int r = _searchRing;

                // Leave the next ring for the next pass if it would not fit in
                // what is left of the budget.
                if (done + 8 * r + 1 > ChecksPerPass && done > 0) return -1;

                for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                {
                    // The loops visit the whole (2r+1) square. Only cells whose Chebyshev distance
                    // is exactly r are on the ring, and only those are counted against the budget.
                    if (System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy)) != r) continue;
                    done++;
                    _ctx.Work++;
                    if (DockFits(hx + dx, hy + dy))
                        return v.TileIndex(hx + dx, hy + dy);
                }
                _searchRing++;
            }

            _siteTurn = _ctx.Turn;
            ScoutCoast();
            return -1;
        }

        /// <summary>
        /// No site found: send a free worker out from the map centre past
        /// home, further each try, so more of the coast gets explored.
        /// </summary>
        private void ScoutCoast()
        {
            var v = _ctx.View;
            if (_coastTries >= 3 || !_ctx.CanAct) return;

            var dir = (_ctx.Home - v.MapCentre).Normalized;
            // Home exactly at the map centre has no direction away from it, so fall back to +x.
            if (dir.IsZero) dir = new FixVec2(Fix64.One, Fix64.Zero);
            // Integer steps in this order: a map 256 wide gives 32 * 3 / 4 = 24 tiles, then 32,
            // then 40 on later tries. There are at most three tries.
            int span = v.MapWidth / 8 * (3 + _coastTries) / 4;
            FixVec2 goal = _ctx.Home + dir * (GameMap.TileSize * span);

            int walker = -1;
            Fix64 best = Fix64.MaxValue;
            foreach (UnitInfo u in v.Own)
            {
                if (u.Kind != _ctx.Worker || u.GarrisonedIn >= 0 || _build.IsBusy(u.Id)) continue;
                if (u.Task == WorkerTask.Build) continue;   // raising something already
                Fix64 d = AIContext.Dist2(u.Position, goal);
                if (d < best) { best = d; walker = u.Id; }
            }
            // A worker that is garrisoned, held by the build manager or building is never sent.
            if (walker < 0) return;
            if (!_ctx.Issue(Command.Move(_ctx.Player, new[] { walker }, goal, false))) return;
            // A try counts only when the move order was accepted.
            _coastTries++;
            _ctx.Note("worker looks for the coast");
        }

        /// <summary>Whether a dock can be laid at these tiles with sea beside it.</summary>
        private bool DockFits(int x, int y)
        {
            var v = _ctx.View;
            if (!v.InBounds(x, y)) return false;

            // Not near a dock that was lost lately.
            if (_lostTile >= 0 && _ctx.Turn - _lostTurn < AvoidSeconds * _ctx.TurnsPerSecond
                && System.Math.Max(System.Math.Abs(x - (_lostTile % v.MapWidth)), System.Math.Abs(y - (_lostTile / v.MapWidth))) < AvoidTiles)
                return false;

            PlacementResult pr = v.CheckPlacement(_dock, x, y);
            // The site is chosen before money is there, so CannotAfford still counts as a fit.
            // Cost is checked separately before the request.
            if (pr != PlacementResult.Ok && pr != PlacementResult.CannotAfford) return false;

            int size = _ctx.Data.Buildings[_dock].Size;
            for (int i = 0; i < size; i++)
                if (Sea(x + i, y - 1) || Sea(x + i, y + size)
                    || Sea(x - 1, y + i) || Sea(x + size, y + i))
                    return true;
            return false;
        }

        private bool Sea(int x, int y)
            => _ctx.View.InBounds(x, y) && _ctx.View.IsSea(_ctx.View.TileIndex(x, y));

        private int BodyBeside(BuildingInfo b) => BodyBeside(b.X, b.Y, b.Def.Size);

        /// <summary>The first water body found along the edges of a footprint.</summary>
        private int BodyBeside(int bx, int by, int size)
        {
            var v = _ctx.View;
            for (int i = 0; i < size; i++)
            {
                // Per step the order is top, bottom, left, right. A footprint touching two bodies
                // returns whichever comes first in this order.
                int body = Body(bx + i, by - 1);
                if (body < 0) body = Body(bx + i, by + size);
                if (body < 0) body = Body(bx - 1, by + i);
                if (body < 0) body = Body(bx + size, by + i);
                if (body >= 0) return body;
            }
            return -1;
        }

        private int Body(int x, int y)
        {
            if (!_ctx.View.InBounds(x, y)) return -1;
            return _ctx.View.WaterBodyAt(_ctx.View.TileIndex(x, y));
        }

        /// <summary>The tile beside the dock from which it may be reached.</summary>
        private int Harbour(BuildingInfo dock)
        {
            int size = dock.Def.Size;
            for (int i = 0; i < size; i++)
            {
                if (Body(dock.X + i, dock.Y - 1) == HomeWater) return _ctx.View.TileIndex(dock.X + i, dock.Y - 1);
                if (Body(dock.X + i, dock.Y + size) == HomeWater) return _ctx.View.TileIndex(dock.X + i, dock.Y + size);
                if (Body(dock.X - 1, dock.Y + i) == HomeWater) return _ctx.View.TileIndex(dock.X - 1, dock.Y + i);
                if (Body(dock.X + size, dock.Y + i) == HomeWater) return _ctx.View.TileIndex(dock.X + size, dock.Y + i);
            }
            return -1;
        }

        /// <summary>How many fish banks with fish left there are near this berth.</summary>
        private int FishSpots(BuildingInfo dock)
        {
            var v = _ctx.View;
            _spots.Clear();
            v.NodesNear(ResourceKind.Fish, dock.Center, FishRadius, _spots);
            int n = 0;
            foreach (int id in _spots)
                if (v.NodeAmount(id) > 0 && v.WaterBodyAt(v.TileOf(v.NodeCenter(id))) == HomeWater)
                    n++;
            return n;
        }

        // ------------------------------------------------------------------
        // Fishing: two boats a bank at most.
        // ------------------------------------------------------------------

        private void Fish(BuildingInfo dock)
        {
            var v = _ctx.View;
            int harbour = -1;
            foreach (int id in _boats)
            {
                if (!v.TryGetOwnUnit(id, out UnitInfo boat) || !_ctx.CanAct) continue;

                // A boat near an enemy warship runs for the dock.
                if (_enemyWarships.Count > 0 && Endangered(boat.Position) && !AIContext.Within(boat.Position, dock.Center, 12))
                {
                    // Already on its way: no need to order it again.
                    if (boat.Moving && boat.Task == WorkerTask.None) continue;
                    if (harbour < 0) harbour = Harbour(dock);
                    if (harbour >= 0 && _ctx.Issue(Command.Move(_ctx.Player, new[] { id }, v.TileCenter(harbour), false)))
                        continue;
                    // Stops ordering every remaining boat this step, not just this one.
                    return;   // no docking tile or no order taken: leave the rest alone
                }

                if (!boat.Idle || boat.Moving) continue;

                // Skip banks that are crowded, off the home water, or near an
                // enemy warship.
                int node = v.FindNearestNode(ResourceKind.Fish, boat.Position, FishRadius,
                    n => {
                        // Returning true rejects the bank. A bank is kept only if fewer than two
                        // boats are going there, it lies on the home water, and no enemy warship
                        // is near it.
                        if (!_perFish.TryGetValue(n, out int n2) || n2 < 2)
                        {
                            if (v.WaterBodyAt(v.TileOf(v.NodeCenter(n))) == HomeWater)
                                return _enemyWarships.Count > 0 && Endangered(v.NodeCenter(n));
                        }
                        return true;
                    });
                if (node < 0) continue;

                if (!_ctx.Issue(Command.Gather(_ctx.Player, new[] { id }, node))) break;
                // Counts this boat at once so later idle boats in the same step see the bank as
                // busier.
                _perFish[node] = _perFish.TryGetValue(node, out int k) ? k + 1 : 1;
            }
        }

        // ------------------------------------------------------------------
        // Training
        // ------------------------------------------------------------------

        private void Train(BuildingInfo dock)
        {
            var v = _ctx.View;
            // A dock busy with research, or with two or more queued, gets nothing new this step.
            if (!_ctx.CanAct || dock.QueueCount >= 2 || dock.Research >= 0 || dock.TrainingBlockedByHousing || _ctx.HandingBack) return;

            // Two boats per bank of fish, up to the profile's number.
            int fishBanks = FishSpots(dock);
            // Three banks with a profile of 8 gives min(8, 6) = 6.
            int need = System.Math.Min(_ctx.Profile.FishingBoats, 2 * fishBanks);
            int queued = dock.QueueCount;

            // queued counts every unit in the dock's queue, not only boats.
            if (_fishingBoat >= 0 && _boats.Count + queued < need
                && TryTrain(dock, _fishingBoat)) return;

            // A treasure ship only with a good workforce, no threat and an
            // army strong enough to guard home.
            if (_treasureShip >= 0 && _ctx.Civ.HasUnit(_treasureShip) && v.CanTrainKind(_treasureShip)
                && CountOwn(_treasureShip) < _ctx.Profile.TreasureShips
                && _ctx.WorkerCount >= TreasureWorkers && !_ctx.UnderThreat
                && _ctx.ArmyValue >= _ctx.Profile.GuardValueAt(v.Seconds)
                && TryTrain(dock, _treasureShip)) return;

            int navy = WarshipsWanted(dock);
            if (_warships.Count + queued < navy)
            {
                int pick = WarshipKind(v);
                if (TryTrain(dock, pick))
                {
                    // After a lodya the next pick is a galley, and after a galley a lodya. A
                    // galley picked because no lodya is trainable leaves the lodya first in line.
                    if (pick == _lodya || pick == _galley) _lodyaNext = !(pick == _lodya);
                    return;
                }
            }

            // The chain is war_cogs, then galleons, then ironclads. If galleons are absent it goes
            // straight to ironclads.
            int next = !v.HasResearched(_warCogs) ? _warCogs
                     : _galleons >= 0 && !v.HasResearched(_galleons) ? _galleons : _ironclads;
            // The whole chain is done, so there is nothing to research.
            if (next >= 0 && v.HasResearched(next)) next = -1;
            // An upgrade is held back unless mines can cover both the tech and the unit it turns
            // into.
            if (next >= 0 && _ctx.Data.Techs[next].IsUpgrade
                && (!_ctx.HasMinesFor(_ctx.Data.Techs[next].Cost) ||
                    !_ctx.HasMinesFor(v.UnitCost(_ctx.Data.Techs[next].UpgradeTo))))
                next = -1;
            // Research waits for at least three warships and an empty queue.
            if (next >= 0 && _warships.Count >= 3 && dock.QueueCount == 0
                && v.CheckResearch(dock.Id, next) == ResearchResult.Ok
                && _ctx.CanSpend(_ctx.Data.Techs[next].Cost)
                && _ctx.Issue(Command.Research(_ctx.Player, dock.Id, next, -1)))
                _ctx.Spend(_ctx.Data.Techs[next].Cost);
        }

        /// <summary>
        /// How many warships the sea needs: enough to answer the enemy ships
        /// near home, and the profile's number once an enemy dock on the
        /// home water is known.
        /// </summary>
        private int WarshipsWanted(BuildingInfo dock)
        {
            var prof = _ctx.Profile;
            int seconds = _ctx.View.Seconds;
            // While under threat no warships are wanted, so resources go to the army on land.
            if (_ctx.UnderThreat) return 0;

            int enemyNearHome = 0, enemyWarshipsNearHome = 0;
            foreach (UnitInfo e in _ctx.View.Enemies)
            {
                if (!_ctx.View.IsNaval(e.Kind) || !NearHome(e, dock, 120)) continue;
                enemyNearHome++;
                if (IsWarship(e.Kind)) enemyWarshipsNearHome++;
            }

            if (_ctx.ArmyValue < prof.GuardValueAt(seconds))
                return enemyWarshipsNearHome > 0 ? System.Math.Min(2 * prof.Warships, enemyWarshipsNearHome + 1) : 0;

            // Every enemy naval unit counts here, fishing boats included.
            int wanted = enemyNearHome > 0
                ? System.Math.Min(2 * prof.Warships, enemyNearHome + 1)   // answer the fleet off shore
                : 0;

            if (seconds >= prof.NavySeconds && !_ctx.Caretaker && EnemyDockKnown())
                wanted = System.Math.Max(wanted, prof.Warships);
            return wanted;
        }

        /// <summary>
        /// Galley by default; where the civilization can train a lodya, the
        /// two take turns.
        /// </summary>
        private int WarshipKind(PlayerView v)
        {
            if (!_lodyaNext || _lodya < 0 || !_ctx.Civ.HasUnit(_lodya) || !v.CanTrainKind(_lodya))
                return _galley;
            return _lodya;
        }

        /// <summary>Whether an enemy dock on the home water is known.</summary>
        private bool EnemyDockKnown()
        {
            foreach (KnownBuilding b in _intel.Buildings)
                if (b.DefIndex == _dock && !_ctx.View.IsDefeated(b.Owner)
                    && BodyBeside(b.X, b.Y, b.Size) == HomeWater)
                    return true;
            return false;
        }

        private bool TryTrain(BuildingInfo dock, int kind)
        {
            if (kind < 0) return false;
            Cost cost = _ctx.UnitCost(kind);
            if (!_ctx.CanSpend(cost)) return false;
            if (!_ctx.Issue(Command.Train(_ctx.Player, dock.Id, _ctx.View.TrainKind(kind), 1))) return false;
            _ctx.Spend(cost);
            return true;
        }

        private int CountOwn(int kind)
        {
            int n = 0;
            foreach (UnitInfo u in _ctx.View.Own)
                if (u.Kind == kind) n++;
            return n;
        }

        // ------------------------------------------------------------------
        // The fleet: after enemy ships on the home water, then enemy docks.
        // ------------------------------------------------------------------

        private void Fleet(BuildingInfo dock)
        {
            if (_warships.Count == 0) return;
            var v = _ctx.View;

            int target = -1;
            FixVec2 aim = default;
            Fix64 bestScore = Fix64.MaxValue;

            // Ships on the home water: those near home always, the rest once
            // the fleet is strong enough to go looking.
            foreach (UnitInfo e in v.Enemies)
            {
                if (!v.IsNaval(e.Kind)) continue;
                _ctx.Work++;
                if (v.WaterBodyAt(v.TileOf(e.Position)) != HomeWater) continue;

                Fix64 dd = AIContext.Dist2(e.Position, dock.Center);
                bool near = NearHome(e, dock, GuardRadius);
                // A fleet this big chases any ship on the home water, not only those near home.
                bool committed = _warships.Count >= _ctx.Profile.NavalAttackShips;
                if ((near || committed) && dd < bestScore)
                {
                    bestScore = dd;
                    target = e.Id;
                    aim = e.Position;
                }
            }

            // No ship to fight: a strong fleet sails on the nearest known
            // enemy dock on the same water.
            if (target < 0 && _warships.Count >= _ctx.Profile.NavalAttackShips && !_ctx.Caretaker)
            {
                foreach (KnownBuilding b in _intel.Buildings)
                {
                    _ctx.Work++;
                    if (b.DefIndex != _dock || v.IsDefeated(b.Owner)
                        || BodyBeside(b.X, b.Y, b.Size) != HomeWater) continue;
                    Fix64 dd = AIContext.Dist2(b.Center, dock.Center);
                    if (dd < bestScore)
                    {
                        bestScore = dd;
                        target = TargetBuilding | b.Id;
                        aim = b.Center;
                    }
                }
            }

            // A new target or twenty seconds without an order makes this step reissue.
            bool fresh = target != _target || _ctx.Turn - _orderTurn >= 20 * _ctx.TurnsPerSecond;

            if (target < 0)
            {
                // Nothing to do: idle warships away from the dock come back.
                _target = -1;
                _send.Clear();
                foreach (int id in _idleWarships)
                {
                    // The site-clearance distance doubles as the radius that counts as home.
                    if (v.TryGetOwnUnit(id, out UnitInfo w) && !AIContext.Within(w.Position, dock.Center, SiteClearMetres))
                        _send.Add(id);
                }
                if (_send.Count > 0 && _ctx.CanAct)
                    _ctx.Issue(Command.Move(_ctx.Player, _send.ToArray(), dock.Center, true));
                return;
            }

            // Reissue on a new target, every twenty seconds, or when a ship
            // is idle.
            if (!fresh && _idleWarships.Count == 0) return;
            if (!_ctx.CanAct) return;

            int[] ships = _warships.ToArray();
            bool issued = (target & TargetBuilding) != 0
                ? _ctx.Issue(Command.AttackBuilding(_ctx.Player, ships, target & (TargetBuilding - 1)))
                : _ctx.Issue(Command.Move(_ctx.Player, ships, aim, true));
            if (!issued) return;

            // Noted only when the target changes, not on each reissue.
            if (_target != target)
                _ctx.Note((target & TargetBuilding) != 0 ? "fleet sails against a dock" : "fleet engages ships");
            _target = target;
            _orderTurn = _ctx.Turn;
        }
    }
}
