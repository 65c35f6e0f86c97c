using System;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Training queues, research stepping and rally points of every building.
    /// </summary>
    internal sealed class Production
    {
        internal Production(GameSimulation sim) { throw new NotImplementedException(); }

        internal void Step() => throw new NotImplementedException();
        internal bool Train(byte player, int building, int kind, int count) => throw new NotImplementedException();
        internal bool Cancel(byte player, int building, int slot) => throw new NotImplementedException();
        internal bool SetRally(byte player, int building, RallyKind kind, FixVec2 point, int node) => throw new NotImplementedException();
        internal void CancelAll(Building b, bool refund) => throw new NotImplementedException();
    }
}
