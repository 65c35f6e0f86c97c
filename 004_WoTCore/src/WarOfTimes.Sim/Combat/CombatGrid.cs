using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Sim.Combat
{
    /// <summary>
    /// Spatial index for combat and work assignment: 4×4 tile buckets stored
    /// compressed (§7.1). It is rebuilt at the start of each combat turn, so target
    /// search costs O(units) plus the bucket neighbourhood instead of
    /// O(attackers × all units).
    ///
    /// Determinism: bucket arrays are filled in unit id order, independent of
    /// hash order; the build episode's stamp avoids clearing the arrays each
    /// turn. <see cref="Work"/> counts candidate examinations for the performance
    /// budget of §7.7.
    /// </summary>
    public sealed class CombatGrid
    {
        public static readonly Fix64 BucketSize = Fix64.FromInt(8);   // world units per bucket
        const int TilesPerBucket = 4;                  // 4x4-tile buckets

        readonly int _w, _h;
        readonly int[] _stamp;     // build episode that last touched the bucket
        readonly int[] _start;     // compressed start per bucket
        readonly int[] _size;      // count per bucket
        int[] _items = System.Array.Empty<int>();   // unit ids concatenated by bucket
        readonly List<int>[] _buildingBuckets;      // buildings per bucket (negligible count, lists are fine)
        int[] _bucketOf = System.Array.Empty<int>();  // bucket index per unit, -1 if inactive
        int[] _touched = System.Array.Empty<int>();   // non empty buckets in this build
        int _build = 0;
        int _buildingVersion = -1;
        public long Work;          // cells visited since the last Build()

        public CombatGrid(int tilesWide, int tilesHigh)
        {
            // Round up so a partial bucket at the map edge still exists: 130 tiles give (130 + 3)
            // / 4 = 33 buckets.
            _w = (tilesWide + TilesPerBucket - 1) / TilesPerBucket;
            _h = (tilesHigh + TilesPerBucket - 1) / TilesPerBucket;
            _stamp = new int[_w * _h];
            _start = new int[_w * _h];
            _size = new int[_w * _h];
            _buildingBuckets = new List<int>[_w * _h];
        }

        int BucketOf(FixVec2 p)
        {
            int bx = (p.X / BucketSize).FloorToInt();
            int bz = (p.Z / BucketSize).FloorToInt();
            // Positions off the map fold into the edge buckets instead of indexing out of range.
            if (bx < 0) bx = 0; else if (bx >= _w) bx = _w - 1;
            if (bz < 0) bz = 0; else if (bz >= _h) bz = _h - 1;
            return bz * _w + bx;
        }

        /// <summary>Rebuild from all live units of the given pool (dead slots keep bucket -1),
        /// deterministically and without clearing the whole bucket table.</summary>
        public void Build(UnitWorld units)
        {
            // size the scratch arrays to the pool: BucketOf indexes by unit id
            int n = units.Count;
            // Sized to the position array's length rather than to n, since the arrays are indexed
            // by unit id.
            if (_items.Length < n) { _items = new int[units.Position.Length]; _bucketOf = new int[units.Position.Length]; _touched = new int[units.Position.Length]; }
            // if the stamp counter would wrap, reset the stamps so generations stay unique
            if (_build == int.MaxValue) { System.Array.Clear(_stamp, 0, _stamp.Length); _build = 0; }
            _build++;
            int nTouched = 0;
            for (int i = 0; i < n; i++)
            {
                if (!units.IsActive(i)) { _bucketOf[i] = -1; continue; }
                int b = BucketOf(units.Position[i]);
                _bucketOf[i] = b;
                // This is the first unit in this bucket this build: stamp the bucket, reset its
                // count and record it. Buckets not touched keep stale start and size values, which
                // readers skip by checking the stamp.
                if (_stamp[b] != _build) { _stamp[b] = _build; _size[b] = 0; _touched[nTouched++] = b; }
                _size[b]++;
            }
            int total = 0;
            // Prefix sums over the touched buckets give each one a contiguous slice of _items;
            // sizes 3 and 2 give starts 0 and 3. _size is zeroed so the next pass can use it as a
            // fill cursor.
            for (int k = 0; k < nTouched; k++) { int b = _touched[k]; _start[b] = total; total += _size[b]; _size[b] = 0; }
            // Filling in ascending id order leaves each bucket's ids sorted.
            for (int i = 0; i < n; i++)
            {
                int b = _bucketOf[i];
                if (b < 0) continue;
                _items[_start[b] + _size[b]] = i;
                _size[b]++;
            }
            Work = 0;
        }

        /// <summary>Build the building buckets (a building spans several buckets), rebuilt
        /// only when the roster changed; buildings are added by id for determinism.</summary>
        public void BuildBuildings(BuildingWorld buildings)
        {
            if (_buildingVersion == buildings.Version) return;
            _buildingVersion = buildings.Version;
            // Lists are cleared rather than dropped, so their storage is reused.
            foreach (var list in _buildingBuckets) list?.Clear();
            for (int id = 0; id < buildings.Count; id++)
            {
                var b = buildings[id];
                if (!b.Alive) continue;
                // Tile span to bucket span: a building at X 6 with size 3 covers tiles 6 to 8,
                // which are buckets 1 and 2.
                int bx0 = b.X / TilesPerBucket, bx1 = (b.X + b.Size - 1) / TilesPerBucket;
                int bz0 = b.Y / TilesPerBucket, bz1 = (b.Y + b.Size - 1) / TilesPerBucket;
                for (int bz = bz0; bz <= bz1 && bz < _h; bz++)
                    for (int bx = bx0; bx <= bx1 && bx < _w; bx++)
                    {
                        int idx = bz * _w + bx;
                        (_buildingBuckets[idx] ??= new List<int>()).Add(id);
                    }
            }
        }

        /// <summary>Force a rebuild next time (after capture changes ownership).</summary>
        public void InvalidateBuildings() => _buildingVersion = -1;

        void Range(FixVec2 centre, Fix64 radius, out int x0, out int y0, out int x1, out int y1)
        {
            // Centre X 20 with radius 5 gives buckets 15 / 8 = 1 through 25 / 8 = 3. A range lying
            // wholly off the grid clamps to an empty loop.
            x0 = ((centre.X - radius) / BucketSize).FloorToInt();
            x1 = ((centre.X + radius) / BucketSize).FloorToInt();
            y0 = ((centre.Z - radius) / BucketSize).FloorToInt();
            y1 = ((centre.Z + radius) / BucketSize).FloorToInt();
            if (x0 < 0) x0 = 0; if (y0 < 0) y0 = 0;
            if (x1 >= _w) x1 = _w - 1; if (y1 >= _h) y1 = _h - 1;
        }

        /// <summary>List unit ids in the buckets covering the radius (by pool index), appended in
        /// bucket then item order: deterministic for a given input order.</summary>
        public void UnitsNear(FixVec2 centre, Fix64 radius, List<int> into)
        {
            into.Clear();
            Range(centre, radius, out int x0, out int y0, out int x1, out int y1);
            for (int bz = y0; bz <= y1; bz++)
                for (int bx = x0; bx <= x1; bx++)
                {
                    int idx = bz * _w + bx;
                    // A stamp from an older build means the bucket is empty now. It still counts
                    // as one cell of Work.
                    if (_stamp[idx] != _build) { Work++; continue; }
                    for (int k = _start[idx], end = k + _size[idx]; k < end; k++)
                        into.Add(_items[k]);
                    Work += 1 + _size[idx];
                }
        }

        public void BuildingsNear(FixVec2 centre, Fix64 radius, List<int> into)
        {
            into.Clear();
            Range(centre, radius, out int x0, out int y0, out int x1, out int y1);
            for (int bz = y0; bz <= y1; bz++)
                for (int bx = x0; bx <= x1; bx++)
                {
                    var list = _buildingBuckets[bz * _w + bx];
                    Work++;
                    if (list == null) continue;
                    // A building spanning several buckets is listed in each of them; Contains
                    // keeps a single copy.
                    foreach (int id in list) if (!into.Contains(id)) into.Add(id);
                    Work += list.Count;
                }
            // Sorting by id makes the result independent of bucket scan order.
            into.Sort();
        }
    }
}
