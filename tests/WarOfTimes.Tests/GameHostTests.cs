/*
 * Runs the game host's Program.Run for a set number of frames per scene. It checks the text
 * written to screen.txt, the instances drawn in the last frame and the files written under the
 * test's HOME. Private fields of MatchRunner and StressRunner are read by reflection inside an
 * Application.quitting handler, because every root object is destroyed right after quitting.
 * Parallel runs are off, and Dispose restores the HOME saved when the instance was made.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using WarOfTimes.GameHost;
using WarOfTimes.Presentation.Match;
using WarOfTimes.Presentation.Stress;
using WarOfTimes.Sim;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>
    /// Named after the test class, so the Collection attribute below can refer to it.
    /// </summary>
    [CollectionDefinition(nameof(GameHostTests), DisableParallelization = true)]
    public class GameHostCollection { }

    /// <summary>Each scene through the game host's own start. Alone, as the engine's statics are one; HOME is a
    /// folder of the test's own, where the game keeps Documents/War of Times.</summary>
    [Collection(nameof(GameHostTests))]
    public class GameHostTests : IDisposable
    {
        /// <summary>
        /// Initializers run in order for each test instance, so the old HOME is saved before
        /// NewHome replaces it.
        /// </summary>
        readonly string _home = Environment.GetEnvironmentVariable("HOME"), _dir = NewHome("wot-host");
        public void Dispose() => Environment.SetEnvironmentVariable("HOME", _home);

        /// <summary>A new temporary folder with a Documents folder, made HOME; the caller puts the old HOME back.</summary>
        internal static string NewHome(string prefix)
        {
            string dir = Directory.CreateTempSubdirectory(prefix).FullName;
            Directory.CreateDirectory(Path.Combine(dir, "Documents"));
            Environment.SetEnvironmentVariable("HOME", dir);
            return dir;
        }

        string F(string name) => Path.Combine(_dir, name);
        string Screen => File.ReadAllText(F("screen.txt"));
        /// <summary>
        /// The screen file goes first and the test's own arguments follow. frames caps the run's
        /// length.
        /// </summary>
        int Run(int frames, params string[] args) => Program.Run(new[] { "--screen", F("screen.txt") }.Concat(args).ToArray(), frames);
        /// <summary>
        /// Sums the instanced draw counts for one material in the last frame run.
        /// </summary>
        static int Drawn(string material) => Graphics.drawn.Where(d => d.material == material).Sum(d => d.instances);
        static int Played(object runner, string field)
        {
            // Reads a private player field of MatchRunner, then that object's public PlayedCount
            // field.
            object player = typeof(MatchRunner).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(runner);
            return (int)player.GetType().GetField("PlayedCount").GetValue(player);
        }

        [Fact]
        public void MatchSceneShowsTheMenuPlaysABotMatchThenItsReplay()
        {
            Assert.Equal(0, Run(300, "-wotLobby", "127.0.0.1:9"));   // real time: the menu's diorama warms up on a thread of its own
            Assert.Contains("[Single player]", Screen);
            Assert.True(Drawn("unitMaterial") > 0);

            int audio = 0, vfx = 0;
            // Counts are taken at quit, while the MatchRunner still exists.
            Action count = () => { var r = UnityEngine.Object.FindAnyObjectByType<MatchRunner>(); (audio, vfx) = (Played(r, "_audio"), Played(r, "_vfx")); };
            Application.quitting += count;
            Assert.Equal(0, Run(3000, "--fast", "-wotMode", "sp", "-wotBot", "-wotMinutes", "0.5", "-wotOut", F("result.json"), "-wotLobby", "127.0.0.1:9"));
            Application.quitting -= count;
            // 150 turns in 0.5 minutes means 5 turns a second over 30 seconds.
            Assert.Contains("\"turns\": 150", File.ReadAllText(F("result.json")));
            Assert.True(audio > 0 && vfx > 0, $"audio {audio}, effects {vfx}");

            // The match must leave exactly one replay anywhere under Documents, otherwise Single
            // throws.
            string replay = Directory.GetFiles(F("Documents"), "*.wotreplay", SearchOption.AllDirectories).Single();
            Assert.Equal(0, Run(1000, "--fast", "-wotReplay", replay));
            Assert.Contains("replay finished: final state matches the recording", Screen);
        }

        [Fact]
        public void MapViewShowsAMapWithTheFogDemoAndWithout()
        {
            // Two key presses that the screen check below expects to switch the view to Player 2
            // and the fog to Explored.
            File.WriteAllText(F("keys.txt"), "0.5 key Digit2\n0.5 key F\n");
            Assert.Equal(0, Run(30, "--fast", "--scene", "mapview", "--input", F("keys.txt"), "-wotSize", "Small"));
            Assert.Contains("Viewing: Player 2   Fog: Explored", Screen);
            Assert.True(Drawn("propMaterial") > 0);
            // With -wotNoFogDemo the screen text is empty, yet the map is still drawn.
            Assert.Equal(0, Run(30, "--fast", "--scene", "mapview", "-wotSize", "Small", "-wotNoFogDemo"));
            Assert.Equal("", Screen);
            Assert.True(Drawn("propMaterial") > 0);
        }

        [Fact]
        public void StressSceneMovesItsArmiesOffTheObstaclesAndDrawsThem()
        {
            UnitWorld w = null;
            // Taken at quit, before the scene's objects are destroyed.
            Action grab = () => w = ((WarOfTimes.Sim.Spike.StressScenario)typeof(StressRunner).GetField("_scenario", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(UnityEngine.Object.FindAnyObjectByType<StressRunner>())).World;
            Application.quitting += grab;
            Assert.Equal(0, Run(330, "--fast", "--scene", "stress"));   // 11 s: each army has had its orders
            Application.quitting -= grab;
            Assert.True(Drawn("unitMaterial") > 1000);
            // A new scenario with default settings rebuilds the starting positions to compare
            // against.
            var start = new WarOfTimes.Sim.Spike.StressScenario(new WarOfTimes.Sim.Spike.StressSettings()).World;   // where the scene's armies began
            // More than three quarters of the units must have moved, e.g. over 750 of 1000.
            Assert.True(Enumerable.Range(0, w.Count).Count(u => start.Position[u] != w.Position[u]) > w.Count * 3 / 4);
            // No unit may end on a blocked cell.
            Assert.DoesNotContain(Enumerable.Range(0, w.Count), u => w.Grid.IsBlocked(w.Grid.CellIndexOf(w.Position[u])));
        }
    }
}
