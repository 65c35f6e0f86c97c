using System;
using System.Collections;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Pathing;

namespace WarOfTimes.Sim.Buildings
{
    /// <summary>
    /// Every building of the match; the id is the index.
    /// </summary>
    public sealed class BuildingWorld : IEnumerable<Building>
    {
        public BuildingWorld(GameMap map, NavGrid grid) { throw new NotImplementedException(); }

        public int Count => throw new NotImplementedException();
        public int Version => throw new NotImplementedException();
        public Building this[int id] => throw new NotImplementedException();
        public int At(int x, int y) => throw new NotImplementedException();
        public int At(int tile) => throw new NotImplementedException();
        internal Building Add(BuildingDef def, byte owner, int x, int y, int group) => throw new NotImplementedException();
        internal void Finish(Building b) => throw new NotImplementedException();
        internal void Remove(Building b) => throw new NotImplementedException();
        internal void Touch() => throw new NotImplementedException();
        public int NearestDropOff(int player, ResourceType r, FixVec2 from) => throw new NotImplementedException();
        public int NearestShoreDropOff(int player, ResourceType r, FixVec2 from, int waterBody) => throw new NotImplementedException();
        public bool Touches(Building b, int waterBody) => throw new NotImplementedException();
        public int CountOf(int player, int defIndex, bool completeOnly) => throw new NotImplementedException();
        public ulong ComputeHash() => throw new NotImplementedException();
        internal void Save(SnapshotWriter s) => throw new NotImplementedException();
        internal void Load(SnapshotReader r, GameData data, int players) => throw new NotImplementedException();
        public IEnumerator<Building> GetEnumerator() => throw new NotImplementedException();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
