using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim.Pathing;

namespace WarOfTimes.Sim.Map {
    /// <summary>One harvestable or hunting-site resource on the current map.</summary>
    public struct ResourceNode
    {
        /// <summary>What the node yields.</summary>
        public ResourceKind Kind;
        /// <summary>Columns from the map west edge.</summary>
        public int X;
        /// <summary>Rows from the map north edge.</summary>
        public int Y;
        /// <summary>Footprint in tiles along each axis (always square).</summary>
        public int Size;
        /// <summary>Yield units remaining.</summary>
        public int Amount;

        /// <summary>True for footprints that block tile passability (all but deer and fish).</summary>
        public bool BlocksMovement =>
            Kind != ResourceKind.Deer && Kind != ResourceKind.Fish;
    }

    /// <summary>
    /// One generated battlefield: terrain, resources, spawns, and the nav data built from it.
    /// Tile (x, y) centers sit at ((x+0.5)*TileSize, (y+0.5)*TileSize); corners are shared between tiles.
    /// </summary>
    public sealed class GameMap
    {
        /// <summary>Parameters the map was built from (seed and player count).</summary>
        public readonly MapSettings Settings;
        /// <summary>Tile columns (same as rows).</summary>
        public readonly int Width;
        /// <summary>Tile rows.</summary>
        public readonly int Height;
        /// <summary>Height per shared corner; the authoritative terrain shape.</summary>
        public readonly Fix64[] CornerHeight;
        /// <summary>Classified terrain per tile (passability and rendering).</summary>
        public readonly TerrainKind[] Terrain;
        /// <summary>Water overlay for passable low tiles; shoreline and shallow bands too.</summary>
        public readonly WaterKind[] Water;
        /// <summary>Resource ID per tile, -1 if empty. Footprint tiles only.</summary>
        public readonly int[] Occupant;
        /// <summary>Tile index of each player's start.</summary>
        public readonly int[] StartTiles;

        /// <summary>Tiles per side for a battlefield scale.</summary>
        public static int TilesFor(MapSize size) =>
            size == MapSize.Medium ? 352 : size == MapSize.Small ? 256 : 512;

        public static int LandTilesFor(MapSize size) =>
            size == MapSize.Medium ? 256 : size == MapSize.Small ? 192 : 384;

        /// <summary>Carved ford tiles on land (rivers only).</summary>
        public int FordCount { get; internal set; }
        public RiverMode River { get; internal set; }

        /// <summary>Standing lake tiles (navigable water).</summary>
        public int LakeCount { get; internal set; }

        /// <summary>Canyon passes carved so far.</summary>
        public int PassesCarved { get; internal set; }

        internal GameMap(MapSettings settings)
            : this(settings, TilesFor(settings.Size))
        {
        }

        /// <summary>
        /// Resource nodes on the map. Deer and fish never block pathing; the others mark
        /// their footprint in <see cref="Occupant"/>.
        /// </summary>
        public readonly List<ResourceNode> Resources = new List<ResourceNode>();

        private GameMap(MapSettings settings, int width)
        {
            Settings = settings;
            Width = Height = width;
            CornerHeight = new Fix64[(Width + 1) * (Height + 1)];
            Terrain = new TerrainKind[Width * Height];
            Water = new WaterKind[Width * Height];
            Occupant = new int[Width * Height];
            for (int i = 0; i < Occupant.Length; i++) Occupant[i] = -1;
            StartTiles = new int[settings.Players];
        }

        public static readonly Fix64 TileSize = Fix64.FromInt(2);
        public static readonly Fix64 WaterLevel = Fix64.One;

        /// <summary>
        /// Flat featureless map with every corner at the given height and every player
        /// starting at the centre tile.
        /// </summary>
        public static GameMap CreateBlank(int width, int players = 1, int height = 2) {
            var map = new GameMap(new MapSettings(0, MapSize.Large, players, default(RiverMode)), width);
            for (int i = 0; i < map.CornerHeight.Length; i++) map.CornerHeight[i] = Fix64.FromInt(height);
            for (int p = 0; p < players; p++)
                map.StartTiles[p] = map.Index(width / 2, width / 2);
            return map;
        }

        /// <summary>Registers a node and marks its footprint impassable if it blocks movement.</summary>
        public void AddResource(ResourceKind kind, int x, int y, int size, int amount)
        {
            int id = Resources.Count;
            var node = new ResourceNode
                { Kind = kind, X = x, Y = y, Size = size, Amount = amount };
            Resources.Add(node);
            if (!node.BlocksMovement) return;
            for (int r = y; r < y + size; r++)
                for (int c = x; c < x + size; c++)
                    Occupant[Index(c, r)] = id;
        }

        public int TileCount => Width * Height;
        public int Index(int x, int y) => y * Width + x;
        public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;
        public int CornerIndex(int cx, int cy) => cy * (Width + 1) + cx;

        public static bool IsWalkableTerrain(TerrainKind t) =>
            t != TerrainKind.Cliff && t != TerrainKind.Water;

        public bool IsPassable(int index) =>
            IsWalkableTerrain(Terrain[index]) && Occupant[index] < 0;

        public bool IsPassable(int x, int y) => InBounds(x, y) && IsPassable(Index(x, y));

        public FixVec2 TileCenter(int index) =>
            new FixVec2(TileSize * (index % Width) + TileSize / 2, TileSize * (index / Width) + TileSize / 2);

        public FixVec2 StartPosition(int player) => TileCenter(StartTiles[player]);

        /// <summary>
        /// Relief across one tile: highest corner minus lowest.
        /// </summary>
        public Fix64 TileRelief(int x, int y) {
            Fix64 a = CornerHeight[CornerIndex(x, y)], b = CornerHeight[CornerIndex(x + 1, y)];
            Fix64 c = CornerHeight[CornerIndex(x, y + 1)], d = CornerHeight[CornerIndex(x + 1, y + 1)];
            return Fix64.Max(Fix64.Max(a, b), Fix64.Max(c, d))
                 - Fix64.Min(Fix64.Min(a, b), Fix64.Min(c, d));
        }

        /// <summary>Bilinear height at a world position, clamped to the map bounds.</summary>
        public Fix64 HeightAt(FixVec2 pos) {
            Fix64 fx = Fix64.Clamp(pos.X / TileSize, Fix64.Zero, Fix64.FromInt(Width) - Fix64.Epsilon);
            Fix64 fz = Fix64.Clamp(pos.Z / TileSize, Fix64.Zero, Fix64.FromInt(Height) - Fix64.Epsilon);
            int cx = fx.FloorToInt(), cz = fz.FloorToInt();
            Fix64 tx = fx - Fix64.FromInt(cx), tz = fz - Fix64.FromInt(cz);
            Fix64 h00 = CornerHeight[CornerIndex(cx, cz)], h10 = CornerHeight[CornerIndex(cx + 1, cz)];
            Fix64 h01 = CornerHeight[CornerIndex(cx, cz + 1)], h11 = CornerHeight[CornerIndex(cx + 1, cz + 1)];
            Fix64 top = h00 + (h10 - h00) * tx, bottom = h01 + (h11 - h01) * tx;
            return top + (bottom - top) * tz;
        }

        public int CountTerrain(TerrainKind kind)
        {
            int n = 0;
            for (int i = 0; i < Terrain.Length; i++)
                if (Terrain[i] == kind) n++;
            return n;
        }

        public int CountResources(ResourceKind kind)
        {
            int n = 0;
            foreach (var node in Resources)
                if (node.Kind == kind) n++;
            return n;
        }

        /// <summary>
        /// Nav grid over tiles: a cell is blocked unless its tile is passable. One cell per
        /// tile.
        /// </summary>
        public NavGrid BuildNavGrid()
        {
            var grid = new NavGrid(Width, Height, TileSize);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    if (!IsPassable(Index(x, y))) grid.SetBlocked(x, y, true);
            return grid;
        }

        /// <summary>True for tiles a boat may float on.</summary>
        public bool IsNavigable(int index) => Terrain[index] == TerrainKind.Water;
        public bool IsNavigable(int x, int y) => InBounds(x, y) && IsNavigable(Index(x, y));

        /// <summary>
        /// Grid over water tiles, for boat routes: everything else is blocked. Built per call
        /// from the current <see cref="Terrain"/>; callers cache the grid.
        /// </summary>
        public NavGrid BuildWaterGrid() {
            var blocked = new bool[Width * Height];
            for (int i = 0; i < blocked.Length; i++) blocked[i] = !IsNavigable(i);
            return new NavGrid(Width, Height, TileSize, blocked);
        }

        /// <summary>
        /// Water body label of a tile, or -1 for land: one label per continuous stretch of
        /// navigable water. Flood-filled on first use and cached.
        /// </summary>
        public int WaterBodyAt(int index) {
            if (_waterBody == null) _waterBody = LabelWaterBodies();
            return _waterBody[index];
        }
        private int[] _waterBody;

        private int[] LabelWaterBodies() {
            var body = new int[Width * Height];
            for (int i = 0; i < body.Length; i++) body[i] = -1;
            var stack = new int[Width * Height];
            int bodies = 0;
            for (int start = 0; start < body.Length; start++) {
                if (body[start] >= 0 || !IsNavigable(start)) continue;
                int sp = 0, n = 0;
                stack[n++] = start; body[start] = bodies;
                while (sp < n) {
                    int t = stack[sp++];
                    int x = t % Width, y = t / Width;
                    if (x > 0 && body[t - 1] < 0 && IsNavigable(t - 1)) { body[t - 1] = bodies; stack[n++] = t - 1; }
                    if (x < Width - 1 && body[t + 1] < 0 && IsNavigable(t + 1)) { body[t + 1] = bodies; stack[n++] = t + 1; }
                    if (y > 0 && body[t - Width] < 0 && IsNavigable(t - Width)) { body[t - Width] = bodies; stack[n++] = t - Width; }
                    if (y < Height - 1 && body[t + Width] < 0 && IsNavigable(t + Width)) { body[t + Width] = bodies; stack[n++] = t + Width; }
                }
                bodies++;
            }
            return body;
        }

        /// <summary>Ground height or the water level at a world position, whichever is higher.</summary>
        public Fix64 SurfaceAt(FixVec2 pos) => Fix64.Max(HeightAt(pos), WaterLevel);

        /// <summary>
        /// Canonical map fingerprint: every generated field, so any divergence in the shared
        /// pipeline shows up in replay verification and determinism tests.
        /// </summary>
        public ulong ComputeHash() => ComputeHash(CornerHeight);

        internal ulong ComputeHash(Fix64[] cornerHeight)
        {
            var h = new StateHasher();
            h.Add((long)Settings.Seed);
            h.Add((int)Settings.Size);
            h.Add(Settings.Players);
            h.Add((int)Settings.River);
            h.Add((int)River);
            h.Add(Width);
            h.Add(Height);
            for (int i = 0; i < cornerHeight.Length; i++) h.Add(cornerHeight[i]);
            for (int i = 0; i < Terrain.Length; i += 8) {
                ulong packed = 0;
                for (int b = 0; b < 8 && i + b < Terrain.Length; b++)
                    packed |= (ulong)((byte)Terrain[i + b] | ((byte)Water[i + b] << 4)) << (8 * b);
                h.Add(packed);
            }
            h.Add(Resources.Count);
            foreach (var node in Resources) {
                h.Add(((long)node.Kind << 56) | ((long)node.Size << 48)
                    | ((long)node.X << 24) | node.Y);
                h.Add(node.Amount);
            }
            foreach (int start in StartTiles) h.Add(start);
            return h.Value;
        }

        public GameMap Clone() {
            var clone = new GameMap(new MapSettings(Settings.Seed, Settings.Size, Settings.Players, Settings.River), Width) {
                River = River, FordCount = FordCount, LakeCount = LakeCount, PassesCarved = PassesCarved };
            System.Array.Copy(CornerHeight, clone.CornerHeight, CornerHeight.Length);
            System.Array.Copy(Terrain, clone.Terrain, Terrain.Length);
            System.Array.Copy(Water, clone.Water, Water.Length);
            System.Array.Copy(Occupant, clone.Occupant, Occupant.Length);
            clone.Resources.AddRange(Resources);
            System.Array.Copy(StartTiles, clone.StartTiles, StartTiles.Length);
            return clone;
        }

        internal void SaveFull(SnapshotWriter s)
        {
            s.Int("Seed", (long)Settings.Seed); s.Int("Size", (int)Settings.Size);
            s.Int("Players", Settings.Players); s.Int("RiverSetting", (int)Settings.River);
            s.Int("Width", Width); s.Int("River", (int)River);
            s.Int("FordCount", FordCount); s.Int("LakeCount", LakeCount);
            s.Int("PassesCarved", PassesCarved);
            s.Fixes("CornerHeight", CornerHeight, CornerHeight.Length);
            s.Column("Terrain", Terrain.Length, i => (int)Terrain[i]);
            s.Column("Water", Water.Length, i => (int)Water[i]);
            s.Ints("Occupant", Occupant, Occupant.Length);
            var res = Resources;
            s.Column("ResourceKind", res.Count, i => (int)res[i].Kind);
            s.Column("ResourceX", res.Count, i => res[i].X);
            s.Column("ResourceY", res.Count, i => res[i].Y);
            s.Column("ResourceSize", res.Count, i => res[i].Size);
            s.Column("ResourceAmount", res.Count, i => res[i].Amount);
            s.Ints("StartTiles", StartTiles, StartTiles.Length);
        }

        internal static GameMap LoadFull(SnapshotReader r)
        {
            var settings = new MapSettings((ulong)r.Int(), (MapSize)r.Int(0, 2),
                                           r.Int(1, 8), (RiverMode)r.Int(0, 2));
            int width = r.Int(1, 4096);
            var map = new GameMap(settings, width) { River = (RiverMode)r.Int(0, 2),
                FordCount = r.Int(0, int.MaxValue), LakeCount = r.Int(0, int.MaxValue),
                PassesCarved = r.Int(0, int.MaxValue) };
            r.Fixes(map.CornerHeight, map.CornerHeight.Length);
            r.Column(map.Terrain.Length, (i, v) => map.Terrain[i] = (TerrainKind)v);
            r.Column(map.Water.Length, (i, v) => map.Water[i] = (WaterKind)v);
            r.Ints(map.Occupant, map.Occupant.Length);
            var kinds = r.IntList();
            var xs = r.IntList();
            var ys = r.IntList();
            var sizes = r.IntList();
            var amounts = r.IntList();
            if (xs.Count != kinds.Count || ys.Count != kinds.Count
                || sizes.Count != kinds.Count || amounts.Count != kinds.Count)
                throw new System.FormatException("Snapshot map resources are inconsistent");
            for (int i = 0; i < kinds.Count; i++)
                map.Resources.Add(new ResourceNode { Kind = (ResourceKind)kinds[i],
                    X = xs[i], Y = ys[i], Size = sizes[i], Amount = amounts[i] });
            r.Ints(map.StartTiles, map.StartTiles.Length);
            for (int i = 0; i < map.Occupant.Length; i++)
                if (map.Occupant[i] < -1 || map.Occupant[i] >= map.Resources.Count)
                    throw new System.FormatException("Snapshot map occupant out of range");
            return map;
        }
    }
}
