using System;
using System.Collections;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Pathing;

namespace WarOfTimes.Sim.Buildings
{
    /// <summary>
    /// Every building of the match; the id is the index. Entries are only ever appended and a
    /// dead one stays with <see cref="Building.Alive"/> false, so ids handed out stay valid
    /// (the capitals are placed first: capital id = player).
    /// </summary>
    public sealed class BuildingWorld : IEnumerable<Building>
    {
        private readonly GameMap _map;
        /// <summary>The units' grid: buildings block it, and gates open it to their owner.</summary>
        private readonly NavGrid _grid;
        private readonly List<Building> _list = new List<Building>();
        /// <summary>Tile → the alive building covering it, or -1.</summary>
        private readonly int[] _at;

        public BuildingWorld(GameMap map, NavGrid grid)
        {
            _map = map;
            _grid = grid;
            _at = new int[map.TileCount];
            Array.Fill(_at, -1);
        }

        public int Count => _list.Count;

        /// <summary>Bumped whenever the roster or an owner changes, so the combat grid knows to rebuild its buckets.</summary>
        public int Version { get; private set; }

        public Building this[int id] => _list[id];

        /// <summary>The alive building covering tile (x, y), or -1.</summary>
        public int At(int x, int y) => _at[_map.Index(x, y)];

        public int At(int tile) => _at[tile];

        /// <summary>
        /// A new foundation. A blocking one blocks its tiles at once: a site is never stood on,
        /// and the units there are pushed out right after.
        /// </summary>
        internal Building Add(BuildingDef def, byte owner, int x, int y, int group)
        {
            var b = new Building { Id = _list.Count, Def = def, Owner = owner, X = x, Y = y, Alive = true, Group = group };
            _list.Add(b);
            for (int ty = y; ty < y + def.Size; ty++)
                for (int tx = x; tx < x + def.Size; tx++)
                {
                    _at[_map.Index(tx, ty)] = b.Id;
                    if (def.Blocks) _grid.SetBlocked(tx, ty, true);
                }
            Version++;
            return b;
        }

        /// <summary>
        /// Completes a building: full health less what the foundation took (what the workers
        /// had already raised it to). A gate is only a gate once finished: then it opens to its owner.
        /// </summary>
        internal void Finish(Building b)
        {
            b.Complete = true;
            b.Work = b.Def.BuildTime;
            b.HitPoints = Fix64.Max(Fix64.One, Fix64.FromInt(b.Def.Hp) - b.DamageTaken);
            if (b.Def.IsGate)
            {
                _grid.SetBlocked(b.X, b.Y, false);
                _grid.SetGate(b.X, b.Y, b.Owner);
            }
        }

        /// <summary>
        /// The building is gone; its tiles open again unless the terrain or a resource still
        /// blocks them (the same test as a depleted resource uses).
        /// </summary>
        internal void Remove(Building b)
        {
            b.Alive = false;
            for (int ty = b.Y; ty < b.Y + b.Size; ty++)
                for (int tx = b.X; tx < b.X + b.Size; tx++)
                {
                    int i = _map.Index(tx, ty);
                    if (_at[i] == b.Id) _at[i] = -1;
                    if (GameMap.IsWalkableTerrain(_map.Terrain[i]) && _map.Occupant[i] < 0) _grid.SetBlocked(tx, ty, false);
                }
            if (b.Def.IsGate) _grid.SetGate(b.X, b.Y, -1);
            Version++;
        }

        /// <summary>An owner changed.</summary>
        internal void Touch() => Version++;

        /// <summary>
        /// The player's nearest finished building that takes this resource, by the distance a
        /// worker walks to its edge; ties go to the lower id. -1 if none.
        /// </summary>
        public int NearestDropOff(int player, ResourceType r, FixVec2 from) => Nearest(player, r, from, -1);

        /// <summary>The same, for a boat: only shore buildings that touch its water body.</summary>
        public int NearestShoreDropOff(int player, ResourceType r, FixVec2 from, int waterBody)
            => waterBody < 0 ? -1 : Nearest(player, r, from, waterBody);

        private int Nearest(int player, ResourceType r, FixVec2 from, int waterBody)
        {
            int best = -1;
            Fix64 bestD = Fix64.MaxValue;
            foreach (var b in _list)
            {
                if (!b.Alive || !b.Complete || b.Owner != player || !b.IsDropOff || !b.Accepts(r)) continue;
                if (waterBody >= 0 && (!b.Def.Shore || !Touches(b, waterBody))) continue;
                Fix64 d = b.DistanceTo(from);
                if (d < bestD) { bestD = d; best = b.Id; }
            }
            return best;
        }

        /// <summary>Whether a tile of the ring around the footprint lies on this water body.</summary>
        public bool Touches(Building b, int waterBody)
        {
            if (waterBody < 0) return false;
            int x1 = b.X + b.Size, y1 = b.Y + b.Size;
            for (int y = b.Y - 1; y <= y1; y++)
                for (int x = b.X - 1; x <= x1; x++)
                {
                    if (x >= b.X && x < x1 && y >= b.Y && y < y1) continue;
                    if (_map.InBounds(x, y) && _map.WaterBodyAt(_map.Index(x, y)) == waterBody) return true;
                }
            return false;
        }

        /// <summary>The player's alive buildings of one kind, finished or all.</summary>
        public int CountOf(int player, int defIndex, bool completeOnly)
        {
            int n = 0;
            foreach (var b in _list)
                if (b.Alive && b.Owner == player && b.Def.Index == defIndex && (b.Complete || !completeOnly)) n++;
            return n;
        }

        /// <summary>
        /// Everything a building holds, including the queue, housing, research and rally state
        /// that Production and Research keep here: no other hash covers them.
        /// </summary>
        public ulong ComputeHash()
        {
            StateHasher h = default;
            h.Add(_list.Count);
            foreach (var b in _list)
            {
                h.Add(b.Alive ? 1 : 0);
                if (!b.Alive) continue;
                h.Add(b.Def.Index | b.Owner << 16
                    | (b.Complete ? 1 << 24 : 0)
                    | (b.TrainStarted ? 1 << 25 : 0)
                    | (b.Housed ? 1 << 26 : 0)
                    | (int)b.Rally << 28);
                h.Add(b.X); h.Add(b.Y); h.Add(b.Group); h.Add(b.TerritoryRadius);
                h.Add(b.Work); h.Add(b.HitPoints); h.Add(b.DamageTaken);
                h.Add(b.CaptureSeconds); h.Add(b.CaptureProgress); h.Add(b.CapturingPlayer);
                h.Add(b.Cooldown); h.Add(b.LastHitBy); h.Add(b.LastHitTick);
                foreach (var owed in b.RepairOwed) h.Add(owed);
                h.Add((int)b.MineResource); h.Add(b.Deposit); h.Add(b.Farmer); h.Add(b.VisionSource);
                h.Add(b.GarrisonList.Count);
                foreach (int u in b.GarrisonList) h.Add(u);
                h.Add(b.QueueList.Count);
                foreach (int k in b.QueueList) h.Add(k);
                h.Add(b.TrainProgress);
                h.Add(b.Research); h.Add(b.ResearchCiv); h.Add(b.ResearchProgress);
                h.Add(b.RallyPoint); h.Add(b.RallyNode);
            }
            return h.Value;
        }

        internal void Save(SnapshotWriter s)
        {
            s.Int("Version", Version);
            s.Int("Count", _list.Count);
            foreach (var b in _list)
            {
                s.Row("building", b.Id);
                s.Int("Def", b.Def.Index);
                s.Int("Owner", b.Owner);
                s.Int("X", b.X);
                s.Int("Y", b.Y);
                s.Int("TerritoryRadius", b.TerritoryRadius);
                s.Bool("Alive", b.Alive);
                s.Bool("Complete", b.Complete);
                s.Fix("Work", b.Work);
                s.Fix("HitPoints", b.HitPoints);
                s.Fix("DamageTaken", b.DamageTaken);
                s.Fix("CaptureSeconds", b.CaptureSeconds);
                s.Int("CapturingPlayer", b.CapturingPlayer);
                s.Fix("CaptureProgress", b.CaptureProgress);
                s.Int("Cooldown", b.Cooldown);
                s.Int("LastHitBy", b.LastHitBy);
                s.Int("LastHitTick", b.LastHitTick);
                s.Fixes("RepairOwed", b.RepairOwed, b.RepairOwed.Length);
                s.Int("Group", b.Group);
                s.Int("MineResource", (int)b.MineResource);
                s.Int("Deposit", b.Deposit);
                s.Int("Farmer", b.Farmer);
                s.Int("VisionSource", b.VisionSource);
                s.Ints("Garrison", b.GarrisonList);
                s.Ints("Queue", b.QueueList);
                s.Fix("TrainProgress", b.TrainProgress);
                s.Bool("TrainStarted", b.TrainStarted);
                s.Bool("Housed", b.Housed);
                s.Int("Research", b.Research);
                s.Int("ResearchCiv", b.ResearchCiv);
                s.Fix("ResearchProgress", b.ResearchProgress);
                s.Int("Rally", (int)b.Rally);
                s.Vec("RallyPoint", b.RallyPoint);
                s.Int("RallyNode", b.RallyNode);
            }
            s.EndRow();
        }

        /// <summary>
        /// Restores the roster and rebuilds the tile index. The grid is left alone: the
        /// "pathing" section has already restored its blocks and gates.
        /// </summary>
        internal void Load(SnapshotReader r, GameData data, int players)
        {
            Version = r.Int(int.MinValue, int.MaxValue);
            int count = r.Int(0, int.MaxValue);
            _list.Clear();
            Array.Fill(_at, -1);
            for (int id = 0; id < count; id++)
            {
                var def = data.Buildings[r.Int(0, data.Buildings.Count - 1)];
                var b = new Building
                {
                    Id = id,
                    Def = def,
                    Owner = (byte)r.Int(0, players - 1),
                    X = r.Int(0, _map.Width - def.Size),
                    Y = r.Int(0, _map.Height - def.Size),
                    TerritoryRadius = r.Int(int.MinValue, int.MaxValue),
                    Alive = r.Bool(),
                    Complete = r.Bool(),
                    Work = r.Fix(),
                    HitPoints = r.Fix(),
                    DamageTaken = r.Fix(),
                    CaptureSeconds = r.Fix(),
                    CapturingPlayer = r.Int(-1, players - 1),
                    CaptureProgress = r.Fix(),
                    Cooldown = r.Int(int.MinValue, int.MaxValue),
                    LastHitBy = r.Int(-1, players - 1),
                    LastHitTick = r.Int(-1, int.MaxValue),
                };
                r.Fixes(b.RepairOwed, b.RepairOwed.Length);
                b.Group = r.Int(0, int.MaxValue);
                b.MineResource = (ResourceType)r.Int(0, byte.MaxValue);
                b.Deposit = r.Int(-1, int.MaxValue);
                b.Farmer = r.Int(-1, int.MaxValue);
                b.VisionSource = r.Int(-1, int.MaxValue);
                b.GarrisonList.AddRange(r.IntList());
                b.QueueList.AddRange(r.IntList());
                b.TrainProgress = r.Fix();
                b.TrainStarted = r.Bool();
                b.Housed = r.Bool();
                b.Research = r.Int(-1, int.MaxValue);
                b.ResearchCiv = r.Int(-1, int.MaxValue);
                b.ResearchProgress = r.Fix();
                b.Rally = (RallyKind)r.Int(0, (int)RallyKind.Node);
                b.RallyPoint = r.Vec();
                b.RallyNode = r.Int(-1, int.MaxValue);
                _list.Add(b);
                if (!b.Alive) continue;
                for (int ty = b.Y; ty < b.Y + def.Size; ty++)
                    for (int tx = b.X; tx < b.X + def.Size; tx++)
                        _at[_map.Index(tx, ty)] = id;
            }
        }

        /// <summary>Every entry in id order, dead ones included.</summary>
        public IEnumerator<Building> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
