using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.AI
{
    /// <summary>
    /// Runs the civilian economy within the action budget. Per decision cycle it counts
    /// who is on what, trains workers up to a target (stock permitting), staffs mines,
    /// sends idle workers to the resource furthest below its share, moves gatherers
    /// between resources when the balance drifts, and passes drop-off and farm requests
    /// to the build manager.
    /// </summary>
    public sealed class EconomyManager
    {
        private readonly AIContext _ctx;
        private readonly BuildManager _build;

        /// <summary>
        /// The worker count to train up to. It starts at the difficulty profile's figure.
        /// </summary>
        public int WorkerTarget;
        public int Builders { get; private set; }

        /// Idle civilians, as of the last Count().
        public int Idle => _idle.Count;

        /// <summary>
        /// Bit mask of the resources for which no reachable node was found this cycle.
        /// </summary>
        public int NoSource;

        /// <summary>
        /// Workers assigned to a resource, counted from their orders this cycle.
        /// </summary>
        public int Gatherers(ResourceType r) => _on[(int)r];

        public int FarmCount { get; private set; }
        public int IronSlots { get; private set; }
        public int CoalSlots { get; private set; }

        /// <summary>
        /// Workers at a mine of the resource whose deposit is missing or used up.
        /// </summary>
        public int EndlessMiners(ResourceType r) => _endless[(int)r];

        /// <summary>
        /// Indexed by (int)ResourceType. The entries add up to 100, so each is a percentage of
        /// civilians. A zero share is never picked by MostWanted.
        /// </summary>
        public readonly int[] Split = { 55, 40, 0, 5, 0, 0 };
        private bool Banned(int node) => _bannedUntil.TryGetValue(node, out int u) && u > _ctx.Turn;
        private readonly List<int> _idle = new List<int>();
        /// Civilians per resource this cycle, including commitments made during the pass.
        private readonly int[] _on = new int[6];
        /// This cycle's civilians by resource, candidates to be moved elsewhere.
        private readonly List<int>[] _gatherers = { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };
        /// Workers gathering at or headed to each node, including assignments made this pass.
        private readonly Dictionary<int, int> _perNode = new Dictionary<int, int>();
        /// Farms given a farmer this pass, so two idle workers don't go to the same farm.
        private readonly List<int> _claimedFarms = new List<int>();
        /// Mine workers per resource whose deposit is missing or used up.
        private readonly int[] _endless = new int[6];
        /// Mine seats handed out this pass by building, since worker tasks aren't visible until
        /// the commands are performed.
        private readonly Dictionary<int, int> _claimedMine = new Dictionary<int, int>();
        /// <summary>
        /// Set far enough back that the first call is not held by the five-second wait at any rate
        /// up to 200 turns per second.
        /// </summary>
        private int _lastRebalance = -1000;

        /// Workers sent to gather, where and when, so one that turns idle soon after gets
        /// that node banned for a while.
        private readonly Dictionary<int, int> _sentTo = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _sentTurn = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _bannedUntil = new Dictionary<int, int>();

        public EconomyManager(AIContext ctx, BuildManager build)
        {
            _ctx = ctx;
            _build = build;
            WorkerTarget = ctx.Profile.WorkerTarget;
        }

        public void Step()
        {
            // Order matters: Count clears NoSource and the per-pass claims, mine staffing takes
            // workers out of _idle before AssignIdle sees it, and the drop-off requests read the
            // NoSource bits that Send sets earlier in this same cycle.
            Count();
            TrainWorkers();
            // With LazyPercent chance the rest of the cycle is skipped, but counting and training
            // still run every time.
            if (_ctx.Profile.LazyPercent > 0 && _ctx.Rng.Chance(_ctx.Profile.LazyPercent)) return;    // not now
            StaffEndlessMines(ResourceType.Iron, IronSlots, _ctx.Profile.IronStockHigh);
            StaffEndlessMines(ResourceType.Coal, CoalSlots, _ctx.Profile.CoalStockHigh);
            AssignIdle();
            if (_ctx.Profile.Difficulty != AIDifficulty.Easy) Rebalance();
            RequestDropOffs();
            RequestFarms();
        }

        private void Count()
        {
            var view = _ctx.View;
            _idle.Clear();
            _perNode.Clear();
            NoSource = 0;
            _claimedFarms.Clear();
            Builders = 0;
            for (int r = 0; r < 6; r++) { _on[r] = 0; _gatherers[r].Clear(); _endless[r] = 0; }
            _claimedMine.Clear();
            foreach (var u in view.Own)
            {
                // Charged for every own unit looked at, workers or not.
                _ctx.Work++;
                if (u.Kind != _ctx.Worker || u.GarrisonedIn >= 0 || u.HeadingIntoGarrison) continue;
                // Workers held by the build manager count as builders.
                if (_build.IsBusy(u.Id)) { Builders++; continue; }
                switch (u.Task)
                {
                    case WorkerTask.Build:
                    case WorkerTask.Repair:
                        Builders++;
                        break;
                    case WorkerTask.Farm:
                        _on[(int)ResourceType.Food]++;
                        _gatherers[(int)ResourceType.Food].Add(u.Id);
                        break;
                    case WorkerTask.Mine:
                        // Tied to a mine: counted against the mine's resource. One at a
                        // building that is gone or no mine is treated as idle.
                        if (!view.TryGetOwnBuilding(u.TaskTarget, out var sitAt) || sitAt.Mine < 0)
                        { _idle.Add(u.Id); break; }
                        _on[sitAt.Mine]++;
                        _gatherers[sitAt.Mine].Add(u.Id);
                        // A missing deposit, or one whose amount has reached zero, makes this an
                        // endless miner.
                        if (sitAt.Deposit < 0 || view.NodeAmount(sitAt.Deposit) <= 0) _endless[sitAt.Mine]++;
                        break;
                    case WorkerTask.Gather:
                    {
                        var def = u.TaskTarget >= 0 ? view.NodeDef(u.TaskTarget) : null;
                        if (def == null) { _idle.Add(u.Id); break; }
                        _on[(int)def.Resource]++;
                        _gatherers[(int)def.Resource].Add(u.Id);
                        _perNode.TryGetValue(u.TaskTarget, out int c);
                        _perNode[u.TaskTarget] = c + 1;
                        break;
                    }
                    default:
                        if (u.Idle)
                        {
                            _idle.Add(u.Id);
                            // One reported idle shortly after being sent to gather never got to
                            // its node: that node gets a rest.
                            if (_sentTo.TryGetValue(u.Id, out int n) && _sentTurn.TryGetValue(u.Id, out int ts)
                                && _ctx.Turn - ts < 20 * _ctx.TurnsPerSecond)
                                _bannedUntil[n] = _ctx.Turn + 120 * _ctx.TurnsPerSecond;
                            _sentTo.Remove(u.Id);
                        }
                        break;
                }
            }
            FarmCount = 0;
            IronSlots = 0;
            CoalSlots = 0;
            foreach (var b in view.OwnBuildings)
            {
                if (b.Mine == (int)ResourceType.Iron) IronSlots += b.Def.Mine.Workers;
                else if (b.Mine == (int)ResourceType.Coal) CoalSlots += b.Def.Mine.Workers;
            }
            // Counts unfinished farms too, so they count against MaxFarms.
            foreach (var b in view.OwnBuildings)
                if (b.Def.Index == _ctx.Farm) FarmCount++;
        }

        private void TrainWorkers()
        {
            if (_ctx.HandingBack) return;
            // Queued workers count toward the target, so each cycle doesn't add to the queue again.
            int queued = 0;
            foreach (var tc in _ctx.TownCentres) queued += CountQueued(tc);
            int have = _ctx.WorkerCount + queued;

            // Queue limit per centre: 1 on Easy, 2 otherwise.
            int cap = _ctx.Profile.Difficulty == AIDifficulty.Easy ? 1 : 2;
            var cost = _ctx.UnitCost(_ctx.Worker);
            foreach (var tc in _ctx.TownCentres)
            {
                if (have >= WorkerTarget) break;
                if (!tc.Complete || tc.QueueCount >= cap || tc.TrainingBlockedByHousing || tc.Research >= 0) continue;
                // Without housing room a centre with an empty queue may still queue one, but not a
                // second.
                if (!_ctx.View.Me.HasRoomFor(1) && tc.QueueCount > 0) continue;
                // Below two thirds of the target a worker may dip into what research has set aside.
                if (!_ctx.CanSpend(cost) && (have >= WorkerTarget * 2 / 3 || !_ctx.CanSpendPastResearch(cost)))
                {
                    // Save up for the next worker unless threatened or the army is too weak to guard.
                    bool guarded = _ctx.MilitaryBuildings == 0 || !(_ctx.ArmyValue < _ctx.Profile.GuardValueAt(_ctx.Seconds));
                    // Saves only when not threatened, when there are no military buildings or the
                    // army meets the guard value, and when there are no military buildings or
                    // workers are below the larger of 16 and two thirds of the target. Saving or
                    // not, no other centre trains this cycle.
                    if (!_ctx.UnderThreat && guarded
                        && (_ctx.MilitaryBuildings == 0 || have < System.Math.Max(16, WorkerTarget * 2 / 3))) _ctx.Reserve(cost);
                    return;
                }
                // A refused command stops training at every centre this cycle.
                if (!_ctx.Issue(Command.Train(_ctx.Player, tc.Id, _ctx.Worker, 1))) return;
                _ctx.Spend(cost);
                have++;
            }
        }

        private int CountQueued(BuildingInfo tc) => tc.QueueCount;

        /// Keeps the mines of a resource staffed while its stock is below the high mark, and
        /// pulls a worker back out while the stock is at twice that or more.
        private void StaffEndlessMines(ResourceType res, int slots, int high)
        {
            // Slots come from every mine of the resource. Staffing only looks at complete ones.
            if (slots == 0 || !_ctx.CanAct || _ctx.OverBudget) return;
            var view = _ctx.View;
            int civilians = _on[(int)ResourceType.Food] + _on[(int)ResourceType.Wood]
                          + _on[(int)ResourceType.Stone] + _on[(int)ResourceType.Gold];

            int stock = view.Stock(res);
            // Drastically overstocked: pull one back out rather than let it pile up.
            if (stock >= high * 2)
            {
                if (_gatherers[(int)res].Count == 0) return;
                var one = new List<int>();
                one.Add(_gatherers[(int)res][_gatherers[(int)res].Count - 1]);
                // It heads to whatever is wanted most now.
                var refocus = MostWanted(System.Math.Max(1, civilians + 1), _on);
                if (Send(one, refocus) == 0) return;
                _gatherers[(int)res].RemoveAt(_gatherers[(int)res].Count - 1);
                _on[(int)res]--;
                _on[(int)refocus]++;
                return;
            }
            if (stock >= high) return;
            // Find a mine not yet fully staffed. Prefer idle workers; failing that take one
            // from the most over-represented resource (rebalancing puts them back).
            foreach (var b in view.OwnBuildings)
            {
                if (!b.Complete || b.Mine != (int)res) continue;
                var shortBy = b.Def.Mine.Workers - b.Miners;
                if (shortBy <= 0) continue;
                var group = new List<int>();
                // Popped from _idle so that AssignIdle does not send them again.
                while (group.Count < shortBy && _idle.Count > 0) { group.Add(_idle[_idle.Count - 1]); _idle.RemoveAt(_idle.Count - 1); }
                int donorKind = -1;
                if (group.Count == 0)
                {
                    // Only with a team behind it.
                    if (civilians < 10) return;
                    // Only with at least 10 civilians. The donor is the first-four resource
                    // furthest above its share: spare is 100 × workers minus share × civilians.
                    long best = long.MinValue;
                    for (int g = 0; g < 4; g++)
                    {
                        if (_gatherers[g].Count == 0) continue;
                        long spare = 100L * _on[g] - (long)Split[g] * civilians;
                        if (spare > best) { best = spare; donorKind = g; }
                    }
                    if (donorKind < 0) return;
                    var pool = _gatherers[donorKind];
                    group.Add(pool[pool.Count - 1]);
                }
                if (!_ctx.Issue(Command.WorkAt(_ctx.Player, group.ToArray(), b.Id))) return;
                // The donor leaves its pool only after the command is accepted.
                if (donorKind >= 0) { _gatherers[donorKind].RemoveAt(_gatherers[donorKind].Count - 1); _on[donorKind]--; }
                _on[(int)res] += group.Count;    // count them as committed now so we don't over-staff
                return;                            // one assignment per cycle keeps total actions sane
            }
        }

        /// <summary>
        /// The resource whose worker count is farthest below its share of the total.
        /// Resources with no share are never picked.
        /// </summary>
        private ResourceType MostWanted(int total, int[] on)
        {
            // Any resource with a nonzero share beats long.MinValue, so the default of 1 comes
            // back only if every share is zero.
            int best = 1; long bestNeed = long.MinValue;
            for (int r = 0; r < 6; r++)
            {
                if (Split[r] == 0) continue;
                // Compared in hundredths of a worker. With a total of 20, a share of 55 and 8 on
                // it, need is 1100 - 800 = 300, which is three workers short.
                long need = (long)Split[r] * total - 100L * on[r];
                if (need > bestNeed) { bestNeed = need; best = r; }
            }
            return (ResourceType)best;
        }

        /// <summary>
        /// Every idle civilian goes somewhere. What to gather is picked one worker at a time,
        /// counting the batch already decided this pass, then each resource's group is sent.
        /// </summary>
        private void AssignIdle()
        {
            if (_idle.Count == 0) return;

            // Picks are counted on a copy, and _on itself is left unchanged.
            var on = (int[])_on.Clone();
            // Idle workers are included, so every pick is made against the final total. With 4 on
            // a share of 55, 6 on a share of 40 and 2 idle, the total is 12. The share of 55 needs
            // 260 against 60 for the share of 5, and still 160 after the first pick, so both idle
            // workers go to it.
            int civilians = on[0] + on[1] + on[2] + on[3] + _idle.Count;
            var allot = new List<int>[6];
            for (int r = 0; r < 6; r++) allot[r] = new List<int>();
            foreach (int id in _idle)
            {
                var pick = MostWanted(civilians, on);
                allot[(int)pick].Add(id);
                on[(int)pick]++;
            }
            for (int ti = 0; ti < 6; ti++)
            {
                var group = allot[ti];
                while (group.Count > 0 && _ctx.HasSpareActions(2) && !_ctx.OverBudget)
                {
                    int sent = Send(group, (ResourceType)ti);
                    // No gold to be had: gather food instead.
                    if (sent == 0 && ti == (int)ResourceType.Gold && ti != (int)ResourceType.Food) sent = Send(group, ResourceType.Food);
                    // Anything else with no source falls back to wood.
                    if (sent == 0 && ti != (int)ResourceType.Wood) sent = Send(group, ResourceType.Wood);
                    if (sent == 0) break;
                }
            }
        }

        /// <summary>
        /// Sends workers from the front of <paramref name="group"/>: for food one to a farm
        /// without a farmer, for gold and stone as many as fit to a mine with free seats,
        /// otherwise to the best node, up to its seat limit (at least one). Returns how many
        /// went; zero when no node was found, which marks the resource in NoSource.
        /// </summary>
        private int Send(List<int> group, ResourceType r)
        {
            var view = _ctx.View;
            if (r == ResourceType.Food)
            {
                foreach (var b in view.OwnBuildings)
                {
                    if (b.Def.Index == _ctx.Farm && b.Complete && b.Farmer < 0 && !_claimedFarms.Contains(b.Id))
                    {
                        int w = group[0];
                        if (!_ctx.Issue(Command.WorkAt(_ctx.Player, new[] { w }, b.Id))) return 0;
                        _claimedFarms.Add(b.Id);                      // one farmer per building: the next claims the next building
                        group.RemoveAt(0);
                        return 1;
                    }
                }
            }
            // Mine seats are filled before any open node is looked at. Food falls through here to
            // nodes when every farm has a farmer.
            if (r == ResourceType.Gold || r == ResourceType.Stone)
            {
                foreach (var b in view.OwnBuildings) {
                    if (!b.Complete || b.Mine != (int)r) continue;
                    // Miners does not yet include workers sent this pass, so seats claimed earlier
                    // are subtracted too.
                    _claimedMine.TryGetValue(b.Id, out int claimed);
                    var avail = b.Def.Mine.Workers - b.Miners - claimed;
                    if (avail <= 0) continue;
                    var send = System.Math.Min(avail, group.Count);
                    var w = group.GetRange(0, send).ToArray();
                    if (!_ctx.Issue(Command.WorkAt(_ctx.Player, w, b.Id))) return 0;
                    _claimedMine[b.Id] = claimed + send;
                    group.RemoveRange(0, send);
                    return send;
                }
            }
            int best = BestNode(r, out int perNode);
            // NoSource is set only when no node is found, not when a farm or mine is full.
            if (best < 0) { NoSource |= 1 << (int)r; return 0; }
            _perNode.TryGetValue(best, out int already);
            // Fills only the node's free seats. With wood at 2 seats, 1 already there and 5
            // waiting, one worker goes. The rest go on the next loop pass.
            int send2 = System.Math.Max(1, System.Math.Min(group.Count, perNode - already));
            var workers = group.GetRange(0, send2).ToArray();
            if (!_ctx.Issue(Command.Gather(_ctx.Player, workers, best))) return 0;
            // Remembered so that Count can ban this node if the worker turns up idle within 20
            // seconds.
            foreach (var w in workers) { _sentTo[w] = best; _sentTurn[w] = _ctx.Turn; }
            group.RemoveRange(0, send2);
            _perNode[best] = already + send2;    // in flight counts toward this node's seats
            return send2;
        }

        /// <summary>
        /// The node nearest to a complete drop-off that accepts the resource, skipping nodes
        /// that are full or banned. For food, fish count at twice their distance.
        /// <paramref name="perNode"/> is the seat limit per node for this resource.
        /// </summary>
        private int BestNode(ResourceType r, out int perNode)
        {
            var view = _ctx.View;
            var kind = KindFor(r);
            // Seats per node: 2 for wood, 4 for food, 8 for everything else.
            perNode = r == ResourceType.Wood ? 2
                    : r == ResourceType.Food ? 4
                    : 8;
            int limit = perNode;
            // Parsed as (counted and full) or banned: a banned node is skipped however empty it
            // is.
            bool Taken(int node) => _perNode.TryGetValue(node, out int p) && p >= limit || Banned(node);
            int best = -1;
            Fix64 bestD = Fix64.MaxValue;
            foreach (var b in view.OwnBuildings)
            {
                if (!b.Complete || !b.Accepts(r)) continue;
                if (r == ResourceType.Food)
                {
                    foreach (var food in FoodKinds)
                    {
                        int reach = food == ResourceKind.Fish ? 22 : 14;
                        int fn = view.FindNearestNode(food, b.Center, reach, Taken);
                        if (fn < 0) continue;
                        var d = AIContext.Dist2(view.NodeCenter(fn), b.Center);
                        // Dist2 is a squared distance, so doubling it makes a fish count about
                        // 1.41 times as far: a fish at 10 ties with a berry bush at about 14.1.
                        if (food == ResourceKind.Fish) d *= 2;    // fish count as farther off
                        if (d < bestD) { bestD = d; best = fn; }
                    }
                    continue;
                }
                int node = view.FindNearestNode(kind, b.Center, 40, Taken);
                if (node < 0) continue;
                var nd = AIContext.Dist2(view.NodeCenter(node), b.Center);
                if (nd < bestD) { bestD = nd; best = node; }
            }
            return best;
        }

        public static ResourceKind KindFor(ResourceType r)
            => r == ResourceType.Wood ? ResourceKind.Tree : r == ResourceType.Gold ? ResourceKind.Gold
             : r == ResourceType.Stone ? ResourceKind.Stone : ResourceKind.Berries;

        /// <summary>
        /// If one resource has noticeably more gatherers than its share and another far
        /// fewer, moves one across. Capped so it's a steady trickle, not a storm, and
        /// gated on being able to afford the actions.
        /// </summary>
        private void Rebalance()
        {
            int civilians = _on[0] + _on[1] + _on[2] + _on[3];
            if (civilians < 6 || !_ctx.CanAct || _ctx.OverBudget) return;
            if (_ctx.Turn - _lastRebalance < 5 * _ctx.TurnsPerSecond) return; // every five seconds, not every decision cycle

            int blocked = 0;
            // Only one successful move per call. A failed Send marks that receiver in blocked and
            // undoes the loop step, so the next pass picks the next most starved receiver. The
            // loop ends when no receiver is left or all four bits (15) are set.
            for (int moves = 0; moves < 1; moves++)
            {
                // The most-starved type that's short relative to its share of the population,
                // and the most over-represented one that can spare someone.
                int donor = -1, receiver = -1;
                long donorSpare = 0, receiverNeed = 0;
                for (int r = 0; r < 4; r++)
                {
                    long need = (long)Split[r] * civilians - 100L * _on[r];
                    // Need is in hundredths of a worker, so the limits of 200 mean more than two
                    // workers off share. With 20 civilians and a share of 40 the fair count is 8,
                    // and 11 on it gives -300, which makes it a donor.
                    if (need < -200 && (donor < 0 || need < donorSpare) && _gatherers[r].Count > 0)
                    { donor = r; donorSpare = need; }
                    // A receiver that had no source this call is not tried again.
                    if (need > 200 && (blocked & (1 << r)) == 0 && (receiver < 0 || need > receiverNeed))
                    { receiver = r; receiverNeed = need; }
                }
                if (donor < 0 || receiver < 0) return;
                var pool = _gatherers[donor];
                var one = new List<int>();
                one.Add(pool[pool.Count - 1]);
                // Only move if there's a real source for the receiver — otherwise
                // we just bounce workers off and stand them idle.
                if (Send(one, (ResourceType)receiver) == 0) { blocked |= 1 << receiver; moves--; if (blocked == 15) return; }
                else
                {
                    pool.RemoveAt(pool.Count - 1);
                    _on[donor]--; _on[receiver]++;
                    _lastRebalance = _ctx.Turn;
                }
            }
        }

        /// <summary>
        /// Asks for drop-off camps where gatherers walk too far, a gold camp in own territory
        /// when no gold could be reached, and a mill near forage that is far from any food
        /// drop-off.
        /// </summary>
        private void RequestDropOffs()
        {
            if (!_ctx.HasHome || _ctx.OverBudget) return;
            CampFor(ResourceType.Wood, _ctx.LumberCamp, 3, 5);
            CampFor(ResourceType.Gold, _ctx.MiningCamp, 2, 6);
            CampFor(ResourceType.Stone, _ctx.MiningCamp, 2, 6);
            GoldCampInTerritory();
            var view = _ctx.View;
            int berries = view.FindNearestNode(ResourceKind.Berries, _ctx.Home, 30, null);
            // Farm and mine food workers count toward the three. Berries within 30 of home get a
            // mill only if no food drop-off lies within 7 tiles.
            if (berries >= 0 && _on[(int)ResourceType.Food] >= 3
                && DropOffDistanceTiles(ResourceType.Food, view.NodeCenter(berries)) > 7)
                _build.Request(_ctx.Mill, view.NodeCenter(berries), BuildPriority.DropOff);
        }

        /// <summary>
        /// One more drop-off camp for a resource when at least <paramref name="minWorkers"/>
        /// of its gatherers work nodes more than <paramref name="maxTiles"/> from any drop-off,
        /// or, when nobody gathers it yet but its share would, when its nearest node is that far.
        /// The number of camps is capped at two plus one per four gatherers.
        /// </summary>
        private void CampFor(ResourceType r, int camp, int minWorkers, int maxTiles)
        {
            var view = _ctx.View;
            int far = 0, worst = -1;
            foreach (var w in _gatherers[(int)r])
                if (view.TryGetOwnUnit(w, out var u) && u.Task == WorkerTask.Gather && u.TaskTarget >= 0)
                {
                    // The first far node found becomes the camp site, not the farthest one.
                    if (DropOffDistanceTiles(r, view.NodeCenter(u.TaskTarget)) > maxTiles) { far++; if (worst < 0) worst = u.TaskTarget; }
                }
            if (far < minWorkers)
            {
                int n = _on[0] + _on[1] + _on[2] + _on[3];
                // Worked threshold: share × civilians must reach minWorkers × 100. For a share of
                // 40 with 3 workers that is 8 civilians, and for a share of 5 with 2 workers it is
                // 40.
                if (_on[(int)r] > 0 || Split[(int)r] * n < minWorkers * 100) return;
                worst = view.FindNearestNode(KindFor(r), _ctx.Home, 40, null);
                if (worst < 0 || DropOffDistanceTiles(r, view.NodeCenter(worst)) <= maxTiles) return;
            }
            int n2 = 0;
            foreach (var b in view.OwnBuildings) if (b.Def.Index == camp) n2++;
            // The cap counts every building of the camp kind, so gold and stone share one count of
            // mining camps. With 9 gatherers the cap is 2 + 2 = 4.
            if (n2 >= 2 + _on[(int)r] / 4) return;
            _build.Request(camp, view.NodeCenter(worst), BuildPriority.DropOff);
        }

        /// <summary>
        /// A mining camp at the nearest gold in own territory, when no gold node could be
        /// reached this cycle and that gold lies more than six tiles from any drop-off.
        /// </summary>
        private void GoldCampInTerritory()
        {
            // Runs only when Send found no gold node this cycle and gold has a share.
            if ((NoSource & (1 << (int)ResourceType.Gold)) == 0 || Split[(int)ResourceType.Gold] == 0) return;
            var view = _ctx.View;
            int spot = view.FindNearestNode(ResourceKind.Gold, _ctx.Home, 120,
                n => !view.IsOwnTerritory(view.TileOf(view.NodeCenter(n))) || Banned(n));
            if (spot < 0 || DropOffDistanceTiles(ResourceType.Gold, view.NodeCenter(spot)) <= 6) return;
            _build.Request(_ctx.MiningCamp, view.NodeCenter(spot), BuildPriority.DropOff);
        }

        /// <summary>The distance to the nearest drop-off point accepting this resource, in tiles.</summary>
        private int DropOffDistanceTiles(ResourceType r, FixVec2 at)
        {
            Fix64 best = Fix64.MaxValue;
            foreach (var b in _ctx.View.OwnBuildings)
                if (b.Accepts(r)) { var d = AIContext.Dist2(b.Center, at); if (d < best) best = d; }
            // No accepting drop-off gives int.MaxValue, which is greater than any tile limit
            // passed in, so callers treat it as far.
            if (best == Fix64.MaxValue) return int.MaxValue;
            // Squared distance, then square root, then tiles, rounded down.
            return (Fix64.Sqrt(best) / GameMap.TileSize).FloorToInt();
        }

        /// <summary>
        /// Requests a farm near the first complete mill (or home) while the workers food's
        /// share asks for exceed the forage near food drop-offs plus the farms already there,
        /// with at most two farms pending at a time.
        /// </summary>
        private void RequestFarms()
        {
            if (!_ctx.HasHome || FarmCount >= _ctx.Profile.MaxFarms || _ctx.OverBudget) return;
            var view = _ctx.View;
            int civilians = _on[0] + _on[1] + _on[2] + _on[3] + _idle.Count;
            // Split[0] share of civilians, rounded half up: 17 civilians at 55 gives 935 + 50,
            // which is 9.
            int need = (Split[0] * civilians + 50) / 100;
            // Forage near each food drop-off, berries weighted three to one.
            int foraging = 0;
            foreach (var b in view.OwnBuildings)
                if (b.Complete && b.Def.AcceptsDropOff(ResourceType.Food))
                {
                    int berries = view.CountNodesNear(ResourceKind.Berries, b.Center,
                                                      14, out _);
                    int fish = view.CountNodesNear(ResourceKind.Fish, b.Center,
                                                   22, out _);
                    // One berry node is taken to feed three workers and one fish node one worker.
                    foraging += berries * 3 + fish;
                }
            // Farms under construction count here as well, since FarmCount counts every farm
            // building.
            if (need <= foraging + FarmCount) return;
            // This only queues; the build manager starts the building whenever it can spend.
            if (_build.Pending(_ctx.Farm) >= 2) return;
            var center = _ctx.Home;
            foreach (var b in view.OwnBuildings)
                if (b.Complete && b.Def.Index == _ctx.Mill) { center = b.Center; break; }
            _build.Request(_ctx.Farm, center, BuildPriority.Farm);
        }

        private static readonly ResourceKind[] FoodKinds = { ResourceKind.Berries, ResourceKind.Fish };
    }
}
