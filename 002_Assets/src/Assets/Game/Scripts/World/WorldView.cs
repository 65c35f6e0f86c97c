using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Presentation.World
{
    /// <summary>The volumetric world as Unity sees it: a VIEW over the simulation's voxel map,
    /// plus render-only decoration, with Y-up.</summary>
    public sealed class WorldView
    {
        public readonly GameMap Map;
        public readonly PropRenderer Props;
        public readonly Transform Root;
        public float WorldSize => Map.Width * TerrainMeshBuilder.TileSize;

        // Terrain chunks by chunk origin (cx, cz), so a BuildArea edit rebuilds only what it touched.
        readonly Dictionary<int, MeshFilter> _terrainChunks = new Dictionary<int, MeshFilter>();

        public WorldView(GameMap map, Material terrain, Material water, Material props, Transform parent)
        {
            Map = map;
            Root = new GameObject("Map").transform;
            Root.SetParent(parent, false);

            const int chunk = TerrainMeshBuilder.ChunkTiles;
            for (var cz = 0; cz < map.Height; cz += chunk)
                for (var cx = 0; cx < map.Width; cx += chunk)
                {
                    // The key is the chunk's tile origin packed as z * Width + x, which
                    // ApplyTerrainEdits rebuilds and splits back apart.
                    _terrainChunks[cz * map.Width + cx] = AddRenderer(
                        $"Terrain {cx},{cz}", TerrainMeshBuilder.BuildTerrainChunk(map, cx, cz), terrain, shadows: true);
                    var waterMesh = TerrainMeshBuilder.BuildWaterChunk(map, cx, cz);
                    // A chunk gets a water renderer only when BuildWaterChunk returns a mesh.
                    if (waterMesh != null)
                        AddRenderer($"Water {cx},{cz}", waterMesh, water, shadows: false);
                }
            AddRenderer("Outer sea", TerrainMeshBuilder.BuildOuterSea(map, 3000f), water, shadows: false);
            Props = new PropRenderer(map, props);
        }


        // Edits are append-only, so only ones appended since the last call matter — once we've
        // caught up, an unchanged edit list costs nothing per frame.
        int _editsApplied;

        /// <summary>
        /// Only edits appended since the last call are walked, and the dirty set merges chunks that
        /// several edits share, so each chunk is rebuilt at most once per call.
        /// </summary>
        public void ApplyTerrainEdits(IReadOnlyList<TerrainEdit> edits)
        {
            if (_editsApplied == edits.Count)
                return;
            var dirty = new HashSet<int>();
            const int chunk = TerrainMeshBuilder.ChunkTiles;
            while (_editsApplied < edits.Count)
            {
                var edit = edits[_editsApplied];
                // The range starts one tile before the edit, so a chunk whose last row or column
                // borders the edit is rebuilt too. If ChunkTiles were 16, an edit at X0 = 16 also
                // dirties chunk column 0. The upper end is clamped to the last map tile.
                for (var cz = System.Math.Max(0, edit.Y0 - 1) / chunk;
                     cz <= System.Math.Min(Map.Height - 1, edit.Y1) / chunk; cz++)
                for (var cx = System.Math.Max(0, edit.X0 - 1) / chunk;
                     cx <= System.Math.Min(Map.Width - 1, edit.X1) / chunk; cx++)
                    dirty.Add(cz * chunk * Map.Width + cx * chunk);
                _editsApplied++;
            }
            foreach (var origin in dirty)
                if (_terrainChunks.TryGetValue(origin, out var f))
                {
                    var old = f.sharedMesh;
                    // The key splits back into origin x and z only because every origin x is below
                    // Map.Width.
                    f.sharedMesh = TerrainMeshBuilder.BuildTerrainChunk(Map, origin % Map.Width, origin / Map.Width);
                    Object.Destroy(old); // Unity doesn't free a replaced mesh
                }
        }

        MeshFilter AddRenderer(string name, Mesh mesh, Material material, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Root, false);
            var f = go.AddComponent<MeshFilter>();
            f.sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            return go.GetComponent<MeshFilter>();
        }

        /// <summary>
        /// World units are converted to raw fixed-point by scaling by OneRaw. The cast truncates
        /// toward zero, so a point can land up to one raw unit off.
        /// </summary>
        public float GroundHeight(float x, float z)
            => Map.HeightAt(new FixVec2(Fix64.FromRaw((long)(x * Fix64.OneRaw)), Fix64.FromRaw((long)(z * Fix64.OneRaw)))).ToFloat();

        /// <summary>Ray pick straight against the voxel surface: step along the ray in fixed steps
        /// until it drops below the ground (or sea), then interpolate the crossing between the last
        /// two samples. One height query per step.</summary>
        public bool Raycast(Ray ray, out Vector3 hit)
        {
            const float fine = 2f;
            var t = 0f;
            var s = ray.origin;
            // Sea counts as a surface, so a pick over water stops at the water plane rather than
            // the seabed.
            var prev = s.y - Mathf.Max(GroundHeight(s.x, s.z), TerrainMeshBuilder.WaterLevel);
            // 3000 steps of 2 units reach t = 6000, the same bound as the break below.
            for (var steps = 0; steps < 3000; steps++)
            {
                t += fine;
                var p = ray.GetPoint(t);
                var d = p.y - Mathf.Max(GroundHeight(p.x, p.z), TerrainMeshBuilder.WaterLevel);
                if (d <= 0)
                {
                    // Example: prev = 1.5 and d = -0.5 give f = 0.75, so the hit is 1.5 units past
                    // the previous sample.
                    var f = prev / (prev - d); // linear zero crossing between the two samples
                    hit = ray.GetPoint(t - fine + fine * f);
                    // The Y is snapped onto the surface because interpolation only approximates it
                    // between samples.
                    hit.y = Mathf.Max(GroundHeight(hit.x, hit.z), TerrainMeshBuilder.WaterLevel);
                    return true;
                }
                prev = d;
                if (t > 6000f) break; // beyond any playable view
            }
            hit = default;
            return false;
        }

        public void Destroy() => Object.Destroy(Root.gameObject);
    }
}
