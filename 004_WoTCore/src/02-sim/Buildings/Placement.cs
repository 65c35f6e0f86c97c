using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;

namespace WarOfTimes.Sim.Buildings
{
    /// <summary>A rectangle of tiles whose heights were levelled for a building.</summary>
    public readonly struct TerrainEdit
    {
        public readonly int X0, Y0, X1, Y1;
    }

    /// <summary>
    /// Where a building may stand, and the ground work its placement does.
    /// </summary>
    public sealed class Placement
    {
        public Placement(GameMap map, BuildingWorld buildings, Territory territory, ResourceWorld resources, Visibility vision, RulesDef rules) { throw new NotImplementedException(); }

        public IReadOnlyList<TerrainEdit> TerrainEdits => throw new NotImplementedException();
        public PlacementResult Check(int player, BuildingDef def, int x, int y, bool needTerritory) => throw new NotImplementedException();
        public int TerritoryRadius(BuildingDef def, int x, int y) => throw new NotImplementedException();
        internal void Level(int x, int y, int size) => throw new NotImplementedException();
        public int DepositFor(BuildingDef def, int x, int y) => throw new NotImplementedException();
        public bool FindSpotNear(int player, BuildingDef def, int x, int y, int radius, out int sx, out int sy) => throw new NotImplementedException();
        public FixVec2 ShoreFacing(int x, int y, int size) => throw new NotImplementedException();
        public static List<int> WallLine(int x0, int y0, int x1, int y1, int width, int maxLength) => throw new NotImplementedException();
        internal void Save(SnapshotWriter s) => throw new NotImplementedException();
        internal void Load(SnapshotReader r) => throw new NotImplementedException();
    }
}
