using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Commands;

namespace WarOfTimes.Sim.Pathing
{
    /// <summary>
    /// Shortest-path field toward one goal over a <see cref="NavGrid"/>.
    /// An orthogonal step costs 10 and a diagonal one 14; which steps a cell may take is
    /// the grid's answer. Each settled cell keeps the first step of its cheapest path to
    /// the goal, so units that need the same goal share one field.
    /// All of it is integer. Expansion runs Dijkstra's algorithm over a bucketed open
    /// list, in slices of a node budget. Once the search has no work left, only the
    /// bounding box of the cells it reached is kept. Arrays can be drawn from and handed
    /// back to a <see cref="Storage"/> shared with a cache.
    /// </summary>
    public sealed class FlowField
    {
        /// <summary>What <see cref="CostAt"/> is for a cell no unit at all can get to.</summary>
        public const int Unreachable = int.MaxValue;

        /// <summary>The direction a cell gets when none of its steps leads closer to the
        /// goal - the goal itself among them.</summary>
        private const sbyte NoDirection = -1;

        /// <summary>Bit of the per-cell byte above the direction in its low bits: the cell
        /// has been settled.</summary>
        private const byte SettledBit = 0x10;

        public readonly int GoalIndex;

        /// <summary>The grid's version when the field was built.</summary>
        public readonly int GridVersion;

        /// <summary>The player the field routes for, or -1 when it routes for none.</summary>
        public readonly int Player;

        /// <summary>The highest path cost the search records; cells beyond it stay
        /// unreachable.</summary>
        public readonly int Cap;

        private readonly NavGrid _grid;
        // How far each of the eight steps lies in grid-index terms.
        private readonly int[] _offset;

        // Cost of the cheapest path from a cell to the goal, stored plus one
        // (0 = not reached yet). After compaction it holds the box's costs when they
        // do not fit in 16 bits, and is null otherwise.
        private int[] _cost;
        // One byte per cell: the direction index plus one in the low four bits
        // (0 = no direction) and SettledBit once the cell is settled.
        private byte[] _cell;

        private OpenList _open;

        // Every cell that has entered the open list, so the arrays can be cleared
        // cell by cell when they go back to the storage; _touchedCount is -1 once
        // the record grew too large to be worth keeping.
        private int[] _touched;
        private int _touchedCount;

        // Where this field's arrays come from and go back to, if anywhere.
        private Storage _storage;

        // Whether _cost/_cost16 and _cell cover only the box _bx, _by, _bw, _bh.
        private bool _compact;
        private int _bx, _by, _bw, _bh;

        // A compacted field's costs, plus one, when they fit in 16 bits.
        private ushort[] _cost16;

        // The highest settled cost, plus one.
        private int _top;

        // A field that has not started its search yet holds no arrays.
        private bool _waiting;

        // The lowest and highest index of a settled cell (_lo above _hi means none).
        private int _lo = Unreachable;
        private int _hi = -1;

        /// <summary>Every cell expansion ("node") this field has done so far.</summary>
        public int NodesExpanded { get; private set; }

        /// <summary>Whether the search has no work left.</summary>
        public bool IsComplete => !_waiting && _open.Count == 0;

        /// <summary>
        /// An unbounded search, expanded to the end right away.
        /// </summary>
        public FlowField(NavGrid grid, int goalIndex)
            : this(grid, goalIndex, Unreachable) { }

        /// <summary>
        /// A search that expands up to <paramref name="initialBudget"/> nodes right away;
        /// with no budget it waits for <see cref="Expand"/> before allocating anything.
        /// </summary>
        public FlowField(NavGrid grid, int goalIndex, int initialBudget)
            : this(grid, goalIndex, initialBudget, -1, Unreachable) { }

        public FlowField(NavGrid grid, int goalIndex, int initialBudget,
                         int player, int cap)
            : this(grid, goalIndex, initialBudget, player, cap, null) { }

        /// <summary>
        /// One sharing <paramref name="storage"/> with the rest of its cache: its arrays
        /// come out of the storage's spares when there is one of the right size, and
        /// <see cref="Release"/> gives them back.
        /// </summary>
        internal FlowField(NavGrid grid, int goalIndex, int initialBudget,
                           int player, int cap, Storage storage)
        {
            GoalIndex  = goalIndex;
            GridVersion = grid.Version;
            Player     = player;
            Cap        = cap;
            _grid      = grid;
            // The step offsets depend only on the width, so the first field over a grid stores
            // them on the grid and later fields reuse them.
            _offset    = grid.FieldOffsets ?? (grid.FieldOffsets = Offsets(grid.Width));
            _storage   = storage;
            // Only a field with no budget and a reachable goal waits. A goal blocked for the
            // player still goes through Start and Expand, finds an empty open list, and is
            // compacted at once into an empty, complete field.
            if (initialBudget <= 0 && !grid.IsBlockedFor(GoalIndex, player))
            {
                _waiting = true;
                return;
            }
            Start();
            Expand(initialBudget);
        }

        // The arrays, the open list and the first push - the same whether the
        // search starts now or at the first expansion after waiting.
        private void Start()
        {
            _waiting = false;
            if (_storage == null ||
                !_storage.Take(_grid.CellCount, out _cost, out _cell, out _touched, out _open))
            {
                _cost  = new int[_grid.CellCount];
                _cell  = new byte[_grid.CellCount];
                _touched = new int[256];
                _open  = OpenList.Create();
            }
            // A goal blocked for this player leaves the search empty.
            if (!_grid.IsBlockedFor(GoalIndex, Player))
            {
                Touch(GoalIndex);
                _cost[GoalIndex] = 1;   // cost 1 = distance 0, so 0 stays "not reached"
                _open.Push(0, GoalIndex);
            }
        }

        /// <summary>
        /// Shortest-path cost from a cell to the goal, or <see cref="Unreachable"/> when
        /// the search has not reached it.
        /// </summary>
        public int CostAt(int index)
        {
            // A waiting field has no arrays. Only the goal has a known cost, 0, the same value a
            // started search reports for it.
            if (_waiting)
                return index == GoalIndex ? 0 : Unreachable;
            int c;
            if (!_compact)
                c = _cost[index];
            else if ((index = Local(index)) < 0)
                return Unreachable;
            else
                c = BoxCost(index);
            // Until the search finishes, a cell still in the open list reports its best cost so
            // far, and a later expansion can lower it.
            return c == 0 ? Unreachable : c - 1;
        }

        /// <summary>Whether the search has settled this cell.</summary>
        public bool IsReachable(int index)
        {
            if (!_waiting && (!_compact || (index = Local(index)) >= 0))
                return (_cell[index] & SettledBit) != 0;
            return false;
        }

        /// <summary>The first step from this cell toward the goal, or zero when it has
        /// none.</summary>
        public FixVec2 DirectionAt(int index)
        {
            if (_waiting || (_compact && (index = Local(index)) < 0))
                return FixVec2.Zero;
            int d = (_cell[index] & 0x0F) - 1;
            return d >= 0 ? DirVectors[d] : FixVec2.Zero;
        }

        /// <summary>
        /// Expands up to <paramref name="budget"/> more nodes and returns how many were
        /// expanded. Each node settles one cell, picks as its direction the neighbour
        /// already reached at the lowest cost below its own, and pushes every neighbour it
        /// makes cheaper within <see cref="Cap"/>. A field whose search runs out of work is
        /// compacted.
        /// </summary>
        public int Expand(int budget)
        {
            if (_waiting)
            {
                if (budget <= 0)
                    return 0;
                Start();
            }
            int expanded = 0;
            int[] cost = _cost;
            byte[] dir = _cell;
            int[] offset = _offset;
            NavGrid grid = _grid;
            int player = Player;
            int cap = Cap;
            int goal = GoalIndex;
            int lo = _lo;
            int hi = _hi;
            // _top is kept plus one; a fresh field has 0 here, which gives -1.
            int top = _top - 1;
            while (_open.Count > 0 && expanded < budget)
            {
                _open.Pop(out int nodeCost, out int index);
                // A node pushed for a cost the cell has since improved on, or for a
                // cell already settled, is dropped.
                if (cost[index] != nodeCost + 1
                    || (dir[index] & SettledBit) != 0)
                    continue;
                expanded++;
                if (index < lo)
                    lo = index;
                if (index > hi)
                    hi = index;
                // Pops come out in nondecreasing cost, so the last one expanded holds the highest
                // settled cost.
                top = nodeCost;
                int open = grid.OpenSteps(index, player);
                // Starting at the node's own cost means only a strictly cheaper neighbour can
                // become the direction. Bits are walked upward and the test is strict, so a tie
                // goes to the lowest step index.
                uint firstCost = (uint)nodeCost;
                int first = NoDirection;
                bool goalNode = index == goal;
                while (open != 0)
                {
                    // Bit i of open stands for step i, and the mask must stay below 256 for the
                    // table lookup. open &= open - 1 clears the lowest bit, so each open step is
                    // visited once, in index order.
                    int to = LowestBit[open];
                    open &= open - 1;
                    int next = index + offset[to];
                    // An unreached neighbour holds 0, which wraps to uint.MaxValue here. It then
                    // compares above every real cost, both when picking the direction and in the
                    // relaxation below.
                    uint found = (uint)(cost[next] - 1);        // uint.MaxValue = not reached yet
                    if (!goalNode && found < firstCost)         // the goal takes no direction
                    {
                        firstCost = found;
                        first = to;
                    }
                    // Odd step indices are the diagonals, so (to & 1) << 2 adds 4 to them. From a
                    // cell at cost 20, an east step costs 30 and a north-east step costs 34.
                    int toCost = nodeCost + 10 + ((to & 1) << 2);
                    // A cell whose cost would pass Cap is never written, so it stays at 0 and
                    // reads as Unreachable. A cell goes into the touched record only the first
                    // time it gets a cost.
                    if ((uint)toCost < found && toCost <= cap)
                    {
                        if (found == uint.MaxValue)
                            Touch(next);
                        cost[next] = toCost + 1;
                        _open.Push(toCost, next);
                    }
                }
                // Addition binds tighter than |. NoDirection (-1) becomes 0 in the low bits,
                // direction 3 becomes 4, and the settled bit is set on top.
                dir[index] = (byte)(first + 1 | SettledBit);
            }
            NodesExpanded += expanded;
            _lo = lo;
            _hi = hi;
            _top = top + 1;
            if (_open.Count == 0 && !_compact)
                Compact();
            return expanded;
        }

        /// <summary>
        /// A waiting or released field holds no cell array and counts as 0.
        /// </summary>
        internal long Bytes => _cell != null
            ? _cell.Length + ((_cost?.Length ?? 0) * 4L)
                           + ((_cost16?.Length ?? 0) * 2L)
                           + ((_touched?.Length ?? 0) * 4L)
                           + _open.Bytes
            : 0;

        /// <summary>A cell's stored cost in the compact arrays: already plus one, 0 for a
        /// cell the search did not reach.</summary>
        private int BoxCost(int box)
            => _cost16 != null ? _cost16[box] : _cost[box];

        /// <summary>How many cells this field stores - the whole grid while the
        /// search runs, the box after <see cref="Compact"/>, none while waiting.</summary>
        public int StoredCells
            => _compact ? _bw * _bh
                        : (!_waiting ? _grid.CellCount : 0);

        /// <summary>A cell's slot in a compacted field's arrays; -1 for a cell outside
        /// the box.</summary>
        private int Local(int index)
        {
            // Release nulls _cell, so a compacted field queried after that throws here.
            if (_cell == null)
                throw new ObjectDisposedException("FlowField",
                    "Flow field used after the cache dropped it");
            int w = _grid.Width;
            int row = index / w;
            // Subtracting the box origin can make col or row negative, and the unsigned compare
            // catches that and the far side in one test. With width 100 and a 20 by 8 box at (10,
            // 5), index 612 is row 1, column 2, slot 22.
            int col = index - row * w - _bx;
            row -= _by;
            return (uint)col >= (uint)_bw || (uint)row >= (uint)_bh
                ? -1 : row * _bw + col;
        }

        /// <summary>Shrinks the arrays to the box around the cells the search reached,
        /// unless that box is the whole grid. Costs go into 16 bits when they fit.</summary>
        private void Compact()
        {
            int w = _grid.Width;
            int bx = 0;
            int by = 0;
            int right = -1;
            int bottom = -1;
            // The open list is empty by now, so every cell with a cost is settled. Settled indices
            // are row-major, so _lo and _hi give the top and bottom rows. Columns are scanned only
            // in those rows, and each scan stops at the bound already found. With no settled cell
            // the box stays 0 by 0.
            if (_hi >= 0)
            {
                by = _lo / w;
                bottom = _hi / w;
                bx = w;
                for (int row = by; row <= bottom; row++)
                {
                    int rowStart = row * w;
                    for (int col = 0; col < bx; col++)
                        if (_cost[rowStart + col] != 0)
                        {
                            bx = col;
                            break;
                        }
                    for (int col = w - 1; col > right; col--)
                        if (_cost[rowStart + col] != 0)
                        {
                            right = col;
                            break;
                        }
                }
            }
            int bw = right - bx + 1;
            int bh = bottom - by + 1;
            // A box as large as the grid saves nothing. The field keeps its whole-grid arrays and
            // stays uncompacted.
            if ((long)bw * bh >= _cost.Length)
                return;
            int[] costBox = null;
            ushort[] smallCost = null;
            byte[] cellBox;
            // Costs are stored plus one and none exceeds _top, so 65535 is the largest value that
            // fits in a ushort. Only 16-bit boxes come from or go back to the storage; an int box
            // is always freshly allocated.
            if (_top <= ushort.MaxValue)
            {
                if (_storage == null
                    || !_storage.TakeBox(bw * bh, out smallCost, out cellBox))
                {
                    smallCost = new ushort[bw * bh];
                    cellBox = new byte[bw * bh];
                }
            }
            else
            {
                costBox = new int[bw * bh];
                cellBox = new byte[bw * bh];
            }
            for (int row = 0; row < bh; row++)
            {
                int sourceRow = (by + row) * w + bx;
                if (smallCost != null)
                    for (int col = 0; col < bw; col++)
                        smallCost[row * bw + col] = (ushort)_cost[sourceRow + col];
                else
                    Array.Copy(_cost, sourceRow, costBox, row * bw, bw);
                Array.Copy(_cell, sourceRow, cellBox, row * bw, bw);
            }
            // The whole-grid arrays go back to the storage as soon as the box copy is made; after
            // this the field holds only the box.
            _storage?.Give(_cost, _cell, _touched, _touchedCount, _open);
            _cost = costBox;
            _cost16 = smallCost;
            _cell = cellBox;
            _touched = null;
            // A default OpenList has Count 0, so IsComplete stays true and a later Expand returns
            // without work.
            _open = default;
            _bx = bx;
            _by = by;
            _bw = bw;
            _bh = bh;
            _compact = true;
        }

        private static byte[] BuildLowestBit()
        {
            // The index of the lowest set bit of every nonzero byte.
            byte[] table = new byte[256];
            for (int value = 1; value < 256; value++)
            {
                int bit = 0;
                while ((value & (1 << bit)) == 0) bit++;
                table[value] = (byte)bit;
            }
            return table;
        }

        /// <summary>Whether the cells entering the open list are still being recorded.</summary>
        private bool Tracked => _touched != null && _touchedCount >= 0;

        /// <summary>Records a cell entering the open list while <see cref="Tracked"/>;
        /// retires the record once it would outgrow an eighth of the grid.</summary>
        private void Touch(int index)
        {
            if (!Tracked)
                return;
            if (_touchedCount == _touched.Length)
            {
                // Once doubling would pass an eighth of the grid, the record is dropped and the
                // storage clears the arrays whole instead. With 10000 cells the limit is 1250: the
                // record grows from 256 to 512 to 1024, and is retired when 1024 is full.
                if (_touchedCount * 2 > _cost.Length / 8)
                {
                    _touchedCount = -1;
                    return;
                }
                Array.Resize(ref _touched, _touchedCount * 2);
            }
            _touched[_touchedCount++] = index;
        }

        /// <summary>Gives the field's arrays back to <paramref name="storage"/> for later
        /// fields to reuse: the whole-grid arrays of an uncompacted field, or the 16-bit
        /// box of a compacted one. The field is unusable afterwards.</summary>
        internal void Release(Storage storage)
        {
            if (_cell == null) return;   // already handed over
            // An int box is not handed back; the storage keeps only 16-bit boxes.
            if (!_compact)
                storage.Give(_cost, _cell, _touched, _touchedCount, _open);
            else if (_cost16 != null)
                storage.GiveBox(_cost16, _cell);
            _cost = null;
            _cost16 = null;
            _cell = null;
            _touched = null;
        }

        /// <summary>How far the eight steps reach in grid-index terms.</summary>
        private static int[] Offsets(int width) =>
            new int[]
            {
                Dy[0] * width + Dx[0], Dy[1] * width + Dx[1],
                Dy[2] * width + Dx[2], Dy[3] * width + Dx[3],
                Dy[4] * width + Dx[4], Dy[5] * width + Dx[5],
                Dy[6] * width + Dx[6], Dy[7] * width + Dx[7],
            };

        /// <summary>
        /// The unit-length vector each of those steps moves a unit along.
        /// </summary>
        private static FixVec2[] BuildDirVectors()
        {
            Fix64 side = Fix64.FromRaw(46341); // ceil(1 / sqrt(2)) in raw Q47.16
            Fix64 one = Fix64.One;
            Fix64 zero = Fix64.Zero;
            return new FixVec2[]
            {
                new FixVec2(one, zero), new FixVec2(side, side), new FixVec2(zero, one),
                new FixVec2(-side, side), new FixVec2(-one, zero), new FixVec2(-side, -side),
                new FixVec2(zero, -one), new FixVec2(side, -side),
            };
        }

        // A field built without a search: with fresh whole-grid arrays for a load,
        // or with none at all for a stale entry.
        private FlowField(NavGrid grid, int gridVersion, int goalIndex, int player,
                          int cap, bool allocate)
        {
            GoalIndex = goalIndex;
            GridVersion = gridVersion;
            Player = player;
            Cap = cap;
            _grid = grid;
            _offset = grid.FieldOffsets ?? (grid.FieldOffsets = Offsets(grid.Width));
            if (!allocate)
                return;
            _cost = new int[grid.CellCount];
            _cell = new byte[grid.CellCount];
            _open = OpenList.Create();
        }

        /// <summary>A placeholder for a field built against an older grid version.</summary>
        internal static FlowField Stale(NavGrid grid, int version)
            => new FlowField(grid, version, 0, -1, Unreachable, false);

        /// <summary>Writes the field: runs of reached and unreached cells, then each
        /// reached cell's byte and cost difference, then the open list.</summary>
        internal void Save(SnapshotWriter s)
        {
            s.Int("Goal", GoalIndex);
            s.Int("Player", Player);
            s.Int("Cap", Cap);
            s.Int("NodesExpanded", NodesExpanded);
            ByteWriter bw = new ByteWriter(4096);
            if (_waiting)
            {
                // A waiting field is written as a search holding only its goal.
                bw.VarUInt((ulong)GoalIndex);
                // An unreached run up to the goal, then a run of one for the goal. The trailing
                // run is left out when the goal is the last cell, as the loop below also does.
                bw.VarUInt(1);
                if (GoalIndex + 1 < _grid.CellCount)
                    bw.VarUInt((ulong)(_grid.CellCount - GoalIndex - 1));
                // The goal's byte and cost difference are both 0. Then comes an open list of one
                // entry: cost 0 in the high half and the goal in the low, which is just the index.
                // Load sees nothing expanded and an unfinished search, and returns the field to
                // waiting.
                bw.Byte(0);
                bw.VarInt(0);
                bw.VarUInt(1);
                bw.VarUInt((uint)GoalIndex);
                s.Blob("Cells", bw.ToArray());
                return;
            }
            int n = _grid.CellCount;
            int i = 0;
            int[] mapped = MapCosts();
            bool nonzero = false;
            // Runs alternate starting with unreached cells, so the first run is 0 when cell 0 is
            // reached. A 10-cell grid with cells 3 to 5 reached writes 3, 3, 4. No zero run is
            // written after the last cell, and Load stops once every cell is covered.
            while (i < n)
            {
                int run = 0;
                while (i < n && (mapped[i] != 0) == nonzero)
                {
                    i++;
                    run++;
                }
                bw.VarUInt((ulong)run);
                nonzero = !nonzero;
            }
            long prev = 0;
            for (int c = 0; c < n; c++)
                if (mapped[c] != 0)
                {
                    // The byte is read through the box when compacted; MapCosts has already given
                    // full-grid costs.
                    bw.Byte(_cell[_compact ? Local(c) : c]);
                    bw.VarInt(mapped[c] - 1 - prev);   // zigzag - differences can be negative
                    prev = mapped[c] - 1;
                }
            _open.Save(bw);
            s.Blob("Cells", bw.ToArray());
        }

        internal static FlowField Load(SnapshotReader r, NavGrid grid, Storage storage)
        {
            int goal = r.Int(0, grid.CellCount - 1);
            int player = r.Int(-1, 255);
            int cap = r.Int(0, Unreachable);
            // The snapshot holds no grid version, so the field takes the version of the grid it is
            // loaded into.
            FlowField ff = new FlowField(grid, grid.Version, goal, player, cap, true)
            {
                NodesExpanded = r.Int(0, Unreachable),
                _storage = storage,
            };
            ByteReader cells = new ByteReader(r.Blob());
            int total = ff._cost.Length;
            int cell = 0;
            bool nonzero = false;
            while (cell < total)
            {
                ulong run = cells.VarUInt();
                // A run longer than the cells left is rejected before anything is written past the
                // end.
                if (run > (ulong)(total - cell))
                    throw new System.FormatException("Snapshot flow field: run past the end");
                for (ulong k = 0; k < run; k++)
                    ff._cost[cell++] = nonzero ? 1 : 0;
                nonzero = !nonzero;
            }

            long prev = 0;
            for (int c = 0; c < total; c++)
            {
                if (ff._cost[c] == 0)
                    continue;
                byte stored = cells.Byte();
                int d = (stored & 0x0F) - 1;
                // Only the low four bits (direction plus one, 0 to 8) and SettledBit may be set.
                if (d < -1 || d > 7 || (stored & 0xE0) != 0)
                    throw new System.FormatException("Snapshot flow field: bad direction");
                ff._cell[c] = stored;
                prev += cells.VarInt();
                // The running cost must stay between 0 and int.MaxValue - 1 so that plus one still
                // fits.
                if (prev < 0 || prev >= Unreachable)
                    throw new System.FormatException("Snapshot flow field: bad cost");
                ff._cost[c] = (int)prev + 1;
                // _lo, _hi and _top are rebuilt from settled cells only, as Expand would have left
                // them.
                if ((stored & SettledBit) != 0)
                {
                    if (c < ff._lo) ff._lo = c;
                    ff._hi = c;
                    ff._top = System.Math.Max(ff._top, ff._cost[c]);
                }
            }

            ff._open = OpenList.Load(cells);
            // Costs were checked by Push's ordering; indices are checked here before Expand uses
            // them to index the arrays.
            ff._open.ForEach((pendingCost, pendingIndex) =>
            {
                if ((uint)pendingIndex >= (uint)total)
                    throw new System.FormatException("Snapshot flow field: open list cell out of range");
            });
            if (!cells.AtEnd)
                throw new System.FormatException("Snapshot flow field: data left over");
            // A finished search is compacted like one that ran out of work in Expand. One with
            // nothing expanded returns to waiting and drops the fresh arrays.
            if (ff.IsComplete)
                ff.Compact();
            else if (ff.NodesExpanded == 0)
            {
                ff._cost = null;
                ff._cell = null;
                ff._open = default;
                ff._waiting = true;
            }
            return ff;
        }

        private int[] MapCosts()
        {
            if (!_compact)
                return _cost;
            int[] full = new int[_grid.CellCount];
            for (int row = 0; row < _bh; row++)
                for (int col = 0; col < _bw; col++)
                    full[(_by + row) * _grid.Width + _bx + col] =
                        BoxCost(row * _bw + col);
            return full;
        }

        /// <summary>
        /// The eight steps, counterclockwise from east; odd indices are the diagonals.
        /// </summary>
        private static readonly int[] Dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
        private static readonly int[] Dy = { 0, 1, 1, 1, 0, -1, -1, -1 };
        private static readonly FixVec2[] DirVectors = BuildDirVectors();
        private static readonly byte[] LowestBit = BuildLowestBit();

        /// <summary>
        /// The arrays a cache's fields give back, kept so the fields it builds next can
        /// draw from them instead of allocating: a few whole-grid sets and a number of
        /// compact boxes.
        /// </summary>
        internal sealed class Storage
        {
            private sealed class Set
            {
                public int[] Cost;
                public byte[] Cell;
                public int[] Touched;
                public OpenList Open;
            }

            private const int Keep = 4;

            private const int KeepBoxes = 32;

            private readonly Stack<Set> _sets = new Stack<Set>();
            private readonly Stack<Set> _free = new Stack<Set>();
            private readonly List<ushort[]> _boxCost = new List<ushort[]>();
            private readonly List<byte[]> _boxCell = new List<byte[]>();

            /// <summary>What the kept arrays take up.</summary>
            public long Bytes
            {
                get
                {
                    long bytes = 0;
                    // Five bytes per cell, four for the cost and one for the cell byte; a box
                    // takes two plus one.
                    foreach (Set s in _sets)
                        bytes += s.Cost.Length * 5L + (s.Touched?.Length ?? 0) * 4L
                               + s.Open.Bytes;
                    foreach (ushort[] costs in _boxCost)
                        bytes += costs.Length * 3L;
                    return bytes;
                }
            }

            /// <summary>Hands out the smallest kept box whose size is at least
            /// <paramref name="cells"/> and at most twice that.</summary>
            public bool TakeBox(int cells, out ushort[] cost, out byte[] cell)
            {
                int best = -1;
                for (int i = 0; i < _boxCost.Count; i++)
                {
                    int have = _boxCost[i].Length;
                    // The upper limit of twice the request keeps a small box from holding a much
                    // larger array. Compact writes every slot it later reads, so a reused box
                    // needs no clearing.
                    if (have >= cells && have <= 2L * cells
                        && (best < 0 || have < _boxCost[best].Length))
                        best = i;
                }
                if (best < 0)
                {
                    cost = null;
                    cell = null;
                    return false;
                }
                cost = _boxCost[best];
                cell = _boxCell[best];
                // The chosen slot is filled with the last entry and the last entry is removed.
                // Removal is constant time, and box order is not kept.
                int last = _boxCost.Count - 1;
                _boxCost[best] = _boxCost[last];
                _boxCell[best] = _boxCell[last];
                _boxCost.RemoveAt(last);
                _boxCell.RemoveAt(last);
                return true;
            }

            public void GiveBox(ushort[] cost, byte[] cell)
            {
                // Empty boxes, left by a search that reached nothing, are not kept.
                if (_boxCost.Count >= KeepBoxes || cost.Length == 0)
                    return;
                _boxCost.Add(cost);
                _boxCell.Add(cell);
            }

            public bool Take(int cells, out int[] cost, out byte[] cell, out int[] touched, out OpenList open)
            {
                cost = null;
                cell = null;
                touched = null;
                open = default;
                // Only the top set is checked. A set of another size there refuses the take even
                // when a set below would fit.
                if (_sets.Count == 0 || _sets.Peek().Cost.Length != cells)
                    return false;
                Set s = _sets.Pop();
                cost = s.Cost;
                cell = s.Cell;
                // A set handed back without a record still yields a fresh 256-entry one, because
                // Touch records nothing while _touched is null.
                touched = s.Touched ?? new int[256];
                open = s.Open;
                s.Cost = null;
                s.Cell = null;
                s.Touched = null;
                s.Open = default;
                _free.Push(s);
                return true;
            }

            public void Give(int[] cost, byte[] cell, int[] touched, int touchedCount,
                             OpenList open)
            {
                if (_sets.Count >= Keep)
                    return;
                // Only cells recorded by Touch ever get a nonzero cost or cell byte, so zeroing
                // those restores clean arrays.
                if (touched != null && touchedCount >= 0)
                    for (int i = 0; i < touchedCount; i++)
                    {
                        cost[touched[i]] = 0;
                        cell[touched[i]] = 0;
                    }
                else
                {
                    // No record (or a retired one): clear both arrays whole.
                    Array.Clear(cost, 0, cost.Length);
                    Array.Clear(cell, 0, cell.Length);
                }
                open.Clear();
                // Set objects emptied by Take are reused, so a hand-back does not allocate a new
                // one.
                Set set = _free.Count > 0 ? _free.Pop() : new Set();
                set.Cost = cost;
                set.Cell = cell;
                set.Touched = touched;
                set.Open = open;
                _sets.Push(set);
            }
        }

        /// <summary>
        /// The open list: a ring of buckets, one per cost, covering the lowest pending
        /// cost and the fifteen above it. Every step costs at most 14, so a push always
        /// lands inside the ring. A bucket is sorted before its first pop, so equal costs
        /// come out lowest index first.
        /// </summary>
        internal struct OpenList
        {
            /// <summary>
            /// OpenList is a struct: a copy shares the bucket arrays but has its own count and
            /// position. Changes must go through the field that holds it, or the counters fall out
            /// of step.
            /// </summary>
            private const int Ring = 16;

            private int[][] _bucket;
            private int[] _size;
            private int _cost;
            private int _next;
            private bool _sorted;
            private int _count;

            public static OpenList Create()
            {
                OpenList list = new OpenList
                {
                    _bucket = new int[Ring][],
                    _size = new int[Ring],
                };
                for (int i = 0; i < Ring; i++)
                    list._bucket[i] = new int[64];
                return list;
            }

            public int Count => _count;

            public long Bytes
            {
                get
                {
                    long bytes = 0;
                    if (_bucket != null)
                        foreach (int[] bucket in _bucket)
                            bytes += bucket.Length * 4L;
                    return bytes;
                }
            }

            public void Clear()
            {
                Array.Clear(_size, 0, Ring);
                _count = 0;
                _next = 0;
                _sorted = false;
            }

            public void Push(int cost, int index)
            {
                // An empty list restarts its ring at whatever cost comes next, clearing the
                // leftover sizes and position of the last bucket.
                if (_count == 0)
                {
                    Array.Clear(_size, 0, Ring);
                    _cost = cost;
                    _next = 0;
                    _sorted = false;
                }
                else if (cost < _cost || cost >= _cost + Ring || (cost == _cost && _sorted))
                    throw new InvalidOperationException("Flow field open list: cost out of order");
                int slot = cost & (Ring - 1);
                int size = _size[slot];
                if (size == _bucket[slot].Length)
                    Array.Resize(ref _bucket[slot], size * 2);
                _bucket[slot][size] = index;
                _size[slot] = size + 1;
                _count++;
            }

            public void Pop(out int cost, out int index)
            {
                int slot = _cost & (Ring - 1);
                // Exhausted buckets are emptied and the base moves up one cost at a time. Callers
                // must check Count first, because on an empty list this loop does not end.
                while (_next == _size[slot])
                {
                    _size[slot] = 0;
                    _next = 0;
                    _sorted = false;
                    _cost++;
                    slot = _cost & (Ring - 1);
                }
                if (!_sorted)
                {
                    // Sorting a bucket before its first pop makes the pop order depend only on
                    // cost and index, not on push order.
                    Array.Sort(_bucket[slot], 0, _size[slot]);
                    _sorted = true;
                }
                cost = _cost;
                index = _bucket[slot][_next++];
                _count--;
            }

            /// <summary>Visits every pending node in cost order, lowest index first.</summary>
            internal void ForEach(Action<int, int> visit)
            {
                if (_count == 0)
                    return;
                for (int offset = 0; offset < Ring; offset++)
                {
                    int cost = _cost + offset;
                    int slot = cost & (Ring - 1);
                    // In the base bucket, entries before _next have already been popped. The rest
                    // are copied before sorting so the live bucket and _next are left as they are.
                    int from = offset == 0 ? _next : 0;
                    if (from < _size[slot])
                    {
                        int[] pending = new int[_size[slot] - from];
                        Array.Copy(_bucket[slot], from, pending, 0, pending.Length);
                        Array.Sort(pending);
                        foreach (int index in pending)
                            visit(cost, index);
                    }
                }
            }

            internal void Save(ByteWriter w)
            {
                w.VarUInt((ulong)_count);
                ForEach((cost, index) =>
                    w.VarUInt((ulong)(uint)cost << 32 | (uint)index));
            }

            internal static OpenList Load(ByteReader r)
            {
                ulong count = r.VarUInt();
                if (count > 0x3FFFFFFF)
                    throw new FormatException("Snapshot flow field: bad open list size");
                // Grown entry by entry, so the list never outruns the data actually read.
                List<long> entries = new List<long>();
                for (ulong i = 0; i < count; i++)
                {
                    long entry = (long)r.VarUInt();
                    // A negative value means a cost of 2^31 or more.
                    if (entry < 0)
                        throw new FormatException("Snapshot flow field: bad open list entry");
                    entries.Add(entry);
                }
                // Pushing in sorted order satisfies Push's ordering check. A list spanning more
                // than the ring becomes a format error.
                entries.Sort();
                OpenList list = Create();
                try
                {
                    foreach (long entry in entries)
                        list.Push((int)(entry >> 32), (int)(uint)entry);
                }
                catch (InvalidOperationException)
                {
                    throw new FormatException("Snapshot flow field: bad open list");
                }
                return list;
            }
        }
    }

}
