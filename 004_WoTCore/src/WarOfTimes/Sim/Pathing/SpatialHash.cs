using WarOfTimes.Math;

namespace WarOfTimes.Sim.Pathing {
    /// <summary>
    /// Per-tick unit lookup by grid cell: unit indices bucketed by the nav cell of their
    /// position. Rebuild once per simulated tick so every phase sees a consistent picture.
    /// </summary>
    public sealed class SpatialHash {
        private readonly NavGrid _grid;
        // Counting sort over cells: _stamp marks which build a cell's bucket belongs to, so
        // untouched cells read as empty without clearing them each tick.
        private readonly int[] _stamp, _start, _count;
        private int[] _items = new int[0];
        private int[] _cellOfUnit = new int[0];
        // Cells this build actually wrote, so the offset pass visits only those.
        private int[] _touched = new int[0];
        private int _build;

        public SpatialHash(NavGrid grid) {
            _grid = grid;
            _stamp = new int[grid.CellCount];
            _start = new int[grid.CellCount];
            _count = new int[grid.CellCount];
        }

        /// <summary>
        /// Buckets every unit by the cell of its position. Reuses buffers across builds.
        /// </summary>
        public void Build(FixVec2[] positions, int count) => Build(positions, count, null);

        /// <summary>
        /// Buckets a unit unless <paramref name="skip"/> (indexed by unit) says to leave it out.
        /// </summary>
        public void Build(FixVec2[] positions, int count, bool[] skip) {
            if (_items.Length < count) {
                _items = new int[count];
                _cellOfUnit = new int[count];
                _touched = new int[count];
            }
            if (_build == int.MaxValue) { System.Array.Clear(_stamp, 0, _stamp.Length); _build = 0; } // wraparound guard
            _build++;

            int touched = 0;
            for (int i = 0; i < count; i++) {
                int cell = _grid.CellIndexOf(positions[i]);
                _cellOfUnit[i] = cell;
                if (skip != null && skip[i]) continue;
                if (_stamp[cell] != _build) {
                    _stamp[cell] = _build;
                    _count[cell] = 0;
                    _touched[touched++] = cell;
                }
                _count[cell]++;
            }
            int offset = 0;
            for (int t = 0; t < touched; t++) {
                int cell = _touched[t];
                _start[cell] = offset;
                offset += _count[cell];
                _count[cell] = 0; // reused as a fill cursor below
            }
            for (int i = 0; i < count; i++) {
                if (skip != null && skip[i]) continue;
                int cell = _cellOfUnit[i];
                _items[_start[cell] + _count[cell]++] = i;
            }
        }

        public int CellOfUnit(int unit) => _cellOfUnit[unit];

        /// <summary>Bucket range [start, end) into <see cref="Items"/> for a cell index.</summary>
        public void Bucket(int cellIndex, out int start, out int end) {
            if (_stamp[cellIndex] != _build) { start = end = 0; return; }
            start = _start[cellIndex];
            end = start + _count[cellIndex];
        }

        public int[] Items => _items;
    }
}
