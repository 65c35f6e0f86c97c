using System;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;

namespace WarOfTimes.Sim.Combat
{
    /// <summary>
    /// Units walk into houses, clubhouses, and guard towers.
    ///
    /// Entering is a walk you can interrupt; inside, the unit is off the map but on the count.
    /// </summary>
    public sealed class GarrisonSystem
    {
        /// <summary>
        /// An enter order is re-issued when the unit stops short of the door. Three tries is the
        /// same contract as a move order: you get there or you stop.
        /// </summary>
        private const int MaxAttempts = 3;

        /// <summary>Close enough to touch. A unit does not need its own centre inside the tile.</summary>
        private static readonly Fix64 EnterReach = Fix64.Parse("1.2");

        private readonly GameSimulation _sim;
        private readonly UnitWorld _units;

        /// <summary>The building each pending entry is heading for.</summary>
        private readonly int[] _heading;

        /// <summary>How many times this order has been re-issued since it was given.</summary>
        private readonly byte[] _attempts;

        internal GarrisonSystem(GameSimulation sim, int capacity)
        {
            _sim = sim;
            _units = sim.Units;
            _heading = new int[capacity];
            _attempts = new byte[capacity];
            for (int unit = 0; unit < capacity; unit++) _heading[unit] = -1;
        }

        /// <summary>The building a unit is walking toward, or -1 if it has no enter order pending.</summary>
        public int HeadingTo(int unit) => _heading[unit];
        public bool IsHeadingIn(int unit) => _heading[unit] >= 0;

        /// <summary>
        /// Is this building somewhere this unit can go? No walk, no reservation.
        /// </summary>
        public bool CanEnter(int unit, Building b)
        {
            var def = _sim.UnitDefOf(unit);
            return b.Alive
                && b.Complete
                && b.Def.Garrison > 0
                && b.Owner == _units.Owner[unit]
                && def.CanGarrison
                && (!def.IsWorker || b.Def.Shelter);
        }

        /// <summary>Anything that takes the order back: a move, an attack, a build, death.</summary>
        internal void Cancel(int u) { _heading[u] = -1; _attempts[u] = 0; }

        internal bool Order(int u, Building b)
        {
            if (!_units.IsActive(u) || !CanEnter(u, b)) return false;
            _heading[u] = b.Id;
            _attempts[u] = 0;
            return true;
        }

        /// <summary>
        /// Check before move: the unit that walks in this tick should not get that far.
        ///
        /// Walking into a house is reaching a point within the reach of its footprint, measured
        /// from the unit's own radius. Enter when inside the reach; walk to an open cell beside
        /// the house until then. The capacity is checked here so a crowd does not arrive at a
        /// house with room for one.
        /// </summary>
        internal void Step()
        {
            for (int i = 0; i < _units.Count; i++)
            {
                int target = _heading[i];
                if (target < 0) continue;
                var b = _sim.Buildings[target];

                if (!_units.IsActive(i) || !CanEnter(i, b)
                    || b.GarrisonList.Count >= b.Def.Garrison)
                {
                    Cancel(i); continue;
                }

                var pos = _units.Position[i];
                var gap = b.DistanceTo(pos) - _units.RadiusOf(_units.Kind[i]);
                if (gap <= EnterReach) { Enter(i, b); continue; }

                if (_units.IsMoving(i)) continue;

                // A path can settle a fixed point short of the reach; without a limit the same
                // trip would be re-issued for as long as the order is up.
                if (_attempts[i]++ >= MaxAttempts
                    || !_sim.OpenCellBeside(b.X, b.Y, b.Size, _units.Owner[i], pos, out var door))
                {
                    Cancel(i);
                    continue;
                }
                _units.MoveTo(i, door, _units.CapFor(pos, door));
            }
        }

        internal void Enter(int u, Building b)
        {
            Cancel(u);
            _sim.Combat.ClearOrders(u);
            _sim.Workers.Clear(u);
            _units.SetGarrisoned(u, b.Id, b.Center);
            b.GarrisonList.Add(u);
            Report(SimEventType.GarrisonEntered, u, b, b.Center);
        }

        // ------------------------------------------------------------------
        // Coming out
        // ------------------------------------------------------------------

        /// <summary>
        /// Everyone inside steps out, in the order they went in.
        ///
        /// They are put down near the rally point, or the default exit if there is none, and
        /// fan out from there; a unit with no free spot is put at the building's centre.
        /// </summary>
        internal void EjectAll(Building b)
        {
            FixVec2 exit = b.Rally == RallyKind.Point ? b.RallyPoint : _sim.DefaultExit(b);

            int placed = 0;
            foreach (int u in b.GarrisonList)
            {
                if (!_sim.SpawnPointNear(b, exit, placed++, out FixVec2 at)) at = b.Center;
                _units.SetGarrisoned(u, -1, at);
                Report(SimEventType.GarrisonLeft, u, b, at);
            }
            b.GarrisonList.Clear();
        }

        private void Report(SimEventType type, int u, Building b, FixVec2 at)
        {
            var feed = _sim.Events;
            if (!feed.Enabled) return;
            var e = feed.New(type);
            e.Player = _units.Owner[u];
            e.Unit = u;
            e.UnitGeneration = _units.Generation[u];
            e.UnitKind = _units.Kind[u];
            e.Building = b.Id;
            e.BuildingKind = b.Def.Index;
            e.Position = at;
            feed.Add(e);
        }

        /// <summary>
        /// Takes the unit out of the building it is garrisoned in, if any.
        /// </summary>
        internal void Remove(int u)
        {
            int home = _units.GarrisonedIn[u];
            if (home >= 0) _sim.Buildings[home].GarrisonList.Remove(u);
        }

        // ------------------------------------------------------------------
        // Save/load - pending entries are order state, and a reload must not eat them
        // ------------------------------------------------------------------

        public ulong ComputeHash()
        {
            StateHasher h = default;
            for (int i = 0; i < _units.Count; i++)
                if (_heading[i] >= 0) { h.Add(i); h.Add(_heading[i]); h.Add(_attempts[i]); }
            return h.Value;
        }

        internal void Save(SnapshotWriter s)
        {
            int count = _units.Count;
            s.Ints("Heading", _heading, count);
            s.Column("Attempts", count, i => _attempts[i]);
        }

        internal void Load(SnapshotReader r)
        {
            int count = _units.Count;
            r.Ints(_heading, count);
            r.Column(count, (i, v) => _attempts[i] = (byte)v);
        }
    }
}
