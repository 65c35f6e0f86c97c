/*
 * Runs the spike console program in-process through its Main and checks what it returns and
 * prints. Run swaps Console.Out for a StringWriter around each call, so every call yields the exit
 * code together with the printed text. The test saves two snapshots of one simulation, diffs them,
 * runs a turn, diffs again, and then asks for a spearman-against-archer battle.
 */
using System;
using System.IO;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>The spike program run through its Main: the snapshot diff a desync dump names, and a battle.</summary>
    public class SpikeTests
    {
        static (int, string) Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter before = Console.Out;
            Console.SetOut(output);
            // The finally puts the earlier writer back even when Main throws, so later output is
            // not captured by a dead StringWriter.
            try { return (WarOfTimes.Sim.Spike.Program.Main(args), output.ToString()); }
            finally { Console.SetOut(before); }
        }

        [Fact]
        public void SnapshotDiffTellsEqualSnapshotsFromDifferentOnesAndABattleIsReported()
        {
            var sim = new GameSimulation(new MatchSettings { Map = new MapSettings(7, MapSize.Small, 2) });
            string a = Path.GetTempFileName(), b = Path.GetTempFileName();
            File.WriteAllBytes(a, sim.SaveSnapshot());
            // Two saves of the same untouched simulation, which the first diff must report as
            // identical.
            File.WriteAllBytes(b, sim.SaveSnapshot());
            var (same, sameText) = Run("snapshot-diff", a, b);
            // One empty turn moves the simulation on, so the snapshot written over b no longer
            // matches a.
            sim.RunTurn(new TurnBundle(sim.Turn));
            File.WriteAllBytes(b, sim.SaveSnapshot());
            var (differ, differText) = Run("snapshot-diff", a, b);
            File.Delete(a);
            File.Delete(b);
            // snapshot-diff exits 0 for identical files and 1 when they differ.
            Assert.Equal((0, 1), (same, differ));
            Assert.Contains("identical", sameText);
            Assert.Contains("DIFFERS", differText);

            var (battle, battleText) = Run("battle", "spearman", "5", "archer", "5");
            Assert.Equal(0, battle);
            // Side A is the five spearmen. It must win with one to five survivors against none,
            // after some whole or decimal number of seconds.
            Assert.Matches(@"^5 spearman \(A\) v 5 archer \(B\): A wins after [\d.]+ s, survivors [1-5] v 0,", battleText);
        }
    }
}
