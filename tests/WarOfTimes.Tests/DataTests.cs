/*
 * Tests the game data loader against the data directory found on disk, with files edited in memory
 * through JObject. It also checks that map generation repeats from a fixed seed and that the flow
 * field leads from one start to the other. Shipped rereads the files on each call, so every edit
 * works on a fresh copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using WarOfTimes.Data;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Pathing;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>The shipped data set, the loader's error reporting, map generation and pathing.</summary>
    public class DataTests
    {
        static Dictionary<string, string> Shipped() => DataFiles.ReadDirectory(DataFiles.FindDataDirectory());

        static void Edit(Dictionary<string, string> files, string name, Action<JObject> edit)
        {
            JObject o = JObject.Parse(files[name]);
            edit(o);
            files[name] = o.ToString();
        }

        [Fact]
        public void ShippedSetLoadsWithTheSameHashTwice()
        {
            Assert.Empty(GameDataLoader.Validate(Shipped()));
            Assert.Equal(GameDataLoader.Load(Shipped()).Hash, GameDataLoader.Load(Shipped()).Hash);
            var files = Shipped();   // two sets that differ only in a mine's rate must not pass for one
            Edit(files, "buildings.json", o => o["buildings"].First(b => b["mine"] != null)["mine"]["rate"] = 0.5);
            Assert.NotEqual(GameDataLoader.Load(Shipped()).Hash, GameDataLoader.Load(files).Hash);
        }

        [Fact]
        public void BrokenSetIsReportedAsErrorsNotThrown()
        {
            var files = Shipped();
            Edit(files, "units.json", o => ((JObject)o["units"][0]).Remove("hp"));   // a missing field
            Edit(files, "rules.json", o => o["queue_sise"] = 5);                      // an unknown key
            Edit(files, "start.json", o => o["building"] = "house");                  // a cross-file rule
            // Validate gathers every error as a message rather than stopping at the first one.
            List<string> errors = GameDataLoader.Validate(files);
            Assert.Contains("units.json units[0]: missing field 'hp'", errors);
            Assert.Contains("rules.json: unknown field 'queue_sise'", errors);
            Assert.Contains("start.json: start building 'house' must train a worker", errors);
            // Load throws a DataException that holds the same list, in the same order.
            var thrown = Assert.Throws<DataException>(() => GameDataLoader.Load(files));
            Assert.Equal(errors, thrown.Errors);
        }

        [Theory]
        [InlineData(MapSize.Small)]
        [InlineData(MapSize.Medium)]
        [InlineData(MapSize.Large)]
        public void MapIsTheSameTwiceFromOneSeed(MapSize size)
        {
            var settings = new MapSettings(42, size, 4);
            GameMap a = MapGenerator.Generate(settings), b = MapGenerator.Generate(settings);
            // Equal hashes and equal resource counts from two runs show that generation depends
            // only on the settings.
            Assert.Equal(a.ComputeHash(), b.ComputeHash());
            Assert.Equal(a.Resources.Count, b.Resources.Count);
        }

        [Fact]
        public void FlowFieldLeadsFromOneStartToAnother()
        {
            GameMap map = MapGenerator.Generate(new MapSettings(7, MapSize.Small, 2));
            NavGrid grid = map.BuildNavGrid();
            // The field is built toward start 0 and followed from start 1.
            FlowField field = new FlowFieldCache(grid).Get(map.StartTiles[0]);
            int cell = map.StartTiles[1];
            // Follows the field one cell per step. The CellCount cap stops the walk if the field
            // never reaches start 0.
            for (int steps = 0; cell != map.StartTiles[0] && steps < grid.CellCount; steps++)
            {
                // The next cell is the one a step of one cell size along the field's direction
                // lands in.
                int next = grid.CellIndexOf(grid.CellCenter(cell) + field.DirectionAt(cell) * grid.CellSize);
                // Cost must fall strictly at each step, so the walk cannot revisit a cell.
                Assert.True(field.CostAt(next) < field.CostAt(cell));
                cell = next;
            }
            // Ending on start 0 shows the path arrived before the cap.
            Assert.Equal(map.StartTiles[0], cell);
        }
    }
}
