/*
 * Checks the match rules by playing whole simulations and reading their events, hashes, snapshots
 * and replays. AiMatchRun plays one two-seat AI match once, as an xunit class fixture. It records
 * the hash after every turn, a snapshot at a fixed turn, every (event, player) pair, and whether
 * each seat hit the other. AiMatchTests read that record, rebuild matches from the same settings,
 * snapshot or replay, and compare them hash by hash. MatchTests builds small simulations directly,
 * feeds scripted commands through Until and asserts the events and state that follow, then steps
 * two fog demo scenarios side by side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WarOfTimes.AI;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Spike;
using WarOfTimes.Sim.Vision;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>A two-seat AI match on the small map, Normal AIs hurried to their era and first attack, played once
    /// for the checks that share it until both seats have advanced, launched and struck (at most 20 minutes): hashes
    /// by turn, a snapshot at turn 1500, what each seat did.</summary>
    public sealed class AiMatchRun
    {
        /// <summary>
        /// MaxTurns bounds the loop and sizes Hashes. Snapshot is only set if the loop is still
        /// running when Turn equals SnapshotTurn; otherwise it stays null.
        /// </summary>
        public const int SnapshotTurn = 1500, MaxTurns = 6000;
        public int Turns => Match.Sim.Turn;
        public readonly AIMatch Match = New(2);
        /// <summary>
        /// Indexed by turn number. Slot 0 holds the state before any turn and slot t the state
        /// after turn t, so MaxTurns + 1 slots cover every turn the loop can reach.
        /// </summary>
        public readonly ulong[] Hashes = new ulong[MaxTurns + 1];
        public readonly byte[] Snapshot;
        public readonly Replay Replay;
        /// <summary>
        /// Holds (event type, player) pairs with duplicates collapsed, so a test can only ask
        /// whether a seat ever raised a kind of event.
        /// </summary>
        public readonly HashSet<(SimEventType, int)> Seen = new();
        public readonly bool[] Struck = new bool[2];   // a unit of the seat hit something of the other's

        /// <summary>
        /// Sets every seat's profile to the same fixed era, worker, attack and ram values on map
        /// seed 1. Each call with the same player count therefore builds the same match, which the
        /// determinism test compares against.
        /// </summary>
        public static AIMatch New(int players)
        {
            var seats = Enumerable.Range(0, players).Select(_ => SeatSettings.Ai(AIDifficulty.Normal)).ToArray();
            foreach (var s in seats) { s.Profile.EraSeconds = 240; s.Profile.EraWorkers = 10; s.Profile.FirstAttackSeconds = 180; s.Profile.AttackMinValue = 400; s.Profile.Rams = 0; }
            return new AIMatch(new MatchSettings { Map = new MapSettings(1, MapSize.Small, players) }, seats);
        }

        public AiMatchRun()
        {
            var sim = Match.Sim;
            Hashes[0] = sim.ComputeHash();
            // The loop stops at MaxTurns or when three things hold together: both Struck flags are
            // set, every AI has launched at least once, and the eras of seats 0 and 1 sum to 2.
            // Eras 1 and 1 satisfy the sum, but so would 2 and 0.
            while (sim.Turn < MaxTurns && !(Struck.All(x => x) && Match.Ai.All(ai => ai.Military.Launches > 0) && sim.EraOf(0) + sim.EraOf(1) == 2))
            {
                // The snapshot is taken before RunTurn, so it holds the same state that
                // Hashes[SnapshotTurn] was computed from.
                if (sim.Turn == SnapshotTurn) Snapshot = sim.SaveSnapshot();
                Match.RunTurn();
                foreach (var e in sim.Events.Events)
                {
                    Seen.Add((e.Type, e.Player));
                    // Events with a negative player are counted in seat 0's slot. Only an
                    // AttackLanded made by a unit (Unit >= 0) against another player sets the
                    // flag, and |= keeps it set once it is true.
                    Struck[System.Math.Max(0, e.Player)] |= e.Type == SimEventType.AttackLanded && e.Unit >= 0 && e.OtherPlayer != e.Player;
                }
                // sim.Turn has already advanced past the turn just run, so each hash lands in the
                // slot for the new turn number.
                Hashes[sim.Turn] = sim.ComputeHash();
            }
            // The recording is finished once, after the loop. ReplayEndsOnTheFinalHash expects
            // playing it back to reach Hashes[Turns].
            Replay = Match.FinishRecording();
        }
    }

    /// <summary>
    /// The fixture's constructor plays the long match once for this class, and every test here
    /// reads that same run.
    /// </summary>
    public class AiMatchTests : IClassFixture<AiMatchRun>
    {
        readonly AiMatchRun _run;
        public AiMatchTests(AiMatchRun run) { _run = run; }

        [Fact]
        public void SeatsGatherBuildTrainResearchAdvanceAndAttack()
        {
            var sim = _run.Match.Sim;
            // Malformed, from the match, and Rejected, from the simulation, are summed, so both
            // must be zero.
            Assert.Equal(0, _run.Match.Malformed + sim.Rejected);
            for (int p = 0; p < 2; p++)
            {
                foreach (var type in new[] { SimEventType.BuildingFinished, SimEventType.UnitTrained, SimEventType.ResearchFinished, SimEventType.EraAdvanced })
                    Assert.Contains((type, p), _run.Seen);
                Assert.True(sim.Outcome.Result().Players[p].ResourcesGathered > 0 && sim.HasPickedCiv(p));
                Assert.True(_run.Match.Ai[p].Military.Launches > 0 && _run.Struck[p]);
            }
        }

        [Fact]
        public void FourSeatsAllBuildAndTrain()
        {
            var match = AiMatchRun.New(4);
            var seen = new HashSet<(SimEventType, int)>();
            // Runs a fixed 900 turns with no early stop. A seat passes once it has raised each
            // event in any turn.
            for (int t = 0; t < 900; t++) { match.RunTurn(); foreach (var e in match.Sim.Events.Events) seen.Add((e.Type, e.Player)); }
            for (int p = 0; p < 4; p++) Assert.True(seen.Contains((SimEventType.BuildingFinished, p)) && seen.Contains((SimEventType.UnitTrained, p)));
        }

        /// <summary>On a river-to-the-sea map the AIs lay docks on the coast behind their towns, their boats fish, and
        /// warships sail on the enemy's ships or dock once it is known (here before 25 minutes).</summary>
        [Fact]
        public void SeatsOnTheSeaLayDocksFishAndSendWarshipsOnTheEnemy()
        {
            // Runs on map seed 12, medium size, with the river reaching the sea. The loop ends
            // when a naval unit hits another player's naval unit or shore building, or when
            // match.Seconds reaches 1800.
            var match = new AIMatch(new MatchSettings { Map = new MapSettings(12, MapSize.Medium, 2, RiverMode.ToSea) },
                new[] { SeatSettings.Ai(AIDifficulty.Normal), SeatSettings.Ai(AIDifficulty.Normal) });
            var sim = match.Sim;
            // Sums the amount left in every fish resource. A lower total at the end shows that
            // fish were taken.
            int Fish() => Enumerable.Range(0, sim.Resources.Count).Where(n => sim.Resources.Kind(n) == ResourceKind.Fish).Sum(sim.Resources.Amount);
            int fish = Fish();
            bool docked = false, struck = false;
            while (!struck && match.Seconds < 1800)
            {
                match.RunTurn();
                foreach (var e in sim.Events.Events)
                {
                    // A dock counts as any finished building whose def has Shore set.
                    docked |= e.Type == SimEventType.BuildingFinished && sim.Buildings[e.Building].Def.Shore;
                    struck |= e.Type == SimEventType.AttackLanded && e.Unit >= 0 && sim.UnitDefOf(e.Unit).Naval && e.OtherPlayer != e.Player
                        && (e.TargetIsBuilding ? sim.Buildings[e.Target].Def.Shore : sim.UnitDefOf(e.Target).Naval);
                }
            }
            Assert.True(docked && Fish() < fish && struck);
        }

        [Fact]
        public void SameSettingsAndSeedGiveTheSameHashEveryTurn()
        {
            var again = AiMatchRun.New(2);
            Assert.Equal(_run.Hashes[0], again.Sim.ComputeHash());
            // Only the turns before a third of the fixture's length are replayed. Each of those
            // turns must reach the fixture's hash for the same turn number.
            while (again.Sim.Turn < _run.Turns / 3)
            {
                again.RunTurn();
                Assert.Equal(_run.Hashes[again.Sim.Turn], again.Sim.ComputeHash());
            }
        }

        [Fact]
        public void SnapshotResumesOnTheSameHashesAndDiffNamesAChangedField()
        {
            var data = _run.Match.Sim.Data;
            // The simulation is rebuilt from the snapshot with the same data. It must hash like
            // Hashes[SnapshotTurn], and saving it again must give a diff with no differences.
            var sim = GameSimulation.FromSnapshot(_run.Snapshot, data);
            Assert.Equal(_run.Hashes[AiMatchRun.SnapshotTurn], sim.ComputeHash());
            Assert.True(SnapshotDiff.Compare(_run.Snapshot, sim.SaveSnapshot(), data).Identical);
            for (int i = 0; i < 250; i++)
            {
                // BundleFor supplies the commands recorded for each turn, so 250 turns played from
                // the snapshot must follow the recorded hashes.
                sim.RunTurn(_run.Replay.BundleFor(sim.Turn));
                Assert.Equal(_run.Hashes[sim.Turn], sim.ComputeHash());
            }
            // A fresh copy is changed on purpose: setting player 1's stockpile to Cost(1, 2, 3, 4)
            // must show up in the diff under a path containing "Stock".
            sim = GameSimulation.FromSnapshot(_run.Snapshot, data);
            sim.SetStockpile(1, new Cost(1, 2, 3, 4));
            var report = SnapshotDiff.Compare(_run.Snapshot, sim.SaveSnapshot(), data);
            Assert.False(report.Identical);
            Assert.Contains(report.Differences, d => d.Path.Contains("Stock"));
        }

        [Fact]
        public void ReplayEndsOnTheFinalHash()
            => Assert.Equal(_run.Hashes[_run.Turns], Replay.Decode(_run.Replay.Encode()).PlayToEnd(_run.Match.Sim.Data).ComputeHash());
    }

    /// <summary>Scripted seats reaching each rule at least once; the spike scenarios stepping in step.</summary>
    public class MatchTests
    {
        /// <summary>
        /// Uses map seed 7, two seats and a 5-second capital grace. Both stockpiles are set to 2000
        /// in each of the four Cost values, so resources are plentiful for the scripted commands.
        /// </summary>
        static GameSimulation Small()
        {
            var sim = new GameSimulation(new MatchSettings { Map = new MapSettings(7, MapSize.Small, 2), CapitalGraceSeconds = 5 });
            for (int p = 0; p < 2; p++) sim.SetStockpile(p, new Cost(2000, 2000, 2000, 2000));
            return sim;
        }

        /// <summary>Runs turns, the commands in the first, until the condition holds; false past the limit.</summary>
        static bool Until(GameSimulation sim, Func<bool> done, int turns, params Command[] commands)
        {
            // Commands go only into the first bundle. Done is checked after each turn, so even a
            // condition that is already true costs one turn.
            for (int i = 0; i < turns; i++)
            {
                var bundle = new TurnBundle(sim.Turn);
                if (i == 0) bundle.Commands.AddRange(commands);
                sim.RunTurn(bundle);
                if (done()) return true;
            }
            return false;
        }

        static Func<bool> Raised(GameSimulation sim, SimEventType type, int player)
            => () => sim.Events.Events.Any(e => e.Type == type && e.Player == player);

        /// <summary>
        /// Returns the player's active units whose def passes the filter, in index order.
        /// </summary>
        static int[] Own(GameSimulation sim, int player, Func<UnitDef, bool> kind)
            => Enumerable.Range(0, sim.Units.Count).Where(u => sim.Units.IsActive(u) && sim.Units.Owner[u] == player && kind(sim.UnitDefOf(u))).ToArray();

        static FixVec2 V(int x, int z) => new FixVec2(Fix64.FromInt(x), Fix64.FromInt(z));

        /// <summary>
        /// Spawns spearmen on a grid four wide starting at the given point. Unit i goes to at + (i
        /// % 4, i / 4), so 12 units fill three rows of four.
        /// </summary>
        static int[] Spawn(GameSimulation sim, byte player, int count, FixVec2 at)
            => Enumerable.Range(0, count).Select(i => sim.SpawnUnitAt(player, sim.Data.UnitKind("spearman"), at + V(i % 4, i / 4))).ToArray();

        /// <summary>The first tile, ring by ring out from player 0's capital, that starts a row of this many passing the check.</summary>
        static (int x, int y) Spot(GameSimulation sim, int length, Func<int, int, bool> ok)
        {
            Building cap = sim.CapitalOf(0);
            for (int r = 6; r < 200; r++)
                for (int y = cap.Y - r; y <= cap.Y + r; y++)
                    for (int x = cap.X - r; x <= cap.X + r; x++)
                        if (Enumerable.Range(0, length).All(i => ok(x + i, y))) return (x, y);
            throw new InvalidOperationException("no spot");
        }

        [Fact]
        public void WallWithGateDockAndWarshipAndBattleCry()
        {
            var sim = Small();
            int wall = sim.Data.BuildingIndex("palisade_wall");
            // The wall command spans seven tiles, wx to wx + 6, and the assertion below expects
            // them to come out as 4 wall pieces and 3 gates.
            var (wx, wy) = Spot(sim, 7, (x, y) => sim.CheckPlacement(0, wall, x, y) == PlacementResult.Ok);
            // Until with done set to true runs exactly one turn, which applies the command.
            Until(sim, () => true, 1, Command.BuildWall(0, Own(sim, 0, d => d.IsWorker), wall, wx, wy, wx + 6, wy, 3));
            var run = sim.Buildings.Where(b => b.Alive && b.Def.Id.StartsWith("palisade")).ToList();
            Assert.Equal(new[] { 4, 3 }, new[] { run.Count(b => b.Def.IsWall), run.Count(b => b.Def.Id == "palisade_gate") });
            // The run list is captured once, so completion is checked on those same building
            // objects as the turns pass.
            Assert.True(Until(sim, () => run.All(b => b.Complete), 1500));

            // A lone wall piece deleted while it is being built leaves its builder idle, not bound to the ruin.
            int builder = Own(sim, 0, d => d.IsWorker)[0];
            var (px, py) = Spot(sim, 1, (x, y) => sim.CheckPlacement(0, wall, x, y) == PlacementResult.Ok);
            Assert.True(Until(sim, () => sim.Workers.TaskOf(builder) == WorkerTask.Build, 10, Command.BuildWall(0, new[] { builder }, wall, px, py, px, py)));
            // Deletes the builder's current target while it is building; the builder must be idle
            // within 10 turns.
            Assert.True(Until(sim, () => sim.Workers.IsIdle(builder), 10, Command.Delete(0, sim.Workers.TargetOf(builder))));

            // A dock on the nearest shore, whatever the territory, trains a galley that sails.
            var def = sim.Data.Building("dock");
            // The dock spot is checked through Placement.Check with false as the last argument,
            // not through CheckPlacement as the wall was.
            var (dx, dy) = Spot(sim, 1, (x, y) => sim.Placement.Check(0, def, x, y, false) == PlacementResult.Ok);
            // The dock is placed already finished, so the Train command can go out in the very
            // next turn.
            Building dock = sim.PlaceFinishedBuilding(0, def.Index, dx, dy);
            Assert.True(Until(sim, Raised(sim, SimEventType.UnitTrained, 0), 200, Command.Train(0, dock.Id, sim.Data.UnitKind("galley"))));
            int ship = Own(sim, 0, d => d.Naval)[0];
            FixVec2 from = sim.Units.Position[ship];
            // Targets a point 20 units beyond the ship on the line from the dock centre through
            // the ship. Done is false, so all 50 turns run.
            Until(sim, () => false, 50, Command.Move(0, new[] { ship }, from + (from - dock.Center).Normalized * Fix64.FromInt(20)));
            Assert.NotEqual(from, sim.Units.Position[ship]);

            // Warbands cry as they close on spearmen.
            var arena = BattleScenario.Arena(sim.Data);
            var rng = new Pcg32(1, 7);
            FixVec2 a = V(80, 96), b = V(112, 96);
            int[] band = BattleScenario.SpawnGroup(arena, 0, arena.Data.UnitKind("celtic_warband"), 8, a, b - a, ref rng);
            BattleScenario.Run(arena, band, BattleScenario.SpawnGroup(arena, 1, arena.Data.UnitKind("spearman"), 8, b, a - b, ref rng), a, b, 60);
            // At least one warband unit must have a battle-cry tick above zero after the 60-unit
            // run.
            Assert.Contains(band, u => arena.Combat.BattleCryReadyTick(u) > 0);
        }

        [Fact]
        public void GarrisonGeneralDeathAndReviveCapitalCaptureEndTheMatch()
        {
            var sim = Small();
            Building cap0 = sim.CapitalOf(0), cap1 = sim.CapitalOf(1);
            Assert.True(Until(sim, Raised(sim, SimEventType.GarrisonEntered, 0), 100, Command.Garrison(0, Own(sim, 0, d => d.IsWorker).Take(1).ToArray(), cap0.Id)));
            Assert.True(Until(sim, Raised(sim, SimEventType.GarrisonLeft, 0), 10, Command.Ungarrison(0, cap0.Id)));

            // Player 1's general falls to a squad beside him, and comes back from his capital after the cooldown.
            int general = sim.Generals.UnitOf(1);
            // Twelve spearmen are spawned on the general's position and ordered to attack him,
            // with up to 300 turns for him to fall.
            Assert.True(Until(sim, () => sim.Generals.IsDead(1), 300, Command.AttackUnit(0, Spawn(sim, 0, 12, sim.Units.Position[general]), general)));
            Assert.True(Until(sim, () => sim.Generals.CanRevive(1), 400));
            Assert.True(Until(sim, () => sim.Generals.IsAlive(1), 200, Command.ReviveGeneral(1, cap1.Id)));

            // Player 0's capital, beaten down with its general sent away, is taken, and with it the match.
            Until(sim, () => true, 1, Command.Move(0, new[] { sim.Generals.UnitOf(0) }, cap1.Center));
            // The capital is cut to one hit point so that the six player-1 units moved onto its
            // centre can take it within 200 turns.
            sim.SetBuildingHitPoints(cap0, Fix64.One);
            int[] takers = Spawn(sim, 1, 6, cap0.Center + V(6, 0));
            Assert.True(Until(sim, Raised(sim, SimEventType.CapitalCaptured, 1), 200, Command.Move(1, takers, cap0.Center)));
            // Ownership is checked first; then the outcome must end with player 1 as the winner.
            Assert.True(cap0.Owner == 1 && Until(sim, () => sim.Outcome.IsOver, 200) && sim.Outcome.Winner == 1);

            // Both seats losing their last holdings on the same tick is a draw, and that ends the match too.
            var draw = Small();
            // Every unit index is killed and every live building destroyed before a single turn
            // runs, so both seats lose together and Winner reads -1.
            for (int u = 0; u < draw.Units.Count; u++) draw.KillUnit(u);
            for (int b = 0; b < draw.Buildings.Count; b++) if (draw.Buildings[b].Alive) draw.DestroyBuilding(draw.Buildings[b]);
            Assert.True(Until(draw, () => draw.Outcome.IsOver, 1) && draw.Outcome.Winner == -1);
        }

        [Fact]
        public void FogDemoScenarioStepsOnTheSameHashes()
        {
            // Builds two identical fog scenarios, seed 3, and steps them in lockstep. Their hashes
            // must match after every step, and the first scout must have moved by the end.
            var fog = new[] { 0, 1 }.Select(_ => new FogDemoScenario(new MapSettings(3, MapSize.Small, 2), FogMode.Classic)).ToArray();
            FixVec2 scout = fog[0].World.Position[fog[0].Scouts[0]];
            for (int t = 0; t < 100; t++)
            {
                foreach (var f in fog) f.Step();
                Assert.Equal(fog[0].ComputeHash(), fog[1].ComputeHash());
            }
            Assert.NotEqual(scout, fog[0].World.Position[fog[0].Scouts[0]]);
        }
    }
}
