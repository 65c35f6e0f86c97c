/*
 * Turns the map's resource nodes into instanced mesh draws. The constructor loads meshes per prop
 * type, lays a square grid of chunks over the map, and places every node once, storing its matrix,
 * mesh index, rubble mesh index and chunk. It then fills each chunk's per-mesh instance lists.
 * Refresh derives each node's display state from the resource flags, but only after the resource
 * version changes or buildings change, and it rebuilds just the chunks whose nodes changed. Draw
 * culls chunks against the camera frustum and issues one instanced call per non-empty mesh list.
 */
using System.Collections.Generic;
using UnityEngine;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Presentation.World
{
    /// <summary>
    /// The world's resource props, drawn instanced: one draw call per chunk per mesh, culled by
    /// chunk, and hidden or swapped for rubble the moment the node is mined. Built models are
    /// loaded per prop type; hand-modelled meshes are the fallback.
    /// </summary>
    public sealed class PropRenderer
    {
        /// <summary>
        /// Tiles per chunk side; a map 200 tiles wide gives (200 + 63) / 64 = 4 chunks per side.
        /// </summary>
        public const int ChunkTiles = 64;

        /// <summary>Built variants per model, picked by the node hash.</summary>
        private const int MaxVariants = 4;

        /// <summary>
        /// Indexed by Prop value, so the order must match the enum; a name is loaded as e.g.
        /// "conifer_1".
        /// </summary>
        private static readonly string[] ModelIds =
        {
            "conifer", "broadleaf", "gold", "stone", "berries", "deer", "fish",
            "gold_rubble", "stone_rubble", "coal", "coal_rubble",
        };

        /// <summary>
        /// Count is not a prop: it sizes the per-type arrays and marks "no rubble type" in Place.
        /// </summary>
        private enum Prop
        {
            Conifer, Broadleaf, Gold, Stone, Berries, Deer, Fish,
            GoldRubble, StoneRubble, Coal, CoalRubble, Count,
        }

        /// <summary>
        /// Standing is the default value, so a freshly allocated state array starts with every node
        /// standing.
        /// </summary>
        private enum NodeState : byte { Standing, Carcass, Gone, Rubble }

        private sealed class Chunk
        {
            public Bounds Bounds;
            /// <summary>
            /// Indexed by global position in _meshes, not by Prop.
            /// </summary>
            public List<Matrix4x4>[] Instances;   // one list per mesh
            /// <summary>
            /// Filled once by Place and never changed afterwards.
            /// </summary>
            public readonly List<int> Nodes = new List<int>();
        }

        private readonly List<Mesh> _meshes = new List<Mesh>();
        private readonly int[] _firstMesh = new int[(int)Prop.Count];   // prop type -> first variant index
        private readonly int[] _variants = new int[(int)Prop.Count];    // variant count per prop type
        private readonly Material _material;
        private readonly Chunk[] _chunks;
        private readonly int _chunksX;
        private readonly Matrix4x4[] _matrix;
        private readonly int[] _mesh;
        /// <summary>
        /// Holds -1 when the prop has no rubble type.
        /// </summary>
        private readonly int[] _rubbleMesh;
        private readonly int[] _chunkOf;
        private readonly NodeState[] _state;
        private readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Starts at 0, so a first Refresh at version 0 with no building change keeps the
        /// all-standing layout built by the constructor.
        /// </summary>
        private int _seenVersion;

        public int InstanceCount { get; private set; }
        public int LastDrawCalls { get; private set; }

        public PropRenderer(GameMap map, Material material)
        {
            _material = material;
            // Built models per type, up to four variants each; missing ones fall back to the
            // procedural mesh.
            for (int t = 0; t < (int)Prop.Count; t++)
            {
                _firstMesh[t] = _meshes.Count;
                // Loading stops at the first missing variant, so variants must be numbered from 1
                // without gaps: if gold_1 and gold_2 exist but gold_3 is missing, gold_4 is never
                // tried.
                for (int v = 1; v <= MaxVariants; v++)
                {
                    Mesh m = UnitModels.Load(ModelIds[t] + "_" + v, "Props");
                    if (m == null) break;
                    _meshes.Add(m);
                }
                // Every type ends up with at least one mesh, so the modulo by _variants in Place
                // never divides by zero.
                if (_meshes.Count == _firstMesh[t])
                {
                    _meshes.Add(Placeholder((Prop)t));
                }
                _variants[t] = _meshes.Count - _firstMesh[t];
            }
            // Ceiling division, so a partial chunk at the far edge still gets a cell.
            _chunksX = (map.Width + ChunkTiles - 1) / ChunkTiles;
            float tile = TerrainMeshBuilder.TileSize;
            float chunkSpan = ChunkTiles * tile;

            // The grid is square and sized by map width on both axes.
            _chunks = new Chunk[_chunksX * _chunksX];
            for (int i = 0; i < _chunks.Length; i++)
            {
                Chunk c = new Chunk();
                c.Instances = new List<Matrix4x4>[_meshes.Count];
                for (int t = 0; t < c.Instances.Length; t++)
                {
                    c.Instances[t] = new List<Matrix4x4>();
                }
                // Chunk i sits at column i % _chunksX and row i / _chunksX, matching the index cz
                // * _chunksX + cx computed in Place.
                Vector3 origin = new Vector3((i % _chunksX) * chunkSpan, -10f, (i / _chunksX) * chunkSpan);
                // Centred at height -10 + 15 = 5 and 50 tall, the box spans -20 to 30 vertically;
                // the extra 8 units of width give 4 units of margin on each side for props
                // jittered past the edge.
                c.Bounds = new Bounds(origin + new Vector3(chunkSpan / 2f, 15f, chunkSpan / 2f),
                                      new Vector3(chunkSpan + 8f, 50f, chunkSpan + 8f));
                _chunks[i] = c;
            }

            int count = map.Resources.Count;
            _matrix = new Matrix4x4[count];
            _mesh = new int[count];
            _rubbleMesh = new int[count];
            _chunkOf = new int[count];
            _state = new NodeState[count];
            // Every node must be placed before any chunk is rebuilt, because RebuildChunk reads
            // the chunk's Nodes list.
            for (int i = 0; i < count; i++)
            {
                Place(map, i);
            }
            for (int i = 0; i < _chunks.Length; i++)
            {
                RebuildChunk(i);
            }
        }

        /// <summary>Hide mined-out or covered props and show rubble and carcasses.</summary>
        public void Refresh(ResourceWorld resources, bool buildingsChanged = false)
        {
            if (resources.Version == _seenVersion && !buildingsChanged)
            {
                return;
            }
            // Only chunks whose nodes changed state are rebuilt.
            _seenVersion = resources.Version;
            HashSet<int> stale = new HashSet<int>();
            // The checks run in priority order: covered outranks rubble, rubble outranks depleted,
            // and depleted outranks carcass. A node flagged as rubble but without a rubble mesh,
            // such as a tree, becomes Gone.
            for (int i = 0; i < _state.Length; i++)
            {
                // Covered nodes that have a rubble mesh are hidden.
                NodeState now = _rubbleMesh[i] >= 0 && resources.IsCovered(i) ? NodeState.Gone
                              : resources.IsRubble(i) ? _rubbleMesh[i] >= 0 ? NodeState.Rubble : NodeState.Gone
                              : resources.IsDepleted(i) ? NodeState.Gone
                              : resources.IsCarcass(i) ? NodeState.Carcass : NodeState.Standing;
                if (now != _state[i])
                {
                    _state[i] = now;
                    // The set holds each chunk once, however many of its nodes changed.
                    stale.Add(_chunkOf[i]);
                }
            }
            foreach (int c in stale)
            {
                RebuildChunk(c);
            }
        }

        private void RebuildChunk(int c)
        {
            Chunk chunk = _chunks[c];
            foreach (List<Matrix4x4> list in chunk.Instances)
            {
                // Subtracting the old counts before re-adding keeps InstanceCount a correct
                // running total across partial rebuilds.
                InstanceCount -= list.Count;
                list.Clear();
            }
            foreach (int node in chunk.Nodes)
            {
                if (_state[node] == NodeState.Gone) continue;
                Matrix4x4 m = _matrix[node];
                // The offset is applied after the node matrix, so the lift and the 90° tilt act in
                // the prop's own rotated and scaled frame.
                if (_state[node] == NodeState.Carcass)
                {
                    // Lying on its side.
                    m = m * Matrix4x4.TRS(new Vector3(0f, 0.35f, 0f), Quaternion.Euler(90f, 0f, 0f), Vector3.one);
                }
                // Refresh only assigns Rubble when _rubbleMesh is at least 0, so the index here is
                // valid.
                chunk.Instances[_state[node] == NodeState.Rubble ? _rubbleMesh[node] : _mesh[node]].Add(m);
                InstanceCount++;
            }
        }

        private void Place(GameMap map, int node)
        {
            ResourceNode r = map.Resources[node];
            float tile = TerrainMeshBuilder.TileSize;
            // The products wrap in int arithmetic and are combined with XOR, so the same tile and
            // kind always produce the same hash.
            int hash = r.X * 73856093 ^ r.Y * 19349663 ^ (byte)r.Kind * 83492791;
            // Four bytes of the node hash: jitter, shape pick and variant, stable across platforms.
            float jx = (hash & 255) / 255f;
            float jz = ((hash >> 8) & 255) / 255f;
            float pick = ((hash >> 16) & 255) / 255f;
            // Casting to uint before shifting keeps the top byte in 0–255 instead of
            // sign-extending it.
            uint variant = (uint)hash >> 24;
            // Centres the prop on its footprint: X = 10 with Size = 2 gives 11 tiles.
            float x = (r.X + r.Size * 0.5f) * tile;
            float z = (r.Y + r.Size * 0.5f) * tile;

            Prop prop;
            float scale = 1f;
            float spread = 0f;
            switch (r.Kind)
            {
                case ResourceKind.Tree:
                    // Scale uses the same pick value, so conifers (pick below 0.55) scale from 0.8
                    // to about 1.05 and broadleaf trees from about 1.05 to 1.25.
                    prop = (pick < 0.55f) ? Prop.Conifer : Prop.Broadleaf;
                    scale = 0.8f + pick * 0.45f;
                    spread = 0.5f;
                    break;
                case ResourceKind.Gold:
                    prop = Prop.Gold;
                    break;
                case ResourceKind.Stone:
                    prop = Prop.Stone;
                    break;
                case ResourceKind.Coal:
                    prop = Prop.Coal;
                    break;
                case ResourceKind.Berries:
                    prop = Prop.Berries;
                    scale = 0.9f + pick * 0.3f;
                    spread = 0.2f;
                    break;
                case ResourceKind.Deer:
                    prop = Prop.Deer;
                    spread = 0.6f;
                    break;
                // Fish and any other kind not listed above end up here.
                default:
                    prop = Prop.Fish;
                    break;
            }

            // Jitter stays within ±spread: jx = 0 gives -spread and jx = 1 gives +spread.
            x += (jx - 0.5f) * 2f * spread;
            z += (jz - 0.5f) * 2f * spread;
            // Fish sit at the water level. Other props sample the map height by scaling the float
            // by OneRaw and truncating it to a fixed-point raw value.
            float y = prop == Prop.Fish
                ? TerrainMeshBuilder.WaterLevel
                : map.HeightAt(new WarOfTimes.Math.FixVec2(
                    WarOfTimes.Math.Fix64.FromRaw((long)(x * WarOfTimes.Math.Fix64.OneRaw)),
                    WarOfTimes.Math.Fix64.FromRaw((long)(z * WarOfTimes.Math.Fix64.OneRaw)))).ToFloat();

            // Yaw reuses jx, so a prop's rotation goes with its x offset.
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(x, y, z), Quaternion.Euler(0f, jx * 360f, 0f),
                                       Vector3.one * scale);
            // Clamping puts nodes that jitter past the map edge into the nearest edge chunk.
            int cx = Mathf.Clamp((int)(x / (ChunkTiles * tile)), 0, _chunksX - 1);
            int cz = Mathf.Clamp((int)(z / (ChunkTiles * tile)), 0, _chunksX - 1);
            _matrix[node] = m;
            // The variant byte picks a model by modulo: variant 201 with 3 variants gives 201 % 3
            // = 0, the first one.
            _mesh[node] = _firstMesh[(int)prop] + (int)(variant % (uint)_variants[(int)prop]);
            Prop rubble = prop == Prop.Gold ? Prop.GoldRubble
                        : prop == Prop.Stone ? Prop.StoneRubble
                        : prop == Prop.Coal ? Prop.CoalRubble
                        : Prop.Count;
            // The rubble model is chosen from the same variant byte, so it is just as stable for
            // each node.
            _rubbleMesh[node] = rubble == Prop.Count ? -1
                : _firstMesh[(int)rubble] + (int)(variant % (uint)_variants[(int)rubble]);
            _chunkOf[node] = cz * _chunksX + cx;
            _chunks[_chunkOf[node]].Nodes.Add(node);
        }

        /// <summary>Hand-modelled fallback for each prop, used if no built model is found.</summary>
        private static Mesh Placeholder(Prop prop)
        {
            switch (prop)
            {
                case Prop.Conifer: return PropMeshes.Conifer();
                case Prop.Broadleaf: return PropMeshes.Broadleaf();
                case Prop.Gold: return PropMeshes.RockCluster(gold: true);
                // Coal has no fallback mesh of its own and shares the plain rock cluster.
                case Prop.Stone: case Prop.Coal: return PropMeshes.RockCluster(gold: false);
                case Prop.Berries: return PropMeshes.BerryBush();
                case Prop.Deer: return PropMeshes.Deer();
                case Prop.GoldRubble: case Prop.StoneRubble: case Prop.CoalRubble:
                    return PropMeshes.RockCluster(gold: false);
                default: return PropMeshes.FishShoal();
            }
        }

        public void Draw(Camera camera)
        {
            // Frustum cull per chunk.
            GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            // worldBounds is replaced for each visible chunk before its draws.
            RenderParams rp = new RenderParams(_material)
            {
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                receiveShadows = true,
                worldBounds = default,
            };
            int draws = 0;
            foreach (Chunk c in _chunks)
            {
                // A chunk whose padded box is outside the frustum costs no draw calls.
                if (!GeometryUtility.TestPlanesAABB(_planes, c.Bounds))
                {
                    continue;
                }
                rp.worldBounds = c.Bounds;
                for (int t = 0; t < c.Instances.Length; t++)
                {
                    List<Matrix4x4> list = c.Instances[t];
                    if (list.Count == 0) continue;
                    // Draws submesh 0 of the mesh whose index matches the list.
                    Graphics.RenderMeshInstanced(in rp, _meshes[t], 0, list);
                    draws++;
                }
            }
            // Counts only the calls from this frame.
            LastDrawCalls = draws;
        }
    }
}
