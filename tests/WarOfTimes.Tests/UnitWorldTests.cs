using System;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Pathing;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>The unit store: slots and generations, orders by owner, hash and snapshot.</summary>
    public class UnitWorldTests
    {
        static FixVec2 At(int x, int z) => FixVec2.FromInts(x, z);

        static UnitWorld World(int capacity = 8) => new UnitWorld(new NavGrid(32, 32, Fix64.Two), capacity, 10);

        [Fact]
        public void DeadSlotIsReusedOnlyAfterTheDelayWithANewGeneration()
        {
            var w = World(4);
            w.ReuseDelayTicks = 5;
            for (int i = 0; i < 3; i++) w.Spawn(0, 1, At(i, 1));
            w.Kill(2);
            w.Kill(1);
            w.Tick = 4;
            Assert.Equal(3, w.Spawn(1, 0, At(9, 9)));           // corpses still lie: a new slot
            Assert.Throws<InvalidOperationException>(() => w.Spawn(1, 0, At(9, 9)));
            Assert.Equal(At(1, 1), w.Position[1]);               // the corpse keeps its place and owner
            w.Tick = 5;
            w.StanceOf[1] = 3;
            Assert.Equal(1, w.Spawn(1, 0, At(5, 5)));            // the lowest slot whose time is over
            Assert.Equal(1, w.Generation[1]);
            Assert.Equal(0, w.Generation[2]);
            Assert.True(w.IsActive(1));
            Assert.Equal(0, w.StanceOf[1]);
            Assert.Equal(1, w.Owner[1]);
            Assert.Equal(4, w.Count);
        }

        [Fact]
        public void StanceAndFormationChangeOnlyThePlayersLiveUnits()
        {
            var w = World();
            int mine = w.Spawn(0, 0, At(1, 1)), theirs = w.Spawn(1, 0, At(2, 2)), dead = w.Spawn(0, 0, At(3, 3));
            w.Kill(dead);
            var ids = new[] { mine, theirs, dead };
            w.Apply(Command.Simple(0, CommandType.SetStance, ids, (byte)Stance.Passive));
            w.Apply(Command.Simple(0, CommandType.SetFormation, ids, (byte)Formation.Box));
            w.Apply(Command.Simple(0, CommandType.SetStance, ids, 4));       // no such stance
            Assert.Equal(new byte[] { 3, 0, 0 }, new[] { w.StanceOf[mine], w.StanceOf[theirs], w.StanceOf[dead] });
            Assert.Equal(new byte[] { 3, 0, 0 }, new[] { w.FormationOf[mine], w.FormationOf[theirs], w.FormationOf[dead] });
        }

        [Fact]
        public void SnapshotRoundTripKeepsTheHashAndTheReuseClock()
        {
            var w = World();
            w.ReuseDelayTicks = 10;
            for (int i = 0; i < 4; i++) w.Spawn((byte)(i % 2), (byte)i, At(i, 2 * i));
            w.Tick = 3;
            w.Kill(1);
            w.GarrisonedIn[2] = 0;
            w.Apply(Command.Simple(1, CommandType.SetStance, new[] { 3 }, 2));
            var s = new SnapshotWriter("units", null);
            w.Save(s);
            var back = World();
            back.ReuseDelayTicks = 10;                                        // configuration, set from the data
            back.Load(new SnapshotReader("units", s.ToArray()));
            Assert.Equal(w.ComputeHash(), back.ComputeHash());
            back.Tick = w.Tick = 12;
            Assert.Equal(w.Spawn(0, 0, default), back.Spawn(0, 0, default));   // both still wait for slot 1
            back.Tick = w.Tick = 13;
            Assert.Equal(1, back.Spawn(0, 0, default));
            w.Spawn(0, 0, default);
            Assert.Equal(w.ComputeHash(), back.ComputeHash());
            Assert.False(back.IsActive(2));
        }
    }
}
