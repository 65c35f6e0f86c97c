/*
 * Checks building placement through a live game from UnitWorldTests.Game. It covers which
 * PlacementResult each broken rule gives and in what order, how mines relate to deposits, the
 * ground levelling a build order records, wall lines with gates, and hill territory. The first
 * test edits the map's terrain, occupant and height arrays to break one rule at a time and puts
 * each change back, so every later check sees the site as it was.
 */
using System;
using System.Linq;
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
    /// <summary>Where buildings may stand and the ground work placing them does, through the game.</summary>
    public class PlacementTests
    {
        /// <summary>
        /// Looks up a building definition by id in the default game data.
        /// </summary>
        static BuildingDef Def(string id) => GameData.Default.Building(id);

        /// <summary>The first low corner, row by row, that passes the test.</summary>
        static (int x, int y) Find(GameSimulation sim, Func<int, int, bool> ok)
        {
            // Rows are scanned from y = 0 and cells left to right, so the lowest row's leftmost
            // passing corner wins.
            for (int y = 0; y < sim.Map.Height; y++)
                for (int x = 0; x < sim.Map.Width; x++)
                    if (ok(x, y)) return (x, y);
            throw new Xunit.Sdk.XunitException("no such site");
        }

        /// <summary>
        /// Player 0's first worker by unit index, wrapped in an array because orders take lists of
        /// units.
        /// </summary>
        static int[] Worker(GameSimulation sim)
            => new[] { Enumerable.Range(0, sim.Units.Count).First(u => sim.Units.Owner[u] == 0 && sim.UnitDefOf(u).IsWorker) };

        [Fact]
        public void EachBrokenRuleIsNamedInOrderAndAGoodSiteIsOk()
        {
            var sim = Game();
            var map = sim.Map;
            int house = Def("house").Index, dock = Def("dock").Index, mine = Def("mine").Index;
            var cap = sim.CapitalOf(0);
            // A spot for a 3x3 is good for the 2x2 house at its corner too.
            Assert.True(sim.Placement.FindSpotNear(0, Def("barracks"), cap.X, cap.Y, 16, out int x, out int y));
            // A radius of 0 leaves only the capital's own corner, which the capital occupies, so
            // no spot is found.
            Assert.False(sim.Placement.FindSpotNear(0, Def("house"), cap.X, cap.Y, 0, out _, out _));
            // Tests the house, or building b, for player p at the found corner (x, y).
            PlacementResult Check(int b = -1, int p = 0) => sim.CheckPlacement(p, b < 0 ? house : b, x, y);
            Assert.Equal(PlacementResult.Ok, Check());

            // t is the cell one step inside the footprint, and c is the height corner at (x+1,
            // y+1), an inner corner of the 2×2 house.
            int t = map.Index(x + 1, y + 1), c = map.CornerIndex(x + 1, y + 1);
            var ground = map.Terrain[t];
            map.Occupant[t] = 0;                                  // a node on water, a ford or a cliff: the terrain is named
            map.Terrain[t] = TerrainKind.Water; Assert.Equal(PlacementResult.Water, Check());
            map.Terrain[t] = TerrainKind.Ford; Assert.Equal(PlacementResult.Water, Check());
            map.Terrain[t] = TerrainKind.Cliff; Assert.Equal(PlacementResult.Cliff, Check());
            // With the normal ground back, the resource still set in Occupant is what gets
            // reported, so terrain is checked before resources.
            map.Terrain[t] = ground; Assert.Equal(PlacementResult.ResourceInTheWay, Check());
            map.Occupant[t] = -1;
            // Raising the inner corner by 2 makes the site too steep, and lowering it again lets
            // the later checks pass the slope rule.
            map.CornerHeight[c] += Fix64.FromInt(2); Assert.Equal(PlacementResult.TooSteep, Check());
            map.CornerHeight[c] -= Fix64.FromInt(2);

            var cap1 = sim.CapitalOf(1);
            // At the other capital's own corner the building in the way is reported before the
            // territory rule.
            Assert.Equal(PlacementResult.BuildingInTheWay, sim.CheckPlacement(0, house, cap1.X, cap1.Y));   // before territory
            // Player 1 fails on player 0's good site for territory only.
            Assert.Equal(PlacementResult.NotOwnTerritory, Check(p: 1));
            // A mine needs a deposit under it, and this site has none.
            Assert.Equal(PlacementResult.NeedsDeposit, Check(mine));

            // A dock needs water along one whole side of its footprint.
            Assert.Equal(PlacementResult.NeedsShore, Check(dock));
            // Water on column x − 1, rows y to y + 2, covers the whole low-x side of the 3×3 dock.
            for (int i = 0; i < 3; i++) map.Terrain[map.Index(x - 1, y + i)] = TerrainKind.Water;
            Assert.Equal(PlacementResult.Ok, Check(dock));
            // The water side comes back as the unit vector (−1, 0), pointing towards lower x.
            Assert.Equal(new FixVec2(-Fix64.One, Fix64.Zero), sim.Placement.ShoreFacing(x, y, 3));
            // Turning one of those cells back to grass breaks the side, and the shore rule fails
            // again.
            map.Terrain[map.Index(x - 1, y + 2)] = TerrainKind.Grass;
            Assert.Equal(PlacementResult.NeedsShore, Check(dock));
        }

        [Fact]
        public void AMineStandsOnItsDepositLiveOrRubbleAndNothingElseDoes()
        {
            var sim = Game();
            var mine = Def("mine");
            // Picks the first deposit node whose resource the mine yields and whose footprint
            // already passes the mine check.
            int node = Enumerable.Range(0, sim.Resources.Count).First(n => sim.Resources.IsDeposit(n)
                && mine.Mine.Yields(sim.Resources.DepositResource(n)) && Fits(n));
            bool Fits(int n)
            {
                sim.Resources.Footprint(n, out int nx, out int ny, out _);
                return sim.Placement.Check(0, mine, nx, ny, false) == PlacementResult.Ok;
            }
            sim.Resources.Footprint(node, out int x, out int y, out _);
            // While the node is live, a house on it meets ResourceInTheWay.
            Assert.Equal(PlacementResult.ResourceInTheWay, sim.Placement.Check(0, Def("house"), x, y, false));

            // Clearing the node leaves rubble: a house is still refused there, but the mine is
            // accepted.
            sim.ClearResourceNode(node);
            Assert.Equal(PlacementResult.Rubble, sim.Placement.Check(0, Def("house"), x, y, false));
            Assert.Equal(PlacementResult.Ok, sim.Placement.Check(0, mine, x, y, false));
            var b = sim.PlaceFinishedBuilding(0, mine.Index, x, y);
            // The placed mine records the node as its deposit and takes that deposit's resource.
            Assert.Equal(node, b.Deposit);
            Assert.Equal(sim.Resources.DepositResource(node), b.MineResource);
        }

        [Fact]
        public void ABuildOrderLevelsItsFootprintAndTheEditSurvivesASnapshot()
        {
            var sim = Game();
            var cap = sim.CapitalOf(0);
            Assert.Equal(sim.Players, sim.Placement.TerrainEdits.Count);   // each capital levelled its ground
            sim.Placement.FindSpotNear(0, Def("house"), cap.X, cap.Y, 16, out int x, out int y);
            // Running the build order adds one more terrain edit after those the capitals made.
            Turn(sim, Command.Build(0, Worker(sim), Def("house").Index, x, y));

            var e = sim.Placement.TerrainEdits[^1];
            // The edit spans corners x to x + 2 and y to y + 2, the 3×3 corner grid of the 2×2
            // house.
            Assert.Equal((sim.Players + 1, x, y, x + 2, y + 2), (sim.Placement.TerrainEdits.Count, e.X0, e.Y0, e.X1, e.Y1));
            // Every corner of the footprint must now have the same height as its low corner (x,
            // y).
            for (int cy = y; cy <= y + 2; cy++)
                for (int cx = x; cx <= x + 2; cx++)
                    Assert.Equal(sim.Map.CornerHeight[sim.Map.CornerIndex(x, y)], sim.Map.CornerHeight[sim.Map.CornerIndex(cx, cy)]);

            // A snapshot round trip must keep the edit list, the corner heights and the overall
            // hash.
            var back = GameSimulation.FromSnapshot(sim.SaveSnapshot(), sim.Data);
            Assert.Equal(sim.Placement.TerrainEdits, back.Placement.TerrainEdits);
            Assert.Equal(sim.Map.CornerHeight, back.Map.CornerHeight);
            Assert.Equal(sim.ComputeHash(), back.ComputeHash());
        }

        [Fact]
        public void AWallRunsDiagonallyThenStraightAndItsGateSitsInAStraightThree()
        {
            var sim = Game();
            int w = sim.Map.Width;
            // From (0, 0) to (2, 4) the line takes two diagonal steps to (2, 2) and then runs
            // straight to (2, 4); as cell indices y·w + x that gives 0, w+1, 2w+2, 3w+2 and 4w+2.
            Assert.Equal(new[] { 0, w + 1, 2 * w + 2, 3 * w + 2, 4 * w + 2 }, sim.WallLine(0, 0, 2, 4));
            // Both ends are included and the order runs from start to end, here leftward: 3, 2, 1.
            Assert.Equal(new[] { 3, 2, 1 }, sim.WallLine(3, 0, 1, 0));
            // A line across the full width is cut to the rules' maximum length.
            Assert.Equal(sim.Data.Rules.MaxWallLength, sim.WallLine(0, 0, w - 1, 0).Count);

            var wall = Def("palisade_wall");
            // The first corner where each of the seven cells in a row passes the wall check on its
            // own.
            var (x, y) = Find(sim, (x, y) => Enumerable.Range(0, 7).All(i => sim.CheckPlacement(0, wall.Index, x + i, y) == PlacementResult.Ok));
            // With 3 as the last argument, the check below expects gate pieces on cells 2 to 4,
            // the middle of the seven, and wall on the rest.
            Turn(sim, Command.BuildWall(0, Worker(sim), wall.Index, x, y, x + 6, y, 3));
            var pieces = Enumerable.Range(0, 7).Select(i => sim.Buildings[sim.Buildings.At(x + i, y)]).ToList();
            Assert.Equal(new[] { false, false, true, true, true, false, false }, pieces.Select(b => b.Def.IsGate));
            // All seven pieces must share a single group.
            Assert.Single(pieces.Select(b => b.Group).Distinct());
        }

        [Fact]
        public void AHillAddsItsTerritoryUntilAFortHoldsIt()
        {
            var sim = Game();
            var fort = Def("hill_fort");
            // low is the fort's base radius, and high adds the hill's bonus to it.
            int low = fort.Territory, high = fort.Territory + fort.Hill.Territory;
            var cap = sim.CapitalOf(0);
            // The capital's corner gives no bonus.
            Assert.Equal(low, sim.TerritoryRadiusAt(fort.Index, cap.X, cap.Y));
            var (x, y) = Find(sim, (x, y) => sim.TerritoryRadiusAt(fort.Index, x, y) == high);

            // Placed for player 1, the fort keeps the raised radius, while the same corner now
            // offers a new fort only the base radius.
            var b = sim.PlaceFinishedBuilding(1, fort.Index, x, y);
            Assert.Equal(high, b.TerritoryRadius);
            Assert.Equal(low, sim.TerritoryRadiusAt(fort.Index, x, y));
        }
    }
}
