using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Sim.Buildings
{
    /// <summary>
    /// One structure. A plain value, like units: no reference back to the simulation - the
    /// handle is the id.
    ///
    /// Build progress, queue progress and research sit together here, which keeps the save
    /// format and the hash obvious.
    /// </summary>
    public sealed class Building
    {
        internal Fix64 DamageTaken;
        internal Fix64 CaptureSeconds;
        internal int Cooldown;

        public int Id { get; internal set; }
        public BuildingDef Def { get; internal set; }
        public byte Owner { get; internal set; }

        /// <summary>Footprint's low corner.</summary>
        public int X { get; internal set; }
        public int Y { get; internal set; }
        /// <summary>
        /// The footprint size comes from Def, so Covers, Center and DistanceTo all follow it.
        /// </summary>
        public int Size => Def.Size;

        /// <summary>
        /// Where this building's own territory ends, in tiles.
        /// </summary>
        public int TerritoryRadius { get; internal set; }

        /// <summary>
        /// False once the building is gone.
        /// </summary>
        public bool Alive { get; internal set; }

        public bool Complete { get; internal set; }

        /// <summary>Seconds of construction applied so far, 0..BuildTime.</summary>
        public Fix64 Work { get; internal set; }

        /// <summary>
        /// Hit points as a fixed-point value, so small amounts of damage and repair are not lost
        /// to rounding.
        /// </summary>
        public Fix64 HitPoints { get; internal set; } = Fix64.One;

        /// <summary>Hit points, rounded up: what the player reads off it.</summary>
        public int Hp => (int)((HitPoints.Raw + 0xFFFF) >> 16);

        /// <summary>
        /// HP as 0..1, for health bars.
        /// </summary>
        public Fix64 HpFraction => Fix64.Clamp(HitPoints / Def.Hp, Fix64.Zero, Fix64.One);

        /// <summary>The units inside, in the order they went in.</summary>
        internal readonly List<int> GarrisonList = new List<int>();
        /// <summary>
        /// This is the same list seen through a read-only interface, so it reflects every later
        /// change to GarrisonList.
        /// </summary>
        public IReadOnlyList<int> Garrison => GarrisonList;

        /// <summary>
        /// Which player is capturing this building, -1 for none.
        /// </summary>
        public int CapturingPlayer { get; internal set; } = -1;
        /// <summary>How far the capture has got.</summary>
        public Fix64 CaptureProgress { get; internal set; }

        /// <summary>Who last hit it, and on what tick.</summary>
        internal int LastHitBy = -1;
        internal int LastHitTick = -1;
        /// <summary>Indexed by resource.</summary>
        internal readonly Fix64[] RepairOwed = new Fix64[Cost.Count];

        public int Group { get; internal set; }

        /// <summary>
        /// For a mine: which resource it gives off.
        /// </summary>
        public ResourceType MineResource { get; internal set; }

        /// <summary>Whether this building takes that resource in as it is dropped off.</summary>
        public bool Accepts(ResourceType r) => Def.Mine != null ? r == MineResource : Def.AcceptsDropOff(r);

        /// <summary>Whether anything about it takes a drop-off at all.</summary>
        public bool IsDropOff => Def.AcceptsAnyDropOff || Def.Mine != null;

        /// <summary>
        /// The worker assigned to it, -1 for none.
        /// </summary>
        public int Farmer { get; internal set; } = -1;

        internal int VisionSource = -1;

        /// <summary>
        /// Trained one at a time, in order. Index 0 is the one in progress.
        /// </summary>
        internal readonly List<int> QueueList = new List<int>();
        /// <summary>
        /// This is a live read-only view of QueueList. Index 0 is the entry that TrainProgress and
        /// TrainStarted refer to.
        /// </summary>
        public IReadOnlyList<int> Queue => QueueList;

        /// <summary>Seconds into <see cref="Queue"/>[0].</summary>
        public Fix64 TrainProgress { get; internal set; }

        /// <summary>Whether training of <see cref="Queue"/>[0] has started.</summary>
        public bool TrainStarted { get; internal set; }

        public bool Housed { get; internal set; }

        /// <summary>Which upgrade is being researched, -1 for none.</summary>
        public int Research { get; internal set; } = -1;
        /// <summary>The civ the research will pick, -1 for none.</summary>
        public int ResearchCiv { get; internal set; } = -1;
        public Fix64 ResearchProgress { get; internal set; }

        /// <summary>
        /// Where a new unit appears: a point on the building by default, or a point in the
        /// world the player clicked.
        /// </summary>
        public RallyKind Rally { get; internal set; }
        public FixVec2 RallyPoint { get; internal set; }

        /// <summary>Construction as 0..1; one once complete.</summary>
        public Fix64 Progress => Complete ? Fix64.One : Fix64.Min(Fix64.One, Work / Def.BuildTime);

        /// <summary>Whether the footprint covers tile (x, y).</summary>
        public bool Covers(int x, int y) => x >= X && y >= Y && x < X + Def.Size && y < Y + Def.Size;

        public int Deposit { get; internal set; } = -1;

        public int RallyNode { get; internal set; } = -1;

        /// <summary>
        /// The footprint's centre, in world units.
        /// </summary>
        public FixVec2 Center
        {
            get
            {
                // Half the footprint in world units, kept as a fraction. For X = 4 and Size = 3,
                // the centre sits 5.5 tiles in.
                Fix64 half = GameMap.TileSize * Def.Size / 2;
                return new FixVec2(GameMap.TileSize * X + half, GameMap.TileSize * Y + half);
            }
        }

        /// <summary>Distance from a world position to the nearest point of this building's footprint; zero inside it.</summary>
        public Fix64 DistanceTo(FixVec2 p)
        {
            // The far edges are X + Size tiles, which is the outer side of the last tile Covers
            // accepts.
            Fix64 left = GameMap.TileSize * X, right = GameMap.TileSize * (X + Def.Size);
            Fix64 top = GameMap.TileSize * Y, bottom = GameMap.TileSize * (Y + Def.Size);

            // This is the gap along x. It is zero while the point lies between the edges,
            // inclusive.
            Fix64 dx = p.X < left ? left - p.X : p.X > right ? p.X - right : Fix64.Zero;
            // Tile Y maps to world Z, so the second axis compares p.Z.
            Fix64 dz = p.Z < top ? top - p.Z : p.Z > bottom ? p.Z - bottom : Fix64.Zero;
            Fix64 d2 = dx * dx + dz * dz;
            // When the point is level with the footprint on one axis, the distance is just the
            // other gap, taken exactly and without Sqrt rounding. When the point is inside, both
            // gaps are zero and this returns zero.
            return dx.Raw == 0 || dz.Raw == 0 ? (dx.Raw == 0 ? dz : dx) : Fix64.Sqrt(d2);
        }

        /// <summary>
        /// Players are shown numbered from 1, while Owner counts from 0.
        /// </summary>
        public override string ToString() =>
            $"#{Id} {Def.Id} P{Owner + 1} at ({X},{Y})" +
            $"{(Complete ? "" : " (building)")}{(Alive ? "" : " (gone)")}";
    }
}
