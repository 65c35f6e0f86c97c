using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Pathing;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Every unit of the match, stored as parallel arrays indexed by unit id. A dead unit keeps its slot
    /// (and its position, kind and owner, for the corpse) until the slot is reused by a later spawn.
    /// </summary>
    public sealed partial class UnitWorld
    {
        /// <summary>Kind stats for kinds nobody set: the spikes spawn kinds 0-2 without data.</summary>
        private static readonly Fix64 DefaultSpeed = Fix64.Parse("2.5"), DefaultRadius = Fix64.Parse("0.4");

        /// <summary>Room left between two units' bodies in a formation, in world units.</summary>
        private static readonly Fix64 FormationGap = Fix64.Half;

        private readonly int _capacity;
        /// <summary>The tick each dead slot died on: it is not reused until <see cref="ReuseDelayTicks"/> later.</summary>
        private readonly int[] _diedAt;
        private readonly List<int> _group = new List<int>();

        private readonly Fix64[] _kindSpeed = new Fix64[256], _kindRadius = new Fix64[256];
        private readonly bool[] _kindNaval = new bool[256];

        public UnitWorld(NavGrid grid, int capacity, int ticksPerSecond, NavGrid waterGrid = null)
        {
            Grid = grid;
            WaterGrid = waterGrid;
            _capacity = capacity;
            TicksPerSecond = ticksPerSecond;
            Dt = Fix64.One / ticksPerSecond;
            Alive = new bool[capacity];
            Owner = new byte[capacity];
            Kind = new byte[capacity];
            Position = new FixVec2[capacity];
            Velocity = new FixVec2[capacity];
            Facing = new FixVec2[capacity];
            OrderTarget = new FixVec2[capacity];
            Generation = new int[capacity];
            Goal = new int[capacity];
            GarrisonedIn = new int[capacity];
            StanceOf = new byte[capacity];
            FormationOf = new byte[capacity];
            Holding = new bool[capacity];
            AttackMove = new bool[capacity];
            _diedAt = new int[capacity];
            for (int k = 0; k < 256; k++) { _kindSpeed[k] = DefaultSpeed; _kindRadius[k] = DefaultRadius; }
            InitMovement(capacity);
        }

        /// <summary>High-water mark of used slots, not the live count: loops check <see cref="Alive"/>.</summary>
        public int Count { get; private set; }
        /// <summary>Advanced by movement's Step, once per tick.</summary>
        public int Tick { get; internal set; }
        public Fix64 Dt { get; }
        public int TicksPerSecond { get; }
        /// <summary>How long a corpse keeps its slot, so renderers and target handles see it die before reuse.</summary>
        public int ReuseDelayTicks;

        public NavGrid Grid, WaterGrid;
        public bool[] Alive;
        public byte[] Owner;
        public byte[] Kind;
        /// <summary>Velocity in world units per second; OrderTarget is where the last move order points.</summary>
        public FixVec2[] Position, Velocity, Facing, OrderTarget;
        /// <summary>Goal is the cell being walked to (-1 none); GarrisonedIn the building holding the unit (-1 none).</summary>
        public int[] Generation, Goal, GarrisonedIn;
        /// <summary>The <see cref="Stance"/> and <see cref="Formation"/> values.</summary>
        public byte[] StanceOf, FormationOf;
        /// <summary>Holding: a HoldPosition order stands, so the unit fights as HoldGround. AttackMove: the move fights on the way.</summary>
        public bool[] Holding, AttackMove;

        public NavGrid GridOf(int u) => IsNaval(u) ? WaterGrid : Grid;
        /// <summary>Garrisoned units are off the map but still alive.</summary>
        public bool IsActive(int u) => Alive[u] && GarrisonedIn[u] < 0;
        public bool IsNaval(int u) => _kindNaval[Kind[u]];
        public Fix64 RadiusOf(int kind) => _kindRadius[kind];

        public void SetKindStats(int kind, Fix64 speed, Fix64 radius, bool naval)
        {
            _kindSpeed[kind] = speed;
            _kindRadius[kind] = radius;
            _kindNaval[kind] = naval;
        }

        /// <summary>
        /// Takes the lowest dead slot whose corpse time is over (a new generation), or else a new slot.
        /// The caller resets the other systems' state for the id.
        /// </summary>
        public int Spawn(byte player, byte kind, FixVec2 pos)
        {
            int u = 0;
            while (u < Count && (Alive[u] || Tick - _diedAt[u] < ReuseDelayTicks)) u++;
            if (u < Count) Generation[u]++;
            else if (Count == _capacity) throw new InvalidOperationException($"UnitWorld is full ({_capacity} units)");
            else Generation[Count++] = 0;

            Alive[u] = true;
            Owner[u] = player;
            Kind[u] = kind;
            Position[u] = pos;
            Velocity[u] = FixVec2.Zero;
            Facing[u] = FixVec2.Zero;
            OrderTarget[u] = pos;
            Goal[u] = -1;
            GarrisonedIn[u] = -1;
            StanceOf[u] = 0;
            FormationOf[u] = 0;
            Holding[u] = false;
            AttackMove[u] = false;
            _diedAt[u] = 0;
            ResetMovement(u);
            return u;
        }

        /// <summary>The corpse keeps its position, kind and owner; everything else was cleared by GameSimulation.KillUnit.</summary>
        public void Kill(int u)
        {
            Alive[u] = false;
            _diedAt[u] = Tick;
            Goal[u] = -1;
            Velocity[u] = FixVec2.Zero;
            GarrisonedIn[u] = -1;
            ResetMovement(u);
        }

        /// <summary>Puts the unit down elsewhere, as when a foundation lands on it.</summary>
        public void Teleport(int u, FixVec2 p) => Position[u] = p;

        /// <summary>Enters a building (at its centre) or leaves one (building -1, at the exit).</summary>
        public void SetGarrisoned(int u, int building, FixVec2 at)
        {
            Halt(u);
            GarrisonedIn[u] = building;
            Position[u] = at;
        }

        /// <summary>
        /// The unit orders GameSimulation hands over. It has only range-checked the ids, so units that are
        /// not the player's, or not alive (not on the map, for the orders that move), are skipped.
        /// </summary>
        public void Apply(Command c)
        {
            switch (c.Type)
            {
                case CommandType.Move:
                case CommandType.AttackMove:
                    GroupMove(c.Player, c.Units, c.Target, c.Type == CommandType.AttackMove);
                    break;
                case CommandType.Stop:
                case CommandType.HoldPosition:
                    foreach (int u in c.Units)
                    {
                        if (Owner[u] != c.Player || !IsActive(u)) continue;
                        Halt(u);
                        Holding[u] = c.Type == CommandType.HoldPosition;
                    }
                    break;
                case CommandType.SetFormation:
                case CommandType.SetStance:
                    if (c.Arg > 3) break;
                    foreach (int u in c.Units)
                    {
                        if (Owner[u] != c.Player || !Alive[u]) continue;
                        if (c.Type == CommandType.SetStance) StanceOf[u] = c.Arg;
                        else FormationOf[u] = c.Arg;
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends the group to slots of its formation (the first unit's), centred on the target and facing
        /// the way the group walks. Ranks fill front first in kind order, so the low kinds (spears) lead;
        /// within a rank the units take columns in their left-to-right order, so their paths do not cross.
        /// A slot on a cell blocked for the player falls back to the target itself, rather than to whatever
        /// open cell lies nearest it, maybe across the wall; MoveTo finds the open cell near the target.
        /// </summary>
        private void GroupMove(byte player, int[] units, FixVec2 target, bool attack)
        {
            var group = _group;
            group.Clear();
            FixVec2 sum = FixVec2.Zero;
            Fix64 radius = Fix64.Zero;
            foreach (int u in units)
            {
                if (Owner[u] != player || !IsActive(u)) continue;
                group.Add(u);
                sum += Position[u];
                radius = Fix64.Max(radius, RadiusOf(Kind[u]));
            }
            int n = group.Count;
            if (n == 0) return;

            FixVec2 forward = (target - sum / Fix64.FromInt(n)).Normalized;
            if (forward.IsZero) forward = new FixVec2(Fix64.Zero, Fix64.One);
            var right = new FixVec2(forward.Z, -forward.X);
            Fix64 spacing = radius * 2 + FormationGap;
            int side = (int)Fix64.ISqrt((ulong)(n - 1)) + 1;   // ceil(sqrt(n))
            int cols;
            switch ((Formation)FormationOf[group[0]])
            {
                case Formation.Line: cols = (n + (side + 1) / 2 - 1) / ((side + 1) / 2); break;  // ranks = ceil(side / 2)
                case Formation.Column: cols = (side + 1) / 2; break;
                case Formation.Box: cols = side; break;
                default: cols = side; spacing = spacing * 3 / 2; break;                             // Loose
            }
            int ranks = (n + cols - 1) / cols;

            group.Sort((a, b) => Kind[a] != Kind[b] ? Kind[a].CompareTo(Kind[b]) : a.CompareTo(b));
            for (int r = 0; r < ranks; r++)
            {
                int first = r * cols, inRank = System.Math.Min(cols, n - first);
                group.Sort(first, inRank, Comparer<int>.Create((a, b) =>
                {
                    int by = FixVec2.Dot(Position[a], right).CompareTo(FixVec2.Dot(Position[b], right));
                    return by != 0 ? by : a.CompareTo(b);
                }));
                for (int i = 0; i < inRank; i++)
                {
                    int u = group[first + i];
                    // Centre each rank across, and the block front to back, on the target.
                    FixVec2 slot = target + right * (spacing * (2 * i - inRank + 1) / 2)
                                          + forward * (spacing * (ranks - 1 - 2 * r) / 2);
                    var grid = GridOf(u);
                    grid.CellOf(slot, out int x, out int y);
                    if (grid.IsBlockedFor(x, y, player)) slot = target;
                    Holding[u] = false;
                    MoveTo(u, slot, CapFor(Position[u], slot), attack);
                }
            }
        }

        /// <summary>Count, then each live unit's whole state; a dead slot adds its death tick, which decides its reuse.</summary>
        public ulong ComputeHash()
        {
            var h = new StateHasher();
            h.Add(Count);
            h.Add(Tick);
            for (int u = 0; u < Count; u++)
            {
                if (!Alive[u])
                {
                    h.Add(_diedAt[u]);
                    continue;
                }
                h.Add(u);
                h.Add(Owner[u] | Kind[u] << 8 | StanceOf[u] << 16 | FormationOf[u] << 24);
                h.Add(Generation[u]);
                h.Add(Position[u]);
                h.Add(Velocity[u]);
                h.Add(Facing[u]);
                h.Add(OrderTarget[u]);
                h.Add(Goal[u]);
                h.Add(GarrisonedIn[u]);
                h.Add((Holding[u] ? 1 : 0) | (AttackMove[u] ? 2 : 0));
            }
            HashMovement(ref h);
            return h.Value;
        }

        internal void Save(SnapshotWriter s)
        {
            int n = Count;
            s.Int("Count", n);
            s.Int("Tick", Tick);
            s.Bools("Alive", Alive, n);
            s.Bytes("Owner", Owner, n);
            s.Bytes("Kind", Kind, n);
            s.Vecs("Position", Position, n);
            s.Vecs("Velocity", Velocity, n);
            s.Vecs("Facing", Facing, n);
            s.Vecs("OrderTarget", OrderTarget, n);
            s.Ints("Generation", Generation, n);
            s.Ints("Goal", Goal, n);
            s.Ints("GarrisonedIn", GarrisonedIn, n);
            s.Bytes("Stance", StanceOf, n);
            s.Bytes("Formation", FormationOf, n);
            s.Bools("Holding", Holding, n);
            s.Bools("AttackMove", AttackMove, n);
            s.Ints("DiedAt", _diedAt, n);
            SaveMovement(s);
        }

        internal void Load(SnapshotReader r)
        {
            int n = Count = r.Int(0, _capacity);
            Tick = r.Int(0, int.MaxValue);
            r.Bools(Alive, n);
            r.Bytes(Owner, n);
            r.Bytes(Kind, n);
            r.Vecs(Position, n);
            r.Vecs(Velocity, n);
            r.Vecs(Facing, n);
            r.Vecs(OrderTarget, n);
            r.Ints(Generation, n);
            r.Ints(Goal, n);
            r.Ints(GarrisonedIn, n);
            r.Bytes(StanceOf, n);
            r.Bytes(FormationOf, n);
            r.Bools(Holding, n);
            r.Bools(AttackMove, n);
            r.Ints(_diedAt, n);
            for (int u = 0; u < n; u++)
                if (StanceOf[u] > 3 || FormationOf[u] > 3 || Goal[u] < -1 || GarrisonedIn[u] < -1)
                    throw new FormatException("Snapshot unit value out of range");
            LoadMovement(r);
        }

        // Movement's own state lives in UnitWorld.Movement.cs; storage calls these where a unit's
        // life, the hash and the snapshot need it.
        partial void InitMovement(int capacity);
        partial void ResetMovement(int u);
        partial void HashMovement(ref StateHasher h);
        partial void SaveMovement(SnapshotWriter s);
        partial void LoadMovement(SnapshotReader r);
    }
}
