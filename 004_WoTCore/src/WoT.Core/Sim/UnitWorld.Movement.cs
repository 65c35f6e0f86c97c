using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Pathing;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// How units move: flow fields toward their goals, steering, separation and arrival.
    /// Each tick works in two passes over the units in id order: the first decides every
    /// unit's step from the positions the tick began with, the second applies the steps, so
    /// no unit's move depends on who moved before it.
    /// </summary>
    public sealed partial class UnitWorld
    {
        /// <summary>Flow-field nodes each cache expands per tick. Fixed, so every peer does the
        /// same search work on the same tick; a whole 256-cell-square grid fits in one.</summary>
        private const int FieldNodesPerTick = 65536;

        /// <summary>How many rings of cells around a blocked goal are searched for a cell to
        /// stand on instead (a click on a tree, a formation slot in a wall).</summary>
        private const int GoalSearchRings = 8;

        /// <summary>How many cells down the field a unit looks for a straight line to walk.</summary>
        private const int LookAhead = 32;

        /// <summary>Room a capped search leaves for detours, in path cost (10 per cell).</summary>
        private const int CapSlack = 100;

        // The unit vectors of the eight compass steps, to part two units standing on one point.
        private static readonly FixVec2[] Compass =
        {
            new FixVec2(Fix64.One, Fix64.Zero), new FixVec2(Fix64.FromRaw(46341), Fix64.FromRaw(46341)),
            new FixVec2(Fix64.Zero, Fix64.One), new FixVec2(Fix64.FromRaw(-46341), Fix64.FromRaw(46341)),
            new FixVec2(-Fix64.One, Fix64.Zero), new FixVec2(Fix64.FromRaw(-46341), Fix64.FromRaw(-46341)),
            new FixVec2(Fix64.Zero, -Fix64.One), new FixVec2(Fix64.FromRaw(46341), Fix64.FromRaw(-46341)),
        };

        /// <summary>The flow fields shared by units heading for the same cell: over <see cref="Grid"/>
        /// for land units, over <see cref="WaterGrid"/> for ships (null without one, as in the spikes).</summary>
        public FlowFieldCache Fields, WaterFields;

        // Per unit, indexed like the storage arrays.
        private FixVec2[] _goalPoint;   // the exact point walked to (path) or steered at (direct)
        private int[] _cap;             // path-cost cap of the current path order
        private bool[] _direct;         // steering straight at _goalPoint with no field
        private Fix64[] _boost;         // battle-cry speed bonus...
        private int[] _boostEnd;        // ...and the last tick it counts
        private int[] _best;            // lowest progress score since the order (lower is nearer)
        private int[] _stall;           // ticks since _best last improved
        private int[] _fieldVersion;    // grid version of the field _best was scored on
        private int[] _via;             // the field cell walked straight at, -1 to choose one
        private bool[] _arrived;        // stopped at (or as near as it got to) _goalPoint

        // Scratch for one Step.
        private FixVec2[] _step;
        private bool[] _skip, _stop, _arrive;
        private SpatialHash _hash;

        // Research speed bonus per player and kind; rows made on first use. Not saved:
        // Research.Load recomputes it.
        private readonly Fix64[][] _speedBonus = new Fix64[256][];

        // This tick's roads; GameSimulation lists them again before every Step.
        private readonly List<Road> _roads = new List<Road>();

        private struct Road
        {
            public int Owner;
            public FixVec2 Centre;
            public Fix64 RadiusSquared, Speed;
        }

        partial void InitMovement(int capacity)
        {
            Fields = new FlowFieldCache(Grid);
            WaterFields = WaterGrid != null ? new FlowFieldCache(WaterGrid) : null;
            _goalPoint = new FixVec2[capacity];
            _cap = new int[capacity];
            _direct = new bool[capacity];
            _boost = new Fix64[capacity];
            _boostEnd = new int[capacity];
            _best = new int[capacity];
            _stall = new int[capacity];
            _arrived = new bool[capacity];
            _fieldVersion = new int[capacity];
            _via = new int[capacity];
            _step = new FixVec2[capacity];
            _skip = new bool[capacity];
            _stop = new bool[capacity];
            _arrive = new bool[capacity];
            _hash = new SpatialHash(Grid);
        }

        partial void ResetMovement(int u)
        {
            Halt(u);
            _boost[u] = Fix64.Zero;
            _boostEnd[u] = 0;
            _cap[u] = 0;
            _goalPoint[u] = FixVec2.Zero;
        }

        /// <summary>True while a path goal or a direct steer is active.</summary>
        public bool IsMoving(int u) => Goal[u] >= 0 || _direct[u];

        /// <summary>The researched speed bonus of a player's kind, as a fraction added to 1.</summary>
        public void SetSpeedBonus(int player, int kind, Fix64 bonus)
            => (_speedBonus[player] ??= new Fix64[256])[kind] = bonus;

        /// <summary>Stops where it stands: no goal, no steer, no velocity.</summary>
        public void Halt(int u)
        {
            Goal[u] = -1;
            _direct[u] = false;
            _arrived[u] = false;
            Velocity[u] = FixVec2.Zero;
        }

        /// <summary>
        /// Walks to <paramref name="goal"/> along the shared field for its cell, searched up to
        /// path cost <paramref name="cap"/>. A goal on a blocked cell moves to the nearest open
        /// cell around it; with none, the unit halts.
        /// </summary>
        public void MoveTo(int u, FixVec2 goal, int cap, bool attackMove = false)
        {
            OrderTarget[u] = goal;
            AttackMove[u] = attackMove;
            NavGrid grid = GridOf(u);
            int cell = OpenCellNear(grid, goal, Owner[u], out FixVec2 point);
            if (cell < 0)
            {
                Halt(u);
                return;
            }
            Goal[u] = cell;
            _goalPoint[u] = point;
            _cap[u] = cap;
            _direct[u] = false;
            _arrived[u] = false;
            _best[u] = int.MaxValue;
            _stall[u] = 0;
            _via[u] = -1;
            _fieldVersion[u] = CacheOf(u).Request(cell, Owner[u], cap).GridVersion;
        }

        /// <summary>
        /// The cap for a first, cheap search from one point to another: twice the octile cost of
        /// the straight line plus room for a short detour, so it grows with the distance.
        /// </summary>
        public int CapFor(FixVec2 from, FixVec2 to)
        {
            Grid.CellOf(from, out int x0, out int y0);
            Grid.CellOf(to, out int x1, out int y1);
            int dx = System.Math.Abs(x1 - x0), dy = System.Math.Abs(y1 - y0);
            int octile = 10 * System.Math.Max(dx, dy) + 4 * System.Math.Min(dx, dy);
            return 2 * octile + CapSlack;
        }

        /// <summary>
        /// True only when a finished field for the target's cell, searched at least as far as
        /// <paramref name="cap"/>, does not reach the unit. Never starts a search.
        /// </summary>
        public bool KnownUnreachable(int u, FixVec2 target, int cap)
        {
            NavGrid grid = GridOf(u);
            FlowField field = CacheOf(u).Peek(grid.CellIndexOf(target), Owner[u], cap);
            return field != null && field.IsComplete && !field.IsReachable(grid.CellIndexOf(Position[u]));
        }

        /// <summary>Walks straight at <paramref name="target"/> with no field until arrival or a
        /// halt: a short chase along a clear line, or leaning into a building.</summary>
        public void SteerDirect(int u, FixVec2 target)
        {
            Goal[u] = -1;
            _direct[u] = true;
            _goalPoint[u] = target;
            _arrived[u] = false;
            _best[u] = int.MaxValue;
            _stall[u] = 0;
        }

        /// <summary>A battle cry: <paramref name="speed"/> more speed (a fraction of the base) for
        /// the next <paramref name="ticks"/> ticks.</summary>
        public void Boost(int u, Fix64 speed, int ticks)
        {
            _boost[u] = speed;
            _boostEnd[u] = Tick + ticks;
        }

        public void ClearRoads() => _roads.Clear();

        /// <summary>A road of <paramref name="owner"/>'s: its units within the radius move
        /// <paramref name="speed"/> (a fraction of the base) faster. Overlapping roads do not add up.</summary>
        public void AddRoad(int owner, FixVec2 centre, Fix64 radius, Fix64 speed)
            => _roads.Add(new Road { Owner = owner, Centre = centre, RadiusSquared = radius * radius, Speed = speed });

        /// <summary>
        /// One tick: advance <see cref="Tick"/>, spend the field budget, then move every active
        /// unit by its steering and by the push of the units it overlaps, never into a cell
        /// blocked for its owner.
        /// </summary>
        public void Step()
        {
            Tick++;
            Fields.Tick(FieldNodesPerTick);
            WaterFields?.Tick(FieldNodesPerTick);

            int n = Count;
            Fix64 widest = Fix64.Zero;
            for (int u = 0; u < n; u++)
            {
                _skip[u] = !IsActive(u);
                if (!_skip[u]) widest = Fix64.Max(widest, RadiusOf(Kind[u]));
            }
            _hash.Build(Position, n, _skip);

            for (int u = 0; u < n; u++)
            {
                _stop[u] = _arrive[u] = false;
                _step[u] = FixVec2.Zero;
                if (_skip[u]) continue;
                if (IsMoving(u)) _step[u] = Steer(u);
                _step[u] += Separate(u, widest);
            }

            for (int u = 0; u < n; u++)
            {
                if (_skip[u]) continue;
                if (_stop[u])
                {
                    Halt(u);
                    _arrived[u] = _arrive[u];
                }
                FixVec2 from = Position[u];
                FixVec2 to = Slide(u, from, from + _step[u]);
                Position[u] = to;
                // A unit that stopped stands still from now on, whatever its last step was.
                Velocity[u] = _stop[u] ? FixVec2.Zero
                    : new FixVec2((to.X - from.X) * TicksPerSecond, (to.Z - from.Z) * TicksPerSecond);
            }
        }

        /// <summary>For the spikes: each command sends its player's active units to the centre of
        /// the target cell with an uncapped search, then the world steps.</summary>
        public void Step(IReadOnlyList<MoveCommand> commands)
        {
            for (int i = 0; i < commands.Count; i++)
            {
                MoveCommand c = commands[i];
                FixVec2 point = Grid.CellCenter(c.TargetCell);
                foreach (int u in c.Units)
                    if (u >= 0 && u < Count && IsActive(u) && Owner[u] == c.Player)
                        MoveTo(u, point, int.MaxValue);
            }
            Step();
        }

        private FlowFieldCache CacheOf(int u) => IsNaval(u) ? WaterFields : Fields;

        /// <summary>
        /// This tick's steering step for a moving unit. Along a field it heads for the centre of
        /// a cell down the field in clear view, which keeps it off the corners the field steps
        /// around; in the goal cell, or steering direct, it heads for the point itself. Headway is
        /// scored by the field cost of its cell, or by its distance to the point. Arrival, an
        /// unreachable goal and a stall are only marked here and applied in the second pass.
        /// </summary>
        private FixVec2 Steer(int u)
        {
            NavGrid grid = GridOf(u);
            FixVec2 pos = Position[u];
            Fix64 stepLength = SpeedOf(u) * Dt;
            FixVec2 target = _goalPoint[u];
            bool final = true;          // heading for the goal point itself
            int cell = grid.CellIndexOf(pos);
            int score;
            if (_direct[u] || cell == Goal[u])
                score = (int)System.Math.Min(int.MaxValue - 1, (target - pos).Length.Raw * 100 / grid.CellSize.Raw);
            else
            {
                FlowFieldCache cache = CacheOf(u);
                FlowField field = cache.Peek(Goal[u], Owner[u], _cap[u]) ?? cache.Request(Goal[u], Owner[u], _cap[u]);
                if (field.GridVersion != _fieldVersion[u])
                {
                    _fieldVersion[u] = field.GridVersion;   // the walls changed: costs start over
                    _via[u] = -1;
                    _best[u] = int.MaxValue;
                    _stall[u] = 0;
                }
                FixVec2 dir = field.DirectionAt(cell);
                if (dir.IsZero)
                {
                    if (field.IsComplete)
                    {
                        _stop[u] = true;        // the field is done and does not reach this cell
                        return FixVec2.Zero;
                    }
                    // The search has not reached the unit yet (a new order, or a replan after
                    // the walls changed): keep the heading it had, or wait.
                    return Velocity[u].IsZero ? FixVec2.Zero : Facing[u] * stepLength;
                }
                score = field.CostAt(cell) * 10;
                // Walk straight at a cell further down the field, so open ground is crossed in a
                // line rather than in the field's eight directions. It is chosen again on
                // reaching it, after a replan, and when a push has put it out of view.
                int via = _via[u];
                if (via < 0 || via == cell
                    || (((Tick + u) & 7) == 0 && !InClearView(grid, pos, PointOf(u, grid, via), Owner[u])))
                    _via[u] = via = FarthestInView(u, grid, field, cell, dir);
                target = PointOf(u, grid, via);
                final = via == Goal[u];
            }

            if (score < _best[u])
            {
                _best[u] = score;
                _stall[u] = 0;
            }
            else if (++_stall[u] > StallLimit(grid, stepLength))
            {
                _stop[u] = true;                // no headway: as near as it gets
                _arrive[u] = !_direct[u];
            }

            FixVec2 delta = target - pos;
            Fix64 length = delta.Length;
            if (final && length <= stepLength)
            {
                _stop[u] = _arrive[u] = true;
                return delta;
            }
            Facing[u] = delta / length;
            return Facing[u] * stepLength;
        }

        private FixVec2 PointOf(int u, NavGrid grid, int cell) => cell == Goal[u] ? _goalPoint[u] : grid.CellCenter(cell);

        /// <summary>
        /// The farthest cell, up to <see cref="LookAhead"/> steps down the field from the unit's
        /// cell, that it sees in clear view along with every step before it; at least the first.
        /// </summary>
        private int FarthestInView(int u, NavGrid grid, FlowField field, int cell, FixVec2 dir)
        {
            int best = cell + Fix64.Sign(dir.Z) * grid.Width + Fix64.Sign(dir.X);
            for (int k = 1, probe = best; k < LookAhead && probe != Goal[u]; k++)
            {
                dir = field.DirectionAt(probe);
                if (dir.IsZero) break;
                probe += Fix64.Sign(dir.Z) * grid.Width + Fix64.Sign(dir.X);
                if (!InClearView(grid, Position[u], PointOf(u, grid, probe), Owner[u])) break;
                best = probe;
            }
            return best;
        }

        /// <summary>
        /// Whether the straight line between two points crosses only cells open to the owner,
        /// sampled every quarter cell, and passes no corner between two closed cells.
        /// </summary>
        private static bool InClearView(NavGrid grid, FixVec2 a, FixVec2 b, int owner)
        {
            FixVec2 delta = b - a;
            int samples = 1 + (int)(delta.Length.Raw * 4 / grid.CellSize.Raw);
            grid.CellOf(a, out int px, out int py);
            for (int i = 1; i <= samples; i++)
            {
                grid.CellOf(a + delta * Fix64.Ratio(i, samples), out int x, out int y);
                if (grid.IsBlockedFor(x, y, owner)
                    || (x != px && y != py && (grid.IsBlockedFor(x, py, owner) || grid.IsBlockedFor(px, y, owner))))
                    return false;
                px = x;
                py = y;
            }
            return true;
        }

        /// <summary>How many ticks without headway a unit keeps trying: long enough to cross a
        /// cell and a half on the diagonal, plus a second.</summary>
        private int StallLimit(NavGrid grid, Fix64 stepLength)
        {
            long step = System.Math.Max(1, stepLength.Raw);
            return (int)System.Math.Min(int.MaxValue / 2, grid.CellSize.Raw * 3 / step) + TicksPerSecond;
        }

        /// <summary>Base speed times the research, road and battle-cry bonuses.</summary>
        private Fix64 SpeedOf(int u)
        {
            int kind = Kind[u];
            int owner = Owner[u];
            Fix64 speed = _kindSpeed[kind];
            Fix64[] research = _speedBonus[owner];
            if (research != null) speed = speed * (Fix64.One + research[kind]);
            Fix64 road = Fix64.Zero;
            for (int i = 0; i < _roads.Count; i++)
                if (_roads[i].Owner == owner && _roads[i].Speed > road
                    && FixVec2.DistanceSquared(Position[u], _roads[i].Centre) <= _roads[i].RadiusSquared)
                    road = _roads[i].Speed;
            speed = speed * (Fix64.One + road);
            if (Tick <= _boostEnd[u]) speed = speed * (Fix64.One + _boost[u]);
            return speed;
        }

        /// <summary>
        /// Half of every overlap with a unit on the same kind of ground, pushed apart along the
        /// line between them (and sideways for a moving unit, past one ahead of it), capped at
        /// the unit's radius per tick. A moving unit that touches a
        /// unit already stopped at the same goal point stops too, so a crowd sent to one point
        /// settles around it instead of pressing into it.
        /// </summary>
        private FixVec2 Separate(int u, Fix64 widest)
        {
            FixVec2 pos = Position[u];
            Fix64 radius = RadiusOf(Kind[u]);
            bool naval = IsNaval(u);
            bool chains = Goal[u] >= 0, moving = IsMoving(u);
            FixVec2 heading = Facing[u];
            int ring = (int)(((radius + widest).Raw + Grid.CellSize.Raw - 1) / Grid.CellSize.Raw);
            Grid.CellOf(pos, out int cx, out int cy);
            FixVec2 push = FixVec2.Zero;
            int[] items = _hash.Items;
            for (int y = System.Math.Max(0, cy - ring); y <= System.Math.Min(Grid.Height - 1, cy + ring); y++)
                for (int x = System.Math.Max(0, cx - ring); x <= System.Math.Min(Grid.Width - 1, cx + ring); x++)
                {
                    _hash.Bucket(Grid.Index(x, y), out int start, out int end);
                    for (int k = start; k < end; k++)
                    {
                        int j = items[k];
                        if (j == u || IsNaval(j) != naval) continue;
                        Fix64 reach = radius + RadiusOf(Kind[j]);
                        FixVec2 apart = pos - Position[j];
                        Fix64 distanceSquared = apart.LengthSquared;
                        if (distanceSquared >= reach * reach) continue;
                        Fix64 distance = Fix64.Sqrt(distanceSquared);
                        FixVec2 dir = distance.Raw == 0 ? Apart(u, j) : apart / distance;
                        Fix64 share = (reach - distance) / 2;
                        push += dir * share;
                        // Someone in the way: step to the right as well, so two units meeting
                        // head on pass each other instead of pushing to a standstill.
                        if (moving && FixVec2.Dot(heading, apart).Raw < 0)
                            push += new FixVec2(heading.Z, -heading.X) * share;
                        if (chains && _arrived[j] && _goalPoint[j] == _goalPoint[u])
                            _stop[u] = _arrive[u] = true;
                    }
                }
            return push.ClampLength(radius);
        }

        /// <summary>A fixed direction to part two units on the same point: opposite for the two.</summary>
        private static FixVec2 Apart(int u, int j)
        {
            int lo = System.Math.Min(u, j), hi = System.Math.Max(u, j);
            FixVec2 dir = Compass[(lo * 3 + hi * 5) & 7];
            return u == lo ? dir : -dir;
        }

        /// <summary>
        /// Moves from <paramref name="from"/> toward <paramref name="to"/> one axis at a time, in
        /// steps under half a cell, dropping any part that would enter a cell blocked for the
        /// owner or leave the map. So no unit crosses a wall, cuts a blocked corner or passes
        /// another player's gate. A unit already inside a blocked cell may move freely to get out.
        /// </summary>
        private FixVec2 Slide(int u, FixVec2 from, FixVec2 to)
        {
            FixVec2 delta = to - from;
            if (delta.IsZero) return from;
            NavGrid grid = GridOf(u);
            int owner = Owner[u];
            grid.CellOf(from, out int cx, out int cy);
            bool trapped = grid.IsBlockedFor(cx, cy, owner);
            long most = System.Math.Max(System.Math.Abs(delta.X.Raw), System.Math.Abs(delta.Z.Raw));
            int parts = 1 + (int)(most / (grid.CellSize.Raw / 2));
            Fix64 dx = delta.X / parts, dz = delta.Z / parts;
            FixVec2 p = from;
            for (int i = 0; i < parts; i++)
            {
                Fix64 sx = i == parts - 1 ? to.X - p.X : dx;
                FixVec2 q = new FixVec2(p.X + sx, p.Z);
                if (CanStand(grid, q, owner, trapped)) p = q;
                Fix64 sz = i == parts - 1 ? to.Z - p.Z : dz;
                q = new FixVec2(p.X, p.Z + sz);
                if (CanStand(grid, q, owner, trapped)) p = q;
            }
            return p;
        }

        /// <summary>Whether the point lies on the grid's ground: within [0, world size) on both axes.</summary>
        internal static bool InWorld(NavGrid grid, FixVec2 p)
            => p.X.Raw >= 0 && p.Z.Raw >= 0 && p.X < grid.WorldWidth && p.Z < grid.WorldHeight;

        private static bool CanStand(NavGrid grid, FixVec2 p, int owner, bool trapped)
        {
            if (!InWorld(grid, p)) return false;
            if (trapped) return true;
            grid.CellOf(p, out int x, out int y);
            return !grid.IsBlockedFor(x, y, owner);
        }

        /// <summary>
        /// The goal's cell if the owner may stand there, else the open cell nearest the goal on
        /// the first ring around it that has one (ties to the lower index). The point walked to
        /// is the goal itself on its own open cell, else the centre of the cell found.
        /// </summary>
        private static int OpenCellNear(NavGrid grid, FixVec2 goal, int owner, out FixVec2 point)
        {
            grid.CellOf(goal, out int gx, out int gy);
            point = InWorld(grid, goal) ? goal : grid.CellCenter(gx, gy);
            if (!grid.IsBlockedFor(gx, gy, owner)) return grid.Index(gx, gy);
            for (int ring = 1; ring <= GoalSearchRings; ring++)
            {
                int best = -1;
                Fix64 bestDistance = Fix64.MaxValue;
                for (int y = gy - ring; y <= gy + ring; y++)
                    for (int x = gx - ring; x <= gx + ring; x++)
                    {
                        if (x != gx - ring && x != gx + ring && y != gy - ring && y != gy + ring) continue;
                        if (grid.IsBlockedFor(x, y, owner)) continue;   // also off the grid
                        Fix64 d = FixVec2.DistanceSquared(grid.CellCenter(x, y), goal);
                        int index = grid.Index(x, y);
                        if (d < bestDistance || (d == bestDistance && index < best))
                        {
                            best = index;
                            bestDistance = d;
                        }
                    }
                if (best >= 0)
                {
                    point = grid.CellCenter(best);
                    return best;
                }
            }
            return -1;
        }

        partial void HashMovement(ref StateHasher h)
        {
            for (int u = 0; u < Count; u++)
            {
                if (!Alive[u]) continue;
                h.Add(_goalPoint[u]);
                h.Add(_cap[u]);
                h.Add(_direct[u] ? 1 : 0);
                h.Add(_boost[u]);
                h.Add(_boostEnd[u]);
                h.Add(_best[u]);
                h.Add(_stall[u]);
                h.Add(_fieldVersion[u]);
                h.Add(_via[u]);
                h.Add(_arrived[u] ? 1 : 0);
            }
        }

        partial void SaveMovement(SnapshotWriter s)
        {
            int n = Count;
            s.Vecs("GoalPoint", _goalPoint, n);
            s.Ints("Cap", _cap, n);
            s.Bools("Direct", _direct, n);
            s.Fixes("Boost", _boost, n);
            s.Ints("BoostEnd", _boostEnd, n);
            s.Ints("Best", _best, n);
            s.Ints("Stall", _stall, n);
            s.Ints("FieldVersion", _fieldVersion, n);
            s.Ints("Via", _via, n);
            s.Bools("Arrived", _arrived, n);
        }

        partial void LoadMovement(SnapshotReader r)
        {
            int n = Count;
            r.Vecs(_goalPoint, n);
            r.Ints(_cap, n);
            r.Bools(_direct, n);
            r.Fixes(_boost, n);
            r.Ints(_boostEnd, n);
            r.Ints(_best, n);
            r.Ints(_stall, n);
            r.Ints(_fieldVersion, n);
            r.Ints(_via, n);
            r.Bools(_arrived, n);
        }
    }
}
