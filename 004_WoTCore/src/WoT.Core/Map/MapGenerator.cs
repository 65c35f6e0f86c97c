using System;
using System.Collections.Generic;
using WarOfTimes.Math;

namespace WarOfTimes.Sim.Map;

using Math = System.Math;

/// <summary>
/// Turns a seed and settings into a playable map.  Pure: no RNG is shared with a running
/// game, so a cached map never depends on what else the process has generated first.
///
/// Everything is computed in fixed point, so the same seed and settings give the same
/// map on every machine.
/// </summary>
public sealed class MapGenerator
{
    const int ForestCoverPercent = 16;
    const int StartFlatRadius = 12;
    const int StartBlendRadius = 22;
    const int StartClearRadius = 16;
    const int StartSquareHalf = 6;
    const int MinPlateauTiles = 60;
    const int TreeWood = 100;
    const int GoldAmount = 1600;
    const int StoneAmount = 1200;
    const int CoalAmount = 2000;
    const int BerryFood = 125;
    const int DeerFood = 100;
    const int FishFood = 250;
    const int FishMinOffshore = 3;

    static readonly Fix64 RingRadius = Fix64.Parse("0.36");
    /// <summary>Island radius, as a share of the land size.</summary>
    static readonly Fix64 ContinentRadius = Fix64.Parse("0.5642");
    static readonly Fix64 CoastWobble = Fix64.Parse("0.12");

    static readonly Fix64 SeaShelf = Fix64.Parse("-0.5");
    static readonly Fix64 SeaDeep = Fix64.FromInt(-5);
    static readonly Fix64 HillBase = Fix64.FromInt(2);
    static readonly Fix64 HillRange = Fix64.FromInt(8);
    static readonly Fix64 PlateauRise = Fix64.FromInt(7);
    static readonly Fix64 PlateauLow = Fix64.Parse("0.60");
    static readonly Fix64 PlateauHigh = Fix64.Parse("0.64");
    static readonly Fix64 BankHeight = Fix64.Parse("1.25");
    static readonly Fix64 ShoreHeight = Fix64.Parse("1.1");
    static readonly Fix64 FordBed = Fix64.Parse("0.7");
    static readonly Fix64 RiverBed = Fix64.Parse("-0.2");
    static readonly Fix64 LakeBed = Fix64.Parse("-0.6");
    // A dry tile whose relief exceeds these is cliff or rock.
    static readonly Fix64 CliffRelief = Fix64.Parse("1.8");
    static readonly Fix64 RockRelief = Fix64.Parse("0.9");

    static readonly int[] Dx4 = { 1, 0, -1, 0 };
    static readonly int[] Dy4 = { 0, 1, 0, -1 };

    readonly MapSettings _settings;
    readonly GameMap _map;
    readonly int _w, _h;
    Pcg32 _rng;
    readonly uint _seedHills, _seedPlateau, _seedMeander, _seedRiverWidth,
                  _seedLake, _seedForest, _seedCoast;

    readonly int _land;                          // land tiles the size tiers promise
    readonly Fix64 _centre, _radius, _wobble;
    readonly byte[] _water;
    readonly int[] _waterDist;
    int[] _landDist;
    readonly Fix64[] _landHeight;
    readonly bool[] _forcedOpen, _keepClear;
    Fix64 _ringRotation;

    MapGenerator(MapSettings settings)
    {
        settings.Validate();
        _settings = settings;
        _map = new GameMap(settings);
        _w = _map.Width;
        _h = _map.Height;
        _rng = new Pcg32(settings.Seed, 0x0b);
        // Seeds come off the main stream in this order, and later steps keep drawing from the same
        // stream. Adding or reordering a draw anywhere changes every map for a given seed.
        _seedHills = _rng.NextUInt();
        _seedPlateau = _rng.NextUInt();
        _seedMeander = _rng.NextUInt();
        _seedRiverWidth = _rng.NextUInt();
        _seedLake = _rng.NextUInt();
        _seedForest = _rng.NextUInt();
        _seedCoast = _rng.NextUInt();

        _land = GameMap.LandTilesFor(settings.Size);
        _centre = Fix64.FromInt(_w) / 2;
        _radius = Fix64.FromInt(_land) * ContinentRadius;
        _wobble = _radius * CoastWobble;

        _water = new byte[_w * _h];
        _waterDist = new int[_w * _h];
        _landHeight = new Fix64[(_w + 1) * (_h + 1)];
        _forcedOpen = new bool[_w * _h];
        _keepClear = new bool[_w * _h];
    }

    public static GameMap Generate(MapSettings settings) => new MapGenerator(settings).Run();

    GameMap Run()
    {
        // The order of these steps matters. The river uses the ring rotation that PlaceStarts
        // sets, and lakes need the water distance. Heights read the water distance again after the
        // lakes are placed. Resources need the terrain and reachability that ConnectTerrain
        // settles. Forests must avoid placed nodes and keep-clear areas. Fish come after
        // CompactResources has rebuilt the occupant grid.
        PlaceStarts();
        CarveSea();
        CarveRiver();
        ComputeWaterDistance();
        PlaceLakes();
        ComputeWaterDistance();
        ComputeLandHeights();
        ComposeTerrain();
        ConnectTerrain();
        PlaceHomeResources();
        PlaceContestedResources();
        PlaceCoal();
        GrowForests();
        ConnectResources();
        CompactResources();
        PlaceFish();

        // The map keeps a simpler water kind; fords count as river.
        for (int i = 0; i < _water.Length; i++)
        {
            // Fords count as river here.
            _map.Water[i] = _water[i] == WaterNone ? WaterKind.None
                          : _water[i] == WaterSea ? WaterKind.Sea
                          : _water[i] == WaterLake ? WaterKind.Lake : WaterKind.River;
        }
        return _map;
    }

    // --- players and geography ---------------------------------------------------

    /// <summary>
    /// Players sit on a ring round the middle, spread evenly by angle from a random
    /// rotation, with a little jitter in both angle and radius.
    /// </summary>
    void PlaceStarts()
    {
        int n = _settings.Players;
        _ringRotation = Fix64.TwoPi * _rng.NextFix01();
        var core = _centre;
        var ringR = Fix64.FromInt(_land) * RingRadius;
        // The angle moves by at most ±15% of half the gap between players. For four players that
        // is about ±0.118 radians. The radius moves by ±4%.
        var angularJitter = (Fix64.Pi / n) * Fix64.Parse("0.15");
        for (int p = 0; p < n; p++)
        {
            var angle = _ringRotation + (Fix64.TwoPi * p) / n
                      + (_rng.NextFix01() - Fix64.Half) * 2 * angularJitter;
            var r = ringR * (Fix64.One + (_rng.NextFix01() - Fix64.Half) * Fix64.Parse("0.08"));
            int tx = (core + Fix64.Cos(angle) * r).FloorToInt();
            int ty = (core + Fix64.Sin(angle) * r).FloorToInt();
            // A start can land on any terrain. ConnectTerrain throws if it is not walkable.
            _map.StartTiles[p] = _map.Index(tx, ty);
        }
    }

    /// <summary>Four times the squared distance from a height corner to a tile's centre.</summary>
    int CornerToTileD2x4(int cx, int cy, int tile)
    {
        int tileX = tile % _w, tileY = tile / _w;
        // Doubling both coordinates keeps the tile centre (x + 0.5) an integer. For example,
        // corner (0,0) against tile 0 gives dx = dy = -1, so 2, which is four times the true 0.5.
        int dx = 2 * cx - (2 * tileX + 1), dy = 2 * cy - (2 * tileY + 1);
        return dx * dx + dy * dy;
    }

    int TileToTileD2(int a, int b)
    {
        int dx = a % _w - b % _w, dy = a / _w - b / _w;
        return dx * dx + dy * dy;
    }

    int NearestStartD2(int tile)
    {
        int best = int.MaxValue;
        foreach (int s in _map.StartTiles) best = Math.Min(best, TileToTileD2(tile, s));
        return best;
    }

    // --- the sea and the river ---------------------------------------------------

    /// <summary>
    /// Everything outside the wobbly island outline is sea.  Land cut off from the middle
    /// becomes sea, and sea cut off from the outer sea becomes land, so there is one
    /// island and one sea.
    /// </summary>
    void CarveSea()
    {
        for (int y = 0; y < _h; y++)
        {
            for (int x = 0; x < _w; x++)
            {
                var offsetX = Fix64.FromInt(x) + Fix64.Half - _centre;
                var offsetY = Fix64.FromInt(y) + Fix64.Half - _centre;
                var pos = new FixVec2(offsetX, offsetY);
                var rad = _radius + (FixNoise.Fractal(_seedCoast, x, y, 96, 4) - Fix64.Half) * 2 * _wobble;
                if (pos.LengthSquared > rad * rad)
                {
                    _water[_map.Index(x, y)] = WaterSea;
                }
            }
        }

        // Tile 0, the top-left corner, is taken as the outer sea. Any other sea component is an
        // enclosed pond and turns back into land.
        int mid = _map.Index(_w / 2, _h / 2);
        int[] landLabels = LabelComponents((i) => _water[i] == WaterNone, out _);
        for (int i = 0; i < landLabels.Length; i++)
        {
            if (_water[i] == WaterNone && landLabels[i] != landLabels[mid]) _water[i] = WaterSea;
        }
        int[] seaLabels = LabelComponents((i) => _water[i] == WaterSea, out _);
        for (int i = 0; i < seaLabels.Length; i++)
        {
            if (_water[i] == WaterSea && seaLabels[i] != seaLabels[0]) _water[i] = WaterNone;
        }
    }

    void CarveRiver()
    {
        int n = _settings.Players;
        var mode = _settings.River is not RiverMode.Random
            ? _settings.River
            : (_rng.Chance(50) ? RiverMode.ToSea : RiverMode.Inland);
        _map.River = mode;
        bool toSea = mode is RiverMode.ToSea;

        var basis = _ringRotation + Fix64.Pi / n;
        // n / 2 is integer division. For n = 3 the source sits a third of a turn from the mouth.
        // Because basis lies half a gap past a player, adding whole gaps keeps the source between
        // players as well. For even n the offset is exactly half a turn.
        var oppositeBasis = n >= 2
            ? basis + Fix64.TwoPi * (n / 2) / n
            : basis + Fix64.Pi;

        // Mouth and source lie roughly opposite, between players, so the river runs
        // through the middle of the map.  A river to the sea starts its mouth beyond
        // the coast; an inland one keeps both ends well inside it.
        var mouthRadius = toSea ? _radius + _wobble + Fix64.FromInt(4) : _radius - _wobble - Fix64.FromInt(StartFlatRadius);
        var middle = new FixVec2(_centre, _centre);
        var mouth = new FixVec2(_centre, _centre) + new FixVec2(Fix64.Cos(basis), Fix64.Sin(basis)) * mouthRadius;
        var source = new FixVec2(_centre, _centre)
            + new FixVec2(Fix64.Cos(oppositeBasis), Fix64.Sin(oppositeBasis)) * mouthRadius;
        Fix64 amplitude = Fix64.FromInt(_land) * Fix64.Parse("0.06");

        Fix64 meanWidth = Fix64.FromInt(toSea ? 3 : 2);
        Fix64 widthSpread = toSea ? Fix64.One : Fix64.Parse("1.5");

        // Walk the path now so the widths can know their neighbours; stamp afterwards.
        int span = mouthRadius.FloorToInt();
        // The first leg covers mouth to middle in span unit steps, and the second covers middle to
        // source.
        int steps = 2 * span;
        var path = new FixVec2[steps + 1];
        var widthOf = new Fix64[steps + 1];
        int firstLand = -1, lastLand = -1;
        for (int i = 0; i <= steps; i++)
        {
            // Two straight legs, mouth to middle and middle to source, with a side
            // wander that is damped near the middle so the legs join without a kink.
            bool firstLeg = i <= span;
            var from = firstLeg ? mouth : middle;
            var along = ((firstLeg ? middle : source) - from).Normalized;
            var side = new FixVec2(-along.Z, along.X);
            int d = firstLeg ? i : i - span;
            // The damping is zero at the middle step and full from 24 steps away from it.
            var damping = FixNoise.SmoothStep(Fix64.Zero, Fix64.FromInt(24), Fix64.FromInt(Math.Abs(i - span)));
            var wander = (FixNoise.Fractal(_seedMeander, i, 0, 48, 3) - Fix64.Half) * 2 * amplitude * damping;
            path[i] = from + along * Fix64.FromInt(d) + side * wander;
            widthOf[i] = meanWidth + widthSpread * FixNoise.Value(_seedRiverWidth, i, 0, 40);
            int tx = path[i].X.FloorToInt(), ty = path[i].Z.FloorToInt();
            if (_map.InBounds(tx, ty) && _water[_map.Index(tx, ty)] != WaterSea)
            {
                if (firstLand < 0) firstLand = i;
                lastLand = i;
            }
            // Only dry tiles take river, so sea and lake stay as they are.
            StampDisc(path[i], widthOf[i], WaterRiver, 0);
        }
        if (!toSea)
        {
            // An inland river starts and ends in a lake.
            StampDisc(mouth, Fix64.FromInt(6), WaterLake, 0);
            StampDisc(source, Fix64.FromInt(6), WaterLake, 0);
        }

        // The stretch over land gets fords: one per player, at least two and at
        // most eight.
        int fords = Math.Min(8, Math.Max(2, n));
        for (int f = 0; f < fords; f++)
        {
            // For example, 4 fords with land from step 10 to step 110 land at steps 30, 50, 70 and
            // 90.
            int step = firstLand + (lastLand - firstLand) * (f + 1) / (fords + 1);
            // A radius one wider than the river turns its whole width into ford, and only river
            // tiles change.
            StampDisc(path[step], widthOf[step] + Fix64.One, WaterFordBed, WaterRiver);
        }
        _map.FordCount = fords;
    }

    /// <summary>
    /// Stamps a centre-rule tile mask: a tile is within when its midpoint is.
    /// overwriteOnly limits the stamp to tiles of that kind, so a ford in a river
    /// stays a ford instead of becoming deep water (or the reverse).
    /// </summary>
    void StampDisc(FixVec2 centre, Fix64 radius, byte kind, byte overwriteOnly)
    {
        // Flooring and adding 1 covers every tile whose centre can lie within the radius.
        int bound = radius.FloorToInt() + 1;
        int cx = centre.X.FloorToInt(), cy = centre.Z.FloorToInt();
        var r2 = radius * radius;
        for (int y = cy - bound; y <= cy + bound; y++)
        {
            for (int x = cx - bound; x <= cx + bound; x++)
            {
                if (!_map.InBounds(x, y)) continue;
                var tileCenter = new FixVec2(Fix64.FromInt(x) + Fix64.Half, Fix64.FromInt(y) + Fix64.Half);
                if (FixVec2.DistanceSquared(tileCenter, centre) > r2) continue;
                int index = _map.Index(x, y);
                if (_water[index] == overwriteOnly) _water[index] = kind;
            }
        }
    }

    /// <summary>
    /// Lakes are a small count that grows with map size, placed clear of every start and
    /// far from other water, and the water distance is recomputed after each one.
    /// </summary>
    void PlaceLakes()
    {
        int wanted = 1 + (byte)_settings.Size;
        int placed = 0;
        // After 400 tries it stops quietly, so fewer lakes than wanted can be placed.
        for (int attempt = 0; attempt < 400 && placed < wanted; attempt++)
        {
            int radius = _rng.Range(5, 11);
            // Keeping the centre radius + 8 tiles from the edge keeps the scan box, which reaches
            // radius + 3, inside the map.
            int x = _rng.Range(radius + 8, _w - radius - 8);
            int y = _rng.Range(radius + 8, _h - radius - 8);
            int mid = _map.Index(x, y);
            // For a radius of 5, the lake centre must be at least 35 tiles from every start.
            int safe = radius + StartBlendRadius + 8;
            if (NearestStartD2(mid) < safe * safe) continue;
            // This is measured in thirds, so radius + 8 tiles. A radius of 5 needs 39, which is 13
            // tiles.
            if (_waterDist[mid] < (radius + 8) * 3) continue;   // clear of other water

            for (int dy = y - radius - 3; dy <= y + radius + 3; dy++)
            {
                for (int dx = x - radius - 3; dx <= x + radius + 3; dx++)
                {
                    // With noise between 0 and 1, the edge lies between 0.8 and 1.2 radii. Only
                    // dry tiles turn to lake, so the river survives.
                    var wiggle = Fix64.Parse("0.8") + Fix64.Parse("0.4") * FixNoise.Value(_seedLake, dx, dy, 5);
                    Fix64 effective = Fix64.FromInt(radius) * wiggle;
                    int ldx = dx - x, ldy = dy - y;
                    if (Fix64.FromInt(ldx * ldx + ldy * ldy) <= effective * effective
                        && _water[_map.Index(dx, dy)] == WaterNone)
                    {
                        _water[_map.Index(dx, dy)] = WaterLake;
                    }
                }
            }
            placed++;
            ComputeWaterDistance();   // later lakes must keep clear of this one too
        }
        _map.LakeCount = placed;
    }

    void ComputeWaterDistance()
    {
        for (int i = 0; i < _waterDist.Length; i++) _waterDist[i] = _water[i] != WaterNone ? 0 : Far;
        Chamfer(_waterDist);
    }

    void ComputeLandDistance()
    {
        _landDist = new int[_w * _h];
        for (int i = 0; i < _landDist.Length; i++) _landDist[i] = _water[i] != WaterSea ? 0 : Far;
        Chamfer(_landDist);
    }

    /// <summary>
    /// Far leaves ample headroom, so adding 3 or 4 in Chamfer cannot overflow an int.
    /// </summary>
    const int Far = 1 << 28;

    /// <summary>8-neighbour chamfer distance, in thirds (orthogonal 3, diagonal 4).</summary>
    void Chamfer(int[] dist)
    {
        for (int y = 0; y < _h; y++)
        {
            for (int x = 0; x < _w; x++)
            {
                int i = y * _w + x, d = dist[i];
                if (x > 0) d = Math.Min(d, dist[i - 1] + 3);
                if (y > 0)
                {
                    d = Math.Min(d, dist[i - _w] + 3);
                    if (x > 0) d = Math.Min(d, dist[i - _w - 1] + 4);
                    if (x < _w - 1) d = Math.Min(d, dist[i - _w + 1] + 4);
                }
                dist[i] = d;
            }
        }
        for (int y = _h - 1; y >= 0; y--)
        {
            for (int x = _w - 1; x >= 0; x--)
            {
                int i = y * _w + x, d = dist[i];
                if (x < _w - 1) d = Math.Min(d, dist[i + 1] + 3);
                if (y < _h - 1)
                {
                    d = Math.Min(d, dist[i + _w] + 3);
                    if (x < _w - 1) d = Math.Min(d, dist[i + _w + 1] + 4);
                    if (x > 0) d = Math.Min(d, dist[i + _w - 1] + 4);
                }
                dist[i] = d;
            }
        }
    }

    /// <summary>The tile nearest a height corner, clamped into the map.</summary>
    int CornerTile(int cx, int cy) => _map.Index(Math.Min(cx, _w - 1), Math.Min(cy, _h - 1));

    /// <summary>The height a corner has absent any start: hills and plateaux, sinking to bank height near water.</summary>
    Fix64 NaturalHeight(int cx, int cy, Fix64 startDistance)
    {
        // The chamfer value is in thirds, so this gives tiles. The cap of 3000 thirds (1000 tiles)
        // bounds tiles that still hold Far because no water was found.
        var offshore = Fix64.Ratio(Math.Min(_waterDist[CornerTile(cx, cy)], 3000), 3);
        var hills = HillBase + HillRange * FixNoise.Fractal(_seedHills, cx, cy, 64, 4);
        var plateau = FixNoise.SmoothStep(PlateauLow, PlateauHigh, FixNoise.Fractal(_seedPlateau, cx, cy, 56, 3));
        // Plateaux fade in between 6 and 16 tiles from water and between StartBlendRadius and 32
        // tiles from the nearest start.
        plateau = plateau * FixNoise.SmoothStep(Fix64.FromInt(6), Fix64.FromInt(16), offshore)
                          * FixNoise.SmoothStep(Fix64.FromInt(StartBlendRadius), Fix64.FromInt(32), startDistance);
        hills += plateau * PlateauRise;
        // Within 10 tiles of water the corner eases down towards bank height, so coasts slope
        // instead of dropping.
        return FixNoise.Lerp(BankHeight, hills, FixNoise.SmoothStep(Fix64.Zero, Fix64.FromInt(10), offshore));
    }

    /// <summary>
    /// Each corner takes the height of its nearest start within StartFlatRadius, so the
    /// start area is flat, and blends into the natural terrain out to StartBlendRadius.
    /// </summary>
    void ComputeLandHeights()
    {
        int n = _settings.Players;
        var startHeight = new Fix64[n];
        for (int p = 0; p < n; p++)
        {
            int s = _map.StartTiles[p];
            startHeight[p] = NaturalHeight(s % _w, s / _w, Fix64.Zero);
        }

        for (int cy = 0; cy <= _h; cy++)
        {
            for (int cx = 0; cx <= _w; cx++)
            {
                int who = 0, bestD2 = int.MaxValue;
                for (int p = 0; p < n; p++)
                {
                    int d2 = CornerToTileD2x4(cx, cy, _map.StartTiles[p]);
                    if (d2 < bestD2) { bestD2 = d2; who = p; }
                }
                // Dividing by 4 undoes the doubling in CornerToTileD2x4. For example, bestD2 = 400
                // gives a distance of 10 tiles.
                var distance = Fix64.Sqrt(Fix64.FromInt(bestD2) / 4);   // D2x4 is four times the squared distance
                var natural = NaturalHeight(cx, cy, distance);
                _landHeight[_map.CornerIndex(cx, cy)] = FixNoise.Lerp(
                    startHeight[who], natural,
                    FixNoise.SmoothStep(Fix64.FromInt(StartFlatRadius), Fix64.FromInt(StartBlendRadius), distance));
            }
        }
    }

    /// <summary>
    /// Corner heights become the map's heights.  A corner touching only land keeps its
    /// land height; one touching both land and water is shore; one touching only water
    /// takes the floor of that water (ford, river, lake or sea bed).  Tiles then get a
    /// kind from their water state, their relief and their distance from water.
    /// </summary>
    void ComposeTerrain()
    {
        for (int cy = 0; cy <= _h; cy++)
        {
            for (int cx = 0; cx <= _w; cx++)
            {
                bool sea = false, river = false, fordBed = false, lake = false, dry = false;
                for (int y = cy - 1; y <= cy; y++)
                    for (int x = cx - 1; x <= cx; x++)
                    {
                        if (!_map.InBounds(x, y)) continue;
                        switch (_water[_map.Index(x, y)])
                        {
                            case WaterNone: dry = true; break;
                            case WaterFordBed: fordBed = true; break;
                            case WaterRiver: river = true; break;
                            case WaterLake: lake = true; break;
                            default: sea = true; break;
                        }
                    }
                int ci = _map.CornerIndex(cx, cy);
                // Priority is shore when any dry tile touches the corner, then ford, river, lake
                // and finally sea bed. Out-of-bounds tiles are skipped, so edge corners look at
                // fewer than four tiles.
                _map.CornerHeight[ci] = !sea && !river && !lake && !fordBed ? _landHeight[ci]
                    : dry ? ShoreHeight : fordBed ? FordBed : river ? RiverBed : lake ? LakeBed
                    : SeaBed(cx, cy);
            }
        }

        for (int y = 0; y < _h; y++)
        {
            for (int x = 0; x < _w; x++)
            {
                int i = _map.Index(x, y);
                TerrainKind kind;
                switch (_water[i])
                {
                    case WaterSea:
                        kind = TerrainKind.Water;
                        break;
                    case WaterFordBed:
                        kind = TerrainKind.Ford;
                        break;
                    case WaterRiver: case WaterLake:
                        // The four corners of a water tile are water level, so its
                        // relief below says nothing about the land around it.
                        kind = TerrainKind.Water;
                        break;
                    default:
                        var relief = _map.TileRelief(x, y);
                        // A forced-open tile with cliff relief falls through to Rock, so a carved
                        // path stays walkable even before smoothing has flattened it.
                        if (relief > CliffRelief && !_forcedOpen[i]) kind = TerrainKind.Cliff;
                        else if (relief > RockRelief) kind = TerrainKind.Rock;
                        else if (_waterDist[i] <= 4) kind = TerrainKind.Sand;
                        else kind = TerrainKind.Grass;
                        break;
                }
                _map.Terrain[i] = kind;
            }
        }
    }

    /// <summary>The sea floor under a corner: shelf near the coast, deepest offshore.</summary>
    Fix64 SeaBed(int cx, int cy)
    {
        var offshore = new FixVec2(Fix64.FromInt(cx) - _centre, Fix64.FromInt(cy) - _centre);
        // This is measured from the innermost possible coastline, radius minus wobble. The bed
        // falls 0.12 per tile from the shelf and reaches SeaDeep about 37.5 tiles out ((5 - 0.5) /
        // 0.12).
        var distance = Fix64.Max(Fix64.Zero, offshore.Length - _radius + _wobble);
        return Fix64.Max(SeaDeep, SeaShelf - distance * Fix64.Parse("0.12"));
    }

    // --- reachability and the placement pass -------------------------------------

    /// <summary>
    /// 4-connected components of a tile set, by iterative flood fill.
    /// Returns a per-tile component id (-1 for tiles outside the set) and sizes.
    /// </summary>
    int[] LabelComponents(Func<int, bool> open, out List<int> sizes)
    {
        var label = new int[_w * _h];
        Array.Fill(label, -1);
        sizes = new List<int>();
        var stack = new Stack<int>();
        for (int s = 0; s < label.Length; s++)
        {
            if (label[s] >= 0 || !open(s)) continue;
            // Ids follow scan order, and sizes[id] holds each component's tile count.
            int id = sizes.Count, size = 0;
            // A tile is labelled when pushed, not when popped, so it never enters the stack twice.
            label[s] = id;
            stack.Push(s);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                size++;
                int x = i % _w, y = i / _w;
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + Dx4[d], ny = y + Dy4[d];
                    if (!_map.InBounds(nx, ny)) continue;
                    int j = _map.Index(nx, ny);
                    if (label[j] >= 0 || !open(j)) continue;
                    label[j] = id;
                    stack.Push(j);
                }
            }
            sizes.Add(size);
        }
        return label;
    }

    /// <summary>
    /// Dijkstra from every tile of one component over 4-neighbours, where entering a
    /// tile costs tileCost.  (Cost &lt; 0 means never.)  parent leads each tile back
    /// towards the source component.
    /// </summary>
    int[] CheapestPaths(int[] label, int sourceLabel, int[] tileCost, out int[] parent)
    {
        var dist = new int[_w * _h];
        parent = new int[_w * _h];
        var heap = new LongMinHeap(1024);
        for (int i = 0; i < dist.Length; i++)
        {
            parent[i] = -1;
            // A source tile goes in at distance 0, so its packed entry is just the tile index.
            if (label[i] == sourceLabel) { dist[i] = 0; heap.Push(i); }
            else dist[i] = int.MaxValue;
        }
        // Each heap entry packs the distance above the low 20 bits and the tile index below them,
        // so a map can hold at most 1,048,576 tiles. For example, tile 5000 at distance 7 is (7 <<
        // 20) | 5000 = 7345032. Equal distances pop in tile order, so the carved paths do not
        // depend on push order.
        const int shift = 20;   // 1M tiles per map at most
        while (heap.Count > 0)
        {
            long top = heap.Pop();
            int tile = (int)(top & ((1 << shift) - 1));
            int d = (int)(top >> shift);
            // This entry is stale because a cheaper one for the same tile was pushed later.
            // Skipping it stands in for a decrease-key.
            if (d != dist[tile]) continue;
            int x = tile % _w, y = tile / _w;
            for (int dir = 0; dir < 4; dir++)
            {
                int nx = x + Dx4[dir], ny = y + Dy4[dir];
                if (!_map.InBounds(nx, ny)) continue;
                int j = _map.Index(nx, ny);
                int cost = tileCost[j];
                if (cost < 0) continue;
                int nd = d + cost;
                if (nd >= dist[j]) continue;
                dist[j] = nd;
                parent[j] = tile;
                // j is never negative, so the cast only keeps sign extension out of the low bits.
                heap.Push(((long)nd << shift) | (uint)j);
            }
        }
        return dist;
    }

    /// <summary>
    /// Carves paths until every start and every big plateau is walkable from the first
    /// start.  Cliffs on a path are forced open and their heights smoothed into a slope;
    /// river and lake water on a path becomes a ford.  Gives up after ten rounds.
    /// </summary>
    void ConnectTerrain()
    {
        for (int round = 0; round < 10; round++)
        {
            var label = LabelComponents(
                (i) => GameMap.IsWalkableTerrain(_map.Terrain[i]), out var sizesNow);
            foreach (int s in _map.StartTiles)
            {
                if (label[s] < 0)
                    throw new InvalidOperationException(
                        $"Map generation put a start on {_map.Terrain[s]} ({_settings})");
            }
            int main = label[_map.StartTiles[0]];
            var pending = new List<int>();
            var joined = new bool[sizesNow.Count];
            foreach (int s in _map.StartTiles)
            {
                // joined keeps a component holding several starts from being carved to more than
                // once per round.
                if (label[s] != main && !joined[label[s]])
                {
                    joined[label[s]] = true;
                    pending.Add(s);
                }
            }
            // Big plateaux join too, or they would stay cut off for the whole game.
            for (int k = 0; k < sizesNow.Count; k++)
            {
                if (k != main && !joined[k] && sizesNow[k] >= MinPlateauTiles)
                {
                    joined[k] = true;
                    // A component goes in as -1 - k, so component 0 becomes -1 and never collides
                    // with a tile index, which is always 0 or more. Every component of at least
                    // MinPlateauTiles joins, not only raised ones.
                    pending.Add(-1 - k);   // enterable anywhere on a field
                }
            }
            if (pending.Count == 0) return;

            // Open ground costs 1, cliff 12 and water 25 (it becomes a ford); the sea
            // is never crossed.
            var tileCost = new int[_w * _h];
            for (int i = 0; i < tileCost.Length; i++)
            {
                tileCost[i] = _water[i] == WaterSea ? -1
                    : _map.Terrain[i] == TerrainKind.Cliff ? StartFlatRadius
                    : _map.Terrain[i] == TerrainKind.Water ? 25 : 1;
            }
            var dist = CheapestPaths(label, main, tileCost, out var parent);
            var carvedCliff = new List<int>();
            foreach (int p in pending)
            {
                int o = p;
                if (p < 0)
                {
                    // A whole plateau: walk to whichever of its tiles is cheapest to
                    // reach, not to its lexicographically first tile.
                    int plateau = -1 - p, best = int.MaxValue;
                    for (int i = 0; i < label.Length; i++)
                        if (label[i] == plateau && dist[i] < best) { best = dist[i]; o = i; }
                }
                if (dist[o] == int.MaxValue)
                    throw new InvalidOperationException(
                        $"Map generation found land cut off by the sea ({_settings})");
                int cur = o;
                // The walk follows parents back towards the main component, so every carved tile
                // lies on the cheapest route.
                while (cur >= 0 && label[cur] != main)
                {
                    CarveTile(cur, carvedCliff);
                    // The four neighbours are carved too, so the path is wide enough
                    // to walk.
                    int cx = cur % _w, cy = cur / _w;
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = cx + Dx4[d], ny = cy + Dy4[d];
                        if (_map.InBounds(nx, ny)) CarveTile(_map.Index(nx, ny), carvedCliff);
                    }
                    cur = parent[cur];
                }
                _map.PassesCarved++;
            }
            // Carved cliffs are smoothed and the terrain re-derived; the next round
            // checks the result again.
            SmoothAround(carvedCliff);
            // CarveTile only changes _water and _forcedOpen, and SmoothAround only changes
            // _landHeight. Terrain stays stale until this rerun recomputes heights and kinds.
            ComposeTerrain();
        }
        throw new InvalidOperationException($"Map generation could not connect all starts ({_settings})");
    }

    void CarveTile(int i, List<int> carvedCliff)
    {
        var was = _map.Terrain[i];
        if (was == TerrainKind.Cliff)
        {
            _forcedOpen[i] = true;
            carvedCliff.Add(i);
        }
        else if (was == TerrainKind.Water)
        {
            // Water on a path becomes a ford.
            _water[i] = WaterFordBed;
        }
    }

    /// <summary>
    /// Averages the land heights of the corners around carved tiles over their 3x3
    /// neighbourhood, four passes, so a carved cliff becomes a walkable slope.
    /// </summary>
    void SmoothAround(List<int> tiles)
    {
        if (tiles.Count == 0) return;
        var area = new bool[_landHeight.Length];
        var corners = new List<int>();
        foreach (int t in tiles)
        {
            int cx = t % _w, cy = t / _w;
            // A tile's own corners are cx..cx+1, so this box adds a margin of two corners on every
            // side, six corners across.
            for (int y = cy - 2; y <= cy + 3; y++)
                for (int x = cx - 2; x <= cx + 3; x++)
                {
                    if (x < 0 || y < 0 || x > _w || y > _h) continue;
                    int ci = _map.CornerIndex(x, y);
                    if (area[ci]) continue;
                    area[ci] = true;
                    corners.Add(ci);
                }
        }
        corners.Sort();
        var smoothed = new Fix64[corners.Count];
        // Each pass reads only the previous pass's heights, because all results are written after
        // the loop, so the visiting order has no effect. Corners outside the area feed the
        // averages but keep their heights.
        for (int pass = 0; pass < 4; pass++)
        {
            for (int k = 0; k < corners.Count; k++)
            {
                int ci = corners[k];
                int x = ci % (_w + 1), y = ci / (_w + 1);
                // The raw values are summed in a long so nine heights cannot overflow, and n is at
                // least 4 even at a map corner.
                long sum = 0;
                int n = 0;
                for (int dy = y - 1; dy <= y + 1; dy++)
                    for (int dx = x - 1; dx <= x + 1; dx++)
                    {
                        if (dx < 0 || dy < 0 || dx > _w || dy > _h) continue;
                        sum += _landHeight[_map.CornerIndex(dx, dy)].Raw;
                        n++;
                    }
                smoothed[k] = Fix64.FromRaw(sum / n);
            }
            for (int k = 0; k < corners.Count; k++) _landHeight[corners[k]] = smoothed[k];
        }
    }

    /// <summary>Marks the tiles walkable from the first start.</summary>
    void ComputeReachable()
    {
        int[] label = LabelComponents((i) => GameMap.IsWalkableTerrain(_map.Terrain[i]), out _);
        int main = label[_map.StartTiles[0]];
        _reachable = new bool[_w * _h];
        for (int i = 0; i < label.Length; i++) _reachable[i] = label[i] == main;
    }

    const byte WaterNone = 0, WaterRiver = 1, WaterFordBed = 2, WaterLake = 3, WaterSea = 4;

    bool[] _reachable;

    /// <summary>
    /// A resource tile must be reachable grass, sand or rock that nothing occupies,
    /// inside a two-tile border and outside every start's own square.
    /// </summary>
    bool CanPlaceOn(int x, int y)
    {
        // This keeps x and y within 2 to _w - 3, leaving a two-tile border.
        if (x < 2 || y < 2 || x >= _w - 2 || y >= _h - 2) return false;
        int i = _map.Index(x, y);
        var kind = _map.Terrain[i];
        if (!_reachable[i] || _map.Occupant[i] >= 0) return false;
        if (kind is not TerrainKind.Grass and not TerrainKind.Sand and not TerrainKind.Rock) return false;
        foreach (int s in _map.StartTiles)
        {
            int dx = Math.Abs(x - s % _w), dy = Math.Abs(y - s / _w);
            // Each start keeps a 13 by 13 square (half-width 6) free of resources.
            if (dx <= StartSquareHalf && dy <= StartSquareHalf) return false;
        }
        return true;
    }

    bool FootprintFits(int x0, int y0, int size)
    {
        // One tile of clearance around the footprint: units need room to stand.
        for (int y = y0 - 1; y <= y0 + size; y++)
            for (int x = x0 - 1; x <= x0 + size; x++)
                if (!CanPlaceOn(x, y)) return false;
        return true;
    }

    void AddNode(ResourceKind kind, int x0, int y0, int size, int amount)
    {
        int id = _map.Resources.Count;
        var node = new ResourceNode { Kind = kind, X = x0, Y = y0, Size = size, Amount = amount };
        _map.Resources.Add(node);
        if (!node.BlocksMovement) return;
        for (int y = y0; y < y0 + size; y++)
            for (int x = x0; x < x0 + size; x++)
                _map.Occupant[_map.Index(x, y)] = id;
    }

    void MarkKeepClear(int x0, int y0, int w, int h, int margin)
    {
        for (int y = y0 - margin; y < y0 + h + margin; y++)
            for (int x = x0 - margin; x < x0 + w + margin; x++)
                if (_map.InBounds(x, y)) _keepClear[_map.Index(x, y)] = true;
    }

    /// <summary>A random tile at a random angle and a distance between minDist and maxDist from a start.</summary>
    void RandomAround(int start, int minDist, int maxDist, out int x, out int y)
    {
        var angle = Fix64.TwoPi * _rng.NextFix01();
        var dist = Fix64.FromInt(_rng.Range(minDist, maxDist + 1));
        x = (start % _w) + (Fix64.Cos(angle) * dist).RoundToInt();
        y = (start / _w) + (Fix64.Sin(angle) * dist).RoundToInt();
    }

    delegate bool TryPlace(int x, int y);

    /// <summary>
    /// Retries until a placement fits, widening the ring as it goes, and throws when
    /// nothing fits after six widenings.
    /// </summary>
    void PlaceNear(int start, int minDist, int maxDist, TryPlace place, string what)
    {
        // That is up to 480 tries. The last ring reaches maxDist + 15, while minDist never moves.
        for (int widen = 0; widen < 6; widen++)
        {
            for (int k = 0; k < 80; k++)
            {
                RandomAround(start, minDist, maxDist + widen * 3, out int x, out int y);
                if (place(x, y)) return;
            }
        }
        throw new InvalidOperationException($"Map generation could not place {what} near a start ({_settings})");
    }

    bool TryMine(ResourceKind kind, int cx, int cy, int amount)
    {
        // The footprint is 2 by 2 with its top-left one tile up and left of (cx, cy). The
        // keep-clear area is 6 by 6.
        int x0 = cx - 1, y0 = cy - 1;
        if (!FootprintFits(x0, y0, 2)) return false;
        AddNode(kind, x0, y0, 2, amount);
        MarkKeepClear(x0, y0, 2, 2, 2);
        return true;
    }

    /// <summary>A 3x2 patch of berry bushes with a tile of clearance round it.</summary>
    bool TryBerries(int cx, int cy)
    {
        int x0 = cx - 1, y0 = cy - 1;
        // This checks the 3 by 2 patch plus a one-tile ring, 5 by 4 tiles in all.
        for (int y = y0 - 1; y <= y0 + 2; y++)
            for (int x = x0 - 1; x <= x0 + 3; x++)
                if (!CanPlaceOn(x, y)) return false;
        for (int y = y0; y < y0 + 2; y++)
            for (int x = x0; x < x0 + 3; x++)
                AddNode(ResourceKind.Berries, x, y, 1, BerryFood);
        MarkKeepClear(x0, y0, 3, 2, 2);
        return true;
    }

    bool TryDeerHerd(int cx, int cy)
    {
        // k & 1 chooses the column and k >> 1 the row, so the four deer sit at the corners of a 3
        // by 3 square with a gap tile between them.
        for (int k = 0; k < 4; k++)
            if (!CanPlaceOn(cx + (k & 1) * 2, cy + (k >> 1) * 2)) return false;
        for (int k = 0; k < 4; k++)
            AddNode(ResourceKind.Deer, cx + (k & 1) * 2, cy + (k >> 1) * 2, 1, DeerFood);
        // Keep-clear only stops forest and woodlines. Later mines and berries check occupancy
        // alone.
        MarkKeepClear(cx, cy, 3, 3, 1);
        return true;
    }

    bool TryWoodline(int cx, int cy)
    {
        if (!CanPlaceOn(cx, cy)) return false;
        int r = _rng.Range(3, 6);
        var tiles = new List<int>();
        for (int y = cy - r - 1; y <= cy + r + 1; y++)
            for (int x = cx - r - 1; x <= cx + r + 1; x++)
            {
                if (!CanPlaceOn(x, y) || _keepClear[_map.Index(x, y)]) continue;
                // With noise between 0 and 1, the edge lies between 0.75 and 1.25 radii.
                var grow = Fix64.Parse("0.75") + Fix64.Half * FixNoise.Value(_seedForest ^ 0x5bd1e995u, x, y, 3);
                var q = Fix64.FromInt(r) * grow;
                int dx = x - cx, dy = y - cy;
                if (Fix64.FromInt(dx * dx + dy * dy) > q * q) continue;
                if (NearestStartD2(_map.Index(x, y)) < 10 * 10) continue;
                tiles.Add(_map.Index(x, y));
            }
        // A woodline smaller than 20 trees is rejected whole, and the caller tries another spot.
        if (tiles.Count < 20) return false;
        foreach (int t in tiles) AddNode(ResourceKind.Tree, t % _w, t / _w, 1, TreeWood);
        return true;
    }

    void PlaceHomeResources()
    {
        // Reachability is frozen here, before any node occupies tiles, and CanPlaceOn uses it for
        // every later placement.
        ComputeReachable();
        // Placement order matters, because each node occupies tiles that later tries must avoid.
        foreach (int s in _map.StartTiles)
        {
            PlaceNear(s, 7, 9, TryBerries, "berries");
            PlaceNear(s, 10, 13, (x, y) => TryMine(ResourceKind.Gold, x, y, GoldAmount), "gold");
            PlaceNear(s, 11, 14, (x, y) => TryMine(ResourceKind.Stone, x, y, StoneAmount), "stone");
            PlaceNear(s, 18, 24, (x, y) => TryMine(ResourceKind.Gold, x, y, GoldAmount), "second gold");
            PlaceNear(s, 13, 18, TryDeerHerd, "deer");
            PlaceNear(s, 13, 18, TryDeerHerd, "deer");
            PlaceNear(s, 13, 17, TryWoodline, "woodline");
            PlaceNear(s, 14, 19, TryWoodline, "woodline");
        }
    }

    void PlaceContestedResources()
    {
        int size = (byte)_settings.Size, n = _settings.Players;
        // For example, tier 1 with four players gives 6 gold, 4 stone and 4 deer herds.
        PlaceContested(2 + size * 2 + n / 2, (x, y) => TryMine(ResourceKind.Gold, x, y, GoldAmount));
        PlaceContested(1 + size + n / 2, (x, y) => TryMine(ResourceKind.Stone, x, y, StoneAmount));
        PlaceContested(2 + size * 2, TryDeerHerd);
    }

    /// <summary>
    /// One coal deposit near each start, and more on contested ground away from the
    /// starts.
    /// </summary>
    void PlaceCoal()
    {
        // Coal draws from its own stream and the main one is restored afterwards, so
        // the later draws do not depend on where coal went.
        var coalRng = _rng;
        // Every map uses the same stream for coal, so a given seed always gives the same coal
        // draws.
        _rng = new Pcg32(_settings.Seed, 0x17);

        // Coal keeps clear of deer.
        var deer = new bool[_w * _h];
        // Each deer node is 1 by 1, so only its own tile is marked.
        foreach (var node in _map.Resources)
            if (node.Kind == ResourceKind.Deer) deer[_map.Index(node.X, node.Y)] = true;

        bool TryCoal(int cx, int cy)
        {
            // The box from cx - 2 to cx + 1 is the coal footprint plus one tile of clearance, and
            // it must hold no deer.
            for (int y = cy - 2; y <= cy + 1; y++)
                for (int x = cx - 2; x <= cx + 1; x++)
                    if (_map.InBounds(x, y) && deer[_map.Index(x, y)]) return false;
            return TryMine(ResourceKind.Coal, cx, cy, CoalAmount);
        }

        int size = (byte)_settings.Size, n = _settings.Players;
        foreach (int s in _map.StartTiles) PlaceNear(s, 20, 26, TryCoal, "coal");
        PlaceContested(1 + size + n / 2, TryCoal);
        _rng = coalRng;
    }

    void PlaceContested(int count, TryPlace place)
    {
        // After 1200 tries it stops quietly, so fewer than count can be placed.
        for (int placed = 0, guard = 0; placed < count && guard < 1200; guard++)
        {
            int x = _rng.Range(4, _w - 4), y = _rng.Range(4, _h - 4);
            // Contested ground lies at least 30 tiles from every start.
            if (NearestStartD2(_map.Index(x, y)) < 30 * 30) continue;
            if (place(x, y)) placed++;
        }
    }

    /// <summary>
    /// A noisy forest over the land, kept clear of starts, deposits and herds.
    /// About 16% of the land becomes forest: the noise threshold is picked in one pass
    /// over a histogram, in integers only, so the count is the same on every client.
    /// </summary>
    void GrowForests()
    {
        var score = new int[_w * _h];             // raw noise bits, or -1 when not eligible
        var histogram = new int[1024];
        for (int y = 0; y < _h; y++)
        {
            for (int x = 0; x < _w; x++)
            {
                int i = _map.Index(x, y);
                score[i] = -1;
                // The border ring stays bare.
                if (x == 0 || y == 0 || x == _w - 1 || y == _h - 1) continue;
                var kind = _map.Terrain[i];
                if (_keepClear[i] || _map.Occupant[i] >= 0 || _forcedOpen[i]) continue;
                if (kind is not TerrainKind.Grass and not TerrainKind.Rock) continue;
                if (NearestStartD2(i) < StartClearRadius * StartClearRadius) continue;
                // The histogram index needs the raw noise value below 65536 (1024 << 6). Only the
                // top ten fraction bits choose the bucket.
                score[i] = (int)(FixNoise.Fractal(_seedForest, x, y, 36, 3).Raw >> 6);
                histogram[score[i]]++;
            }
        }
        // The quota is a share of all land tiles.
        int landTiles = 0;
        foreach (byte w in _water) if (w == WaterNone) landTiles++;
        // The quota counts all land, not only eligible tiles. When fewer tiles are eligible than
        // the quota, every eligible tile becomes forest.
        int quota = landTiles * ForestCoverPercent / 100;

        // A few eligible tiles, per mille, get a stray tree whatever the noise says.
        const int strayTreePerMille = 12;

        int keepFrom = 1024, kept = 0;
        while (keepFrom > 0 && kept + histogram[keepFrom - 1] <= quota) kept += histogram[--keepFrom];
        for (int i = 0; i < score.Length; i++)
        {
            // The draw happens for every tile, eligible or not, so the stream advances exactly w ×
            // h times whatever the terrain holds.
            bool stray = _rng.NextInt(1000) < strayTreePerMille;
            if (score[i] < 0 || (score[i] < keepFrom && !stray)) continue;
            AddNode(ResourceKind.Tree, i % _w, i / _w, 1, TreeWood);
        }
    }

    /// <summary>
    /// Forest is generated blind to connectivity, so it can box in a start or a
    /// resource.  Each round joins one unreachable start or resource to the main area
    /// over the cheapest route, felling the trees on it: open tiles cost 1, trees on
    /// walkable ground 6.  Gives up after ten rounds.
    /// </summary>
    void ConnectResources()
    {
        for (int round = 0; round < 10; round++)
        {
            var label = LabelComponents(_map.IsPassable, out var sizes);
            int main = label[_map.StartTiles[0]];
            var cost = new int[_w * _h];
            for (int i = 0; i < cost.Length; i++)
            {
                // Costs are fixed for the round. At most one join happens before the labels are
                // rebuilt.
                if (_map.IsPassable(i)) cost[i] = 1;
                // A tree on walkable ground can be felled, at a price.
                else cost[i] = GameMap.IsWalkableTerrain(_map.Terrain[i]) && IsTree(i) ? 6 : -1;
            }
            int[] dist = null, parent = null;
            bool changed = false;

            // Nothing to do when a candidate is already reachable; otherwise the
            // cheapest candidate is joined to the main area.
            void Reach(List<int> candidates)
            {
                int target = -1;
                // If any way in already reaches the main area, this candidate needs nothing.
                foreach (int c in candidates) if (label[c] == main) return;
                // The search runs at most once per round, and only when a join is needed.
                dist ??= CheapestPaths(label, main, cost, out parent);
                foreach (int c in candidates)
                {
                    if (dist[c] == int.MaxValue) continue;
                    if (target < 0 || dist[c] < dist[target]) target = c;
                }
                if (target < 0)
                    throw new InvalidOperationException(
                        $"Map generation left a resource or start unreachable ({_settings})");
                int cur = target;
                while (cur >= 0 && label[cur] != main)
                {
                    // The target itself may be a tree when the trees round a node are the ways in.
                    if (IsTree(cur)) RemoveTree(cur);
                    cur = parent[cur];
                }
                _map.PassesCarved++;
                changed = true;
            }

            var spot = new List<int>(16);
            // Start 0 defines the main area, so the check begins at 1.
            for (int s = 1; s < _map.StartTiles.Length && !changed; s++)
            {
                spot.Clear();
                spot.Add(_map.StartTiles[s]);
                Reach(spot);
            }
            for (int r = 0; r < _map.Resources.Count && !changed; r++)
            {
                var node = _map.Resources[r];
                if (node.Kind is ResourceKind.Tree) continue;
                spot.Clear();
                if (node.Kind == ResourceKind.Deer)
                {
                    // A deer is checked on its own tile; every other node is checked on the open
                    // tiles round its footprint.
                    spot.Add(_map.Index(node.X, node.Y));
                }
                else
                {
                    for (int y = node.Y - 1; y <= node.Y + node.Size; y++)
                        for (int x = node.X - 1; x <= node.X + node.Size; x++)
                            if (_map.InBounds(x, y) && _map.IsPassable(x, y)) spot.Add(_map.Index(x, y));
                }
                if (spot.Count == 0)
                {
                    // No open tile round the node, so the trees round it serve as
                    // the ways in.
                    for (int y = node.Y - 1; y <= node.Y + node.Size; y++)
                        for (int x = node.X - 1; x <= node.X + node.Size; x++)
                            if (_map.InBounds(x, y) && IsTree(_map.Index(x, y))) spot.Add(_map.Index(x, y));
                }
                Reach(spot);
            }
            // A round with no join means everything is reachable. Otherwise the labels are rebuilt
            // and the next round checks again.
            if (!changed) return;
        }
        throw new InvalidOperationException($"Map generation could not make every resource reachable ({_settings})");
    }

    /// <summary>Two fish spots lie out to sea behind each start, at least three tiles
    /// offshore, and more are scattered off the coast, away from towns and each other.</summary>
    void PlaceFish()
    {
        // Rivers and lakes count as land here, so fish keep clear of every shore, not only the
        // island's.
        ComputeLandDistance();
        var core = new FixVec2(_centre, _centre);
        // Placed fish belong in the avoid list, or the extras could stack on
        // top of them.
        var placedFish = new List<int>();

        // Behind each start, search outward along two slightly spread directions
        // for the first open sea.
        foreach (int s in _map.StartTiles)
        {
            // This converts the start's world position into tile units.
            var o = _map.TileCenter(s) / GameMap.TileSize;
            var outward = (o - core).Normalized;
            var side = new FixVec2(-outward.Z, outward.X);
            for (int sign = -1; sign <= 1; sign += 2)
            {
                var direction = (outward + side * (Fix64.Parse("0.18") * sign)).Normalized;
                int found = -1;
                for (int step = 0; step < _w && found < 0; step++)
                {
                    var p = o + direction * Fix64.FromInt(step);
                    int px = p.X.FloorToInt(), py = p.Z.FloorToInt();
                    if (!_map.InBounds(px, py)) break;
                    int i = _map.Index(px, py);
                    // 9 thirds is FishMinOffshore tiles from anything that is not sea.
                    if (_water[i] == WaterSea && _landDist[i] >= 9) found = i;
                }
                if (found < 0)
                    throw new InvalidOperationException(
                        $"Map generation found no sea behind a start ({_settings})");
                AddNode(ResourceKind.Fish, found % _w, found / _w, 1, FishFood);
                placedFish.Add(found);
            }
        }

        int extra = 2 + (byte)_settings.Size * 2 + _settings.Players / 2;
        for (int placed = 0, guard = 0; placed < extra && guard < 4000; guard++)
        {
            int x = _rng.Range(2, _w - 2), y = _rng.Range(2, _h - 2);
            int i = _map.Index(x, y);
            // This spans 3 to 20 tiles offshore.
            if (_water[i] != WaterSea || _landDist[i] < 9 || _landDist[i] > 60) continue;
            if (NearestStartD2(i) < 50 * 50) continue;
            bool tooClose = false;
            // Extras keep 12 tiles from every fish already placed, including the ones behind
            // starts.
            foreach (int f in placedFish) tooClose |= TileToTileD2(i, f) < 12 * 12;
            if (tooClose) continue;
            AddNode(ResourceKind.Fish, x, y, 1, FishFood);
            placedFish.Add(i);
            placed++;
        }
    }

    bool IsTree(int tile)
    {
        int occupant = _map.Occupant[tile];
        return occupant >= 0 && _map.Resources[occupant].Kind == ResourceKind.Tree;
    }

    /// <summary>
    /// Trees keep their slot: ResourceNode is a struct, and compacting would renumber
    /// every id after it.  Zero amount marks the slot; CompactResources removes them.
    /// </summary>
    readonly List<int> _removedTrees = new();

    void RemoveTree(int tile)
    {
        // Occupant holds an index into Resources, and -1 means empty.
        int id = _map.Occupant[tile];
        var node = _map.Resources[id];
        node.Amount = 0;
        _map.Resources[id] = node;
        _map.Occupant[tile] = -1;
        _removedTrees.Add(id);
    }

    void CompactResources()
    {
        if (_removedTrees.Count == 0) return;
        var kept = new List<ResourceNode>(_map.Resources.Count);
        // Only removed trees have a zero amount, so every other node survives.
        foreach (var r in _map.Resources) if (r.Amount > 0) kept.Add(r);
        _map.Resources.Clear();
        // The indices shift after compaction, so occupancy is rebuilt from scratch by re-adding
        // the kept nodes.
        for (int i = 0; i < _map.Occupant.Length; i++) _map.Occupant[i] = -1;
        foreach (var r in kept) AddNode(r.Kind, r.X, r.Y, r.Size, r.Amount);
    }

    /// <summary>Binary min-heap of longs; path search packs the distance above the tile.</summary>
    sealed class LongMinHeap
    {
        long[] _items;

        public int Count { get; private set; }

        public LongMinHeap(int capacity) => _items = new long[capacity];

        public void Push(long v)
        {
            // Capacity must start above zero for the doubling to grow the array.
            if (Count == _items.Length) Array.Resize(ref _items, _items.Length * 2);
            int i = Count++;
            while (i > 0)
            {
                int up = (i - 1) >> 1;
                if (_items[up] <= v) break;
                _items[i] = _items[up];
                i = up;
            }
            _items[i] = v;
        }

        /// <summary>
        /// Count must be above zero. The last item sinks from the root into the hole left by the
        /// top.
        /// </summary>
        public long Pop()
        {
            long top = _items[0];
            long last = _items[--Count];
            int i = 0;
            while (true)
            {
                int child = 2 * i + 1;
                if (child >= Count) break;
                if (child + 1 < Count && _items[child + 1] < _items[child]) child++;
                if (_items[child] >= last) break;
                _items[i] = _items[child];
                i = child;
            }
            if (Count > 0) _items[i] = last;
            return top;
        }
    }
}
