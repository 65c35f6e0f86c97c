/*
 * Drives units through GameSimulation on a small generated map and checks where they end up: a
 * group reaching its slots, a walled pen whose gate opens for its owner only, and a boat kept on
 * water. Sim builds a fresh match, OpenSquare finds free ground by its distance from capital 0,
 * and Walk submits one order and then runs empty turns until none of the listed units is moving.
 * After every turn Walk also asserts that no listed unit stands on a cell its grid closes to its
 * owner. Each test spawns units, walks them, then compares final positions with targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>Units walking through GameSimulation with the shipped data: orders, walls, gates, water.</summary>
    public class MovementTests
    {
        /// <summary>
        /// Each call builds a new match from the same map settings, so tests share no simulation
        /// state.
        /// </summary>
        static GameSimulation Sim() => new GameSimulation(new MatchSettings { Map = new MapSettings(3, MapSize.Small, 2) });
        /// <summary>
        /// Looks up a unit definition by its data id and returns its Kind, the number SpawnUnitAt
        /// takes; First throws if the id is not in the data.
        /// </summary>
        static int Unit(GameSimulation sim, string id) => sim.Data.Units.First(u => u.Id == id).Kind;

        /// <summary>The first size × size square of open cells about <paramref name="away"/> cells from capital 0.</summary>
        static (int X, int Y) OpenSquare(GameSimulation sim, int size, int away)
        {
            var g = sim.Units.Grid;
            var c = sim.Buildings[0];
            // Cells are scanned in row-major order, so the result is the lowest-index corner that
            // qualifies, not the one nearest the capital.
            for (int i = 0; i < g.CellCount; i++)
            {
                // d is the king-move distance from the capital's cell; for example, cell (12, 5)
                // against a capital at (4, 3) gives max(8, 2) = 8.
                int x = i % g.Width, y = i / g.Width, d = System.Math.Max(System.Math.Abs(x - c.X), System.Math.Abs(y - c.Y));
                // The ring accepted is d from away to away + 19, and the square's k-th cell is (x
                // + k % size, y + k / size); for size 3, k = 0..8 covers three rows of three
                // cells.
                if (d >= away && d < away + 20 && Enumerable.Range(0, size * size).All(k => !g.IsBlocked(x + k % size, y + k / size)))
                    return (x, y);
            }
            // This is reached only when no cell in that ring starts a fully open square, and it
            // fails the calling test.
            throw new InvalidOperationException("no open square");
        }

        /// <summary>Gives the order, then runs turns until none of the units moves, checking after each that they stand where they may.</summary>
        static void Walk(GameSimulation sim, int[] units, Command order = null)
        {
            // The order travels in the first turn's bundle only; every later turn gets an empty
            // bundle numbered from sim.Turn.
            var bundle = new TurnBundle(sim.Turn);
            if (order != null) bundle.Commands.Add(order);
            // Turn 0 always runs, so the order is applied even though no unit is moving yet; after
            // that the loop ends once none moves, with a cap of 400 turns.
            for (int t = 0; t < 400 && (t == 0 || units.Any(sim.Units.IsMoving)); t++)
            {
                sim.RunTurn(t == 0 ? bundle : new TurnBundle(sim.Turn));
                foreach (int u in units)
                {
                    // Each unit is checked against its own grid from GridOf and against its owner,
                    // so a gate that belongs to the unit's player counts as open to it.
                    sim.Units.GridOf(u).CellOf(sim.Units.Position[u], out int x, out int y);
                    Assert.False(sim.Units.GridOf(u).IsBlockedFor(x, y, sim.Units.Owner[u]), $"unit {u} on a cell closed to it");
                }
            }
            // If the 400-turn cap ran out with a unit still moving, the test fails here instead of
            // passing on a walk that did not finish.
            Assert.DoesNotContain(units, sim.Units.IsMoving);
        }

        [Fact]
        public void MoveOrderBringsAGroupToItsSlotsAndStopsThere()
        {
            var sim = Sim();
            var g = sim.Units.Grid;
            var (sx, sy) = OpenSquare(sim, 5, 8);
            var (tx, ty) = OpenSquare(sim, 9, 30);
            // The nine spearmen start on a 3×3 lattice two cells apart inside the 5×5 square: unit
            // i stands at (sx + i%3*2, sy + i/3*2), so i = 5 starts at (sx+4, sy+2).
            int[] group = Enumerable.Range(0, 9).Select(i => sim.SpawnUnitAt(0, Unit(sim, "spearman"), g.CellCenter(sx + i % 3 * 2, sy + i / 3 * 2))).ToArray();
            // A single move order goes to the centre of the 9×9 square, and the checks below
            // expect each unit to end at its own OrderTarget.
            Walk(sim, group, Command.Move(0, group, g.CellCenter(tx + 4, ty + 4)));
            var at = group.Select(u => sim.Units.Position[u]).ToArray();
            foreach (int u in group)
            {
                // Each unit must end within half a unit of its own slot with zero velocity.
                Assert.True((sim.Units.Position[u] - sim.Units.OrderTarget[u]).Length < Fix64.Half, $"unit {u} off its slot");
                Assert.True(sim.Units.Velocity[u].IsZero);
            }
            // For each final position exactly one position, its own, lies within one unit, so no
            // two units ended closer together than that.
            Assert.All(at, a => Assert.Equal(1, at.Count(b => (a - b).Length < Fix64.One)));   // nobody stands on another
            // Twenty more empty turns must leave every position unchanged, which shows that
            // arrived units stay settled.
            for (int t = 0; t < 20; t++) sim.RunTurn(new TurnBundle(sim.Turn));
            Assert.Equal(at, group.Select(u => sim.Units.Position[u]));
        }

        [Fact]
        public void WallsStopEveryoneAndAGateLetsOnlyItsOwnerIn()
        {
            var sim = Sim();
            var g = sim.Units.Grid;
            var (x0, y0) = OpenSquare(sim, 13, 20);
            int wall = sim.Data.Buildings.First(b => b.Id == "palisade_wall").Index, gate = sim.Data.Buildings.First(b => b.Id == "palisade_gate").Index;
            for (int i = 1; i < 12; i++)   // a pen with its gate in the middle of the near side
                foreach (var (x, y) in new[] { (x0 + i, y0 + 1), (x0 + i, y0 + 11), (x0 + 1, y0 + i), (x0 + 11, y0 + i) })
                    if (sim.Buildings.At(x, y) < 0) sim.PlaceFinishedBuilding(0, x == x0 + 6 && y == y0 + 1 ? gate : wall, x, y);
            var inside = g.CellCenter(x0 + 6, y0 + 6);
            // Both workers start on row y0, just outside the pen's near side; they belong to
            // players 0 and 1.
            int mine = sim.SpawnUnitAt(0, Unit(sim, "worker"), g.CellCenter(x0 + 3, y0));
            int theirs = sim.SpawnUnitAt(1, Unit(sim, "worker"), g.CellCenter(x0 + 9, y0));
            // Player 0 owns the gate, so its worker is expected to pass through it to the pen's
            // centre.
            Walk(sim, new[] { mine }, Command.Move(0, new[] { mine }, inside));
            Assert.True((sim.Units.Position[mine] - inside).Length < Fix64.One);
            var start = sim.Units.Position[theirs];
            Walk(sim, new[] { theirs }, Command.Move(1, new[] { theirs }, inside));
            // Player 1's worker has no way in, so after the walk it must stand exactly where it
            // began.
            Assert.Equal(start, sim.Units.Position[theirs]);
            // KnownUnreachable reports the pen unreachable for the outsider under the cap that
            // CapFor gives, but not for the worker that got in, even with no cap.
            Assert.True(sim.Units.KnownUnreachable(theirs, inside, sim.Units.CapFor(start, inside)));
            Assert.False(sim.Units.KnownUnreachable(mine, inside, int.MaxValue));
            sim.Units.SteerDirect(theirs, inside);                   // straight at the gate: it holds
            Walk(sim, new[] { theirs });
            // The outsider's Z must stay below the centre of row y0+1, the gate's row, so it never
            // passed the gate.
            Assert.True(sim.Units.Position[theirs].Z < g.CellCenter(x0, y0 + 1).Z);
        }

        [Fact]
        public void AShipSailsAlongTheWaterAndNeverLeavesIt()
        {
            var sim = Sim();
            var water = sim.Units.WaterGrid;
            // from is the first open water cell by index; to starts out equal to from and is
            // overwritten by the search.
            int from = Enumerable.Range(0, water.CellCount).First(i => !water.IsBlocked(i)), to = from;
            var depth = new Dictionary<int, int> { [from] = 0 };   // breadth first to the cell 40 steps along the water
            var queue = new Queue<int>(new[] { from });
            // This is a breadth-first search over the four orthogonal neighbours that stops at the
            // first dequeued cell at depth 40, which lies 40 water steps from from. TryAdd marks a
            // cell as seen and records its depth at the same time, so no cell is queued twice.
            while (depth[to = queue.Dequeue()] < 40)
                foreach (var (x, y) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.Select(d => (to % water.Width + d.Item1, to / water.Width + d.Item2)))
                    if (!water.IsBlocked(x, y) && depth.TryAdd(water.Index(x, y), depth[to] + 1)) queue.Enqueue(water.Index(x, y));
            int ship = sim.SpawnUnitAt(0, Unit(sim, "fishing_boat"), water.CellCenter(from));
            Walk(sim, new[] { ship }, Command.Move(0, new[] { ship }, water.CellCenter(to)));
            Assert.True((sim.Units.Position[ship] - water.CellCenter(to)).Length < Fix64.One);
            sim.Units.SteerDirect(ship, sim.Buildings[0].Center);     // straight inland: it stops at the shore
            Walk(sim, new[] { ship });
            // The ship must have left its cell, while Walk's checks have already shown that it
            // never stood on a water-grid cell closed to it.
            Assert.NotEqual(water.CellCenter(to), sim.Units.Position[ship]);
        }
    }
}
