using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;

namespace WarOfTimes.Sim.Buildings
{
    /// <summary>
    /// A rectangle of corners whose heights were levelled for a building: corners X0..X1 by Y0..Y1,
    /// so the tiles whose ground changed are X0-1..X1 by Y0-1..Y1 (what the terrain view rebuilds).
    /// </summary>
    public readonly struct TerrainEdit
    {
        /// <summary>
        /// All four bounds are inclusive corner coordinates, so X1 is the building's x plus its
        /// size.
        /// </summary>
        public readonly int X0, Y0, X1, Y1;

        internal TerrainEdit(int x0, int y0, int x1, int y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
    }

    /// <summary>
    /// Where a building may stand, and the ground work its placement does.
    /// </summary>
    public sealed class Placement
    {
        private readonly GameMap _map;
        private readonly BuildingWorld _buildings;
        private readonly Territory _territory;
        private readonly ResourceWorld _resources;
        private readonly Visibility _vision;
        private readonly RulesDef _rules;
        private readonly List<TerrainEdit> _edits = new List<TerrainEdit>();

        /// <summary>The water side of a footprint, in the order sides are tried: west, east, low y, high y.</summary>
        private static readonly FixVec2[] SideFacing =
        {
            new FixVec2(-Fix64.One, Fix64.Zero), new FixVec2(Fix64.One, Fix64.Zero),
            new FixVec2(Fix64.Zero, -Fix64.One), new FixVec2(Fix64.Zero, Fix64.One),
        };

        public Placement(GameMap map, BuildingWorld buildings, Territory territory, ResourceWorld resources, Visibility vision, RulesDef rules)
        {
            _map = map;
            _buildings = buildings;
            _territory = territory;
            _resources = resources;
            _vision = vision;
            _rules = rules;
        }

        /// <summary>Every levelling so far, oldest first. Append-only, so a view can catch up from its last count.</summary>
        public IReadOnlyList<TerrainEdit> TerrainEdits => _edits;

        /// <summary>
        /// Whether the building may stand with its low corner at (x, y). The rules are tried in a fixed order and
        /// the first one the footprint breaks is the answer, so the player is told the most basic problem.
        /// Territory is only asked for when <paramref name="needTerritory"/> (scenario and ring set-up skip it), and
        /// never of a shore building: the map puts the coast well beyond a town's territory, behind each start, and
        /// that is where the AI looks for its dock.
        /// </summary>
        public PlacementResult Check(int player, BuildingDef def, int x, int y, bool needTerritory)
        {
            int size = def.Size;
            if (!OnMap(x, y, size)) return PlacementResult.OutOfBounds;

            bool depositMine = def.Mine is { Deposit: true };
            // Every flag is gathered over the whole footprint first; the fixed order below then
            // picks which one to report.
            bool water = false, cliff = false, steep = false, building = false, resource = false, rubble = false;
            bool deposit = false, owned = true;
            for (int ty = y; ty < y + size; ty++)
            for (int tx = x; tx < x + size; tx++)
            {
                int t = _map.Index(tx, ty);
                TerrainKind terrain = _map.Terrain[t];
                // A ford counts as water.
                water |= terrain == TerrainKind.Water || terrain == TerrainKind.Ford;
                cliff |= terrain == TerrainKind.Cliff;
                steep |= _map.TileRelief(tx, ty) > _rules.MaxReliefPerTile;
                building |= _buildings.At(tx, ty) >= 0;
                // A deposit mine stands on its deposit, so the deposit's own tiles are not in its way.
                int node = _resources.DepositAt(tx, ty);
                // Animals are always in the way. An occupant is not in the way on a deposit tile
                // under a deposit mine.
                resource |= (_map.Occupant[t] >= 0 && !(depositMine && node >= 0)) || _resources.AnimalOn(tx, ty);
                // Mines may stand on rubble; other buildings may not.
                rubble |= !def.IsMine && _resources.RubbleAt(tx, ty) >= 0;
                // A deposit counts only if it holds a resource this mine yields.
                deposit |= depositMine && node >= 0 && def.Mine.Yields(_resources.DepositResource(node));
                // Every tile must be owned for the footprint to pass.
                owned &= !needTerritory || def.Shore || _territory.IsOwnedBy(t, player);
            }
            if (water) return PlacementResult.Water;
            if (cliff) return PlacementResult.Cliff;
            if (steep) return PlacementResult.TooSteep;
            if (building) return PlacementResult.BuildingInTheWay;
            if (resource) return PlacementResult.ResourceInTheWay;
            if (rubble) return PlacementResult.Rubble;
            if (depositMine && !deposit) return PlacementResult.NeedsDeposit;
            if (!owned) return PlacementResult.NotOwnTerritory;
            // The shore test comes last, after every footprint rule has passed.
            if (def.Shore && ShoreSide(x, y, size) < 0) return PlacementResult.NeedsShore;
            return PlacementResult.Ok;
        }

        /// <summary>Whether the whole size-square footprint with its low corner at (x, y) lies on the map.</summary>
        private bool OnMap(int x, int y, int size) => x >= 0 && y >= 0 && x + size <= _map.Width && y + size <= _map.Height;

        /// <summary>
        /// How far the building would claim from here, before the owner's research bonus (Territory adds that).
        /// A hill building adds its hill's territory when it crowns an outcrop no other hill building holds.
        /// </summary>
        public int TerritoryRadius(BuildingDef def, int x, int y)
        {
            var hill = def.Hill;
            if (hill == null || !IsHill(hill, x, y, def.Size) || HillTaken(hill, x, y, def.Size)) return def.Territory;
            return def.Territory + hill.Territory;
        }

        /// <summary>
        /// An outcrop: the footprint's mean ground stands the hill's height above the mean ground of the corners
        /// on the square ring its radius out (corners off the map are left out). Read before levelling, which
        /// keeps the mean, so the answer does not change once the building stands. The AI asks about spots whose
        /// footprint runs off the map: those are no hill.
        /// </summary>
        private bool IsHill(HillDef hill, int x, int y, int size)
        {
            if (!OnMap(x, y, size)) return false;
            long site = MeanCorner(x, y, size);
            int r = hill.Radius;
            long sum = 0;
            int n = 0;
            // The ring lies r corners out on each side of the footprint's corner square. Size 2
            // with radius 1 spans 5 by 5 corners, which is 16 ring corners.
            for (int cy = y - r; cy <= y + size + r; cy++)
            for (int cx = x - r; cx <= x + size + r; cx++)
            {
                bool ring = cy == y - r || cy == y + size + r || cx == x - r || cx == x + size + r;
                // Corner coordinates run up to Width and Height inclusive, because there is one
                // more corner than tiles on each axis.
                if (!ring || cx < 0 || cy < 0 || cx > _map.Width || cy > _map.Height) continue;
                sum += _map.CornerHeight[_map.CornerIndex(cx, cy)].Raw;
                n++;
            }
            // Both sides are raw fixed-point values, and the ring mean truncates under integer
            // division.
            return n > 0 && site - sum / n >= hill.Height.Raw;
        }

        /// <summary>
        /// A standing (or rising) hill building within the hill's radius already holds this outcrop, and a second
        /// one there would not reach past it, so it gets no hill bonus (the AI's hill search reads it so).
        /// </summary>
        private bool HillTaken(HillDef hill, int x, int y, int size)
        {
            int r = hill.Radius;
            for (int i = 0; i < _buildings.Count; i++)
            {
                var b = _buildings[i];
                if (!b.Alive || b.Def.Hill == null) continue;
                // This is a rectangle overlap test against the footprint grown by the hill radius
                // on every side.
                if (b.X < x + size + r && b.X + b.Size > x - r && b.Y < y + size + r && b.Y + b.Size > y - r) return true;
            }
            return false;
        }

        /// <summary>
        /// Flattens the footprint: every corner takes the mean of their heights, so the ground neither gains
        /// nor loses on the whole. The tiles around see the new ground, sight over it is recast, and the edit is
        /// recorded for the terrain view and the snapshot.
        /// </summary>
        internal void Level(int x, int y, int size)
        {
            // The raw mean truncates, so the levelled total can fall short of the old one by less
            // than (size+1)² raw units.
            var height = Fix64.FromRaw(MeanCorner(x, y, size));
            for (int cy = y; cy <= y + size; cy++)
            for (int cx = x; cx <= x + size; cx++)
                _map.CornerHeight[_map.CornerIndex(cx, cy)] = height;

            // These are all the tiles that touch a changed corner, clamped to the map.
            for (int ty = System.Math.Max(0, y - 1); ty <= System.Math.Min(_map.Height - 1, y + size); ty++)
            for (int tx = System.Math.Max(0, x - 1); tx <= System.Math.Min(_map.Width - 1, x + size); tx++)
            {
                int t = _map.Index(tx, ty);
                _vision.RefreshGround(t);
                _vision.RefreshSourcesNear(t);
            }
            _edits.Add(new TerrainEdit(x, y, x + size, y + size));
        }

        /// <summary>Mean raw height of the footprint's (size+1)² corners.</summary>
        private long MeanCorner(int x, int y, int size)
        {
            long sum = 0;
            for (int cy = y; cy <= y + size; cy++)
            for (int cx = x; cx <= x + size; cx++)
                sum += _map.CornerHeight[_map.CornerIndex(cx, cy)].Raw;
            // Size 2 averages 9 corners.
            return sum / ((size + 1) * (size + 1));
        }

        /// <summary>
        /// The deposit (live or rubble) of a resource the mine yields under its footprint, first in row order, or
        /// -1: what a deposit mine works. Other buildings have none.
        /// </summary>
        public int DepositFor(BuildingDef def, int x, int y)
        {
            if (def.Mine is not { Deposit: true }) return -1;
            for (int ty = y; ty < y + def.Size; ty++)
            for (int tx = x; tx < x + def.Size; tx++)
            {
                int node = _resources.DepositAt(tx, ty);
                if (node >= 0 && def.Mine.Yields(_resources.DepositResource(node))) return node;
            }
            return -1;
        }

        /// <summary>
        /// The first spot Check accepts (territory required), searching square rings outward from (x, y) up to
        /// <paramref name="radius"/>; each ring row by row, low y first, low x first, so every peer finds the same one.
        /// </summary>
        public bool FindSpotNear(int player, BuildingDef def, int x, int y, int radius, out int sx, out int sy)
        {
            // Ring 0 is the spot itself, so the requested spot wins whenever Check accepts it.
            for (int r = 0; r <= radius; r++)
            for (int dy = -r; dy <= r; dy++)
            {
                // The top and bottom rows of a ring are whole; the rows between have only their two ends.
                bool edge = dy == -r || dy == r;
                // On a middle row the step is 2r, so with r = 2 only dx = -2 and dx = 2 are tried.
                // At dx == r the step drops to 1, which ends the row.
                for (int dx = -r; dx <= r; dx += edge || dx == r ? 1 : 2 * r)
                {
                    if (Check(player, def, x + dx, y + dy, true) != PlacementResult.Ok) continue;
                    sx = x + dx; sy = y + dy;
                    return true;
                }
            }
            sx = sy = -1;
            return false;
        }

        /// <summary>The unit vector toward the footprint's water side, for turning a shore building's model; zero when none.</summary>
        public FixVec2 ShoreFacing(int x, int y, int size)
        {
            int side = ShoreSide(x, y, size);
            return side < 0 ? FixVec2.Zero : SideFacing[side];
        }

        /// <summary>The first side (west, east, low y, high y) whose whole length borders navigable water, or -1.</summary>
        private int ShoreSide(int x, int y, int size)
        {
            for (int side = 0; side < 4; side++)
            {
                bool all = true;
                for (int i = 0; i < size && all; i++)
                {
                    // The sides are the column x-1, the column x+size, the row y-1 and the row
                    // y+size; i walks along the side.
                    int tx = side == 0 ? x - 1 : side == 1 ? x + size : x + i;
                    int ty = side == 2 ? y - 1 : side == 3 ? y + size : y + i;
                    all = _map.IsNavigable(tx, ty);
                }
                if (all) return side;
            }
            return -1;
        }

        /// <summary>
        /// The tiles (y * width + x) a wall from one tile to another covers, in order from the start, at most
        /// <paramref name="maxLength"/>. It goes in two straight runs: the diagonal steps first, then the straight
        /// ones, so pieces join in eight directions and any three tiles away from the one bend lie in a line, as a
        /// gate needs. Both ends must be on the map; every tile then is.
        /// </summary>
        public static List<int> WallLine(int x0, int y0, int x1, int y1, int width, int maxLength)
        {
            int dx = x1 - x0, dy = y1 - y0;
            int sx = System.Math.Sign(dx), sy = System.Math.Sign(dy);
            int ax = System.Math.Abs(dx), ay = System.Math.Abs(dy);
            // From (0,0) to (5,2) the wall takes two diagonal steps to (2,2), then three along x
            // to (5,2): 6 tiles.
            int diagonal = System.Math.Min(ax, ay), steps = System.Math.Max(ax, ay);
            var tiles = new List<int>();
            int x = x0, y = y0;
            // maxLength cuts the far end off; the start tile is always first.
            for (int i = 0; i <= steps && tiles.Count < maxLength; i++)
            {
                tiles.Add(y * width + x);
                if (i < diagonal) { x += sx; y += sy; }
                else if (ax > ay) x += sx;
                else y += sy;
            }
            return tiles;
        }

        /// <summary>The edit list; the heights themselves are in the map section, stored against the pristine map.</summary>
        internal void Save(SnapshotWriter s)
        {
            s.Int("TerrainEdits", _edits.Count);
            for (int i = 0; i < _edits.Count; i++)
            {
                var e = _edits[i];
                s.Row("edit", i);
                s.Int("X0", e.X0);
                s.Int("Y0", e.Y0);
                s.Int("X1", e.X1);
                s.Int("Y1", e.Y1);
                s.EndRow();
            }
        }

        internal void Load(SnapshotReader r)
        {
            // The field order here must match Save: the count, then X0, Y0, X1, Y1 for each edit.
            int n = r.Int(0, int.MaxValue);
            _edits.Clear();
            for (int i = 0; i < n; i++)
            {
                // Corner coordinates are allowed up to Width and Height inclusive.
                int x0 = r.Int(0, _map.Width), y0 = r.Int(0, _map.Height);
                int x1 = r.Int(0, _map.Width), y1 = r.Int(0, _map.Height);
                _edits.Add(new TerrainEdit(x0, y0, x1, y1));
            }
        }
    }
}
