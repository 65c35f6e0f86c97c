/*
 * Tests BuildingWorld both through a running GameSimulation and alone on a blank map. Each test
 * instance builds a new map with a water column at x = 20 and one tree at (9, 9). It then builds a
 * NavGrid from that map and a BuildingWorld over both, so adding or removing a building shows up
 * as blocking on the shared grid. Built adds and finishes a building in one step. Spot searches
 * rings around player 0's capital for a legal house site. Game and Turn come from UnitWorldTests
 * through the static using.
 */
using System;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Pathing;
using Xunit;
using static WarOfTimes.Tests.UnitWorldTests;

namespace WarOfTimes.Tests
{
    /// <summary>The sim's store of buildings: tiles, the nav grid, drop-offs, hash and snapshot.</summary>
    public class BuildingWorldTests
    {
        static GameData Data => GameData.Default;
        static BuildingDef Def(string id) => Data.Building(id);
        /// <summary>
        /// Turns tile coordinates into a world point at twice their value, e.g. At(11, 3) is (22,
        /// 6).
        /// </summary>
        static FixVec2 At(int x, int y) => new FixVec2(Fix64.FromInt(2 * x), Fix64.FromInt(2 * y));

        GameMap _map = GameMap.CreateBlank(24, 2);
        NavGrid _grid;
        BuildingWorld _w;

        public BuildingWorldTests()
        {
            // The water is set before BuildNavGrid runs, so the grid and the map's water bodies
            // include it.
            for (int y = 0; y < 24; y++) _map.Terrain[_map.Index(20, y)] = TerrainKind.Water;  // a lake along x = 20
            // The farm test places its farm over this tree, to show that removing a building
            // leaves the resource's blocking in place.
            _map.AddResource(ResourceKind.Tree, 9, 9, 1, 100);
            _grid = _map.BuildNavGrid();
            // The world and the tests hold the same _grid, so blocking can be checked on it
            // directly.
            _w = new BuildingWorld(_map, _grid);
        }

        Building Built(string id, byte owner, int x, int y)
        {
            var b = _w.Add(Def(id), owner, x, y, 0);
            // Finish turns the foundation into a finished building. Drop-off searches and living
            // counts need finished buildings.
            _w.Finish(b);
            return b;
        }

        // ---- through the game, as the program joins it ----

        /// <summary>A spot near player 0's capital where a house may go.</summary>
        static void Spot(GameSimulation sim, out int x, out int y)
        {
            // Starts one ring outside the capital's footprint and widens the ring until
            // CheckPlacement accepts a house. The loop has no other exit.
            var cap = sim.CapitalOf(0);
            for (int r = cap.Size + 1; ; r++)
                for (y = cap.Y - r; y <= cap.Y + r; y++)
                    for (x = cap.X - r; x <= cap.X + r; x++)
                        if (sim.CheckPlacement(0, Def("house").Index, x, y) == PlacementResult.Ok) return;
        }

        [Fact]
        public void ABuildOrderBlocksItsTilesUntilTheBuildingIsDeleted()
        {
            var sim = Game();
            int worker = 0;
            while (sim.Units.Owner[worker] != 0 || !sim.UnitDefOf(worker).IsWorker) worker++;
            Spot(sim, out int x, out int y);
            Turn(sim, Command.Build(0, new[] { worker }, Def("house").Index, x, y));
            // The tile one step in from the house's corner lies inside its footprint. The new site
            // takes the last id.
            int id = sim.Buildings.At(x + 1, y + 1);
            Assert.Equal(sim.Buildings.Count - 1, id);
            Assert.True(sim.Units.Grid.IsBlocked(x + 1, y + 1));
            Assert.Equal(0, sim.Buildings.NearestDropOff(0, ResourceType.Wood, sim.Buildings[id].Center));  // the capital, id = player

            // Deleting the unfinished site frees both the building index and the nav grid.
            Turn(sim, Command.Delete(0, id));
            Assert.Equal(-1, sim.Buildings.At(x + 1, y + 1));
            Assert.False(sim.Units.Grid.IsBlocked(x + 1, y + 1));
        }

        [Fact]
        public void AGateOpensToItsOwnerOnlyOnceFinishedKeepsThatInASnapshotAndClosesNothingWhenGone()
        {
            var sim = Game();
            Spot(sim, out int x, out int y);
            // Added without Finish, so the gate is still a foundation.
            var gate = sim.Buildings.Add(Def("palisade_gate"), 0, x, y, 0);
            Assert.True(sim.Units.Grid.IsBlockedFor(x, y, 0));   // a foundation is no gate yet
            // Once finished, the gate opens to its owner, player 0.
            sim.Buildings.Finish(gate);
            Turn(sim, Command.Train(0, 0, Data.Unit("worker").Kind));
            // Round-trips the whole sim through a snapshot. The building hash and the sim hash
            // must match, and the gate must still let player 0 through while blocking player 1.
            var back = GameSimulation.FromSnapshot(sim.SaveSnapshot(), Data);
            Assert.Equal(sim.Buildings.ComputeHash(), back.Buildings.ComputeHash());
            Assert.Equal(sim.ComputeHash(), back.ComputeHash());
            Assert.False(back.Units.Grid.IsBlockedFor(x, y, 0));
            Assert.True(back.Units.Grid.IsBlockedFor(x, y, 1));
            Turn(back, Command.Delete(0, gate.Id));
            // Once the gate is deleted, player 1 can pass and the grid counts no gates.
            Assert.Equal((false, 0), (back.Units.Grid.IsBlockedFor(x, y, 1), back.Units.Grid.GateCount));
        }

        // ---- the rules, on a blank map ----

        [Fact]
        public void AFarmIsIndexedButWalkedOverAndItsRemovalFreesNotTheResourceUnderIt()
        {
            // Each Add raises Version by one.
            int v = _w.Version;
            var farm = _w.Add(Def("farm"), 0, 8, 8, 0);     // covers the tree at (9, 9)
            Assert.Equal(v + 1, _w.Version);
            // At also takes a tile index. (10, 10) lies inside the farm placed at (8, 8).
            Assert.Equal(farm.Id, _w.At(_map.Index(10, 10)));
            Assert.False(_grid.IsBlocked(10, 10));           // a farm is walked over

            _w.Remove(farm);
            Assert.Equal(-1, _w.At(10, 10));
            Assert.True(_grid.IsBlocked(9, 9));              // the tree still stands
            Assert.Equal(1, _w.Count);                       // ids stay: the dead keep their place
            Assert.Contains(farm, _w);
        }

        [Fact]
        public void FinishingKeepsTheDamageTheFoundationTook()
        {
            var house = _w.Add(Def("house"), 0, 2, 2, 0);
            house.DamageTaken = Fix64.FromInt(30);
            // The 30 damage the foundation took carries over, so HitPoints is Hp - 30 and Work is
            // the full BuildTime.
            _w.Finish(house);
            Assert.Equal(Fix64.FromInt(house.Def.Hp - 30), house.HitPoints);
            Assert.Equal(house.Def.BuildTime, house.Work);
            var wreck = _w.Add(Def("house"), 0, 5, 2, 0);
            wreck.DamageTaken = Fix64.FromInt(wreck.Def.Hp + 5);
            // Here the damage is Hp + 5, yet finishing leaves 1 hit point rather than 0.
            _w.Finish(wreck);
            Assert.Equal(Fix64.One, wreck.HitPoints);
        }

        [Fact]
        public void TheNearestDropOffIsTheOwnersFinishedOneThatTakesTheLoad()
        {
            var tc = Built("town_centre", 0, 0, 0);
            var camp = Built("lumber_camp", 0, 10, 0);      // 2 from the corner (11, 3)
            var twin = Built("lumber_camp", 0, 12, 1);      // as far as the first
            _w.Add(Def("lumber_camp"), 0, 9, 3, 0);         // touching it, but a foundation
            Built("lumber_camp", 1, 11, 3);                  // touching it, but the enemy's
            // The twin ties with camp on distance, and camp is returned. The foundation and the
            // enemy camp are nearer but skipped.
            Assert.Equal(camp.Id, _w.NearestDropOff(0, ResourceType.Wood, At(11, 3)));
            // Food goes to the town centre, the only building here that takes it.
            Assert.Equal(tc.Id, _w.NearestDropOff(0, ResourceType.Food, At(11, 3)));
            // Player 1 owns only a lumber camp, so it has no food drop-off and the result is -1.
            Assert.Equal(-1, _w.NearestDropOff(1, ResourceType.Food, At(11, 3)));
            _w.Remove(camp);
            // With camp removed, its equally near twin takes over.
            Assert.Equal(twin.Id, _w.NearestDropOff(0, ResourceType.Wood, At(11, 3)));
        }

        [Fact]
        public void ABoatUnloadsOnlyAtAShoreDropOffOnItsOwnWater()
        {
            Built("town_centre", 0, 0, 0);                   // nearer, but not on the shore
            var dock = Built("dock", 0, 17, 10);             // its east ring is the lake
            Built("dock", 0, 2, 10);                         // a dock that touches no water
            // Reads the lake's water body id from one of its tiles.
            int lake = _map.WaterBodyAt(_map.Index(20, 0));
            Assert.True(_w.Touches(dock, lake));
            Assert.False(_w.Touches(dock, -1));              // land is no water body
            // The town centre is nearer to (3, 3) but not on the lake, so the dock is chosen.
            Assert.Equal(dock.Id, _w.NearestShoreDropOff(0, ResourceType.Food, At(3, 3), lake));
            // Water body -1 is land, so no shore drop-off is found.
            Assert.Equal(-1, _w.NearestShoreDropOff(0, ResourceType.Food, At(3, 3), -1));
        }

        [Fact]
        public void CountOfCountsTheLivingOfOneKindAndOwner()
        {
            Built("house", 0, 0, 0);
            _w.Add(Def("house"), 0, 3, 0, 0);
            _w.Remove(Built("house", 0, 6, 0));
            Built("house", 1, 9, 0);
            int house = Def("house").Index;
            // There are four houses: a finished one, a foundation, a removed one and player 1's.
            // With true only the finished one counts (1). With false the foundation is added (2).
            // The removed house and the enemy's are left out either way.
            Assert.Equal(1, _w.CountOf(0, house, true));
            Assert.Equal(2, _w.CountOf(0, house, false));
        }

        [Fact]
        public void ASnapshotRestoresTheRosterAndTheHashCoversWhatProductionKeeps()
        {
            var tc = Built("town_centre", 0, 0, 0);
            // Fills in production state (queue, garrison, training progress, rally) so the hash
            // and snapshot must carry it.
            tc.QueueList.Add(1); tc.GarrisonList.Add(7); tc.TrainProgress = Fix64.Half; tc.Rally = RallyKind.Point;
            // The removed house keeps its id, so the snapshot must restore it as dead, and its
            // tile must read -1.
            _w.Remove(Built("house", 1, 6, 6));
            var site = _w.Add(Def("house"), 1, 10, 2, 3);
            site.RepairOwed[2] = Fix64.One;

            var s = new SnapshotWriter("buildings", null);
            _w.Save(s);
            byte[] bytes = s.ToArray();
            var back = new BuildingWorld(_map, _grid);
            // Load takes the game data and a player count, 2 here.
            back.Load(new SnapshotReader("buildings", bytes), Data, 2);
            Assert.Equal(_w.ComputeHash(), back.ComputeHash());
            Assert.Equal(_w.Version, back.Version);
            // (11, 3) lies inside the site placed at (10, 2), so the tile index must be rebuilt on
            // load.
            Assert.Equal(site.Id, back.At(11, 3));
            Assert.Equal(-1, back.At(6, 6));

            back[tc.Id].QueueList.Add(1);
            // One extra queued unit changes the hash, so the queue is covered by it.
            Assert.NotEqual(_w.ComputeHash(), back.ComputeHash());
            Assert.Throws<FormatException>(() => back.Load(new SnapshotReader("buildings", bytes), Data, 1));  // owner 1 of one player
        }
    }
}
