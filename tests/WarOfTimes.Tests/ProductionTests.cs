/*
 * Checks the simulation's production rules without any UI, by running whole turns of commands on a
 * fresh small map. NewSim gives player 0 a chosen amount of food and plenty of the other
 * resources. The tests then read food, population, the capital's queue, training progress and the
 * turn count against known costs and times. Trained scans the current event list for the first
 * trained unit.
 */
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using Xunit;
using static WarOfTimes.Tests.UnitWorldTests;

namespace WarOfTimes.Tests
{
    /// <summary>Training, housing, cancelling, research and deletion at the capital, through commands and turns.</summary>
    public class ProductionTests
    {
        /// <summary>Player 0's capital is building 0; the shipped start gives 6 pop of 10.</summary>
        static GameSimulation NewSim(int food = 200)
        {
            // Seed 7 on a small two-player map fixes the layout, so building 0 is player 0's
            // capital.
            var sim = new GameSimulation(new MatchSettings { Map = new MapSettings(7, MapSize.Small, 2) });
            // Food is set to the chosen amount, while wood, stone and gold are set to 1000 so that
            // only food limits what is affordable.
            sim.SetStockpile(0, new Cost(food, 1000, 1000, 1000));
            return sim;
        }

        /// <summary>
        /// Returns the unit of the first UnitTrained event currently in the list, or -1 when there
        /// is none.
        /// </summary>
        static int Trained(GameSimulation sim)
        {
            foreach (var e in sim.Events.Events) if (e.Type == SimEventType.UnitTrained) return e.Unit;
            return -1;
        }

        [Fact]
        public void TrainedUnitIsPaidForAppearsAfterItsTimeAndWalksToTheRally()
        {
            var sim = NewSim();
            Building tc = sim.Buildings[0];
            int worker = sim.Data.UnitKind("worker"), pop = sim.Player(0).PopUsed;
            // The rally point lies 20 units out from the centre, toward its default exit.
            FixVec2 rally = tc.Center + (sim.DefaultExit(tc) - tc.Center).Normalized * Fix64.FromInt(20);

            Turn(sim, Command.SetRally(0, 0, rally), Command.Train(0, 0, worker, 1));
            // The worker costs 50 food, taking 200 down to 150.
            Assert.Equal(150, sim.Player(0).Food);
            Assert.Equal(pop + 1, sim.Player(0).PopUsed);                // reserved as it starts

            int u = -1;
            // Turns run until a worker is trained or 40 turns have passed.
            while (u < 0 && sim.Turn < 40) { Turn(sim); u = Trained(sim); }
            Assert.InRange(sim.Turn, 30, 31);                            // 6 s at 10 ticks a second, 2 a turn
            Assert.Equal(worker, sim.Units.Kind[u]);
            Assert.Empty(tc.Queue);
            Assert.Equal(pop + 1, sim.Player(0).PopUsed);

            Fix64 before = FixVec2.DistanceSquared(sim.Units.Position[u], rally);
            for (int i = 0; i < 15; i++) Turn(sim);
            // Fifteen turns later the unit is closer to the rally than when it appeared.
            Assert.True(FixVec2.DistanceSquared(sim.Units.Position[u], rally) < before);
        }

        [Fact]
        public void FullHouseHoldsTheQueueAndCancelRefundsIt()
        {
            var sim = NewSim(1000);
            Building tc = sim.Buildings[0];
            Turn(sim, Command.Train(0, 0, sim.Data.UnitKind("worker"), 5));
            // Five workers at 50 food each are paid up front: 1000 - 250 = 750.
            Assert.Equal(750, sim.Player(0).Food);

            while (!tc.Housed && sim.Turn < 200) Turn(sim);
            // Ten further turns confirm that the queue stays held rather than catching a passing
            // moment.
            for (int i = 0; i < 10; i++) Turn(sim);
            Assert.True(tc.Housed);
            Assert.Single(tc.Queue);                                     // four fitted in the ten the capital houses
            Assert.Equal(sim.Player(0).PopCap, sim.Player(0).PopUsed);
            // A held queue makes no progress.
            Assert.Equal(Fix64.Zero, tc.TrainProgress);

            Turn(sim, Command.CancelTrain(0, 0, 0));
            // Cancelling the one waiting worker refunds its 50 food: 750 + 50 = 800.
            Assert.Equal(800, sim.Player(0).Food);
            Assert.Empty(tc.Queue);
            // With the queue empty the building is no longer waiting for housing.
            Assert.False(tc.Housed);
        }

        [Fact]
        public void ResearchFinishesAndTakesEffectWhileTheQueueWaits()
        {
            var sim = NewSim(1000);
            Building tc = sim.Buildings[0];
            int tech = sim.Data.Tech("wheelbarrow").Index;
            Turn(sim, Command.Research(0, 0, tech), Command.Train(0, 0, sim.Data.UnitKind("worker"), 1));
            // The research takes the building's research slot alongside its queue.
            Assert.Equal(tech, tc.Research);

            while (tc.Research >= 0 && sim.Turn < 200) Turn(sim);
            Assert.InRange(sim.Turn, 125, 126);                          // 25 s
            Assert.True(sim.Research.HasResearched(0, tech));
            // The wheelbarrow's effect shows as a carry bonus of 5.
            Assert.Equal(5, sim.Research.CarryBonus(0));
            Assert.Single(tc.Queue);
            // Training resumes only once the research is done.
            Assert.True(tc.TrainProgress <= sim.Dt);                     // started at most a tick ago
        }

        [Fact]
        public void DeletingABuildingRefundsItsQueueResearchAndPop()
        {
            var sim = NewSim(1000);
            int pop = sim.Player(0).PopUsed;
            Turn(sim, Command.Train(0, 0, sim.Data.UnitKind("worker"), 3));
            // Only the worker in training reserves population, not the whole queue of three.
            Assert.Equal(pop + 1, sim.Player(0).PopUsed);
            Turn(sim, Command.Research(0, 0, sim.Data.Tech("wheelbarrow").Index));
            // Three workers cost 150 food and the research another 150: 1000 - 300 = 700.
            Assert.Equal(700, sim.Player(0).Food);

            Turn(sim, Command.Delete(0, 0));
            Assert.False(sim.Buildings[0].Alive);
            // Deleting the building refunds the whole queue and the research, so food and wood
            // return to 1000.
            Assert.Equal(1000, sim.Player(0).Food);
            Assert.Equal(1000, sim.Player(0).Wood);
            // The reserved population is released as well.
            Assert.Equal(pop, sim.Player(0).PopUsed);
        }
    }
}
