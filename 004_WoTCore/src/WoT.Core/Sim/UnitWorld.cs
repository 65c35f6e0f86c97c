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
    public sealed class UnitWorld
    {
        public UnitWorld(NavGrid grid, int capacity, int ticksPerSecond, NavGrid waterGrid = null) { throw new NotImplementedException(); }

        public int Count => throw new NotImplementedException();
        public int Tick => throw new NotImplementedException();
        public Fix64 Dt => throw new NotImplementedException();
        public int TicksPerSecond => throw new NotImplementedException();
        public int ReuseDelayTicks;

        public NavGrid Grid, WaterGrid;
        public FlowFieldCache Fields, WaterFields;
        public bool[] Alive;
        public byte[] Owner;
        public byte[] Kind;
        public FixVec2[] Position, Velocity, Facing, OrderTarget;
        public int[] Generation, Goal, GarrisonedIn;
        public byte[] StanceOf, FormationOf;
        public bool[] Holding, AttackMove;

        public NavGrid GridOf(int u) => throw new NotImplementedException();
        public bool IsActive(int u) => throw new NotImplementedException();
        public bool IsMoving(int u) => throw new NotImplementedException();
        public bool IsNaval(int u) => throw new NotImplementedException();
        public Fix64 RadiusOf(int kind) => throw new NotImplementedException();
        public void SetKindStats(int kind, Fix64 speed, Fix64 radius, bool naval) => throw new NotImplementedException();
        public void SetSpeedBonus(int player, int kind, Fix64 bonus) => throw new NotImplementedException();
        public int Spawn(byte player, byte kind, FixVec2 pos) => throw new NotImplementedException();
        public void Kill(int u) => throw new NotImplementedException();
        public void Halt(int u) => throw new NotImplementedException();
        public void Teleport(int u, FixVec2 p) => throw new NotImplementedException();
        public void MoveTo(int u, FixVec2 goal, int cap, bool attackMove = false) => throw new NotImplementedException();
        public int CapFor(FixVec2 from, FixVec2 to) => throw new NotImplementedException();
        public bool KnownUnreachable(int u, FixVec2 target, int cap) => throw new NotImplementedException();
        public void SteerDirect(int u, FixVec2 target) => throw new NotImplementedException();
        public void Boost(int u, Fix64 speed, int ticks) => throw new NotImplementedException();
        public void SetGarrisoned(int u, int building, FixVec2 at) => throw new NotImplementedException();
        public void ClearRoads() => throw new NotImplementedException();
        public void AddRoad(int owner, FixVec2 centre, Fix64 radius, Fix64 speed) => throw new NotImplementedException();
        public void Apply(Command c) => throw new NotImplementedException();
        public void Step() => throw new NotImplementedException();
        public void Step(IReadOnlyList<MoveCommand> commands) => throw new NotImplementedException();
        public ulong ComputeHash() => throw new NotImplementedException();
        internal void Save(SnapshotWriter s) => throw new NotImplementedException();
        internal void Load(SnapshotReader r) => throw new NotImplementedException();
    }
}
