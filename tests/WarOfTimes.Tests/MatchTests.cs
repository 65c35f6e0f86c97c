using System;
using System.Collections.Generic;
using WarOfTimes.AI;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Spike;
using WarOfTimes.Sim.Vision;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>
    /// One two-seat AI match on the small map, played once for the checks that share it: twelve and a half minutes,
    /// with Normal AIs hurried to their era and first attack. Hashes by turn, a snapshot at 5 minutes, the recording.
    /// </summary>
    public sealed class AiMatchRun
    {
        public const int SnapshotTurn = 1500, Turns = 3750;
        public readonly AIMatch Match;
        public readonly ulong[] Hashes = new ulong[Turns + 1];
        public readonly byte[] Snapshot;
        public readonly Replay Replay;
        public readonly HashSet<(SimEventType, int)> Seen = new HashSet<(SimEventType, int)>();

        public static AIMatch New(int players)
        {
            var seats = new SeatSettings[players];
            for (int p = 0; p < players; p++)
            {
                seats[p] = SeatSettings.Ai(AIDifficulty.Normal);
                var pr = seats[p].Profile;
                pr.EraSeconds = 240; pr.EraWorkers = 10; pr.FirstAttackSeconds = 180; pr.AttackMinValue = 400;
            }
            return new AIMatch(new MatchSettings { Map = new MapSettings(1, MapSize.Small, players) }, seats);
        }

        public AiMatchRun()
        {
            Match = New(2);
            var sim = Match.Sim;
            Hashes[0] = sim.ComputeHash();
            while (sim.Turn < Turns)
            {
                if (sim.Turn == SnapshotTurn) Snapshot = sim.SaveSnapshot();
                Match.RunTurn();
                foreach (var e in sim.Events.Events)
                    Seen.Add((e.Type, e.Type == SimEventType.AttackLanded && e.Unit >= 0 && e.OtherPlayer != e.Player ? e.Player + 10 : e.Player));
                Hashes[sim.Turn] = sim.ComputeHash();
            }
            Replay = Match.FinishRecording();
        }
    }

    /// <summary>AI against AI, headless: what the seats do, and that the match is the same every way it is replayed.</summary>
    public class AiMatchTests : IClassFixture<AiMatchRun>
    {
        readonly AiMatchRun _run;
        public AiMatchTests(AiMatchRun run) { _run = run; }

        [Fact]
        public void SeatsGatherBuildTrainResearchAdvanceAndAttack()
        {
            var sim = _run.Match.Sim;
            Assert.Equal(0, _run.Match.Malformed);
            Assert.Equal(0, sim.Rejected);
            for (int p = 0; p < 2; p++)
            {
                Assert.True(sim.Outcome.Result().Players[p].ResourcesGathered > 0);
                foreach (var type in new[] { SimEventType.BuildingFinished, SimEventType.UnitTrained, SimEventType.ResearchFinished, SimEventType.EraAdvanced })
                    Assert.Contains((type, p), _run.Seen);
                Assert.True(sim.HasPickedCiv(p));
                Assert.True(_run.Match.Ai[p].Military.Launches > 0);
                Assert.Contains((SimEventType.AttackLanded, p + 10), _run.Seen);   // a unit of theirs struck the enemy
            }
        }

        [Fact]
        public void SameSettingsAndSeedGiveTheSameHashEveryTurn()
        {
            var again = AiMatchRun.New(2);
            Assert.Equal(_run.Hashes[0], again.Sim.ComputeHash());
            while (again.Sim.Turn < AiMatchRun.Turns / 3)
            {
                again.RunTurn();
                Assert.Equal(_run.Hashes[again.Sim.Turn], again.Sim.ComputeHash());
            }
        }

        [Fact]
        public void SnapshotResumesOnTheSameHashesAndDiffNamesAChangedField()
        {
            var data = _run.Match.Sim.Data;
            var restored = GameSimulation.FromSnapshot(_run.Snapshot, data);
            Assert.Equal(_run.Hashes[AiMatchRun.SnapshotTurn], restored.ComputeHash());
            Assert.True(SnapshotDiff.Compare(_run.Snapshot, restored.SaveSnapshot(), data).Identical);
            for (int i = 0; i < 250; i++)
            {
                restored.RunTurn(_run.Replay.BundleFor(restored.Turn));
                Assert.Equal(_run.Hashes[restored.Turn], restored.ComputeHash());
            }

            var changed = GameSimulation.FromSnapshot(_run.Snapshot, data);
            changed.SetStockpile(1, new Cost(1, 2, 3, 4));
            var report = SnapshotDiff.Compare(_run.Snapshot, changed.SaveSnapshot(), data);
            Assert.False(report.Identical);
            Assert.Contains(report.Differences, d => d.Path.Contains("Stock"));
        }

        [Fact]
        public void ReplayEndsOnTheFinalHash()
        {
            var replay = Replay.Decode(_run.Replay.Encode());
            Assert.Equal(AiMatchRun.Turns, replay.TurnCount);
            Assert.Equal(_run.Hashes[AiMatchRun.Turns], replay.PlayToEnd(_run.Match.Sim.Data).ComputeHash());
        }

        [Fact]
        public void FourSeatsAllBuildAndTrain()
        {
            var match = AiMatchRun.New(4);
            var seen = new HashSet<(SimEventType, int)>();
            for (int t = 0; t < 900; t++)
            {
                match.RunTurn();
                foreach (var e in match.Sim.Events.Events) seen.Add((e.Type, e.Player));
            }
            for (int p = 0; p < 4; p++)
            {
                Assert.Contains((SimEventType.BuildingFinished, p), seen);
                Assert.Contains((SimEventType.UnitTrained, p), seen);
            }
        }
    }

    /// <summary>Whole matches, headless: scripted seats reaching each rule at least once.</summary>
    public class MatchTests
    {
        static GameSimulation Small(ulong seed = 7)
        {
            var sim = new GameSimulation(new MatchSettings { Map = new MapSettings(seed, MapSize.Small, 2), CapitalGraceSeconds = 5 });
            for (int p = 0; p < 2; p++) sim.SetStockpile(p, new Cost(2000, 2000, 2000, 2000));
            return sim;
        }

        /// <summary>Runs turns with these commands first until the condition holds; false past the limit.</summary>
        static bool RunUntil(GameSimulation sim, Func<bool> done, int turns, params Command[] commands)
        {
            for (int i = 0; i < turns; i++)
            {
                var bundle = new TurnBundle(sim.Turn);
                if (i == 0) bundle.Commands.AddRange(commands);
                sim.RunTurn(bundle);
                if (done()) return true;
            }
            return false;
        }

        static bool Raised(GameSimulation sim, SimEventType type, int player = -1)
        {
            foreach (var e in sim.Events.Events) if (e.Type == type && (player < 0 || e.Player == player)) return true;
            return false;
        }

        static int[] Army(GameSimulation sim, byte player, string kind, int count, FixVec2 at)
        {
            var ids = new int[count];
            for (int i = 0; i < count; i++)
                ids[i] = sim.SpawnUnitAt(player, sim.Data.UnitKind(kind), at + new FixVec2(Fix64.FromInt(i % 4), Fix64.FromInt(i / 4)));
            return ids;
        }

        static int FirstOf(GameSimulation sim, int player, string kind)
        {
            for (int u = 0; u < sim.Units.Count; u++)
                if (sim.Units.IsActive(u) && sim.Units.Owner[u] == player && sim.Units.Kind[u] == sim.Data.UnitKind(kind)) return u;
            return -1;
        }

        /// <summary>The first spot, scanning outward from the capital, where a whole run of tiles passes the check.</summary>
        static (int x, int y) Spot(GameSimulation sim, int length, Func<int, int, bool> ok)
        {
            Building cap = sim.CapitalOf(0);
            for (int r = 6; r < 120; r++)
                for (int y = cap.Y - r; y <= cap.Y + r; y++)
                    for (int x = cap.X - r; x <= cap.X + r; x++)
                    {
                        bool all = true;
                        for (int i = 0; i < length && all; i++) all = ok(x + i, y);
                        if (all) return (x, y);
                    }
            throw new InvalidOperationException("no spot");
        }

        static int Count(GameSimulation sim, string building, bool complete)
        {
            int n = 0;
            foreach (var b in sim.Buildings) if (b.Alive && b.Def.Id == building && (b.Complete || !complete)) n++;
            return n;
        }

        [Fact]
        public void WallWithGateDockAndWarshipResearchAndBattleCry()
        {
            var sim = Small();
            var workers = new List<int>();
            for (int u = 0; u < sim.Units.Count; u++) if (sim.Units.Owner[u] == 0 && sim.UnitDefOf(u).IsWorker) workers.Add(u);
            int wall = sim.Data.BuildingIndex("palisade_wall");
            var (wx, wy) = Spot(sim, 7, (x, y) => sim.CheckPlacement(0, wall, x, y) == PlacementResult.Ok);
            RunUntil(sim, () => true, 1, Command.BuildWall(0, workers.ToArray(), wall, wx, wy, wx + 6, wy, 3));
            Assert.Equal(4, Count(sim, "palisade_wall", false));
            Assert.Equal(3, Count(sim, "palisade_gate", false));
            Assert.True(RunUntil(sim, () => Count(sim, "palisade_wall", true) + Count(sim, "palisade_gate", true) == 7, 1500));

            // A dock on the nearest shore, whatever the territory, trains a galley that sails.
            var dock = sim.Data.Building("dock");
            var (dx, dy) = Spot(sim, 1, (x, y) => sim.Placement.Check(0, dock, x, y, false) == PlacementResult.Ok);
            Building d = sim.PlaceFinishedBuilding(0, dock.Index, dx, dy);
            Assert.True(RunUntil(sim, () => Raised(sim, SimEventType.UnitTrained, 0), 200, Command.Train(0, d.Id, sim.Data.UnitKind("galley"))));
            int ship = FirstOf(sim, 0, "galley");
            FixVec2 from = sim.Units.Position[ship];
            RunUntil(sim, () => false, 50, Command.Move(0, new[] { ship }, from + (from - d.Center).Normalized * Fix64.FromInt(20)));
            Assert.NotEqual(from, sim.Units.Position[ship]);

            // A tech's effect holds once it is researched.
            var wheelbarrow = sim.Data.Tech("wheelbarrow");
            Assert.True(RunUntil(sim, () => Raised(sim, SimEventType.ResearchFinished, 0), 200, Command.Research(0, sim.CapitalOf(0).Id, wheelbarrow.Index)));
            Assert.Equal(5, sim.Research.CarryBonus(0));

            // Warbands cry as they close on spearmen.
            var arena = BattleScenario.Arena(sim.Data);
            var rng = new Pcg32(1, 7);
            FixVec2 a = new FixVec2(Fix64.FromInt(80), Fix64.FromInt(96)), b = new FixVec2(Fix64.FromInt(112), Fix64.FromInt(96));
            int[] band = BattleScenario.SpawnGroup(arena, 0, arena.Data.UnitKind("celtic_warband"), 8, a, b - a, ref rng);
            int[] foes = BattleScenario.SpawnGroup(arena, 1, arena.Data.UnitKind("spearman"), 8, b, a - b, ref rng);
            RunUntil(arena, () => true, 1, Command.Move(0, band, b, true), Command.Move(1, foes, a, true));
            bool cried = false;
            for (int t = 0; t < 100 && !cried; t++)
            {
                var cry = BattleScenario.CryCommand(arena, 0, band);
                cried = RunUntil(arena, () => Raised(arena, SimEventType.BattleCry, 0), 1, cry == null ? new Command[0] : new[] { cry });
            }
            Assert.True(cried);
        }

        [Fact]
        public void GarrisonGeneralDeathAndReviveCapitalCaptureEndTheMatch()
        {
            var sim = Small();
            Building cap0 = sim.CapitalOf(0), cap1 = sim.CapitalOf(1);
            int worker = FirstOf(sim, 0, "worker");
            Assert.True(RunUntil(sim, () => Raised(sim, SimEventType.GarrisonEntered, 0), 100, Command.Garrison(0, new[] { worker }, cap0.Id)));
            Assert.True(RunUntil(sim, () => Raised(sim, SimEventType.GarrisonLeft, 0), 10, Command.Ungarrison(0, cap0.Id)));

            // Player 1's general falls to a squad beside him, and comes back from his capital after the cooldown.
            int general = sim.Generals.UnitOf(1);
            int[] raiders = Army(sim, 0, "spearman", 12, sim.Units.Position[general]);
            Assert.True(RunUntil(sim, () => sim.Generals.IsDead(1), 300, Command.AttackUnit(0, raiders, general)));
            Assert.True(RunUntil(sim, () => sim.Generals.CanRevive(1), 400));
            Assert.True(RunUntil(sim, () => sim.Generals.IsAlive(1), 200, Command.ReviveGeneral(1, cap1.Id)));

            // Player 0's capital, beaten down with its general sent away, is taken, and with it the match.
            RunUntil(sim, () => true, 1, Command.Move(0, new[] { sim.Generals.UnitOf(0) }, cap1.Center));
            int[] takers = Army(sim, 1, "spearman", 6, cap0.Center + new FixVec2(Fix64.FromInt(6), Fix64.Zero));
            sim.SetBuildingHitPoints(cap0, Fix64.One);
            Assert.True(RunUntil(sim, () => Raised(sim, SimEventType.CapitalCaptured, 1), 200, Command.Move(1, takers, cap0.Center)));
            Assert.Equal(1, cap0.Owner);
            Assert.True(RunUntil(sim, () => sim.Outcome.IsOver, 200));
            Assert.Equal(1, sim.Outcome.Winner);
        }

        [Fact]
        public void FogDemoAndStressScenariosStepOnTheSameHashes()
        {
            var fog = new[] { new FogDemoScenario(new MapSettings(3, MapSize.Small, 2), FogMode.Classic), new FogDemoScenario(new MapSettings(3, MapSize.Small, 2), FogMode.Classic) };
            var stress = new[] { new StressScenario(new StressSettings { MapCells = 96, Players = 3, UnitsPerPlayer = 40, OrderIntervalSeconds = 1 }),
                                 new StressScenario(new StressSettings { MapCells = 96, Players = 3, UnitsPerPlayer = 40, OrderIntervalSeconds = 1 }) };
            FixVec2 scout = fog[0].World.Position[fog[0].Scouts[0]];
            for (int t = 0; t < 200; t++)
            {
                foreach (var f in fog) f.Step();
                foreach (var x in stress) x.Step();
                Assert.Equal(fog[0].ComputeHash(), fog[1].ComputeHash());
                Assert.Equal(stress[0].World.ComputeHash(), stress[1].World.ComputeHash());
            }
            Assert.NotEqual(scout, fog[0].World.Position[fog[0].Scouts[0]]);
        }
    }
}
