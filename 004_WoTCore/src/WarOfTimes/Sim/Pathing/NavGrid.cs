using System;
using WarOfTimes.Math;

namespace WarOfTimes.Sim.Pathing {
    /// <summary>
    /// Grid navigation over map tiles, in world units. Coordinates are integers; only
    /// world-space values are fixed point.
    /// </summary>
    public sealed class NavGrid {
        /// <summary>Bumped when walls change at runtime; path caches may compare it later.</summary>
        public int Version { get; private set; }
        // Per-cell walkability per player, for map gates: 0 open, else (owner + 1). All zero on
        // maps without gates, so the per-step cost is one comparison.
        private readonly byte[] _gate;
        /// <summary>How many cells carry a gate.</summary>
        public int GateCount { get; private set; }
        private static readonly int[] Dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
        private static readonly int[] Dy = { 0, 1, 1, 1, 0, -1, -1, -1 };

        public readonly int Width, Height;
        /// <summary>World units per cell.</summary>
        public readonly Fix64 CellSize;

        private readonly bool[] _blocked;
        // The 8 open neighbours of each cell as a bitmask, maintained as walls are edited.
        private readonly byte[] _steps;
        // How many gates stand adjacent to each cell, so an expansion that no gate can touch
        // (the overwhelmingly common case) skips the per-player walkability evaluation.
        private readonly byte[] _gatesNear;
        internal int[] FieldOffsets;

        public NavGrid(int width, int height, Fix64 cellSize) {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            Width = width; Height = height; CellSize = cellSize;
            _blocked = new bool[width * height];
            _gate = new byte[width * height];
            _steps = new byte[width * height];
            _gatesNear = new byte[width * height];
            RefreshAllSteps();
        }

        /// <summary>Every cell blocked: used as a base then carved open.</summary>
        public static NavGrid AllBlocked(int width, int height, Fix64 cellSize) {
            var cells = new bool[width * height];
            for (int i = 0; i < cells.Length; i++) cells[i] = true;
            return new NavGrid(width, height, cellSize, cells);
        }

        public NavGrid(int width, int height, Fix64 cellSize, bool[] blocked) {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (blocked == null || blocked.Length != width * height) throw new ArgumentException("One blocked flag per cell", nameof(blocked));
            Width = width; Height = height; CellSize = cellSize;
            _blocked = blocked;
            _gate = new byte[width * height];
            _steps = new byte[width * height];
            _gatesNear = new byte[width * height];
            RefreshAllSteps();
        }

        public int CellCount => Width * Height;
        public Fix64 WorldWidth => CellSize * Width;
        public Fix64 WorldHeight => CellSize * Height;

        public int Index(int x, int y) => y * Width + x;
        public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;
        public bool IsBlocked(int x, int y) => !InBounds(x, y) || _blocked[y * Width + x];
        // A cell's blocked flag by flat index, without the bounds check.
        public bool IsBlocked(int index) => _blocked[index];

        public void SetBlocked(int x, int y, bool blocked) {
            int index = Index(x, y);
            if (_blocked[index] == blocked) return;
            _blocked[index] = blocked;
            RefreshStepsAround(x, y);
            // Opening a cell only lets paths through it; callers replan when they care.
            if (blocked) Version++;
        }

        /// <summary>Call after carving obstacles in bulk so path caches can refresh.</summary>
        public void MarkChanged() => Version++;

        public bool IsBlockedFor(int x, int y, int player) {
            if (!InBounds(x, y)) return true;
            int index = y * Width + x;
            return _blocked[index] || (GateCount > 0 && _gate[index] != 0
                                       && _gate[index] != player + 1);
        }

        public bool IsBlockedFor(int index, int player) =>
            _blocked[index] || (GateCount > 0 && _gate[index] != 0 && _gate[index] != player + 1);

        /// <summary>Owner id of a gate cell, or negative when the cell is open to all.</summary>
        public int GateOwnerAt(int index) => _gate[index] - 1;

        /// <summary>Opens a cell to one player only. Owner -1 opens it to everyone again, so a
        /// gate can change hands or dissolve without touching anything else.</summary>
        public void SetGate(int x, int y, int owner) {
            int index = Index(x, y);
            byte value = (byte)(owner + 1);
            if (_gate[index] == value) return;
            if (_gate[index] == 0) GateCount++;
            if (value == 0) GateCount--;
            // A gate changes what its neighbours can step onto, so update the gate count of
            // the whole ring rather than this cell alone.
            int delta = (_gate[index] == 0 ? 1 : 0) - (value == 0 ? 1 : 0);
            _gate[index] = value;
            for (int gy = System.Math.Max(0, y - 1); gy <= System.Math.Min(Height - 1, y + 1); gy++)
                for (int gx = System.Math.Max(0, x - 1); gx <= System.Math.Min(Width - 1, x + 1); gx++)
                    _gatesNear[gy * Width + gx] = (byte)(_gatesNear[gy * Width + gx] + delta);
            Version++;
        }

        public int OpenSteps(int index, int player) {
            if (GateCount == 0 || _gatesNear[index] == 0) return _steps[index];
            return ComputeSteps(index % Width, index / Width, player);
        }

        private int ComputeSteps(int x, int y, int player) {
            int steps = 0;
            for (int d = 0; d < 8; d++)
                if (!IsBlockedFor(x + Dx[d], y + Dy[d], player)) steps |= 1 << d;
            // A diagonal step counts only when both cardinal steps beside it are open too.
            int balanced = steps & 0b01010101;
            for (int d = 1; d < 8; d += 2)
                if ((steps & (1 << d)) != 0
                    && (steps & (1 << (d - 1))) != 0 && (steps & (1 << ((d + 1) & 7))) != 0)
                    balanced |= 1 << d;
            return balanced;
        }

        private int ComputeStepsIgnoringGates(int x, int y) {
            int steps = 0;
            for (int d = 0; d < 8; d++)
                if (!IsBlocked(x + Dx[d], y + Dy[d])) steps |= 1 << d;
            int balanced = steps & 0b01010101;
            for (int d = 1; d < 8; d += 2)
                if ((steps & (1 << d)) != 0
                    && (steps & (1 << (d - 1))) != 0 && (steps & (1 << ((d + 1) & 7))) != 0)
                    balanced |= 1 << d;
            return balanced;
        }

        // Step masks read the blocked flags of the 8 neighbours, so editing one cell refreshes
        // the 3x3 block around it: every cell whose mask could have changed.
        private void RefreshStepsAround(int x, int y) {
            for (int gy = System.Math.Max(0, y - 1); gy <= System.Math.Min(Height - 1, y + 1); gy++)
                for (int gx = System.Math.Max(0, x - 1); gx <= System.Math.Min(Width - 1, x + 1); gx++)
                    _steps[gy * Width + gx] = (byte)ComputeStepsIgnoringGates(gx, gy);
        }

        private void RefreshAllSteps() {
            Array.Clear(_gatesNear, 0, _gatesNear.Length);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++) {
                    _steps[y * Width + x] = (byte)ComputeStepsIgnoringGates(x, y);
                    // A cell that starts out a gate must mark its ring too, or expansions next
                    // to it would skip the per-player evaluation and step through the wall.
                    if (_gate[y * Width + x] != 0)
                        for (int gy = System.Math.Max(0, y - 1); gy <= System.Math.Min(Height - 1, y + 1); gy++)
                            for (int gx = System.Math.Max(0, x - 1); gx <= System.Math.Min(Width - 1, x + 1); gx++)
                                _gatesNear[gy * Width + gx]++;
                }
        }

        /// <summary>Carve or seal a rectangle of cells, clipped to the grid.</summary>
        public void SetRect(int x0, int y0, int w, int h, bool blocked) {
            for (int y = System.Math.Max(0, y0); y < System.Math.Min(Height, y0 + h); y++)
                for (int x = System.Math.Max(0, x0); x < System.Math.Min(Width, x0 + w); x++)
                    SetBlocked(x, y, blocked);
        }

        public void CellOf(FixVec2 pos, out int x, out int y) {
            x = (int)(pos.X.Raw / CellSize.Raw);
            y = (int)(pos.Z.Raw / CellSize.Raw);
            if (pos.X.Raw < 0) x = 0; // clamp to the grid
            if (pos.Z.Raw < 0) y = 0;
            if (x >= Width) x = Width - 1;
            if (y >= Height) y = Height - 1;
        }

        public int CellIndexOf(FixVec2 pos) {
            CellOf(pos, out int x, out int y);
            return y * Width + x;
        }

        public FixVec2 CellCenter(int x, int y) =>
            new FixVec2(CellSize * x + CellSize / 2, CellSize * y + CellSize / 2);

        public FixVec2 CellCenter(int index) => CellCenter(index % Width, index / Width);

        internal void Save(SnapshotWriter s)
        {
            s.Int("Width", Width); s.Int("Height", Height);
            s.Int("Version", Version); s.Int("GateCount", GateCount);
            s.Bools("Blocked", _blocked, _blocked.Length);
            s.Bytes("Gate", _gate, _gate.Length);
        }

        internal void Load(SnapshotReader r)
        {
            if (r.Int(0, int.MaxValue) != Width || r.Int(0, int.MaxValue) != Height)
                throw new FormatException("Snapshot nav grid size differs from the map");
            Version = r.Int(int.MinValue, int.MaxValue);
            GateCount = r.Int(0, CellCount);
            r.Bools(_blocked, _blocked.Length);
            r.Bytes(_gate, _gate.Length);
            // Opens and gates were assigned directly; rebuild the derived masks in one pass.
            RefreshAllSteps();
        }
    }
}
