using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.AI
{
    /// <summary>
    /// Orders construction, in priority order, as far as each building can be
    /// placed and paid for.
    ///
    /// Nothing is asked for twice: a request is dropped when one of that sort
    /// and priority is already on the list, and a building is skipped while
    /// enough of its kind are already under way.
    /// </summary>
    public sealed class BuildManager
    {
        private readonly AIContext _ctx;

        public bool WantExpansion;
        public bool WantTownCentre;
        public Cost WaitingCost;
        public const int MinHillGain = 120;
        private int _wallTries;
        public int TowersWanted;

        private readonly List<BuildRequest> _requests = new List<BuildRequest>();
        private readonly List<int> _busy = new List<int>();
        private readonly List<int> _busyUntil = new List<int>();
        private readonly List<int> _placedThisPass = new List<int>();
        private readonly List<(int x, int y, int size)> _placedRects = new List<(int x, int y, int size)>();
        private int _houseTurn = -1000;
        public readonly List<int> MilitaryPlan = new List<int>();
        public readonly List<(int def, FixVec2 near)> Rebuild = new List<(int def, FixVec2 near)>();
        public string LastPlaced = "";
        public string Waiting = "";
        private int _hillX = -1;
        private int _hillY = -1;
        private int _hillTurn = -1000;
        private readonly List<int> _deposits = new List<int>();
        private int _ironLowSince = -1;
        private int _wallTurn = -100000;
        private readonly bool[] _walledSide = new bool[4];
        private readonly List<int> _wallNodes = new List<int>();
        private readonly List<int> _goldNodes = new List<int>();

        private static readonly int[] DirX = { 1, 1, 0, -1, -1, -1, 0, 1 };
        private static readonly int[] DirY = { 0, 1, 1, 1, 0, -1, -1, -1 };

        public BuildManager(AIContext ctx) { _ctx = ctx; }

        // ---------- the turn's requests ----------

        public void BeginPass()
        {
            // These three lists only describe the current pass. Pending, CountAll and
            // OverlapsPlaced would count last pass's placements twice if they were kept.
            _requests.Clear();
            _placedThisPass.Clear();
            _placedRects.Clear();
            // A worker is free again a few turns after his order went, whether
            // he finished it or someone killed him on the way; if he is still
            // on it he is marked again when he is picked again.
            for (int i = _busy.Count - 1; i >= 0; i--)
                if (_busyUntil[i] >= _ctx.Turn) continue;
                else { _busy.RemoveAt(i); _busyUntil.RemoveAt(i); }
        }

        public bool IsBusy(int unit) { return _busy.Contains(unit); }

        /// <summary>
        /// A worker marked here stays busy through Turn + 4 and BeginPass frees him on the first
        /// pass after that. Marked on turn 10, he is still busy on turn 14 and free again on turn
        /// 15. _busy and _busyUntil are parallel lists and must always be added to and removed from
        /// together.
        /// </summary>
        private void MarkBusy(int unit) { _busy.Add(unit); _busyUntil.Add(_ctx.Turn + 4); }

        public void Request(int defIndex, FixVec2 near, BuildPriority priority, int builders = 1)
        {
            // A request counts as a duplicate only when both the building and the priority match.
            // The same building asked for at two priorities is kept twice.
            foreach (var r in _requests) if (r.DefIndex == defIndex && r.Priority == priority) return;
            _requests.Add(new BuildRequest
            {
                DefIndex = defIndex, Near = near, Priority = priority, Builders = builders, AtX = -1, AtY = -1
            });
        }

        public void RequestAt(int defIndex, int x, int y, BuildPriority priority, int builders)
        {
            foreach (var r in _requests) if (r.DefIndex == defIndex && r.Priority == priority) return;
            var c = _ctx.View.TileCenter(_ctx.View.TileIndex(x, y));
            _requests.Add(new BuildRequest
            {
                DefIndex = defIndex, Near = c, Priority = priority, Builders = builders, AtX = x, AtY = y
            });
        }

        /// <summary>How many of a building are under way: unfinished, or placed this pass.</summary>
        public int Pending(int defIndex)
        {
            int n = 0;
            foreach (var b in _ctx.View.OwnBuildings)
                if (!b.Complete && b.Def.Index == defIndex) n++;
            foreach (var d in _placedThisPass) if (d == defIndex) n++;
            return n;
        }

        /// <summary>
        /// All of them, finished or not, together with those placed this pass.
        /// </summary>
        private int CountAll(int defIndex)
        {
            int n = 0;
            foreach (var b in _ctx.View.OwnBuildings) if (b.Def.Index == defIndex) n++;
            foreach (var d in _placedThisPass) if (d == defIndex) n++;
            return n;
        }

        /// <summary>
        /// Town centres and gords, finished, unfinished or placed this pass.
        /// </summary>
        private int CountTownCentres()
        {
            return CountAll(_ctx.TownCentre) + (_ctx.Gord >= 0 ? CountAll(_ctx.Gord) : 0);
        }

        // ---------- one turn ----------

        public void Step()
        {
            if (!_ctx.HasHome) return;
            AddOwnRequests();
            // Highest first. Stable, so within one priority the order is the
            // order things were thought of.
            for (int i = 1; i < _requests.Count; i++)
            {
                var r = _requests[i]; int j = i - 1;
                while (j >= 0 && _requests[j].Priority < r.Priority) { _requests[j + 1] = _requests[j]; j--; }
                _requests[j + 1] = r;
            }

            // Cleared every step, so Waiting names only what this step could not pay for.
            Waiting = ""; WaitingCost = default;
            foreach (var req in _requests)
            {
                if (!_ctx.CanAct || _ctx.OverBudget) break;
                if (_ctx.HandingBack) break;              // the player is taking the town — ask for nothing
                var def = _ctx.Data.Buildings[req.DefIndex];
                var cost = _ctx.BuildingCost(req.DefIndex);

                // Never the same thing twice at once; a second farm goes down
                // once there is wood to spare for it.
                int want =
                    req.DefIndex == _ctx.Farm ? (_ctx.View.Stock(ResourceType.Wood) >= 200 ? 2 : 1) :
                    req.DefIndex == _ctx.House ? HousesAtOnce() : 1;
                if (Pending(req.DefIndex) >= want) continue;

                if (!_ctx.CanSpend(cost))
                {
                    // Only the first request that cannot be paid for reserves its cost and names
                    // itself in Waiting. Later ones are neither reserved nor named.
                    if (Waiting.Length == 0) { _ctx.Reserve(cost); Waiting = def.Id; WaitingCost = cost; }
                    // Anything at Farm priority or above stops the loop here, so cheaper requests
                    // below it cannot use up the money it is waiting for.
                    if (req.Priority < BuildPriority.Farm) continue;   // a lower priority does not hold up the rest
                    break;                                    // let the gold come rather than skip the needs
                }

                // Search radius in tiles: 22 for a town centre, 6 for a drop-off asked for as a
                // drop-off, 14 for anything else.
                int margin = _ctx.IsTownCentre(req.DefIndex) ? 22
                           : (def.DropOff != null && req.Priority == BuildPriority.DropOff ? 6
                           : 14);
                int sx, sy;
                // CannotAfford is accepted because affordability was already settled by CanSpend
                // above.
                if (req.AtX >= 0) { sx = req.AtX; sy = req.AtY; var pl = _ctx.View.CheckPlacement(req.DefIndex, sx, sy); if (pl != PlacementResult.Ok && pl != PlacementResult.CannotAfford) continue; if (OverlapsPlaced(sx, sy, def.Size)) continue; }
                else if (req.DefIndex == _ctx.HillFort && !_ctx.Caretaker) { sx = _hillX; sy = _hillY; if (_ctx.View.CheckPlacement(req.DefIndex, sx, sy) != PlacementResult.Ok || OverlapsPlaced(sx, sy, def.Size)) { _hillTurn = -1000; continue; } }
                else if (!FindSpot(req.DefIndex, req.Near, margin, out sx, out sy)) continue;

                var builders = PickBuilders(req.Builders, _ctx.View.TileCenter(_ctx.View.TileIndex(sx, sy)));
                // The passes in PickBuilders rule out nobody that a later request could use, so
                // when they find no one, nothing else on the list can be staffed either.
                if (builders.Count == 0) break;                  // nobody is free to do it

                // Money is spent and workers are marked only once the order has been accepted. A
                // refused order leaves everything as it was and ends the pass.
                if (!_ctx.Issue(Command.Build(_ctx.Player, builders.ToArray(), req.DefIndex, sx, sy))) break;
                _ctx.Spend(cost);
                foreach (int b in builders) MarkBusy(b);
                // Recording the placement here lets Pending and OverlapsPlaced see it for the rest
                // of this pass.
                _placedThisPass.Add(req.DefIndex);
                _placedRects.Add((sx, sy, def.Size));
                if (req.DefIndex == _ctx.House) _houseTurn = _ctx.Turn;
                if (req.DefIndex == _ctx.Mine) MinesOrdered++;
                if (req.DefIndex == _ctx.IronMine) { IronMinesOrdered++; _ironLowSince = -1; }
                LastPlaced = def.Id;
            }

            KeepFoundationsBuilt();
            if (_ctx.Profile.Repair) RepairDamaged();
        }

        /// <summary>A second house at once only once the population is large.</summary>
        private int HousesAtOnce()
        {
            return _ctx.MilitaryCount + _ctx.WorkerCount >= 40 ? 2 : 1;
        }

        private void AddOwnRequests()
        {
            var view = _ctx.View;
            int trainers = 0;
            foreach (var b in view.OwnBuildings) if (b.Complete && b.Def.Trains.Count > 0) trainers++;
            // Wide enough that nothing ever waits for housing: either spare
            // spaces only, or the next house is already on its way there.
            int margin = _ctx.Profile.HouseMargin + trainers * (_ctx.Profile.Difficulty == AIDifficulty.Easy ? 1 : 2);
            var me = view.Me;
            // Houses already under way count as though finished, so a second house is not asked
            // for while the first one is still covering the shortfall.
            int housed = me.PopHousing + Pending(_ctx.House) * _ctx.Data.Buildings[_ctx.House].Pop;
            if (housed < _ctx.Data.Rules.MaxPopulation && housed - me.PopUsed <= margin)
                Request(_ctx.House, HouseSpot(), BuildPriority.House, 1);

            if (WantTownCentre)
                Request(_ctx.ExpansionCentre, _ctx.Home, BuildPriority.Critical, 5);

            if (_ctx.Caretaker)
            {
                foreach (var r in Rebuild)
                    Request(r.def, r.near, _ctx.IsTownCentre(r.def) ? BuildPriority.Expansion : BuildPriority.Military,
                        _ctx.IsTownCentre(r.def) ? 4 : 2);
            }
            foreach (int def in MilitaryPlan)
            {
                // Military buildings go 20 out from home toward the map centre.
                var spot = AIContext.Toward(_ctx.Home, view.MapCentre, 20);
                Request(def, spot, BuildPriority.Military, 2);
            }
            if (WantExpansion && CountTownCentres() < _ctx.Profile.MaxTownCentres
                && (!_ctx.Caretaker || _ctx.CaretakerExpands))
                Request(_ctx.ExpansionCentre, ExpansionSpot(), BuildPriority.Expansion, 4);
            // A caretaker only rebuilds, trains and, if allowed, expands. Nothing below this line
            // applies to it.
            if (_ctx.Caretaker) return;

            WantHillFort();
            WantAcademy();
            LayGreatWall();
            WantRoadStation();
            WantCaravanserai();
            WantFoundry();
            WantMine();
            WantIronMine();
            WantCoalMine();
            TowersWanted = 0;
            if (_ctx.Profile.Towers > 0 && _ctx.HasCapital && _ctx.WorkerCount >= _ctx.Profile.TowersAtWorkers)
            {
                int built = CountAll(_ctx.Tower);
                // Never negative. Only one tower is requested per pass, and TowerSpot spreads them
                // by how many already stand.
                TowersWanted = System.Math.Max(0, _ctx.Profile.Towers - built);
                if (TowersWanted > 0) Request(_ctx.Tower, TowerSpot(built), BuildPriority.Military, 2);
            }
        }

        // ---------- buildings that teach ----------

        /// <summary>How much new ground the last hill fort found would take in.</summary>
        public int HillGain { get; private set; }

        /// <summary>
        /// A freestanding hill fort, on the spot near a town centre where it
        /// would take in the most unclaimed walkable land. The spot is looked
        /// for again every thirty seconds.
        /// </summary>
        private void WantHillFort()
        {
            var p = _ctx.Profile;
            if (!_ctx.CanBuildNow(_ctx.HillFort) || p.HillForts <= 0 || !_ctx.HasCapital || _ctx.WorkerCount < p.HillFortAtWorkers) return;
            if (CountAll(_ctx.HillFort) >= p.HillForts) return;

            // The scan is expensive, so it runs once every thirty seconds of game time and the
            // result is reused in between.
            if (_ctx.Turn - _hillTurn >= 30 * _ctx.TurnsPerSecond)
            {
                _hillTurn = _ctx.Turn;
                HillGain = FindHill(out _hillX, out _hillY);
            }
            // NewLand counts 4 per unclaimed walkable sample, so a gain of 120 means about thirty
            // samples, roughly 120 tiles.
            if (HillGain < MinHillGain) return;

            Request(_ctx.HillFort, _ctx.View.TileCenter(_ctx.View.TileIndex(_hillX, _hillY)), BuildPriority.Expansion, 3);
        }

        private int FindHill(out int bx, out int by)
        {
            var view = _ctx.View;
            var def = _ctx.Data.Buildings[_ctx.HillFort];
            bx = by = -1;
            int best = 0;
            foreach (var tc in _ctx.TownCentres)
            {
                int ti = view.TileOf(tc.Center);
                int tx = ti % view.MapWidth, ty = ti / view.MapWidth;
                for (int dy = -22; dy <= 22; dy += 3)
                    for (int dx = -22; dx <= 22; dx += 3)
                    {
                        int d2 = dx * dx + dy * dy;
                        // Only sample points between 12 and 22 tiles from each town centre, every
                        // third tile, are tried.
                        if (d2 < 12 * 12 || d2 > 22 * 22) continue;
                        // When the work budget runs out, the best spot found so far is returned.
                        // If nothing has been found yet, that is 0, which is below MinHillGain, so
                        // no request is made.
                        if (_ctx.OverBudget) return best;
                        // lx, ly is the top-left corner that puts the fort's middle on the sample
                        // point.
                        int lx = tx + dx - def.Size / 2, ly = ty + dy - def.Size / 2;
                        if (!view.InBounds(lx, ly) || !view.IsOwnTerritory(view.TileIndex(lx, ly))) continue;

                        int radius = view.TerritoryRadiusAt(_ctx.HillFort, lx, ly);
                        if (radius <= def.Territory) continue;      // too close to a standing fort to reach past it
                        var r = view.CheckPlacement(_ctx.HillFort, lx, ly);
                        if (r != PlacementResult.Ok && r != PlacementResult.CannotAfford) continue;

                        // Samples every second tile in each direction, so each hit stands for a 2
                        // by 2 block, which is why it adds 4.
                        int gain = NewLand(lx + def.Size / 2, ly + def.Size / 2, radius);
                        if (gain > best) { best = gain; bx = lx; by = ly; }
                    }
            }
            return best;
        }

        private int NewLand(int cx, int cy, int radius)
        {
            var view = _ctx.View;
            int gain = 0;
            for (int y = cy - radius; y <= cy + radius; y += 2)
                for (int x = cx - radius; x <= cx + radius; x += 2)
                {
                    int dx = x - cx, dy = y - cy;
                    if (dx * dx + dy * dy > radius * radius || !view.InBounds(x, y)) continue;
                    _ctx.Work++;
                    int t = view.TileIndex(x, y);
                    // 255 is taken as the owner of unclaimed ground.
                    if (view.TerritoryOwner(t) == 255 && view.IsWalkable(t)) gain += 4;
                }
            return gain;
        }

        /// <summary>
        /// The Academy, one only, once the profile wants research and the
        /// town has enough workers.
        /// </summary>
        private void WantAcademy()
        {
            var p = _ctx.Profile;
            if (!_ctx.CanBuildNow(_ctx.Academy) || p.ResearchLevel <= 0 || !_ctx.HasCapital)
                return;
            if (_ctx.WorkerCount < p.AcademyAtWorkers || CountAll(_ctx.Academy) > 0)
                return;
            Request(_ctx.Academy, _ctx.Home, BuildPriority.Military, 2);
        }

        /// <summary>
        /// Road Stations: the first out from the capital toward the map centre,
        /// the rest one at each further finished town centre.
        /// </summary>
        private void WantRoadStation()
        {
            var p = _ctx.Profile;
            if (!_ctx.CanBuildNow(_ctx.RoadStation) || p.RoadStations <= 0 || !_ctx.HasCapital ||
                _ctx.WorkerCount < p.RoadStationAtWorkers) return;

            int have = CountAll(_ctx.RoadStation);
            if (have >= p.RoadStations) return;
            if (Pending(_ctx.RoadStation) > 0) return;

            FixVec2 spot;
            if (have == 0)
                spot = AIContext.Toward(_ctx.Capital.Center, _ctx.View.MapCentre, 24);
            else
            {
                // The next station goes to the next finished town centre
                // other than the capital, in the order they are listed.
                int later = have;
                spot = default;
                bool found = false;
                foreach (var tc in _ctx.TownCentres)
                {
                    if (!tc.Complete || tc.Id == _ctx.Capital.Id) continue;
                    // have stations already placed means the station goes to the have-th finished
                    // town centre other than the capital. With have = 2, the first one found is
                    // passed over and the second is used.
                    if (--later > 0) continue;
                    spot = tc.Center;
                    found = true;
                    break;
                }
                if (!found) return;          // more stations wanted than town centres for them
            }
            Request(_ctx.RoadStation, spot, BuildPriority.Expansion, 1);
        }

        private void WantCaravanserai()
        {
            var p = _ctx.Profile;
            if (!_ctx.CanBuildNow(_ctx.Caravanserai) || p.Caravanserais <= 0 || !_ctx.HasCapital)
                return;
            if (_ctx.WorkerCount < p.CaravanseraiAtWorkers || CountAll(_ctx.Caravanserai) >= p.Caravanserais || Pending(_ctx.Caravanserai) > 0)
                return;
            Request(_ctx.Caravanserai, _ctx.Home, BuildPriority.Military, 2);
        }

        private void WantFoundry()
        {
            var p = _ctx.Profile;
            if (!_ctx.CanBuildNow(_ctx.Foundry) || p.Foundries <= 0 || !_ctx.HasCapital) return;
            if (CountAll(_ctx.Foundry) >= p.Foundries || Pending(_ctx.Foundry) > 0) return;
            Request(_ctx.Foundry, AIContext.Toward(_ctx.Home, _ctx.View.MapCentre, 20), BuildPriority.Military, 2);
        }

        public int MinesOrdered { get; private set; }

        /// <summary>
        /// A mine on a gold or stone deposit near a finished town centre, on
        /// own or unclaimed ground, while fewer are standing than the profile
        /// asks for.
        /// </summary>
        private void WantMine()
        {
            var p = _ctx.Profile;
            if (!_ctx.CanBuildNow(_ctx.Mine) || !_ctx.HasCapital || _ctx.UnderThreat) return;
            if (p.GoldMines + p.StoneMines <= 0 || _ctx.WorkerCount < p.MineAtWorkers || Pending(_ctx.Mine) > 0)
                return;

            var view = _ctx.View;
            int gold = 0, stone = 0;
            foreach (var b in view.OwnBuildings)
                if (b.IsMine) { if (b.Mine == (int)ResourceType.Gold) gold++; else if (b.Mine == (int)ResourceType.Stone) stone++; }
            var def = _ctx.Data.Buildings[_ctx.Mine];

            // Gold first, then stone.
            for (int pass = 0; pass < 2; pass++)
            {
                var kind = pass == 0 ? ResourceKind.Gold : ResourceKind.Stone;
                bool full = pass == 0 ? gold >= p.GoldMines : stone >= p.StoneMines;
                // The mine only gets requested for a kind that this mine's definition can actually
                // yield.
                if (full || !def.Mine.Yields(pass == 0 ? ResourceType.Gold : ResourceType.Stone)) continue;

                int best = -1, bestAmount = int.MaxValue; Fix64 bestD2 = Fix64.MaxValue; int bx = 0, by = 0;
                foreach (var tc in _ctx.TownCentres)
                {
                    if (!tc.Complete) continue;
                    view.DepositsNear(kind, tc.Center, 30, _deposits);
                    foreach (int node in _deposits)
                    {
                        _ctx.Work += 2;
                        int amount = view.NodeAmount(node);
                        // Only deposits with at most MineOreLeft left in them are taken. Among
                        // those, the smallest wins, and ties go to the one nearer home.
                        if (amount > p.MineOreLeft) continue;
                        int owner = view.TerritoryOwner(view.TileOf(view.NodeCenter(node)));
                        // Owners from Players upward are not players, so such ground counts as
                        // unclaimed and may be used.
                        if (owner != _ctx.Player && owner < view.Players) continue;
                        var d2 = AIContext.Dist2(view.NodeCenter(node), _ctx.Home);
                        if (amount < bestAmount || (amount == bestAmount && d2 < bestD2))
                        { best = node; bestAmount = amount; bestD2 = d2; }
                    }
                }
                if (best < 0) continue;
                view.NodeCorner(best, out bx, out by);
                var where = view.CheckPlacement(_ctx.Mine, bx, by);
                if (where != PlacementResult.Ok && where != PlacementResult.CannotAfford) continue;
                // Asked for at Farm priority, so when it cannot be paid for, the pass waits for
                // money instead of skipping past it. Only one mine is asked for per call.
                RequestAt(_ctx.Mine, bx, by, BuildPriority.Farm, 2);
                return;
            }
        }

        public int IronMinesOrdered { get; private set; }

        /// <summary>
        /// An Iron Mine; another one only once every iron mine is finished and
        /// fully manned and the iron stock has stayed low for a minute.
        /// </summary>
        private void WantIronMine()
        {
            var p = _ctx.Profile;
            // Reset whenever iron mines are not wanted, so the one-minute clock always starts
            // fresh.
            if (!_ctx.CanBuildNow(_ctx.IronMine) || p.IronMines <= 0 || !_ctx.HasCapital) { _ironLowSince = -1; return; }
            var view = _ctx.View;
            int mines = 0; bool allBusy = true;
            foreach (var b in view.OwnBuildings)
                if (b.Def.Index == _ctx.IronMine)
                {
                    mines++;
                    if (!b.Complete || b.Miners < b.Def.Mine.Workers) allBusy = false;
                }
            if (mines > 0)
            {
                // Depleting: every one of our mines is complete and worked
                // up to strength, the iron stock is low, and that has been
                // true for a minute.
                if (!allBusy || view.Stock(ResourceType.Iron) >= p.IronStockLow) { _ironLowSince = -1; return; }
                // Starts the one-minute clock on the first call that finds the stock low with
                // every mine finished and fully staffed.
                if (mines > 0 && _ironLowSince < 0) _ironLowSince = _ctx.Turn;
                if (mines > 0 && _ctx.Turn - _ironLowSince < 60 * _ctx.TurnsPerSecond) return;
            }
            // With no iron mine at all the minute is skipped and the first one is asked for
            // straight away.
            if (mines >= p.IronMines || _ctx.UnderThreat || Pending(_ctx.IronMine) > 0) return;

            Request(_ctx.IronMine, AIContext.Toward(_ctx.Home, _ctx.View.MapCentre, -10), BuildPriority.Farm, 2);
        }

        public int CoalMinesOrdered { get; private set; }

        /// <summary>
        /// A Coal Mine, only where coal is used, one at a time, on the placeable
        /// coal deposit nearest home around a finished town centre, on own or
        /// unclaimed ground.
        /// </summary>
        private void WantCoalMine()
        {
            var p = _ctx.Profile;
            if (!_ctx.CoalUsed || !_ctx.CanBuildNow(_ctx.CoalMine) || p.CoalMines <= 0 || !_ctx.HasCapital || _ctx.UnderThreat) return;
            if (Pending(_ctx.CoalMine) > 0) return;
            var view = _ctx.View;
            int have = 0;
            foreach (var b in view.OwnBuildings) if (b.Def.Index == _ctx.CoalMine) have++;
            if (have >= p.CoalMines) return;

            int best = -1; Fix64 bestD2 = Fix64.MaxValue;
            foreach (var tc in _ctx.TownCentres)
            {
                if (!tc.Complete) continue;
                view.DepositsNear(ResourceKind.Coal, tc.Center, 40, _deposits);
                foreach (int node in _deposits)
                {
                    _ctx.Work += 2;
                    if (view.NodeAmount(node) <= 0) continue;
                    int owner = view.TerritoryOwner(view.TileOf(view.NodeCenter(node)));
                    if (owner != _ctx.Player && owner < view.Players) continue;
                    var d2 = AIContext.Dist2(view.NodeCenter(node), _ctx.Home);
                    // The distance is checked before placement because it is cheaper, so
                    // CheckPlacement only runs on deposits that would beat the current best.
                    if (d2 >= bestD2) continue;
                    view.NodeCorner(node, out int tx, out int ty);
                    var where = view.CheckPlacement(_ctx.CoalMine, tx, ty);
                    if (where != PlacementResult.Ok && where != PlacementResult.CannotAfford) continue;
                    best = node; bestD2 = d2;
                }
            }
            if (best < 0) return;
            view.NodeCorner(best, out int bx, out int by);
            RequestAt(_ctx.CoalMine, bx, by, BuildPriority.Farm, 2);
            // Counts requests made, not mines placed. The request can still be dropped in Step.
            CoalMinesOrdered++;
        }

        // ---------- the wall ----------

        public int WallsOrdered { get; private set; }

        /// <summary>
        /// A Great Wall segment on one side of the capital, at most once a
        /// minute, once the town is safe and the whole segment with its gates
        /// can be paid for. A side is skipped where the gate cannot go or
        /// resources stand in the way.
        /// </summary>
        private void LayGreatWall()
        {
            var p = _ctx.Profile;
            if (!_ctx.CanBuildNow(_ctx.GreatWall) || _ctx.GreatWallGate < 0 || p.GreatWalls <= 0 || !_ctx.HasCapital) return;
            if (_ctx.WorkerCount < p.GreatWallAtWorkers || _ctx.UnderThreat || !_ctx.CanAct || _ctx.OverBudget) return;
            // Each call that gets past the cost check uses up one try, even if no side can be
            // walled. Calls stop after four tries per wall wanted.
            if (WallsOrdered >= p.GreatWalls || _wallTries >= p.GreatWalls * 4) return;
            // _wallTurn is set before any side is tried, so a call that fails still waits a full
            // minute before the next attempt.
            if (_ctx.Turn - _wallTurn < 60 * _ctx.TurnsPerSecond) return;

            // One segment is paid for as eight wall pieces plus three gates, all at once.
            var cost = _ctx.BuildingCost(_ctx.GreatWall).Times(8).Plus(_ctx.BuildingCost(_ctx.GreatWallGate).Times(3));
            if (!_ctx.CanSpend(cost)) return;                       // patient until it is all paid for

            _wallTurn = _ctx.Turn; _wallTries++;
            var view = _ctx.View;
            int tci = view.TileOf(_ctx.Capital.Center);
            int tcx = tci % view.MapWidth, tcy = tci / view.MapWidth;
            var toward = view.MapCentre - _ctx.Capital.Center;
            // Sides are numbered 0 = +X, 1 = +Z, 2 = −X, 3 = −Z. first is the side that faces the
            // map centre.
            int first = Fix64.Abs(toward.X) >= Fix64.Abs(toward.Z)
                ? (toward.X.Raw >= 0 ? 0 : 2) : (toward.Z.Raw >= 0 ? 1 : 3);
            for (int n = 0; n < 3; n++)
            {
                // Offsets 1, 3, 2 try the two flanks first and then the back. The side facing the
                // map centre is never walled.
                int at = (first + new[] { 1, 3, 2 }[n]) % 4;
                if (_walledSide[at]) continue;
                int nx = at == 0 ? 1 : at == 2 ? -1 : 0, ny = at == 1 ? 1 : at == 3 ? -1 : 0;
                // The segment centres 20 tiles out and runs 5 tiles to either side, across the
                // direction it faces. On side 0 it runs from (x, y−5) to (x, y+5).
                int x = tcx + nx * 20, y = tcy + ny * 20;
                int horizX = x - ny * 5, horizY = y - nx * 5;
                int bx = x + ny * 5, by = y + nx * 5;
                if (!view.InBounds(horizX, horizY) || !view.InBounds(bx, by)) continue;
                // The gate is checked at the centre and one tile either side along the wall.
                if (view.CheckPlacement(_ctx.GreatWallGate, x, y) != PlacementResult.Ok) continue;
                if (view.CheckPlacement(_ctx.GreatWallGate, x - ny, y - nx) != PlacementResult.Ok
                    || view.CheckPlacement(_ctx.GreatWallGate, x + ny, y + nx) != PlacementResult.Ok) continue;

                var center = view.TileCenter(view.TileIndex(x, y));
                _wallNodes.Clear();
                foreach (var kind in new[] { ResourceKind.Tree, ResourceKind.Gold, ResourceKind.Stone, ResourceKind.Berries })
                    view.NodesNear(kind, center, 9, _wallNodes);
                // Any tree, gold, stone or berry node within 9 of the centre rules this side out.
                if (_wallNodes.Count > 0) continue;                  // something to walk around

                var builders = PickBuilders(3, center);
                if (builders.Count == 0) return;
                if (!_ctx.Issue(Command.BuildWall(_ctx.Player, builders.ToArray(), _ctx.GreatWall,
                    horizX, horizY, bx, by, 5))) return;
                _ctx.Spend(cost);
                foreach (int b in builders) MarkBusy(b);
                _walledSide[at] = true;
                _ctx.Note("great wall segment " + (++WallsOrdered));
                return;
            }
        }

        /// <summary>
        /// Where the next defensive tower stands: out from the capital in the
        /// direction of the map centre, later ones fanning out to either side.
        /// </summary>
        private FixVec2 TowerSpot(int k)
        {
            var view = _ctx.View;
            var home = _ctx.Capital.Center;
            var toward = view.MapCentre - home;
            int best = 0;
            Fix64 bestDot = Fix64.MinValue;
            for (int d = 0; d < 8; d++)
            {
                var dot = toward.X * Fix64.FromInt(DirX[d]) + toward.Z * Fix64.FromInt(DirY[d]);
                // Diagonal direction vectors are √2 long. Scaling by about 1/√2 keeps diagonals
                // from winning just because they are longer.
                if (d % 2 == 1) dot = dot * Fix64.Parse("0.7071");
                if (dot > bestDot) { bestDot = dot; best = d; }
            }
            // A second tower stands off to one side of the road.
            int side = (k + 1) / 2 * (k % 2 == 1 ? 1 : -1);
            int dir = ((best + side) % 8 + 8) % 8;
            // A diagonal of 8 tiles on each axis is about 11.3 tiles away, close to the 11 used
            // for straight directions.
            int dist = dir % 2 == 1 ? 8 : 11;
            return _ctx.ClampToMap(home + new FixVec2(
                GameMap.TileSize * (DirX[dir] * dist), GameMap.TileSize * (DirY[dir] * dist)));
        }

        private FixVec2 HouseSpot()
        {
            // Steps of 3 through the 8 directions reach all eight before any repeats. The ring
            // grows 8, 10, 12, 14 and then wraps. Two houses for player 1 give n = 7: direction 7
            // at ring 8.
            int n = CountAll(_ctx.House) * 3 + _ctx.Player;
            int d = n % 8, ring = 8 + (n / 8 % 4) * 2;
            return _ctx.Home + new FixVec2(GameMap.TileSize * (DirX[d] * ring), GameMap.TileSize * (DirY[d] * ring));
        }

        // ---------- where the next town centre should go ----------

        /// <summary>Below this much gold nearby, the next town centre goes toward gold.</summary>
        public const int GoldLowWater = 2400;

        private int _localGold; private int _localGoldTurn = -1;

        /// <summary>
        /// Gold still in the ground close to the town centres and mining
        /// camps. Scanned at most once a turn.
        /// </summary>
        public int LocalGold()
        {
            // Cached per turn. Every call after the first one in a turn returns the same total
            // without rescanning.
            if (_localGoldTurn == _ctx.Turn) return _localGold;
            _goldNodes.Clear();
            foreach (var b in _ctx.View.OwnBuildings)
                if (_ctx.IsTownCentre(b.Def.Index) || b.Def.Index == _ctx.MiningCamp)
                    _ctx.View.NodesNear(ResourceKind.Gold, b.Center, 30, _goldNodes);
            int total = 0;
            foreach (int id in _goldNodes) total += _ctx.View.NodeAmount(id);
            _localGoldTurn = _ctx.Turn;
            return _localGold = total;
        }

        /// <summary>
        /// Where the next town centre should be put down: one of eight points
        /// around each town centre, on own ground and clear of other town
        /// centres. With little gold left nearby the point closest to gold
        /// wins; otherwise the one with the most resources around it.
        /// </summary>
        private FixVec2 ExpansionSpot()
        {
            var view = _ctx.View;
            var home = _ctx.Home;

            var best = home;
            long bestScore = long.MinValue;

            // Little gold left nearby: score spots by how close they are to
            // the gold node found for it.
            int goldLeft = LocalGold() < GoldLowWater
                ? view.FindNearestNode(ResourceKind.Gold, home, 200,
                    n => NearOwnTownCentre(view.NodeCenter(n), 12) || EnemyLand(view.NodeCenter(n)))
                : -1;

            foreach (var tc in _ctx.TownCentres)
            {
                for (int d = 0; d < 8; d++)
                {
                    // The candidates are eight points 17 tiles out from each town centre, clamped
                    // to the map.
                    var p = _ctx.ClampToMap(tc.Center + new FixVec2(
                        GameMap.TileSize * (DirX[d] * 17), GameMap.TileSize * (DirY[d] * 17)));
                    if (!view.IsOwnTerritory(view.TileOf(p)) || NearOwnTownCentre(p, 14)) continue;

                    long score;
                    if (goldLeft >= 0)                                   // prefer gold close by
                        score = -(AIContext.Dist2(p, view.NodeCenter(goldLeft)) / 16).FloorToInt();
                    else
                    {
                        int trees = view.CountNodesNear(ResourceKind.Tree, p, 10, out _);
                        // Weights: gold 6, stone 4, berries 3, each tree 1.
                        int food = view.CountNodesNear(ResourceKind.Gold, p, 12, out _) * 6
                                 + view.CountNodesNear(ResourceKind.Stone, p, 12, out _) * 4
                                 + view.CountNodesNear(ResourceKind.Berries, p, 10, out _) * 3;
                        score = food + trees;
                    }
                    if (score > bestScore) { bestScore = score; best = p; }
                }
            }
            // If no candidate passes, home itself is returned.
            return best;
        }

        private bool EnemyLand(FixVec2 p)
        {
            int owner = _ctx.View.TerritoryOwner(_ctx.View.TileOf(p));
            return owner != _ctx.Player && owner < _ctx.View.Players;
        }

        private bool NearOwnTownCentre(FixVec2 p, int tiles)
        {
            foreach (var tc in _ctx.TownCentres)
                if (AIContext.Within(tc.Center, p, tiles * 2)) return true;
            return false;
        }

        // ---------- where a building may go ----------

        /// <summary>
        /// A spot near "near", nearest ring first, that the game accepts, that
        /// leaves a free lane around a blocking building, and that does not
        /// overlap anything placed this pass. Gives up when the turn's work
        /// budget runs out.
        /// </summary>
        public bool FindSpot(int defIndex, FixVec2 near, int maxRadius, out int x, out int y)
        {
            var view = _ctx.View;
            var def = _ctx.Data.Buildings[defIndex];

            int t = view.TileOf(near);
            int cx = t % view.MapWidth, cy = t / view.MapWidth;
            int off = def.Size / 2;

            for (int r = 0; r <= maxRadius; r++)
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        // Only the cells exactly r away on the square ring are tried, so nearer
                        // rings are always exhausted first.
                        if (System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy)) != r) continue;
                        _ctx.Work++;
                        x = cx + dx - off;
                        y = cy + dy - off;
                        // On running out of budget, the outputs are -1 like any other failure.
                        if (_ctx.OverBudget) { x = y = -1; return false; }
                        var r2 = view.CheckPlacement(defIndex, x, y);
                        if ((r2 != PlacementResult.Ok && r2 != PlacementResult.CannotAfford)
                            || (def.Blocks && !LaneFree(x, y, def.Size)) || OverlapsPlaced(x, y, def.Size)) continue;
                        return true;
                    }
            x = y = -1;
            return false;
        }

        /// <summary>Would this spot overlap a building this pass has already decided on?
        /// CheckPlacement reads the town as it is, so two farms asked for in
        /// one pass would otherwise be laid on the same patch of ground.</summary>
        private bool OverlapsPlaced(int x, int y, int size)
        {
            foreach (var r in _placedRects)
                if (x - 1 < r.x + r.size && r.x < x + size + 1 &&
                    y - 1 < r.y + r.size && r.y < y + size + 1) return true;
            return false;
        }

        private bool LaneFree(int x, int y, int size)
        {
            var view = _ctx.View;
            // Looks at the one-tile ring just outside the footprint. Off-map ground counts as
            // blocked, so a blocking building never goes flush against the map edge.
            for (int yy = y - 1; yy <= y + size; yy++)
                for (int xx = x - 1; xx <= x + size; xx++)
                {
                    if (xx >= x && xx < x + size && yy >= y && yy < y + size) continue;
                    if (!view.InBounds(xx, yy)) return false;
                    if (view.BuildingOn(xx, yy)) return false;
                }
            return true;
        }

        /// <summary>The builders there is least use for, nearest first: idle
        /// villagers and woodcutters first, then anyone not farming, then
        /// anyone not already building, repairing or garrisoned.</summary>
        private List<int> PickBuilders(int count, FixVec2 site)
        {
            var view = _ctx.View;
            var picked = new List<int>();

            // Pass 0 takes idle workers and wood gatherers, pass 1 anyone not farming, pass 2
            // anyone left. Later passes also see the workers that earlier passes turned down.
            for (int pass = 0; pass < 3 && picked.Count < count; pass++)
            {
                while (picked.Count < count)
                {
                    int best = -1;
                    Fix64 bestD2 = Fix64.MaxValue;
                    foreach (var u in view.Own)
                    {
                        _ctx.Work++;
                        if (u.Kind != _ctx.Worker || u.GarrisonedIn >= 0 || u.HeadingIntoGarrison || picked.Contains(u.Id) || _busy.Contains(u.Id)) continue;
                        if (u.Task == WorkerTask.Build || u.Task == WorkerTask.Repair) continue;
                        // A target whose NodeDef is null does not match the pattern, so the worker
                        // is not treated as a woodcutter.
                        bool cuttingOurWood = u.Task == WorkerTask.Gather && u.TaskTarget >= 0 &&
                            view.NodeDef(u.TaskTarget) is { Resource: ResourceType.Wood };
                        if (pass == 0 && !cuttingOurWood && !u.Idle) continue;
                        if (pass == 1 && u.Task == WorkerTask.Farm) continue;
                        var d2 = AIContext.Dist2(u.Position, site);
                        if (d2 < bestD2) { bestD2 = d2; best = u.Id; }
                    }
                    // Nobody fits this pass any more, so the search moves on to the next, less
                    // strict, pass.
                    if (best < 0) break;
                    picked.Add(best);
                }
            }
            return picked;
        }

        /// <summary>A foundation nobody is building or repairing gets a builder
        /// put back on it; a town centre gets four.</summary>
        private void KeepFoundationsBuilt()
        {
            var view = _ctx.View;
            foreach (var b in view.OwnBuildings)
            {
                if (b.Complete || !_ctx.CanAct) continue;
                int there = 0;
                foreach (var u in view.Own)
                    if ((u.Task == WorkerTask.Build || u.Task == WorkerTask.Repair) && u.TaskTarget == b.Id) there++;
                // Any worker on it at all, building or repairing, counts as enough.
                if (there > 0) continue;
                var builders = PickBuilders(_ctx.IsTownCentre(b.Def.Index) ? 4 : 1, b.Center);
                if (builders.Count == 0) return;                 // nobody is free to do it
                if (_ctx.Issue(Command.Repair(_ctx.Player, builders.ToArray(), b.Id))) foreach (int x in builders) MarkBusy(x);
            }
        }

        private void RepairDamaged()
        {
            var view = _ctx.View;
            foreach (var b in view.OwnBuildings)
            {
                // Only finished buildings below 70% health are repaired.
                if (!b.Complete || b.HpFraction >= Fix64.Parse("0.7") || !_ctx.CanAct) continue;
                if (b.Def.IsFarm || b.Def.IsWall) continue;
                bool attacked = false;
                foreach (var e in view.Enemies)
                    if (_ctx.RoleOf(e.Kind) != UnitRole.Worker && AIContext.Within(e.Position, b.Center, 24))
                    { attacked = true; break; }
                if (attacked) continue;
                int there = 0;
                foreach (var u in view.Own) if (u.Task == WorkerTask.Repair && u.TaskTarget == b.Id) there++;
                // Capturable buildings get three repairers, everything else one.
                int want = b.Def.Capturable ? 3 : 1;
                if (there >= want) continue;
                var builders = PickBuilders(want - there, b.Center);
                if (builders.Count == 0) break;
                if (_ctx.Issue(Command.Repair(_ctx.Player, builders.ToArray(), b.Id))) foreach (int x in builders) MarkBusy(x);
            }
        }
    }
}
