using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Pathing;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Every unit of the match, stored as parallel arrays indexed by unit id.
    /// </summary>
    public sealed partial class UnitWorld
    {
        public UnitWorld(NavGrid grid, int capacity, int ticksPerSecond, NavGrid waterGrid = null) { throw new NotImplementedException(); }

        public int Count => throw new NotImplementedException();
        public int Tick => throw new NotImplementedException();
        public Fix64 Dt => throw new NotImplementedException();
        public int TicksPerSecond => throw new NotImplementedException();
        public int ReuseDelayTicks;

        public NavGrid Grid, WaterGrid;
        public bool[] Alive;
        public byte[] Owner;
        public byte[] Kind;
        public FixVec2[] Position, Velocity, Facing, OrderTarget;
        public int[] Generation, Goal, GarrisonedIn;
        public byte[] StanceOf, FormationOf;
        public bool[] Holding, AttackMove;

        public NavGrid GridOf(int u) => throw new NotImplementedException();
        public bool IsActive(int u) => throw new NotImplementedException();
        public bool IsNaval(int u) => throw new NotImplementedException();
        public Fix64 RadiusOf(int kind) => throw new NotImplementedException();
        public void SetKindStats(int kind, Fix64 speed, Fix64 radius, bool naval) => throw new NotImplementedException();
        public int Spawn(byte player, byte kind, FixVec2 pos) => throw new NotImplementedException();
        public void Kill(int u) => throw new NotImplementedException();
        public void Teleport(int u, FixVec2 p) => throw new NotImplementedException();
        public void SetGarrisoned(int u, int building, FixVec2 at) => throw new NotImplementedException();
        public void Apply(Command c) => throw new NotImplementedException();
        public ulong ComputeHash() => throw new NotImplementedException();
        internal void Save(SnapshotWriter s) => throw new NotImplementedException();
        internal void Load(SnapshotReader r) => throw new NotImplementedException();

        // Movement's own state lives in UnitWorld.Movement.cs; storage calls these where a unit's
        // life, the hash and the snapshot need it.
        partial void InitMovement(int capacity);
        partial void ResetMovement(int u);
        partial void HashMovement(ref StateHasher h);
        partial void SaveMovement(SnapshotWriter s);
        partial void LoadMovement(SnapshotReader r);
    }
}
