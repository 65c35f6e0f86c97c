/*
 * A console tool whose first argument picks one of three commands. snapshot-diff reads two
 * snapshot files and prints a per-section hash table plus the differences found. battle fights two
 * groups of unit kinds from the default game data and prints the result. economy runs a small
 * two-seat map with both seats scripted for some minutes, then prints each seat's tally and the
 * state hash. The exit code is 0 on success or identical snapshots, 1 when snapshots differ, and 2
 * for an unknown command or a wrong argument count.
 */
using System;
using System.Globalization;
using System.IO;
using WarOfTimes.Data;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Sim.Spike
{
    /// <summary>
    /// The spike's commands: <c>snapshot-diff A B</c> (the field-level diff a desync dump asks for),
    /// <c>battle</c> (<see cref="BattleScenario.Fight"/>) and <c>economy</c> (<see cref="EconomyOpening"/>).
    /// </summary>
    public static class Program
    {
        const string Usage = "usage: snapshot-diff A.wotsnap B.wotsnap\n"
            + "       battle <unitA> <countA> <unitB> <countB> [seed]\n"
            + "       economy [minutes] [seed]";

        public static int Main(string[] args)
        {
            // With no arguments the command is an empty string, which matches no command and so
            // ends at the usage text.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "snapshot-diff" && args.Length == 3)
                return SnapshotDiffCommand(File.ReadAllBytes(args[1]), File.ReadAllBytes(args[2]));
            if (command == "battle" && (args.Length == 5 || args.Length == 6))
            {
                GameData data = GameData.Default;
                // Counts and seed are parsed with the invariant culture and throw on malformed
                // text rather than falling back to usage; the seed is 1 when the sixth argument is
                // absent.
                BattleResult result = BattleScenario.Fight(data, data.UnitKind(args[1]), int.Parse(args[2], CultureInfo.InvariantCulture),
                    data.UnitKind(args[3]), int.Parse(args[4], CultureInfo.InvariantCulture), args.Length == 6 ? ulong.Parse(args[5], CultureInfo.InvariantCulture) : 1);
                Console.WriteLine($"{args[2]} {args[1]} (A) v {args[4]} {args[3]} (B): {result}");
                return 0;
            }
            if (command == "economy" && args.Length <= 3)
                return Economy(args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 10,
                    args.Length > 2 ? ulong.Parse(args[2], CultureInfo.InvariantCulture) : 1);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        static int SnapshotDiffCommand(byte[] a, byte[] b)
        {
            SnapshotDiff.Report report = SnapshotDiff.Compare(a, b, GameData.Default);
            foreach (var (section, hashA, hashB) in report.Sections)
                Console.WriteLine($"  {section,-10} {hashA:X16} {hashB:X16}{(hashA != hashB ? "  DIFFERS" : "")}");
            if (report.Note != null) Console.WriteLine(report.Note);
            foreach (var difference in report.Differences) Console.WriteLine(difference);
            Console.WriteLine(report.Identical ? "identical" : "the snapshots differ");
            // Differing snapshots give exit code 1, so a calling script can tell them from a usage
            // error (2).
            return report.Identical ? 0 : 1;
        }

        /// <summary>Both seats of a two-player match play the economy opening; their economies after the given minutes.</summary>
        static int Economy(int minutes, ulong seed)
        {
            var sim = new GameSimulation(new MatchSettings { Map = new MapSettings(seed, MapSize.Small, 2) });
            var players = new[] { new EconomyOpening(0, sim.Data), new EconomyOpening(1, sim.Data) };
            // Minutes are converted to whole turns by integer division, so a partial last turn is
            // dropped; for example, 10 minutes at 20 ticks per second and 4 ticks per turn gives
            // 10*60*20/4 = 3000 turns.
            int turns = minutes * 60 * sim.Settings.TicksPerSecond / sim.Settings.TicksPerTurn;
            for (int t = 0; t < turns; t++)
            {
                var bundle = new TurnBundle(sim.Turn);
                // Both seats add their commands to one bundle before the turn runs, seat 0's
                // first, so each turn applies both seats' orders together.
                foreach (var player in players) bundle.Commands.AddRange(player.Decide(sim));
                sim.RunTurn(bundle);
            }
            int worker = sim.Data.UnitKind("worker"), spearman = sim.Data.UnitKind("spearman");
            foreach (var player in players)
            {
                int workers = 0, spearmen = 0, buildings = 0;
                for (int u = 0; u < sim.Units.Count; u++)
                {
                    // Units of other owners and slots that are no longer active are skipped, so
                    // only living units are tallied.
                    if (sim.Units.Owner[u] != player.Player || !sim.Units.IsActive(u)) continue;
                    if (sim.Units.Kind[u] == worker) workers++;
                    if (sim.Units.Kind[u] == spearman) spearmen++;
                }
                // Buildings that are no longer alive are left out of the count.
                foreach (var b in sim.Buildings) if (b.Owner == player.Player && b.Alive) buildings++;
                var p = sim.Player(player.Player);
                Console.WriteLine($"player {player.Player + 1} after {minutes} min: {workers} workers, {spearmen} spearmen, {buildings} buildings, "
                    + $"pop {p.PopUsed}/{p.PopCap}, food {p.Food} wood {p.Wood} stone {p.Stone} gold {p.Gold}");
            }
            // The final state hash is printed so runs with the same minutes and seed can be
            // compared.
            Console.WriteLine($"hash {sim.ComputeHash():X16}");
            return 0;
        }
    }
}
