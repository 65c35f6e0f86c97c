/*
 * Turns the simulation map into Unity meshes: terrain chunks of at most 32 by 32 tiles, matching
 * water chunks, and a sea ring around the map. Terrain and water vertices sit on the map's shared
 * tile corners, so neighbouring chunks meet at identical positions and colours. Terrain corners
 * average the adjoining tiles' colours with a fixed tone variation. Water corners take colour and
 * transparency from the ground's depth below the water level through WaterColour. Each Build
 * method returns a new mesh, except that BuildWaterChunk returns null for a chunk without water.
 */
using System.Collections.Generic;
using UnityEngine;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Presentation.World
{
    /// <summary>Builds chunked terrain and water meshes (up to 32×32 tiles per
    /// chunk, shared corners) from the simulation map.</summary>
    public static class TerrainMeshBuilder
    {
        public const int ChunkTiles = 32;

        private static readonly Color Grass = new(0.31f, 0.40f, 0.20f);
        private static readonly Color DryGrass = new(0.45f, 0.44f, 0.26f);
        private static readonly Color Sand = new(0.69f, 0.62f, 0.45f);
        private static readonly Color Rock = new(0.42f, 0.38f, 0.33f);
        private static readonly Color Cliff = new(0.36f, 0.32f, 0.28f);
        private static readonly Color Riverbed = new(0.47f, 0.43f, 0.33f);

        // Seabed gets darker with depth below the waterline.
        private static readonly Color SeabedShallow = new(0.62f, 0.56f, 0.40f);
        private static readonly Color SeabedDeep = new(0.22f, 0.25f, 0.23f);

        private static readonly Color WaterShallow = new(0.28f, 0.47f, 0.50f);
        private static readonly Color WaterDeep = new(0.07f, 0.17f, 0.30f);

        /// <summary>
        /// Corner coordinates run from 0 to Width and Height inclusive, one more than the tile
        /// count per axis.
        /// </summary>
        public static float Height(GameMap map, int cx, int cy)
            => map.CornerHeight[map.CornerIndex(cx, cy)].ToFloat();

        public static float TileSize => GameMap.TileSize.ToFloat();
        public static float WaterLevel => GameMap.WaterLevel.ToFloat();

        public static Mesh BuildTerrainChunk(GameMap map, int x0, int y0)
        {
            // A chunk is cut short at the map's far edge: with width 100 and x0 96, w is 4 and
            // each row holds 5 vertices.
            var w = Mathf.Min(ChunkTiles, map.Width - x0);
            var h = Mathf.Min(ChunkTiles, map.Height - y0);
            var vw = w + 1;
            var vh = h + 1;

            var vertices = new Vector3[vw * vh];
            var normals = new Vector3[vw * vh];
            var colours = new Color[vw * vh];
            var s = TileSize;
            for (var cy = 0; cy < vh; cy++)
            {
                for (var cx = 0; cx < vw; cx++)
                {
                    var gx = x0 + cx;
                    var gy = y0 + cy;
                    var i = cy * vw + cx;
                    var hHere = Height(map, gx, gy);
                    // Positions use global corner coordinates times the tile size, so chunks line
                    // up without a per-chunk offset.
                    vertices[i] = new Vector3(gx * s, hHere, gy * s);

                    // Central differences of the four neighbouring corner heights, clamped to the
                    // corner range; 2 * s is the west-to-east span, so flat ground gives a normal
                    // straight up.
                    var hw = Height(map, Mathf.Max(gx - 1, 0), gy);
                    var he = Height(map, Mathf.Min(gx + 1, map.Width), gy);
                    var hn = Height(map, gx, Mathf.Max(gy - 1, 0));
                    var hs = Height(map, gx, Mathf.Min(gy + 1, map.Height));
                    normals[i] = new Vector3(hw - he, 2 * s, hn - hs).normalized;

                    colours[i] = CornerColour(map, gx, gy, hHere);
                }
            }

            var triangles = new int[w * h * 6];
            var t = 0;
            for (var cy = 0; cy < h; cy++)
            {
                for (var cx = 0; cx < w; cx++)
                {
                    // a and b are this tile's corners on the lower z row, c and d those on the
                    // next row.
                    var a = cy * vw + cx;
                    var b = a + 1;
                    var c = a + vw;
                    var d = c + 1;

                    // Split along the diagonal with the smaller height difference.
                    if (Mathf.Abs(vertices[a].y - vertices[d].y) <=
                        Mathf.Abs(vertices[b].y - vertices[c].y))
                    {
                        // Both splits list triangles clockwise seen from above, Unity's front
                        // face. Example: a=0, d=0, b=2, c=0 gives 0 <= 2, so the tile splits along
                        // a–d.
                        triangles[t++] = a; triangles[t++] = c; triangles[t++] = d;
                        triangles[t++] = a; triangles[t++] = d; triangles[t++] = b;
                    }
                    else
                    {
                        triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
                        triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
                    }
                }
            }

            var mesh = new Mesh { name = $"Terrain {x0},{y0}" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetColors(colours);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Colour per shared corner: the average over the up to four adjoining
        /// tiles, so colouring stays continuous across chunk seams, with a hashed
        /// per-corner tone variation of ±6%, returned in linear space.</summary>
        private static Color CornerColour(GameMap map, int cx, int cy, float height)
        {
            var sum = Color.clear;
            var n = 0;
            // Tiles touching the corner lie at cx-1..cx and cy-1..cy; at a map corner only one is
            // in bounds, along an edge two.
            for (var y = cy - 1; y <= cy; y++)
                for (var x = cx - 1; x <= cx; x++)
                {
                    if (!map.InBounds(x, y)) continue;
                    sum += TileColour(map, map.Index(x, y), height);
                    n++;
                }

            var c = sum / n;
            // The hash depends only on the corner's coordinates, so a corner shared by two chunks
            // gets the same tone. Corner (1, 0) gives 73856093, remainder 93, tone about 0.951;
            // the range is 0.94 to just under 1.06.
            var h = unchecked((uint)(cx * 73856093 ^ cy * 19349663));
            var tone = 0.94f + (h % 1000) / 1000f * 0.12f;
            return new Color(c.r * tone, c.g * tone, c.b * tone, 1f).linear;
        }

        private static Color TileColour(GameMap map, int tile, float height)
        {
            switch (map.Terrain[tile])
            {
                case TerrainKind.Grass:
                    // Fully green at height 5 or below, fully dry at 16 or above, half each at
                    // 10.5.
                    return Color.Lerp(Grass, DryGrass,
                        Mathf.InverseLerp(5f, 16f, height));
                case TerrainKind.Sand:
                    return Sand;
                case TerrainKind.Rock:
                    return Rock;
                case TerrainKind.Cliff:
                    return Cliff;
                // Any unlisted terrain kind: a non-sea tile shows the riverbed, a sea tile reaches
                // the deep seabed shade 4 units below the water level, halfway at 2.
                default:
                    if (map.Water[tile] != WaterKind.Sea)
                        return Riverbed;
                    // Seabed fades darker with depth below the waterline.
                    return Color.Lerp(SeabedShallow, SeabedDeep,
                        Mathf.InverseLerp(0f, 4f, WaterLevel - height));
            }
        }

        /// <summary>Outer sea: a ring of quads from the map's edge out to the margin,
        /// just below the water level, in the deep-water colour.</summary>
        public static Mesh BuildOuterSea(GameMap map, float margin)
        {
            var size = map.Width * TileSize;
            var level = WaterLevel - 0.01f;
            Vector3 P(float x, float z) => new(x, level, z);
            // Vertices 0–3 form the outer square, 4–7 the map's outline; the triangles join each
            // outer edge to its inner edge, leaving the map area uncovered.
            var vertices = new[]
            {
                P(-margin, -margin), P(size + margin, -margin),
                P(size + margin, size + margin), P(-margin, size + margin),
                P(0, 0), P(size, 0), P(size, size), P(0, size),
            };
            var triangles = new[]
            {
                0, 4, 1, 1, 4, 5, 1, 5, 2, 2, 5, 6,
                2, 6, 3, 3, 6, 7, 3, 7, 0, 0, 7, 4,
            };
            var colours = new Color[8];
            // Depth 6 is past both the colour's 5-unit and the alpha's 3-unit limits, so the ring
            // is fully deep and opaque.
            for (var i = 0; i < 8; i++) colours[i] = WaterColour(6f); // deep ocean
            var mesh = new Mesh { name = "Outer sea" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetNormals(Normals(8));
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh BuildWaterChunk(GameMap map, int x0, int y0)
        {
            var w = Mathf.Min(ChunkTiles, map.Width - x0);
            var h = Mathf.Min(ChunkTiles, map.Height - y0);

            var vertices = new List<Vector3>();
            var colours = new List<Color>();
            var triangles = new List<int>();
            // Maps a map corner index to its vertex here, so only corners used by a water quad get
            // a vertex, shared by every quad there.
            var cornerIndex = new Dictionary<int, int>();
            var s = TileSize;
            var level = WaterLevel;

            // Flat vertices at the water level, shared per map corner and coloured
            // by the depth of the ground beneath.
            int Corner(int cx, int cy)
            {
                var key = map.CornerIndex(cx, cy);
                if (cornerIndex.TryGetValue(key, out var v)) return v;
                v = vertices.Count;
                vertices.Add(new Vector3(cx * s, level, cy * s));
                // Corners above the water level give a negative depth, which clamps to the
                // shallowest colour and 0.35 alpha.
                colours.Add(WaterColour(level - Height(map, cx, cy)));
                cornerIndex[key] = v;
                return v;
            }

            for (var cy = y0; cy < y0 + h; cy++)
            {
                for (var cx = x0; cx < x0 + w; cx++)
                {
                    // Only tiles next to water get a water quad.
                    if (!NearWater(map, cx, cy)) continue;
                    var a = Corner(cx, cy);
                    var b = Corner(cx + 1, cy);
                    var c = Corner(cx, cy + 1);
                    var d = Corner(cx + 1, cy + 1);
                    triangles.Add(a); triangles.Add(c); triangles.Add(d);
                    triangles.Add(a); triangles.Add(d); triangles.Add(b);
                }
            }

            // Callers receive null, not an empty mesh, when no tile in the chunk lies near water.
            if (triangles.Count == 0) return null;
            var mesh = new Mesh { name = $"Water {x0},{y0}" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetTriangles(triangles, 0);
            mesh.SetNormals(Normals(vertices.Count));
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Every normal points straight up, matching the flat water and sea surfaces.
        /// </summary>
        private static Vector3[] Normals(int count)
        {
            var n = new Vector3[count];
            for (var i = 0; i < count; i++) n[i] = Vector3.up;
            return n;
        }

        private static bool NearWater(GameMap map, int tx, int ty)
        {
            // Scans the 3×3 block around the tile, itself included, so land tiles bordering any
            // water kind also get a quad.
            for (var y = ty - 1; y <= ty + 1; y++)
                for (var x = tx - 1; x <= tx + 1; x++)
                    if (map.InBounds(x, y) && map.Water[map.Index(x, y)] != WaterKind.None)
                        return true;
            return false;
        }

        /// <summary>Water colour by depth: deepens from the shallow to the deep shade
        /// with the square root of depth (up to 5 units), returned in linear space,
        /// with alpha fading from 1 down to 0.35 towards the shore.</summary>
        public static Color WaterColour(float depth)
        {
            // Depth 1.25 gives t 0.25, square root 0.5, so the colour is halfway and shallow water
            // darkens quickly; alpha there is 0.35 + 0.65 × 1.25/3 ≈ 0.62.
            var t = Mathf.InverseLerp(0f, 5f, depth);
            var color = Color.Lerp(WaterShallow, WaterDeep, Mathf.Sqrt(t));
            color = color.linear;
            color.a = Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(0f, 3f, depth));
            return color;
        }
    }
}
