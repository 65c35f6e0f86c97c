/*
 * Tests the unit store through a fresh GameSimulation, in which players 0 and 1 each start with
 * their units and a general. Turn wraps commands in a bundle for the current turn and runs it. Own
 * lists a player's live slots. OpenSpot finds a point with clear ground around it for a formation.
 * Slot reuse, generations and the death tick are checked directly and again across a snapshot
 * round trip.
 */
using System;
using System.Linq;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Pathing;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>The unit store: start units, slots and generations, orders by owner, formations, snapshot.</summary>
    public class UnitWorldTests
    {
        internal static GameSimulation Game() => new GameSimulation(new MatchSettings { Map = new MapSettings(5, MapSize.Small, 2) });

        /// <summary>Runs one turn with these commands (shared with the other sim tests).</summary>
        internal static void Turn(GameSimulation sim, params Command[] commands)
        {
            // The bundle is stamped with sim.Turn, the turn the simulation is about to run.
            var t = new TurnBundle(sim.Turn);
            t.Commands.AddRange(commands);
            sim.RunTurn(t);
        }

        /// <summary>
        /// Scans every slot up to Count, including dead ones still waiting for reuse, so the Alive
        /// check is needed.
        /// </summary>
        static int[] Own(GameSimulation sim, int player)
            => Enumerable.Range(0, sim.Units.Count).Where(u => sim.Units.Alive[u] && sim.Units.Owner[u] == player).ToArray();

        /// <summary>The centre of the open 7x7 cells nearest a point, so a formation fits around it.</summary>
        static FixVec2 OpenSpot(GameSimulation sim, FixVec2 near)
        {
            var g = sim.Units.Grid;
            // Searches squares of radius r around the cell holding near, with r growing from 0.
            // Each square is scanned row by row, and the first cell whose whole 7x7 block is
            // unblocked is returned. The loop ends only by that return.
            g.CellOf(near, out int cx, out int cy);
            for (int r = 0; ; r++)
                for (int y = cy - r; y <= cy + r; y++)
                    for (int x = cx - r; x <= cx + r; x++)
                        if (Enumerable.Range(0, 49).All(k => !g.IsBlocked(x + k % 7 - 3, y + k / 7 - 3))) return g.CellCenter(x, y);
        }

        [Fact]
        public void StartUnitsAndTheGeneralAreSpawnedForEachPlayer()
        {
            var sim = Game();
            // The start units of each kind, plus one for the general.
            int each = sim.Data.Start.Units.Sum(kv => kv.Value) + 1;
            for (int p = 0; p < 2; p++)
            {
                var own = Own(sim, p);
                Assert.Equal(each, own.Length);
                Assert.All(own, u => Assert.True(sim.Units.IsActive(u) && sim.Units.Generation[u] == 0));
                Assert.Contains(own, u => sim.Units.Kind[u] == sim.Data.Combat.General.Unit);
            }
            Assert.Equal(2 * each, sim.Units.Count);
        }

        [Fact]
        public void DeadSlotIsReusedOnlyAfterTheCorpseTimeWithANewGeneration()
        {
            var sim = Game();
            int dead = Own(sim, 0)[1], kind = sim.Units.Kind[dead];
            FixVec2 corpse = sim.Units.Position[dead];
            sim.KillUnit(dead);
            // Straight after the death the slot is not reused: the new unit takes a fresh slot at
            // the end, and the corpse keeps its position.
            int fresh = sim.SpawnUnitAt(1, kind, corpse);
            Assert.Equal(sim.Units.Count - 1, fresh);                          // the corpse still lies
            Assert.Equal(corpse, sim.Units.Position[dead]);
            sim.KillUnit(fresh);
            while (sim.Tick < sim.Units.ReuseDelayTicks) Turn(sim);
            int again = sim.SpawnUnitAt(1, kind, corpse);
            // Both slots are free by now, and dead has the lower index.
            Assert.Equal(dead, again);                                         // the lowest slot whose time is over
            Assert.Equal(1, sim.Units.Generation[dead]);
            Assert.Equal(1, sim.Units.Owner[dead]);
            Assert.False(sim.Units.Alive[fresh]);

            var full = new UnitWorld(new NavGrid(8, 8, Fix64.Two), 1, 10);
            full.Spawn(0, 0, default);
            // The second Spawn throws because the small world is already full.
            Assert.Throws<InvalidOperationException>(() => full.Spawn(0, 0, default));
        }

        [Fact]
        public void StanceAndFormationChangeOnlyThePlayersLiveUnits()
        {
            var sim = Game();
            int[] own = Own(sim, 0);
            int mine = own[0], dead = own[1], theirs = Own(sim, 1)[0];
            sim.KillUnit(dead);
            var ids = new[] { mine, dead, theirs };
            // The ids include a dead unit and an enemy unit, and neither may change. The last
            // command's value 4 is no stance, so it is ignored and Passive stays.
            Turn(sim, Command.Simple(0, CommandType.SetStance, ids, (byte)Stance.Passive),
                      Command.Simple(0, CommandType.SetFormation, ids, (byte)Formation.Box),
                      Command.Simple(0, CommandType.SetStance, ids, 4));        // no such stance
            Assert.Equal(new byte[] { 3, 0, 0 }, new[] { sim.Units.StanceOf[mine], sim.Units.StanceOf[dead], sim.Units.StanceOf[theirs] });
            Assert.Equal(new byte[] { 3, 0, 0 }, new[] { sim.Units.FormationOf[mine], sim.Units.FormationOf[dead], sim.Units.FormationOf[theirs] });
        }

        [Fact]
        public void GroupMoveSpreadsTheFormationAroundTheTarget()
        {
            var sim = Game();
            var u = sim.Units;
            int[] own = Own(sim, 0), theirs = Own(sim, 1);
            FixVec2 target = OpenSpot(sim, sim.CapitalOf(0).Center + FixVec2.FromInts(0, 14));
            // Holding first lets the test see that the move clears Holding.
            Turn(sim, Command.Simple(0, CommandType.HoldPosition, own), Command.Simple(0, CommandType.SetFormation, own, (byte)Formation.Line));
            FixVec2 before = u.OrderTarget[theirs[0]];
            // The one enemy unit in the list is not player 0's, so its target must stay as it was.
            Turn(sim, Command.Move(0, own.Concat(theirs.Take(1)).ToArray(), target, attack: true));
            Assert.Equal(own.Length, own.Select(i => u.OrderTarget[i]).Distinct().Count());
            Assert.All(own, i => Assert.True(u.AttackMove[i] && !u.Holding[i] && u.IsMoving(i)));
            // Every unit gets its own slot within 8 units of the target (squared distance under
            // 64).
            Assert.All(own, i => Assert.True(FixVec2.DistanceSquared(u.OrderTarget[i], target) < Fix64.FromInt(64)));
            Assert.Equal(before, u.OrderTarget[theirs[0]]);
            Turn(sim, Command.Simple(0, CommandType.Stop, own));
            Assert.All(own, i => Assert.False(u.IsMoving(i) || u.Holding[i]));
        }

        [Fact]
        public void SnapshotRoundTripKeepsTheHashNowAndLater()
        {
            var sim = Game();
            int[] own = Own(sim, 0);
            Turn(sim, Command.Move(0, own.Skip(1).ToArray(), sim.CapitalOf(1).Center));
            for (int i = 0; i < 5; i++) Turn(sim);
            // Killing a unit after several turns gives a death tick other than zero, which the
            // snapshot must carry.
            sim.KillUnit(own[0]);                                              // a death tick that is not zero
            Turn(sim);
            var back = GameSimulation.FromSnapshot(sim.SaveSnapshot(), sim.Data);
            Assert.Equal(sim.ComputeHash(), back.ComputeHash());
            for (int i = 0; i < 60; i++) { Turn(sim); Turn(back); }
            // Sixty turns later the slot is reused in both games at the same time, so the restored
            // death tick matches the original.
            Assert.Equal(own[0], sim.SpawnUnitAt(0, 0, default));                // the death tick came back too
            Assert.Equal(own[0], back.SpawnUnitAt(0, 0, default));
            Assert.Equal(sim.ComputeHash(), back.ComputeHash());
        }
    }
}
