using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Pathing;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// How units move: flow fields toward their goals, steering, separation and arrival.
    /// </summary>
    public sealed partial class UnitWorld
    {
        public FlowFieldCache Fields, WaterFields;
        public bool IsMoving(int u) => throw new NotImplementedException();
        public void SetSpeedBonus(int player, int kind, Fix64 bonus) => throw new NotImplementedException();
        public void Halt(int u) => throw new NotImplementedException();
        public void MoveTo(int u, FixVec2 goal, int cap, bool attackMove = false) => throw new NotImplementedException();
        public int CapFor(FixVec2 from, FixVec2 to) => throw new NotImplementedException();
        public bool KnownUnreachable(int u, FixVec2 target, int cap) => throw new NotImplementedException();
        public void SteerDirect(int u, FixVec2 target) => throw new NotImplementedException();
        public void Boost(int u, Fix64 speed, int ticks) => throw new NotImplementedException();
        public void ClearRoads() => throw new NotImplementedException();
        public void AddRoad(int owner, FixVec2 centre, Fix64 radius, Fix64 speed) => throw new NotImplementedException();
        public void Step() => throw new NotImplementedException();
        public void Step(IReadOnlyList<MoveCommand> commands) => throw new NotImplementedException();
    }
}
