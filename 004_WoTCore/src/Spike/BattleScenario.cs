using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Combat;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Pathing;
using WarOfTimes.Sim.Vision;

namespace WarOfTimes.Sim.Spike
{
    /// <summary>How two forces fight: who won, who lived, what is left of them.</summary>
    public struct BattleResult
    {
        public int Winner;          // 0 = A, 1 = B, -1 = neither killed the other in time (a draw)
        public int SurvivorsA;
        public int SurvivorsB;
        public double HpLeftA;      // fraction of A's hit points still standing
        public double HpLeftB;
        public double Seconds;

        public override string ToString()
        {
            return (Winner < 0 ? "no winner" : Winner == 0 ? "A wins" : "B wins")
                 + $" after {Seconds:0.0} s, survivors {SurvivorsA} v {SurvivorsB}, HP left {HpLeftA:P0} v {HpLeftB:P0}";
        }
    }

    /// <summary>
    /// A bare-bones battlefield for checking how units fight each other. Two forces of one kind apiece,
    /// facing each other across enough room to march.
    /// </summary>
    /// <remarks>
    /// Kept beside the permanent simulation rather than inside it: a one-off experiment must go by deleting
    /// the folder, nothing else.
    /// </remarks>
    public static class BattleScenario
    {
        /// <summary>
        /// The arena. Ninety-six tiles a side is enough room for the forces to march and small enough that a
        /// run is quick.
        /// </summary>
        public const int ArenaTiles = 96;

        /// <summary>
        /// A simulation on a blank map with one start tile per player, ready for armies to be spawned on it.
        /// Visibility is the one thing the caller decides.
        /// </summary>
        public static GameSimulation Arena(GameData data, int tiles = ArenaTiles, int players = 2, FogMode fog = FogMode.None)
        {
            var map = GameMap.CreateBlank(tiles, players, 2);
            // One start tile per player, spread around the map so the camps do not crowd each other. The
            // first four go to the corners, the next four to the edge centres.
            int[] sx = { 6, tiles - 7, tiles - 7, 6, tiles / 2, tiles - 7, tiles / 2, 6 };
            int[] sz = { 6, tiles - 7, 6, tiles - 7, 6, tiles / 2, tiles - 7, tiles / 2 };
            // Players past the eighth wrap around and reuse the same eight tiles. With 96 tiles
            // the corners sit at 6 and 89, and the edge centres at 48.
            for (int p = 0; p < players; p++) map.StartTiles[p] = map.Index(sx[p % 8], sz[p % 8]);

            return new GameSimulation(new MatchSettings
            {
                Map = new MapSettings(0, MapSize.Large, players),
                Fog = fog,
            }, data, map);
        }

        /// <summary>
        /// Spawn <paramref name="count"/> units of one kind in a block around <paramref name="centre"/>,
        /// standing in ranks of eight broadside to <paramref name="facing"/>.
        /// </summary>
        public static int[] SpawnGroup(GameSimulation sim, byte player, int kind, int count, FixVec2 centre, FixVec2 facing, ref Pcg32 rng)
        {
            int[] ids = new int[count];
            var fwd = facing.Normalized;
            // A quarter turn of the facing direction, so the ranks run across the line of advance.
            var side = new FixVec2(fwd.Z, -fwd.X);
            Fix64 spacing = Fix64.Parse("1.6") + sim.Units.RadiusOf(kind);
            int width = 8;
            // Ceiling division: 20 units in ranks of eight make 3 rows. A count of 0 makes no rows
            // and returns an empty array.
            int rows = (count + width - 1) / width;
            for (int i = 0; i < count; i++)
            {
                int row = i / width, col = i % width;
                // Only the last rank can be short. With count 20 it holds 4, and inRow keeps those
                // four centred rather than left-aligned.
                int inRow = System.Math.Min(width, count - row * width);
                // A little position noise, drawn here so the arena does not depend on map generation and
                // so the same seed gives the same start on every machine.
                Fix64 jitterX = Fix64.FromRaw(rng.Range(-20000, 20001));
                // X then Z for each unit, always in that order, so a seed reproduces the same
                // start.
                Fix64 jitterZ = Fix64.FromRaw(rng.Range(-20000, 20001));
                // Offsets are centred on the ranks. With eight in a rank, col 0 sits 3.5 spacings
                // to one side of centre and col 7 sits 3.5 to the other. (rows - 1) / 2 is integer
                // division, so three rows put row 0 one spacing ahead of centre and row 2 one
                // behind, while two rows put row 0 on the centre line.
                var pos = centre
                        + side * (spacing * (2 * col - (inRow - 1)) / 2)
                        - fwd * (spacing * (row - (rows - 1) / 2))
                        + new FixVec2(jitterX, jitterZ);
                ids[i] = sim.SpawnUnitAt(player, kind, pos);
                // Set after spawning so both blocks start facing each other, whatever the spawn
                // leaves.
                sim.Units.Facing[ids[i]] = fwd;
            }
            return ids;
        }

        /// <summary>
        /// Run one battle to its end or to the time limit, every living soldier of the losing side being the
        /// signal that ends it.
        /// </summary>
        public static BattleResult Fight(GameData data, int kindA, int countA, int kindB, int countB, ulong seed, int maxSeconds = 300)
        {
            var sim = Arena(data);
            var rng = new Pcg32(seed, 7ul);
            // Close enough that the first advance meets the enemy rather than spending a minute walking.
            Fix64 mid = GameMap.TileSize * ArenaTiles / 2;
            // Thirty units apart, either side of the arena's middle. mid is worked out from
            // ArenaTiles, which matches the default size Arena(data) builds.
            FixVec2 centreA = new FixVec2(mid - Fix64.FromInt(15), mid);
            FixVec2 centreB = new FixVec2(mid + Fix64.FromInt(15), mid);
            // The generator is shared by ref, so B's jitter continues from where A's left off.
            // Spawning B first would change every position for the same seed.
            int[] groupA = SpawnGroup(sim, 0, kindA, countA, centreA, centreB - centreA, ref rng);
            int[] groupB = SpawnGroup(sim, 1, kindB, countB, centreB, centreA - centreB, ref rng);
            return Run(sim, groupA, groupB, centreA, centreB, maxSeconds);
        }

        /// <summary>
        /// Drive an already-seeded armies-either-side battle to its end: they march into each other,
        /// battle-cry whenever a cry is useful, and stop when one side is gone or the time runs out. Who hits
        /// whom is left to the simulation.
        /// </summary>
        public static BattleResult Run(GameSimulation sim, int[] ga, int[] gb, FixVec2 centreA, FixVec2 centreB, int maxSeconds)
        {
            // Starting totals are the denominators for HpLeft. An empty group starts at zero, so
            // its HpLeft comes out NaN.
            Fix64 hp0 = TotalHp(sim, ga), hp1 = TotalHp(sim, gb);

            // March: each side attack-moves through the other's start.
            var first = new TurnBundle(sim.Turn);
            // Each target lies as far beyond the enemy's centre as the enemy is from us, so the
            // move is not over when the lines meet. The attack flag makes them fight on the way.
            // Each command gets its own copy of the ids.
            first.Commands.Add(Command.Move(0, (int[])ga.Clone(), centreB + (centreB - centreA), attack: true));
            first.Commands.Add(Command.Move(1, (int[])gb.Clone(), centreA + (centreA - centreB), attack: true));
            sim.RunTurn(first);

            // Counted after the march order, so Seconds and the limit cover only the fighting
            // turns.
            int start = sim.Tick;
            int limit = maxSeconds * sim.Settings.TicksPerSecond;
            while (sim.Tick - start < limit && Alive(sim, ga) > 0 && Alive(sim, gb) > 0)
            {
                // A bundle is run every turn even when empty, so the simulation keeps advancing.
                var bundle = new TurnBundle(sim.Turn);
                // A cry costs nothing so a side that can use one should: it is the difference between
                // engaging on your own terms and having the enemy do it for you.
                var cryA = CryCommand(sim, 0, ga);
                var cryB = CryCommand(sim, 1, gb);
                if (cryA != null) bundle.Commands.Add(cryA);
                if (cryB != null) bundle.Commands.Add(cryB);
                sim.RunTurn(bundle);
            }

            int a = Alive(sim, ga), b = Alive(sim, gb);
            // Both sides alive at the limit, or both wiped out together, give -1.
            return new BattleResult
            {
                Winner = a > 0 && b == 0 ? 0 : b > 0 && a == 0 ? 1 : -1,
                SurvivorsA = a,
                SurvivorsB = b,
                HpLeftA = TotalHp(sim, ga).ToDouble() / hp0.ToDouble(),
                HpLeftB = TotalHp(sim, gb).ToDouble() / hp1.ToDouble(),
                Seconds = (double)(sim.Tick - start) / sim.Settings.TicksPerSecond,
            };
        }

        /// <summary>
        /// A battle cry for <paramref name="group"/> if one is useful now: only living units that have an
        /// enemy unit as target, still beyond their attack range, take part.
        /// </summary>
        public static Command? CryCommand(GameSimulation sim, byte player, int[] group)
        {
            List<int>? ready = null;
            foreach (int u in group)
            {
                // Units chasing a building or nothing are left out.
                if (!sim.Units.Alive[u] || sim.Combat.TargetKindOf(u) != TargetKind.Unit) continue;
                // A negative result means there is no cry target. A unit already within attack
                // range gains nothing from a cry.
                if (sim.Combat.BattleCryTarget(u, out Fix64 dist, false) < 0 || dist <= sim.UnitDefOf(u).Attack.Range) continue;
                (ready ??= new List<int>()).Add(u);
            }
            // No command at all when nobody qualifies, rather than a cry with no units.
            return ready == null ? null : Command.BattleCry(player, ready.ToArray());
        }

        public static int Alive(GameSimulation sim, int[] group)
        {
            int n = 0;
            // Dead units stay in the group array, so Alive counts by the flag, not by length.
            foreach (int u in group) if (sim.Units.Alive[u]) n++;
            return n;
        }

        static Fix64 TotalHp(GameSimulation sim, int[] group)
        {
            Fix64 hp = Fix64.Zero;
            // Dead units add nothing, whatever Hp still reports for them.
            foreach (int u in group) if (sim.Units.Alive[u]) hp += sim.Combat.Hp(u);
            return hp;
        }

        /// <summary>
        /// How many of a kind cost no more than <paramref name="budget"/>: the way "600 worth of forest
        /// infantry" is compared against "600 worth of bruisers" without knowing what either costs today,
        /// never rounded down to nothing for an expensive kind.
        /// </summary>
        public static int CountForBudget(GameData data, int kind, int budget)
            => System.Math.Max(1, budget / data.Units[kind].Cost.Total);
    }

    /// <summary>
    /// A dumb but competent player for the economy spike: raise food, spend it on villagers until there is
    /// a base worth defending, then train spearmen from a barracks.
    /// </summary>
    /// <remarks>
    /// This is a test fixture, not an AI; it exists so the economy numbers can be measured as a player
    /// would meet them. It decides only every <see cref="Interval"/> turns.
    /// </remarks>
    public sealed class EconomyOpening
    {
        public readonly byte Player;
        readonly int _worker, _spearman, _house, _lumber, _mining, _farm, _barracks, _tc;

        public int MaxWorkers = 22;
        public int Interval = 5;

        public EconomyOpening(byte player, GameData data)
        {
            Player = player;
            _worker = data.UnitKind("worker");
            _spearman = data.UnitKind("spearman");
            _house = data.BuildingIndex("house");
            _lumber = data.BuildingIndex("lumber_camp");
            _mining = data.BuildingIndex("mining_camp");
            _farm = data.BuildingIndex("farm");
            _barracks = data.BuildingIndex("barracks");
            _tc = data.BuildingIndex("town_centre");
        }

        public List<Command> Decide(GameSimulation sim)
        {
            var orders = new List<Command>();
            // Decides on turns 0, Interval, 2·Interval and so on. An Interval of 0 throws on the
            // modulo.
            if (sim.Turn % Interval != 0) return orders;
            var p = sim.Player(Player);
            var tc = FindOwn(sim, _tc, completeOnly: true);
            if (tc == null) return orders;

            // Spend a local copy of stock across this tick's decisions so we never promise what we cannot pay.
            var stock = new int[] { p.Food, p.Wood, p.Stone, p.Gold, p.Iron, p.Coal };
            var workers = new List<int>();
            var idle = new List<int>();
            // Indexed by (int)ResourceType, like the local stock copy. The stock array's order,
            // food, wood, stone, gold, iron, coal, must match those values.
            var byResource = new int[Cost.Count];   // workers we think are already at work on it
            for (int u = 0; u < sim.Units.Count; u++)
            {
                // Only this player's active workers count, and queued workers are counted
                // separately through tc.Queue.
                if (sim.Units.Owner[u] != Player || sim.Units.Kind[u] != _worker || !sim.Units.IsActive(u)) continue;
                workers.Add(u);
                if (sim.Workers.IsIdle(u)) idle.Add(u);
                else if (Gathers(sim, u, out var r)) byResource[(int)r]++;
            }

            // Workers first, while someone can pay; then one house when the cap is near; then the lumber and
            // mining camps, then farms, then the barracks. Each pick is made by what is already in the base,
            // not by one global queue.
            if (workers.Count + tc.Queue.Count < MaxWorkers && tc.Queue.Count < 2 && stock[(int)ResourceType.Food] >= 50)
            { orders.Add(Command.Train(Player, tc.Id, _worker, 1)); stock[(int)ResourceType.Food] -= 50; }

            // A building that is still going up stops the next one, so the opening builds one thing at a time.
            bool busy = AnySiteUnfinished(sim);

            // A house goes up when at most three slots are free. Cap 10 with 7 used qualifies, and
            // nothing is built once the cap reaches the rules' maximum.
            if (!busy && p.PopCap < sim.Data.Rules.MaxPopulation && p.PopCap - p.PopUsed <= 3 && stock[(int)ResourceType.Wood] >= 25)
                busy = TryBuild(sim, orders, workers, idle, _house, tc.X + 2, tc.Y + 2, stock);
            if (!busy && FindOwn(sim, _lumber) == null && workers.Count >= 8 && stock[(int)ResourceType.Wood] >= 100)
                busy = TryBuildNear(sim, orders, workers, idle, _lumber, ResourceKind.Tree, tc, stock);
            if (!busy && FindOwn(sim, _mining) == null && workers.Count >= 11 && stock[(int)ResourceType.Wood] >= 100)
                busy = TryBuildNear(sim, orders, workers, idle, _mining, ResourceKind.Gold, tc, stock);

            bool wildFood = sim.Resources.FindNearest(ResourceKind.Berries, tc.Center, 20) >= 0
                         || sim.Resources.FindNearest(ResourceKind.Deer, tc.Center, 20) >= 0;
            // The first farm waits for 13 workers. Later farms only when no berries or deer lie
            // within 20 and no farm is free.
            if (!busy && (FindOwn(sim, _farm) == null ? workers.Count >= 13 : (!wildFood && !FreeFarm(sim))) && stock[(int)ResourceType.Wood] >= 60)
                busy = TryBuild(sim, orders, workers, idle, _farm, tc.X + 2, tc.Y + 2, stock);
            if (!busy && FindOwn(sim, _barracks) == null && workers.Count >= 15 && stock[(int)ResourceType.Wood] >= 175)
                TryBuild(sim, orders, workers, idle, _barracks, tc.X + 2, tc.Y + 2, stock);

            var barracks = FindOwn(sim, _barracks, completeOnly: true);
            // Checked against the local stock but not deducted, since nothing after this spends
            // stock.
            if (barracks != null && barracks.Queue.Count < 2 && stock[(int)ResourceType.Food] >= 35 && stock[(int)ResourceType.Wood] >= 25)
                orders.Add(Command.Train(Player, barracks.Id, _spearman, 1));

            // Idle workers go to whatever resource is short of its share.
            foreach (int u in idle)
            {
                // Counts food, wood and gold gatherers plus the worker being placed, so total is
                // never zero. Food 4, wood 3, gold 1 gives total 9, and 400 < 405 sends the worker
                // to food.
                int total = byResource[0] + byResource[1] + byResource[3] + 1;
                // Food to 45%, wood to 40%, the rest to gold.
                var want = byResource[0] * 100 < 45 * total ? ResourceType.Food
                         : byResource[1] * 100 < 40 * total ? ResourceType.Wood
                         : ResourceType.Gold;
                var cmd = GatherOrder(sim, u, want, tc);
                // Wood is the fallback when no food or gold source is found.
                if (cmd == null && want != ResourceType.Wood) cmd = GatherOrder(sim, u, ResourceType.Wood, tc);
                if (cmd != null) { orders.Add(cmd); byResource[(int)want]++; }
            }
            return orders;
        }

        static bool Gathers(GameSimulation sim, int u, out ResourceType r)
        {
            // r is only meaningful when the method returns true.
            r = ResourceType.Food;
            int target = sim.Workers.TargetOf(u);
            switch (sim.Workers.TaskOf(u))
            {
                case WorkerTask.Gather:
                    var def = sim.Resources.Def(target);
                    if (def == null) return false;
                    r = def.Resource; return true;
                // A farmer is on food.
                case WorkerTask.Farm: r = ResourceType.Food; return true;
                default: return false;
            }
        }

        WarOfTimes.Sim.Commands.Command GatherOrder(GameSimulation sim, int u, ResourceType want, WarOfTimes.Sim.Buildings.Building tc)
        {
            var centre = tc.Center;
            if (want == ResourceType.Food)
            {
                // An unmanned complete farm is taken before any berries or deer.
                foreach (var b in sim.Buildings)
                    if (b.Alive && b.Complete && b.Owner == Player && b.Def.IsFarm && b.Farmer < 0)
                        return WarOfTimes.Sim.Commands.Command.WorkAt(Player, new[] { u }, b.Id);
                int node = sim.Resources.FindNearest(ResourceKind.Berries, centre, 30);
                if (node < 0) node = sim.Resources.FindNearest(ResourceKind.Deer, centre, 30);
                return node >= 0 ? WarOfTimes.Sim.Commands.Command.Gather(Player, new[] { u }, node) : null;
            }
            // Anything that is not wood or gold is sought as stone.
            var kind = want == ResourceType.Wood ? ResourceKind.Tree : want == ResourceType.Gold ? ResourceKind.Gold : ResourceKind.Stone;
            var pile = FindCampFor(sim, want);
            // The search centres on an existing drop-off camp if there is one, otherwise on the
            // town centre.
            int n = sim.Resources.FindNearest(kind, pile != null ? pile.Center : centre, 40);
            return n >= 0 ? WarOfTimes.Sim.Commands.Command.Gather(Player, new[] { u }, n) : null;
        }

        bool FreeFarm(GameSimulation sim)
        {
            // An unfinished farm counts as free, so a farm still going up stops another being
            // ordered.
            foreach (var b in sim.Buildings)
                if (b.Alive && b.Owner == Player && b.Def.IsFarm && (!b.Complete || b.Farmer < 0)) return true;
            return false;
        }
        WarOfTimes.Sim.Buildings.Building FindCampFor(GameSimulation sim, ResourceType r)
        {
            // The town centre is skipped. The first matching camp in building order wins.
            foreach (var b in sim.Buildings)
                if (b.Alive && b.Complete && b.Owner == Player && b.Def.Index != _tc && b.Def.AcceptsDropOff(r)) return b;
            return null;
        }

        WarOfTimes.Sim.Buildings.Building FindOwn(GameSimulation sim, int defIndex, bool completeOnly = false)
        {
            foreach (var b in sim.Buildings)
                if (b.Alive && b.Owner == Player && b.Def.Index == defIndex && (b.Complete || !completeOnly)) return b;
            return null;
        }

        bool AnySiteUnfinished(GameSimulation sim)
        {
            foreach (var b in sim.Buildings)
                if (b.Alive && b.Owner == Player && !b.Complete) return true;
            return false;
        }

        bool TryBuildNear(GameSimulation sim, List<Command> orders, List<int> workers, List<int> idle,
                          int defIndex, ResourceKind near, WarOfTimes.Sim.Buildings.Building tc, int[] stock)
        {
            int node = sim.Resources.FindNearest(near, tc.Center, 40);
            if (node < 0) return false;
            // The node's footprint tile is the point the placement search starts from.
            sim.Resources.Footprint(node, out int tx, out int tz, out _);
            return TryBuild(sim, orders, workers, idle, defIndex, tx, tz, stock);
        }

        bool TryBuild(GameSimulation sim, List<Command> orders, List<int> workers, List<int> idle,
                      int defIndex, int nearX, int nearY, int[] stock)
        {
            var def = sim.Data.Buildings[defIndex];
            // Every cost is checked before anything is deducted, so a failed build spends nothing.
            for (int r = 0; r < Cost.Count; r++) if (stock[r] < def.Cost[r]) return false;   // food..coal order
            if (!sim.Placement.FindSpotNear(Player, def, nearX, nearY, 16, out int tx, out int tz)) return false;

            // An idle worker is used first, then a wood gatherer, then the last worker in the
            // list.
            int builder = idle.Count > 0 ? idle[0] : -1;
            if (builder < 0)
            {
                // Failing an idle worker, take one off wood.
                foreach (int u in workers)
                    if (Gathers(sim, u, out var r) && r == ResourceType.Wood) { builder = u; break; }
            }
            if (builder < 0 && workers.Count > 0) builder = workers[workers.Count - 1];
            if (builder < 0) return false;

            // Taken out of idle so the gathering loop does not give it a second order this turn.
            idle.Remove(builder);
            orders.Add(Command.Build(Player, new[] { builder }, defIndex, tx, tz));
            for (int r = 0; r < Cost.Count; r++) stock[r] -= def.Cost[r];
            return true;
        }
    }

    /// <summary>
    /// A test fixture for the fog of war: a town centre's sight per player and one scout per player
    /// walking to random destinations, so the visibility set has something to track.
    /// </summary>
    public sealed class FogDemoScenario
    {
        /// <summary>The town centre's sight, in cells.</summary>
        public const int TownCentreRadius = 20;
        public const int ScoutRadius = 14;
        const int MaxLeg = 120;   // the longest leg of a scout's walk, in cells

        public readonly GameMap Map;
        public readonly UnitWorld World;
        public readonly WarOfTimes.Sim.Vision.Visibility Vision;
        public readonly int[] Scouts;
        readonly int[] _scoutSources;
        readonly int[] _reachable;            // navigable cells, one connected component
        Pcg32 _orders;
        public IReadOnlyList<MoveCommand> LastCommands => _commands;
        readonly List<MoveCommand> _commands = new List<MoveCommand>();

        public FogDemoScenario(MapSettings settings, FogMode mode, int ticksPerSecond = 10)
        {
            Map = MapGenerator.Generate(settings);
            var grid = Map.BuildNavGrid();
            int n = settings.Players;
            World = new UnitWorld(grid, n, ticksPerSecond);
            Vision = new WarOfTimes.Sim.Vision.Visibility(Map, n, mode);
            _orders = new Pcg32(settings.Seed, 21);

            // Scout destinations come only from the component around player 0's start. The list is
            // never empty, because the start itself is always included.
            _reachable = ReachableFrom(grid, Map.StartTiles[0]);

            Scouts = new int[n];
            _scoutSources = new int[n];
            for (int p = 0; p < n; p++)
            {
                int camp = Map.StartTiles[p];
                Vision.AddSource((byte)p, camp, TownCentreRadius, TownCentreEye, false);
                // The scout is a real simulated unit (kind 2) that wanders the map.
                int home = NearestOpen(grid, camp, 5);
                // Searches rings 5 to 24 around the camp and falls back to the camp cell itself.
                Scouts[p] = World.Spawn((byte)p, 2, grid.CellCenter(home));
                _scoutSources[p] = Vision.AddSource((byte)p, home, ScoutRadius, ScoutEye, false);
            }
        }

        public void Step()
        {
            _commands.Clear();
            var grid = World.Grid;
            for (int p = 0; p < Scouts.Length; p++)
            {
                int u = Scouts[p];
                // A scout without a goal needs a new destination.
                if (World.Goal[u] >= 0) continue;
                int here = grid.CellIndexOf(World.Position[u]);
                int dest = PickDestination(here);
                // -1 sends no order. The scout stays without a goal and tries again next Step.
                if (dest >= 0) _commands.Add(new MoveCommand((byte)p, new[] { u }, dest));
            }
            World.Step(_commands);

            // Moved after the world step so vision follows the new positions.
            for (int p = 0; p < Scouts.Length; p++)
                Vision.MoveSource(_scoutSources[p], grid.CellIndexOf(World.Position[Scouts[p]]));
        }

        int PickDestination(int from)
        {
            int x0 = from % Map.Width, z0 = from / Map.Width;
            for (int attempt = 0; attempt < 32; attempt++)
            {
                // Picks by index into the sorted list, so the same seed picks the same cells.
                int cell = _reachable[_orders.NextInt(_reachable.Length)];
                int dx = cell % Map.Width - x0, dz = cell / Map.Width - z0;
                int d2 = dx * dx + dz * dz;
                // Squared bounds are 900 to 14400. After 32 misses the method gives up.
                if (d2 >= 30 * 30 && d2 <= MaxLeg * MaxLeg)
                    return cell;   // between 30 cells and one leg away: a real journey, not a twitch
            }
            return -1;
        }

        public ulong ComputeHash()
        {
            // World first, then vision, in a fixed order so equal states hash alike.
            var h = new StateHasher();
            h.Add(World.ComputeHash());
            h.Add(Vision.ComputeHash());
            return h.Value;
        }

        /// <summary>Every navigable cell connected to <paramref name="start"/>, in ascending index order.</summary>
        static int[] ReachableFrom(NavGrid grid, int start)
        {
            var seen = new bool[grid.CellCount];
            var stack = new Stack<int>();
            void Try(int x, int z)
            {
                if (grid.IsBlocked(x, z)) return;
                int i = grid.Index(x, z);
                if (seen[i]) return;
                seen[i] = true;
                stack.Push(i);
            }
            var list = new List<int>();
            // The start is taken without a blocked check, which is what keeps the result
            // non-empty.
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int c = stack.Pop();
                list.Add(c);
                int x = c % grid.Width, z = c / grid.Width;
                Try(x + 1, z); Try(x - 1, z); Try(x, z + 1); Try(x, z - 1);
            }
            // Sorting removes any dependence on the order the stack visited cells.
            list.Sort();
            return list.ToArray();
        }

        static int NearestOpen(NavGrid grid, int start, int distance)
        {
            int bx = start % grid.Width, bz = start / grid.Width;
            for (int r = distance; r < distance + TownCentreRadius; r++)
            {
                for (int dz = -r; dz <= r; dz++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        // Only cells exactly r away in the larger axis, the ring itself.
                        if (System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dz)) != r) continue;
                        // The first open cell in row order on the nearest ring wins.
                        if (!grid.IsBlocked(bx + dx, bz + dz)) return grid.Index(bx + dx, bz + dz);
                    }
            }
            return start;
        }

        static readonly Fix64 TownCentreEye = Fix64.FromInt(8);
        static readonly Fix64 ScoutEye = Fix64.Parse("2.5");
    }

}
