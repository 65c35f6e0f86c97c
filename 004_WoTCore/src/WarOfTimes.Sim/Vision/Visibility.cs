using System;
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Sim.Vision;

/// <summary>
/// Source-based line of sight with height occlusion.
///
/// Every unit that projects vision holds a cached set of the tiles it can see, and that
/// cache is only recomputed when the unit changes tile or the terrain near it changes.
/// Recomputation casts a Bresenham ray from the eye to every point on the ring at the
/// sight radius. A target is seen unless an earlier occluder on the same ray rises at a
/// steeper slope from the eye.
///
/// Trees and mines add height on top of the ground they stand on, and only ground or
/// occupants that stand above the observer's own target height block sight.
/// </summary>
public sealed class Visibility
{
    /// <summary>Largest base radius an observer can have. Fixed for the precomputed
    /// tables, so there is no allocation as the set grows.</summary>
    public const int MaxRadius = 48;

    // Default eye height above the ground.
    private static readonly long EyeHeightUnit = Fix64.FromInt(2).Raw;
    // Height above the ground at which a target is seen.
    private static readonly long TargetHeight = Fix64.One.Raw;
    private static readonly long TreeHeight = Fix64.FromInt(6).Raw;
    private static readonly long WaterSurface = GameMap.WaterLevel.Raw;

    /// <summary>Height a mine adds on top of the ground it stands on.</summary>
    private static readonly long MineHeight = Fix64.FromInt(2).Raw;

    // Standing above HighGroundStart extends how far an observer can see, by one radius
    // point for every HighGroundPerTile it stands higher, at most MaxHighGroundBonus.
    private static readonly long HighGroundStart = Fix64.FromInt(6).Raw;
    private static readonly long HighGroundPerTile = Fix64.FromInt(2).Raw;
    private const int MaxHighGroundBonus = 4;

    /// <summary>
    /// One per AddSource. Tile is where Seen was cast from, PendingTile where the next cast goes,
    /// and Stale forces a recast without a move.
    /// </summary>
    private sealed class Source
    {
        public byte Player;
        public int Tile;
        public int PendingTile;
        public int Radius;
        public long EyeHeight;
        public bool Active;
        public bool Stale;
        public bool Floating;
        public readonly List<int> Seen = new();
    }

    private readonly GameMap _map;
    private readonly int _w;
    private readonly int _h;

    public readonly FogMode Mode;
    public readonly int Players;

    /// <summary>
    /// Ground height of every tile, held as one contiguous array so the cast does not
    /// chase into Fix64 structs.
    /// </summary>
    private readonly long[] _ground;
    /// <summary>Height an occupant adds on top of the ground, 0 when there is none.</summary>
    private readonly long[] _occluder;

    /// <summary>For each player, in how many of that player's sources each tile is currently
    /// in sight. A tile is visible while the count is positive.</summary>
    private readonly ushort[][] _seenBy;
    /// <summary>For each player, whether each tile has ever been seen.</summary>
    private readonly bool[][] _explored;

    /// <summary>Stamp based dedupe while recomputing, indexed by tile. A source may only
    /// claim a tile once per recomputation.</summary>
    private readonly int[] _stamp;
    /// <summary>
    /// Starts at 0 like a fresh _stamp, and the first cast uses 1, so no tile looks claimed.
    /// </summary>
    private int _stampValue;

    /// <summary>Every source ever added, indexed by id, and the queue of sources waiting to
    /// be recomputed. Anything still waiting when the budget runs out is simply carried
    /// forward.</summary>
    private readonly List<Source> _sources = new();
    private readonly List<int> _pending = new();
    /// <summary>
    /// May be shorter than _sources. An id past its end counts as not queued.
    /// </summary>
    private readonly List<bool> _isPending = new();

    // Precomputed ray fans: tile offsets rather than per call coordinates. The cast only
    // reads them, so one set serves every query at that radius.
    private readonly RayPaths[] _rayPaths = new RayPaths[MaxRadius + 5];

    private sealed class RayPaths
    {
        // Encounter order, every entry a target offset. Ray k covers [Ends[k-1], Ends[k]),
        // so ray 0 begins at the start.
        public int[] TileOffsets;
        /// <summary>
        /// One end per perimeter point, in Perimeter order.
        /// </summary>
        public int[] Ends;
    }

    public Visibility(GameMap map, int players, FogMode mode)
    {
        _map = map;
        _w = map.Width;
        _h = map.Height;
        Mode = mode;
        Players = players;
        _ground = new long[_w * _h];
        _occluder = new long[_w * _h];
        for (int y = 0; y < _h; y++)
            for (int x = 0; x < _w; x++)
            {
                int t = map.Index(x, y);
                RefreshGround(t);
                RefreshOccluder(t);
            }
        _seenBy = new ushort[players][];
        _explored = new bool[players][];
        for (int p = 0; p < players; p++)
        {
            _seenBy[p] = new ushort[_w * _h];
            _explored[p] = new bool[_w * _h];
            // Any mode other than the default starts every tile explored for every player;
            // visibility counts still start at zero.
            if (mode != default(FogMode))
                for (int i = 0; i < _w * _h; i++)
                    _explored[p][i] = true;
        }
        _stamp = new int[_w * _h];
    }

    // ---- snapshots ----------------------------------------------------

    internal void Save(SnapshotWriter s)
    {
        // Load reads these fields in exactly this order. Per-player counts are not written; Load
        // rebuilds them from Seen.
        s.Int("Mode", (byte)Mode);
        s.Int("Players", Players);
        s.Int("WorkDone", WorkDone);
        for (int p = 0; p < Players; p++)
            s.Bools("Explored" + p, _explored[p], _explored[p].Length);
        s.Int("Sources", _sources.Count);
        for (int id = 0; id < _sources.Count; id++)
        {
            var src = _sources[id];
            s.Row("source", id);
            s.Int("Player", src.Player);
            s.Int("Tile", src.Tile);
            s.Int("PendingTile", src.PendingTile);
            s.Int("Radius", src.Radius);
            s.Int("EyeHeight", src.EyeHeight);
            s.Bool("Floating", src.Floating);
            s.Bool("Active", src.Active);
            s.Bool("Stale", src.Stale);
            s.IntSet("Seen", src.Seen);
        }
        s.EndRow();
        s.Ints("Pending", _pending);
    }

    internal void Load(SnapshotReader r)
    {
        // Mode and player count must match, since the arrays were sized by the constructor.
        if ((byte)r.Int(0, 255) != (byte)Mode || r.Int(0, 255) != Players)
            throw new FormatException("Snapshot fog settings differ");
        WorkDone = r.Int();
        int tiles = _w * _h;
        for (int p = 0; p < Players; p++)
            r.Bools(_explored[p], tiles);
        // The counts are rebuilt from the sources' own seen sets.
        for (int p = 0; p < Players; p++)
            Array.Clear(_seenBy[p], 0, tiles);
        // Ids are list positions, so sources are restored in saved order to keep them.
        _sources.Clear();
        int count = r.Int(0, int.MaxValue);
        for (int id = 0; id < count; id++)
        {
            var src = new Source
            {
                Player = (byte)r.Int(0, Players - 1),
                Tile = r.Int(0, tiles - 1),
                PendingTile = r.Int(0, tiles - 1),
                Radius = r.Int(1, MaxRadius),
                EyeHeight = r.Int(),
                Floating = r.Bool(),
                Active = r.Bool(),
                Stale = r.Bool(),
            };
            src.Seen.AddRange(r.IntSet(tiles));
            var cnt = _seenBy[src.Player];
            // Inactive sources hold an empty Seen after Release and add nothing.
            foreach (int t in src.Seen) cnt[t]++;
            _sources.Add(src);
        }
        _pending.Clear();
        _isPending.Clear();
        // Sized to every id, so QueueMove never needs to grow it after a load.
        for (int id = 0; id < count; id++) _isPending.Add(false);
        foreach (int id in r.IntList())
        {
            // A duplicate id would be processed twice.
            if (id < 0 || id >= count || _isPending[id])
                throw new FormatException("Snapshot vision queue is inconsistent");
            _pending.Add(id);
            _isPending[id] = true;
        }
    }

    /// <summary>Recomputes a tile's ground height as the mean of its four corners.</summary>
    public void RefreshGround(int tile)
    {
        int x = tile % _w, y = tile / _w;
        var hm = _map.CornerHeight;
        long sum = hm[_map.CornerIndex(x, y)].Raw + hm[_map.CornerIndex(x + 1, y)].Raw
                 + hm[_map.CornerIndex(x, y + 1)].Raw + hm[_map.CornerIndex(x + 1, y + 1)].Raw;
        // Truncating division of raw values: corners 1, 2, 3 and 3 sum to 9 and give 2.
        _ground[tile] = sum / 4;
    }

    public void RefreshOccluder(int tile)
    {
        int occ = _map.Occupant[tile];
        // A negative occupant means the tile is empty.
        if (occ < 0) _occluder[tile] = 0;
        else
        {
            var kind = _map.Resources[occ].Kind;
            _occluder[tile] = kind == ResourceKind.Tree ? TreeHeight
                            : kind is ResourceKind.Gold or ResourceKind.Stone or ResourceKind.Coal ? MineHeight
                            : 0;
        }
    }

    /// <summary>Adds a source and casts its sight at once. Returns the source's id.</summary>
    public int AddSource(byte player, int tile, int radius, Fix64 eyeHeight = default,
        bool floating = false)
    {
        if (player >= Players)
            throw new ArgumentOutOfRangeException(nameof(player));
        if (radius < 1 || radius > MaxRadius)
            throw new ArgumentOutOfRangeException(nameof(radius));

        var s = new Source
        {
            Player = player,
            Tile = tile,
            Radius = radius,
            Active = true,
            EyeHeight = eyeHeight.Raw > 0 ? eyeHeight.Raw : EyeHeightUnit,
            Floating = floating,
        };
        _sources.Add(s);
        Recompute(s);
        // Ids are never reused; RemoveSource only deactivates the slot.
        return _sources.Count - 1;
    }

    public void MoveSource(int id, int tile)
    {
        var s = _sources[id];
        if (!s.Active) return;
        // Kept equal to Tile so an entry still in the queue targets this tile rather than an older
        // one.
        s.PendingTile = tile;
        // No recast on the same tile, even when stale; the queue handles staleness.
        if (s.Tile == tile) return;
        Release(s);
        s.Tile = tile;
        Recompute(s);
    }

    /// <summary>Records the new tile and defers the cast to ProcessPending. The cached view
    /// stays in use until then.</summary>
    public void QueueMove(int id, int tile)
    {
        var s = _sources[id];
        if (!s.Active) return;
        while (_isPending.Count <= id) _isPending.Add(false);
        // The _isPending list is grown just above because AddSource never extends it. Nothing is
        // queued when the source is already on that tile, not waiting and not stale.
        if (s.Tile == tile && !_isPending[id] && !s.Stale) return;
        // The latest tile wins. A second call while queued overwrites the target without adding
        // another entry.
        s.PendingTile = tile;
        if (_isPending[id]) return;
        _isPending[id] = true;
        _pending.Add(id);
    }

    /// <summary>Marks every source whose cast may reach a changed tile as stale and queues
    /// its recompute, which ProcessPending budgets.</summary>
    public void RefreshSourcesNear(int tile)
    {
        // Every cast that reaches a changed tile has a centre inside Radius + max bonus +
        // one, so that square re-dirties exactly those. Sources already queued keep their
        // pending tile.
        int x = tile % _w, y = tile / _w;
        for (int id = 0; id < _sources.Count; id++)
        {
            var s = _sources[id];
            if (!s.Active) continue;
            // For example, radius 10 checks 15 tiles along each axis around the current Tile.
            int reach = s.Radius + MaxHighGroundBonus + 1;
            int sx = s.Tile % _w, sy = s.Tile / _w;
            if (System.Math.Abs(sx - x) <= reach && System.Math.Abs(sy - y) <= reach)
            {
                // Set before QueueMove so its early return for an unchanged tile cannot drop this
                // refresh.
                s.Stale = true;
                QueueMove(id, _isPending.Count > id && _isPending[id]
                    ? s.PendingTile : s.Tile);
            }
        }
    }

    /// <summary>Recomputes queued sources until the work budget is spent. Returns the updates
    /// still queued, so the caller can tell when the view has caught up.</summary>
    public int ProcessPending(long stepBudget)
    {
        long start = WorkDone;
        int i = 0;
        // The budget is checked before each source, so the last cast may overrun it, and a budget
        // of 0 or less processes nothing. Skipped entries cost no work.
        while (i < _pending.Count && WorkDone - start < stepBudget)
        {
            int id = _pending[i++];
            // Cleared before the skip checks so a dropped entry can be queued again later.
            _isPending[id] = false;
            var s = _sources[id];
            if (!s.Active) continue;
            if (s.PendingTile == s.Tile && !s.Stale) continue;
            s.Stale = false;
            Release(s);
            s.Tile = s.PendingTile;
            Recompute(s);
        }
        // Only consumed entries are removed; the rest keep their order for the next call.
        _pending.RemoveRange(0, i);
        return _pending.Count;
    }

    public int PendingCount => _pending.Count;

    public void RemoveSource(int id)
    {
        var s = _sources[id];
        if (!s.Active) return;
        Release(s);
        s.Active = false;
    }

    // ---- queries ------------------------------------------------------

    public bool IsVisible(int player, int tile)
        => Mode == FogMode.None || _seenBy[player][tile] > 0;

    public bool IsExplored(int player, int tile) => _explored[player][tile];

    /// <summary>Fills a CPU-side buffer for the UI: 255 visible, 128 explored, 0 unseen.</summary>
    public void CopyView(int player, byte[] dest)
    {
        var cnt = _seenBy[player];
        var exp = _explored[player];
        // dest must be no longer than the tile count.
        for (int i = 0; i < dest.Length; i++)
        {
            if (Mode == FogMode.None || cnt[i] > 0) dest[i] = 255;
            else dest[i] = exp[i] ? (byte)128 : (byte)0;
        }
    }

    public int CountVisible(int player)
    {
        int n = 0;
        for (int i = 0; i < _w * _h; i++) if (IsVisible(player, i)) n++;
        return n;
    }

    public int CountExplored(int player)
    {
        int n = 0;
        for (int i = 0; i < _w * _h; i++) if (_explored[player][i]) n++;
        return n;
    }

    // ---- internals ----------------------------------------------------

    /// <summary>
    /// Removes what this source added to its player's counts.
    /// </summary>
    private void Release(Source s)
    {
        var cnt = _seenBy[s.Player];
        foreach (int t in s.Seen) cnt[t]--;
        s.Seen.Clear();
    }

    /// <summary>The source's radius plus its high-ground bonus.</summary>
    private int RadiusAt(Source s)
    {
        long above = _ground[s.Tile] - HighGroundStart;
        // Dividing the raw difference by the raw step yields a whole count. Ground 11 units gives
        // above 5 and bonus 2; ground 20 gives 7, capped at 4. The largest radius is MaxRadius + 4
        // = 52, hence caches of MaxRadius + 5.
        int bonus = above <= 0 ? 0 : (int)System.Math.Min(MaxHighGroundBonus, above / HighGroundPerTile);
        return s.Radius + bonus;
    }

    // ---- allocation free cast -----------------------------------------

    private void Recompute(Source s)
    {
        int radius = RadiusAt(s);
        int cx = s.Tile % _w, cy = s.Tile / _w;
        // A floating unit is treated by the cast as standing on whichever is higher, the
        // ground or the water over it.
        long ground = !s.Floating ? _ground[s.Tile]
            : WaterSurface > _ground[s.Tile] ? WaterSurface : _ground[s.Tile];
        // Eye and target heights share one base, the water surface for a floating unit over water.
        long eye = ground + s.EyeHeight;
        long targetEye = ground + TargetHeight;

        int radius2 = radius * radius;
        var cnt = _seenBy[s.Player];
        var exp = _explored[s.Player];
        // Rays can cross the same tile more than once, so dedupe with a stamp array rather
        // than a lookup per tile. The stamp only wraps after billions of casts.
        unchecked { if (++_stampValue == int.MaxValue) { Array.Clear(_stamp, 0, _stamp.Length); _stampValue = 1; } }

        // The observer's own tile is always seen and is stamped before any ray.
        Mark(s, s.Tile, cnt, exp);

        // Inside the map the fan just translates, so the loop carries a plain tile offset
        // instead of testing the bounds per tile the way it must for an observer close
        // enough to the edge for a ray to leave the map.
        if (cx >= radius && cy >= radius && cx + radius < _w && cy + radius < _h)
        {
            // The fan stores offsets as y * _w + x, so it is valid only when no ray crosses a row
            // end. This bounds check guarantees that, and every other observer takes the per-tile
            // bounds path below.
            RecomputeInside(s, radius, eye, targetEye, cnt, exp);
            return;
        }
        var pts = Perimeter(radius);
        for (int k = 0; k < pts.Length; k += 2)
        {
            // A Bresenham ray from the observer to each point on the perimeter.
            int ex = pts[k], ey = pts[k + 1];
            int adx = System.Math.Abs(ex), ady = -System.Math.Abs(ey);
            int sx = cx < cx + ex ? 1 : -1, sy = cy < cy + ey ? 1 : -1;
            int error = adx + ady, x = cx, y = cy, walked = 0;
            // bs/bd is the steepest occluder slope so far. bd starts at 1 so the cross products
            // never multiply by zero. Slope is height per Bresenham step, not per Euclidean
            // distance.
            long bs = 0, bd = 1;
            bool haveOcc = false;
            while (x != cx + ex || y != cy + ey)
            {
                int e2 = 2 * error;
                if (e2 >= ady) { error += ady; x += sx; }
                if (e2 <= adx) { error += adx; y += sy; }
                walked++;
                // A ray ends at the map edge, so tiles beyond it are never tested.
                if (x < 0 || y < 0 || x >= _w || y >= _h) break;
                int dx = x - cx, dy = y - cy;
                if (dx * dx + dy * dy > radius2) break;
                int i = y * _w + x;
                WorkDone++;
                // The tile's own occupant is recorded only after its target test, so a tile never
                // hides itself.
                long g = _ground[i], o = g + _occluder[i];
                long ts = g + TargetHeight - eye;
                // A tile is seen unless an earlier occluder on the ray rises at a steeper
                // slope from the eye. Slopes are compared as cross multiplied fractions.
                if (!haveOcc || ts * bd >= bs * walked) Mark(s, i, cnt, exp);
                // Only what stands above the observer's own target height blocks.
                if (o > targetEye)
                {
                    long os = o - eye;
                    // Strict > keeps the earliest of equally steep occluders, while the target
                    // test uses >= so ties are seen. With an occluder 3 up at step 1, a target 5
                    // up at step 2 is hidden (5*1 < 3*2), but one 6 up is seen.
                    if (!haveOcc || os * bd > bs * walked) { bs = os; bd = walked; haveOcc = true; }
                }
            }
        }
    }

    /// <summary>
    /// The fast path while the fan sits wholly inside the map. The slope test is carried
    /// as a cross multiplied fraction instead of dividing heights by distance.
    /// </summary>
    private void RecomputeInside(Source s, int radius, long eye, long blockAbove,
        ushort[] cnt, bool[] exp)
    {
        var paths = PathsFor(radius);
        var indexes = paths.TileOffsets;
        var ends = paths.Ends;
        var ground = _ground;
        var occluder = _occluder;
        int observer = s.Tile;
        int start = 0;
        for (int k = 0; k < ends.Length; k++)
        {
            int end = ends[k];
            long bs = 0, bd = 1;
            bool haveOcc = false;
            // Starts at 1 to match the edge path, which counts a step before testing its first
            // tile.
            int walked = 1;
            for (int j = start; j < end; j++)
            {
                int i = observer + indexes[j];
                long g = ground[i];
                long ts = g + TargetHeight - eye;
                // A tile is seen unless an earlier occluder on the ray rises at a steeper
                // slope from the eye.
                if (!haveOcc || ts * bd >= bs * walked) Mark(s, i, cnt, exp);
                long o = g + occluder[i];
                // Only what stands above the observer's own target height blocks.
                if (o > blockAbove)
                {
                    long os = o - eye;
                    if (!haveOcc || os * bd > bs * walked) { bs = os; bd = walked; haveOcc = true; }
                }
                walked++;
            }
            // Work is added once per ray; the total equals the per-tile count of the edge path.
            WorkDone += end - start;
            start = end;
        }
    }

    /// <summary>
    /// Every encounter-order ray of one radius, built once and reused: the tile offsets
    /// flattened one ray after the next with their boundaries. This depends only on the
    /// radius and the map width, so it is cached per radius.
    /// </summary>
    private RayPaths PathsFor(int radius)
    {
        var cached = _rayPaths[radius];
        if (cached is not null) return cached;

        var pts = Perimeter(radius);
        var tiles = new List<int>();
        var ends = new int[pts.Length / 2];
        int r2 = radius * radius;
        for (int k = 0; k < pts.Length; k += 2)
        {
            int ex = pts[k], ey = pts[k + 1];
            int adx = System.Math.Abs(ex), ady = -System.Math.Abs(ey);
            int sx = 0 < ex ? 1 : -1, sy = 0 < ey ? 1 : -1;
            int error = adx + ady, x = 0, y = 0;
            while (x != ex || y != ey)
            {
                int e2 = 2 * error;
                if (e2 >= ady) { error += ady; x += sx; }
                if (e2 <= adx) { error += adx; y += sy; }
                if (x * x + y * y > r2) break;
                // Bresenham from the origin keeps the same circle cut as the edge path.
                tiles.Add(y * _w + x);
            }
            ends[k / 2] = tiles.Count;
        }
        cached = new RayPaths { TileOffsets = tiles.ToArray(), Ends = ends };
        _rayPaths[radius] = cached;
        return cached;
    }

    /// <summary>Claims a tile for a source once per recomputation.</summary>
    private void Mark(Source s, int tile, ushort[] cnt, bool[] exp)
    {
        // Only a ray that sees the tile stamps it. A ray that finds it hidden leaves it for a
        // later ray, so a tile counts as visible if any ray sees it.
        if (_stamp[tile] == _stampValue) return;
        _stamp[tile] = _stampValue;
        s.Seen.Add(tile);
        cnt[tile]++;
        exp[tile] = true;
    }

    /// <summary>
    /// Static and shared by every instance because it depends only on the radius; ray paths also
    /// depend on the width.
    /// </summary>
    private static readonly int[][] PerimeterCache = new int[MaxRadius + 5][];

    /// <summary>The ring of offsets at the given radius, each target a pair of (dx, dy),
    /// generated once per radius.</summary>
    private static int[] Perimeter(int radius)
    {
        var cached = PerimeterCache[radius];
        if (cached is not null) return cached;
        var pts = new List<int>();
        int r2 = radius * radius;
        int inner2 = (radius - 1) * (radius - 1);
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                int dist2 = dx * dx + dy * dy;
                // Keeps the ring (r-1)^2 < d2 <= r^2. Radius 1 gives the 4 orthogonal neighbours;
                // radius 2 gives 8 points: (±1,±1), (0,±2) and (±2,0).
                if (dist2 <= inner2 || dist2 > r2) continue;
                pts.Add(dx);
                pts.Add(dy);
            }
        cached = pts.ToArray();
        PerimeterCache[radius] = cached;
        return cached;
    }

    // ---- determinism surface ------------------------------------------

    public ulong ComputeHash()
    {
        var h = new StateHasher();
        // The fog mode a game was started with is part of its state, so two simulations
        // identical in every buffer but this one must not hash the same.
        h.Add((int)Mode);
        for (int p = 0; p < Players; p++)
        {
            var cnt = _seenBy[p];
            var exp = _explored[p];
            for (int i = 0; i < cnt.Length; i += 4)
            {
                ulong w = 0;
                for (int k = 0; k < 4 && i + k < cnt.Length; k++)
                    w |= ((cnt[i + k] & (ulong)0x7FFF) | (exp[i + k] ? (ulong)0x8000 : 0UL)) << (16 * k);
                h.Add(w);
            }
        }
        return h.Value;
    }

    public long WorkDone { get; private set; }
}
