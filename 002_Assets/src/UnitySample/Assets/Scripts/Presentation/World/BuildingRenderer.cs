using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;

namespace WarOfTimes.Presentation.World
{
    /// <summary>
    /// Draws every building as instanced meshes tinted by team: era models, foundations while
    /// they go up, walls and gates assembled from parts, shore buildings turned toward the
    /// water, and the selection ring, rally marker and bars over them.
    /// </summary>
    public sealed class BuildingRenderer
    {
        private static readonly int TeamColorId = Shader.PropertyToID("_TeamColor");
        private static readonly int RingColorId = Shader.PropertyToID("_RingColor");

        // One draw per mesh, up to the instancing limit.
        private const int Batch = 1023;
        /// <summary>
        /// This is the distance along the rally line from one dot to the next.
        /// </summary>
        private const float RallyDotSpacing = 1.6f;

        private readonly Material _material;
        private readonly Material _ringMaterial;
        private readonly Func<float, float, float> _ground;
        private readonly Mesh _tile = BuildingMeshes.Tile();
        private readonly Mesh _flag = BuildingMeshes.RallyFlag();
        private readonly Mesh[] _foundations = new Mesh[8];
        private readonly Dictionary<Mesh, Bucket> _buckets = new Dictionary<Mesh, Bucket>();
        private readonly List<Bucket> _used = new List<Bucket>();
        /// <summary>
        /// These arrays are shared by Draw, DrawSelected and DrawBars, and are overwritten before
        /// every submission.
        /// </summary>
        private readonly Matrix4x4[] _matrices = new Matrix4x4[Batch];
        private readonly Vector4[] _colours = new Vector4[Batch];
        private readonly List<MaterialPropertyBlock> _blocks = new List<MaterialPropertyBlock>();
        private int _blockIndex;

        // One mesh for every building, indexed [era][building].
        private readonly Mesh[][] _meshes;

        // One set of wall parts per era, indexed [era][building]; null where a building has
        // no parts, which leaves it drawn as an ordinary building.
        private readonly FenceParts[][] _fence;
        private const float GateHalf = 3f;   // how far each leaf's hinge sits from the gate's centre
        private const float GateOpenRange = 4f; // a unit this close opens the gate
        private const float GateSwingPerSecond = 1.6f;

        // The directions a run of gate can take through a tile: along x, along y and the two diagonals.
        private static readonly int[] Axes = { 1, 0, 0, 1, 1, 1, 1, -1 };

        /// <summary>Mesh for a building in an era, the era clamped to those there are.</summary>
        public Mesh MeshFor(int buildingIndex, int era = 0)
            => _meshes[Mathf.Clamp(era, 0, _meshes.Length - 1)][buildingIndex];

        /// <summary>How high the building's model reaches.</summary>
        public float TopOf(GameSimulation sim, Building b) => MeshOf(sim, b).bounds.max.y;

        // A mine's model depends on the resource it works; one mesh per building and resource,
        // loaded once.
        private readonly Dictionary<int, Mesh> _mineMeshes = new Dictionary<int, Mesh>();

        // How far each gate has swung, by building id. A building's declaration is shared by
        // every building of its kind but a gate's opening is this building's alone.
        private readonly Dictionary<int, float> _gateOpen = new Dictionary<int, float>();

        private Mesh MeshOf(GameSimulation sim, Building b)
        {
            Mesh mesh = MeshFor(b.Def.Index, sim.EraOf(b.Owner));
            if (b.Def.Mine == null) return mesh;
            // The key leaves room for eight resource kinds per building. For example, building 3
            // working resource 2 gives key 26. A ninth kind would collide with the next building's
            // keys.
            int key = b.Def.Index * 8 + (int)b.MineResource;
            // A failed load is stored as null too, so a missing mine model is looked up only once
            // and then falls back to the era mesh every time.
            if (!_mineMeshes.TryGetValue(key, out Mesh m))
                _mineMeshes[key] = m = UnitModels.Load(
                    b.Def.Id + "_" + b.MineResource.ToString().ToLowerInvariant(), "Buildings");
            // A mine model ignores the era and replaces the era mesh whenever it exists.
            return m != null ? m : mesh;
        }

        public BuildingRenderer(GameData data, Material unitMaterial, Func<float, float, float> ground,
            Material ringMaterial = null)
        {
            _material = unitMaterial;
            _ringMaterial = ringMaterial;
            _ground = ground;
            // There is always at least one era row, so MeshFor's clamp has a row to land on even
            // with no eras in the data.
            _meshes = new Mesh[System.Math.Max(1, data.Eras.Count)][];
            for (int e = 0; e < _meshes.Length; e++)
            {
                _meshes[e] = new Mesh[data.Buildings.Count];
                for (int b = 0; b < data.Buildings.Count; b++)
                {
                    BuildingDef d = data.Buildings[b];
                    // An era's model is its own _<era> file and otherwise the era before's, so a
                    // building added later still shows the age it was added in rather than stone.
                    _meshes[e][b] = e == 0
                        ? BuildingMeshes.For(d.Id, d.Size)
                        : BuildingMeshes.ForEra(d.Id, data.Eras[e].Id) ?? _meshes[e - 1][b];
                }
            }

            // One set of wall parts per era, so an era without its own keeps the one before it;
            // a wall's gate shares the wall's parts.
            _fence = new FenceParts[_meshes.Length][];
            for (int e = 0; e < _fence.Length; e++)
            {
                _fence[e] = new FenceParts[data.Buildings.Count];
                foreach (BuildingDef d in data.Buildings)
                    if (d.IsWall)
                    {
                        _fence[e][d.Index] = e == 0
                            ? FenceParts.Load(d.Id, "")
                            : FenceParts.Load(d.Id, "_" + data.Eras[e].Id) ?? _fence[e - 1][d.Index];
                        // The gate's entry is written after the wall's, so it always matches the
                        // wall's entry for that era.
                        if (d.Gate >= 0) _fence[e][d.Gate] = _fence[e][d.Index];
                    }
            }
        }

        /// <summary>Where a building's centre is on the ground, for camera focusing.</summary>
        public Vector3 CentreOf(int x, int y, int size)
        {
            float t = TerrainMeshBuilder.TileSize;
            float wx = (x + size * 0.5f) * t;
            float wz = (y + size * 0.5f) * t;
            return new Vector3(wx, _ground(wx, wz), wz);
        }

        public void Draw(GameSimulation sim, int viewer)
        {
            // The buckets are refilled every frame; only those used last frame need clearing.
            foreach (Bucket b in _used) { b.Matrices.Clear(); b.Colours.Clear(); }
            _used.Clear();

            BuildingWorld buildings = sim.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building b = buildings[i];
                if (!b.Alive) continue;
                // A negative viewer sees everything. Another player's building stays drawn once
                // its centre tile is explored, even out of sight. Size / 2 is integer division, so
                // a size-3 building at X 10 is tested at tile 11.
                if (viewer >= 0 && b.Owner != viewer
                    && !sim.Vision.IsExplored(viewer, sim.Map.Index(b.X + b.Size / 2, b.Y + b.Size / 2)))
                    continue;

                Vector3 centre = CentreOf(b.X, b.Y, b.Size);
                Vector4 teamColour = TeamColours.For(b.Owner).linear; teamColour.w = 1f;

                // A wall and a gate are drawn from the pieces of the run of wall joining them,
                // each turned toward the neighbouring wall or gate, instead of one solid slab.
                // With no parts there is nothing to assemble it from.
                FenceParts fence = _fence[Mathf.Clamp(sim.EraOf(b.Owner), 0, _fence.Length - 1)][b.Def.Index];
                if (fence != null)
                {
                    if (!b.Complete)
                        Add(Foundation(1), Matrix4x4.Translate(centre), teamColour);
                    // True means the piece was drawn from parts. A complete piece that returns
                    // false falls through and is drawn as an ordinary building below. An
                    // unfinished one already has its size-1 foundation, so it is handled just
                    // below to avoid a second slab.
                    if (b.Def.IsWall ? DrawWall(sim, b, centre, teamColour, fence)
                                     : DrawGate(sim, b, centre, teamColour, fence))
                        continue;
                    if (!b.Complete)
                    {
                        // A piece with nothing joining it reads as the start of a wall until it
                        // is built.
                        const float Coping = 0.04f;
                        float frac = Mathf.Max(Coping, b.Progress.ToFloat());
                        Add(MeshOf(sim, b), Matrix4x4.TRS(centre, Quaternion.identity, new Vector3(1f, frac, 1f)), teamColour);
                        continue;
                    }
                }

                // A Shore building faces the water and never sits below the water line.
                Quaternion turn = Quaternion.identity;
                if (b.Def.Shore)
                {
                    turn = ShoreTurn(sim, b.X, b.Y, b.Size);
                    // The centre stays on the ground unless that is below the water line, in which
                    // case it is raised to the water line.
                    centre.y = Mathf.Max(centre.y, TerrainMeshBuilder.WaterLevel);
                }

                if (b.Complete)
                    Add(MeshOf(sim, b), Matrix4x4.TRS(centre, turn, Vector3.one), teamColour);
                else
                {
                    Add(Foundation(b.Size), Matrix4x4.Translate(centre), teamColour);
                    const float Coping = 0.04f; // a rim's height, so a building just begun still shows.
                    float frac = Mathf.Max(Coping, b.Progress.ToFloat());
                    Add(MeshOf(sim, b), Matrix4x4.TRS(centre, turn, new Vector3(1f, frac, 1f)), teamColour);
                }
            }

            var rp = new RenderParams(_material)
            {
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
                worldBounds = new Bounds(Vector3.zero, Vector3.one * 100000f)
            };
            _blockIndex = 0;
            foreach (Bucket b in _used)
            {
                int n = 0;
                for (int j = 0; j < b.Matrices.Count; j++)
                {
                    _matrices[n] = b.Matrices[j];
                    _colours[n] = b.Colours[j];
                    // A full batch is sent and the arrays are refilled from the start. A mesh with
                    // 2,500 instances goes as 1023, 1023 and 454.
                    if (++n == Batch)
                    {
                        Submit(rp, b.Mesh, n, TeamColorId);
                        n = 0;
                    }
                }
                if (n > 0) Submit(rp, b.Mesh, n, TeamColorId);
            }
        }

        /// <summary>Rotation turning a shore building's model toward the water.</summary>
        public static Quaternion ShoreTurn(GameSimulation sim, int x, int y, int size)
        {
            FixVec2 f = sim.Placement.ShoreFacing(x, y, size);
            // The model's -z side ends up pointing along the shore facing. A facing of (1, 0)
            // gives a yaw of -90 degrees.
            return Quaternion.Euler(0f, Mathf.Atan2(-f.X.ToFloat(), -f.Z.ToFloat()) * Mathf.Rad2Deg, 0f);
        }

        /// <summary>Foundation slab for a building of this size, built once per size.</summary>
        private Mesh Foundation(int size)
        {
            // Sizes of 7 and above all share the size-7 slab. Each slab is built on first use.
            int i = Mathf.Clamp(size, 0, _foundations.Length - 1);
            return _foundations[i] != null ? _foundations[i] : (_foundations[i] = BuildingMeshes.Foundation(i));
        }

        /// <summary>Whether a live wall or gate of the same owner stands on this tile, so this tile takes a span to it.</summary>
        private static bool Joins(GameSimulation sim, Building b, int x, int y)
        {
            // Off-map tiles count as no link, so walls at the edge end there.
            if (!sim.Map.InBounds(x, y)) return false;
            int other = sim.Buildings.At(x, y);
            if (other < 0) return false;
            Building n = sim.Buildings[other];
            return n.Alive && n.Owner == b.Owner && (n.Def.IsWall || n.Def.IsGate);
        }

        /// <summary>Whether a live gate of the same owner stands on this tile.</summary>
        private static bool IsGateAt(GameSimulation sim, Building b, int x, int y)
        {
            if (!sim.Map.InBounds(x, y)) return false;
            int other = sim.Buildings.At(x, y);
            return other >= 0 && sim.Buildings[other].Alive && sim.Buildings[other].Owner == b.Owner
                && sim.Buildings[other].Def.IsGate;
        }

        /// <summary>
        /// Draws a wall from its own run rather than a whole slab: a post, and a span turned
        /// toward each neighbouring wall or gate. Returns false if nothing joins it.
        /// </summary>
        private bool DrawWall(GameSimulation sim, Building b, Vector3 centre, Vector4 colour, FenceParts f)
        {
            // A wall still going up is scaled by its progress.
            float h = b.Complete ? 1f : Mathf.Max(0.04f, b.Progress.ToFloat());
            Vector3 s = new Vector3(1f, h, 1f);
            int joined = 0;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if ((dx != 0 || dy != 0) && Joins(sim, b, b.X + dx, b.Y + dy))
                    {
                        // A diagonal neighbour takes the diagonal span only when neither of the
                        // tiles beside it holds another link; otherwise the straight spans
                        // already close the corner.
                        bool diag = dx != 0 && dy != 0;
                        // Without this check, an L-shaped corner would draw both straight spans
                        // and a diagonal across them.
                        if (diag && (Joins(sim, b, b.X + dx, b.Y) || Joins(sim, b, b.X, b.Y + dy))) continue;
                        // The span's +z is turned toward the neighbour, with tile y mapping to
                        // world z. A neighbour at dx 1, dy 0 gives 90 degrees.
                        Quaternion r = Quaternion.Euler(0f, Mathf.Atan2(dx, dy) * Mathf.Rad2Deg, 0f);
                        Add(diag ? f.SpanDiag : f.Span, Matrix4x4.TRS(centre, r, s), colour);
                        joined++;
                    }
            // An isolated wall adds nothing here, so the caller can draw it another way.
            if (joined == 0) return false;
            Add(f.Post, Matrix4x4.TRS(centre, Quaternion.identity, s), colour);
            return true;
        }

        /// <summary>
        /// Draws a gate from the tile in the middle of its run: a frame turned along the run and
        /// two leaves hinged either side of the centre that swing open. The end tiles of such a
        /// run draw nothing of their own. Returns false for a gate in no such run.
        /// </summary>
        private bool DrawGate(GameSimulation sim, Building b, Vector3 centre, Vector4 colour, FenceParts f)
        {
            // The run may go along either axis or a diagonal, so each is probed in turn; this
            // tile is the middle when gates stand on both sides of it.
            for (int a = 0; a < Axes.Length; a += 2)
            {
                int dx = Axes[a], dy = Axes[a + 1];
                if (IsGateAt(sim, b, b.X - dx, b.Y - dy) && IsGateAt(sim, b, b.X + dx, b.Y + dy))
                {
                    Building c0 = sim.Buildings[sim.Buildings.At(b.X - dx, b.Y - dy)];
                    Building c1 = sim.Buildings[sim.Buildings.At(b.X + dx, b.Y + dy)];
                    // The frame rises with the average build of the three gate tiles, so it is
                    // full only when all three are built.
                    float h = (Built(b) + Built(c0) + Built(c1)) / 3f;
                    bool diag = dx != 0 && dy != 0;
                    // On a diagonal the hinges sit further apart by the diagonal of a tile.
                    float half = diag ? GateHalf * Mathf.Sqrt(2f) : GateHalf;
                    float phase = Swing(sim, b, centre, half, b.Complete && c0.Complete && c1.Complete);
                    // This turns the frame's local x axis along the run. A run along x gives 0
                    // degrees, and a run along y gives -90, which carries local x onto world z.
                    Quaternion turn = Quaternion.Euler(0f, Mathf.Atan2(-dy, dx) * Mathf.Rad2Deg, 0f);
                    Matrix4x4 m = Matrix4x4.TRS(centre, turn, new Vector3(1f, Mathf.Max(0.04f, h), 1f));
                    Add(diag ? f.GateFrameDiag : f.GateFrame, m, colour);
                    float swing = phase * 90f;
                    Mesh leaf = diag ? f.GateLeafDiag : f.GateLeaf;
                    // The leaves hang from hinges at minus and plus half along the frame's run and
                    // inherit its height scale. The right leaf turns 180 minus swing, so the two
                    // mirror each other. At phase 0 they lie along the frame, and at phase 1 both
                    // stand at 90 degrees, open the same way.
                    Add(leaf, m * Matrix4x4.TRS(new Vector3(-half, 0f, 0f), Quaternion.Euler(0f, swing, 0f), Vector3.one), colour);
                    Add(leaf, m * Matrix4x4.TRS(new Vector3(half, 0f, 0f), Quaternion.Euler(0f, 180f - swing, 0f), Vector3.one), colour);
                    return true;
                }
            }

            // A tile with two gates running away from it on one side is an end of a run whose
            // middle tile draws the whole gate, so it draws nothing itself.
            for (int a = 0; a < Axes.Length; a += 2)
            {
                int dx = Axes[a], dy = Axes[a + 1];
                for (int side = -1; side <= 1; side += 2)
                {
                    int x = b.X + side * dx, y = b.Y + side * dy;
                    if (IsGateAt(sim, b, x, y)
                        && IsGateAt(sim, b, x + side * dx, y + side * dy))
                        return true;
                }
            }
            return false;
        }

        /// <summary>How far a building is built, one when complete.</summary>
        private static float Built(Building b) => b.Complete ? 1f : b.Progress.ToFloat();

        /// <summary>
        /// How far each leaf has swung, easing open over a short time while one of the owner's
        /// units is near and easing shut once none is.
        /// </summary>
        private float Swing(GameSimulation sim, Building b, Vector3 centre, float half, bool finished)
        {
            bool near = false;
            if (finished)
            {
                // The squared distance is compared with the squared range. With half 3 that is (3
                // + 4)^2 = 49.
                float range = (half + GateOpenRange) * (half + GateOpenRange);
                UnitWorld units = sim.Units;
                // The scan stops at the first of the owner's units in range.
                for (int i = 0; i < units.Count && !near; i++)
                {
                    if (units.Owner[i] != b.Owner || !units.IsActive(i)) continue;
                    float dx = units.Position[i].X.ToFloat() - centre.x;
                    float dz = units.Position[i].Z.ToFloat() - centre.z;
                    near = dx * dx + dz * dz < range;
                }
            }
            _gateOpen.TryGetValue(b.Id, out float open);
            // The gate moves at most 1.6 per second, so a full swing takes about 0.625 s. A gate
            // with no entry starts closed, and an unfinished gate always eases shut because near
            // stays false.
            open = Mathf.MoveTowards(open, near ? 1f : 0f, GateSwingPerSecond * Time.deltaTime);
            _gateOpen[b.Id] = open;
            return open;
        }

        /// <summary>Ring on the ground for the selected building and, when it has a rally, a dotted line to a flag at the rally point.</summary>
        public void DrawSelected(GameSimulation sim, int id, bool showRally)
        {
            if (_ringMaterial == null || id < 0 || id >= sim.Buildings.Count) return;
            Building b = sim.Buildings[id];
            if (!b.Alive) return;

            float tile = TerrainMeshBuilder.TileSize;
            Vector3 centre = CentreOf(b.X, b.Y, b.Size);
            float half = b.Size * tile * 0.5f + 0.3f;
            float thickness = 0.35f;
            float y = centre.y + 0.2f;
            Color col = TeamColours.For(b.Owner);
            Color bright = Color.Lerp(col, Color.white, 0.45f);
            Vector4 sel = bright.linear; sel.w = 0.9f;

            // Each strip's length includes one thickness, so the four strips overlap at the
            // corners and leave no gap.
            _matrices[0] = Matrix4x4.TRS(new Vector3(centre.x, y, centre.z - half), Quaternion.identity, new Vector3(half * 2f + thickness, 1f, thickness));
            _matrices[1] = Matrix4x4.TRS(new Vector3(centre.x, y, centre.z + half), Quaternion.identity, new Vector3(half * 2f + thickness, 1f, thickness));
            _matrices[2] = Matrix4x4.TRS(new Vector3(centre.x - half, y, centre.z), Quaternion.identity, new Vector3(thickness, 1f, half * 2f + thickness));
            _matrices[3] = Matrix4x4.TRS(new Vector3(centre.x + half, y, centre.z), Quaternion.identity, new Vector3(thickness, 1f, half * 2f + thickness));
            for (int i = 0; i < 4; i++) _colours[i] = sel;
            int count = 4;

            // A node rally counts only with a node set, while a point rally always has a point.
            bool hasPoint = showRally && b.Rally != RallyKind.None
                            && (b.Rally == RallyKind.Point || b.RallyNode >= 0);
            Vector3 flag = default(Vector3);
            if (hasPoint)
            {
                FixVec2 p = b.Rally == RallyKind.Point ? b.RallyPoint : sim.Resources.Center(b.RallyNode);
                float gx = p.X.ToFloat(), gz = p.Z.ToFloat();
                // A flag over water sits on the water surface rather than on the sea bed.
                flag = new Vector3(gx, Mathf.Max(_ground(gx, gz), TerrainMeshBuilder.WaterLevel), gz);

                Vector2 dir = new Vector2(gx - centre.x, gz - centre.z);
                float length = dir.magnitude;
                // A rally point on the centre gives no direction. The loop then does not run
                // anyway, because the first dot lies past the length.
                Vector2 unit = length > 0.01f ? dir / length : Vector2.zero;
                Vector4 lineColour = TeamColours.For(b.Owner).linear; lineColour.w = 0.85f;
                // Dots start 0.8 past the building's edge and stop at the rally point or when the
                // arrays are full. The ring has already used the first four slots.
                for (float d = b.Size * tile * 0.5f + 0.8f; d < length && count < Batch; d += RallyDotSpacing)
                {
                    float px = centre.x + unit.x * d, pz = centre.z + unit.y * d;
                    _matrices[count] = Matrix4x4.TRS(new Vector3(px, _ground(px, pz) + 0.15f, pz), Quaternion.Euler(0f, 45f, 0f), new Vector3(0.45f, 1f, 0.45f));
                    _colours[count++] = lineColour;
                }
            }

            var ringRp = new RenderParams(_ringMaterial)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                worldBounds = new Bounds(Vector3.zero, Vector3.one * 100000f)
            };
            Submit(ringRp, _tile, count, RingColorId);

            // The ring has been submitted, so its slots can be reused for the single flag.
            if (hasPoint)
            {
                Color tc = TeamColours.For(b.Owner).linear;
                _matrices[0] = Matrix4x4.Translate(flag);
                _colours[0] = new Vector4(tc.r, tc.g, tc.b, 1f);
                // The flag is drawn lit with the team material, casting a shadow.
                var lit = new RenderParams(_material)
                {
                    shadowCastingMode = ShadowCastingMode.On,
                    receiveShadows = true,
                    worldBounds = ringRp.worldBounds
                };
                Submit(lit, _flag, 1, TeamColorId);
            }
        }

        /// <summary>Health bar for every visible damaged or selected building, a construction bar for the viewer's unfinished ones and a capture bar for those changing hands; camera-facing and batched.</summary>
        public void DrawBars(GameSimulation sim, int viewer, Camera camera, int selected)
        {
            if (_ringMaterial == null) return;
            Transform cam = camera.transform;
            // The tile is tipped a quarter turn about x from the camera's rotation, so it faces
            // the viewer.
            Quaternion face = cam.rotation * Quaternion.Euler(-90f, 0f, 0f);
            // Further bars are stacked down the screen from the first, and away points toward the
            // camera.
            Vector3 right = cam.right, barUp = -cam.up, away = -cam.forward;

            float tile = TerrainMeshBuilder.TileSize;
            int n = 0;
            var rp = new RenderParams(_ringMaterial)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                worldBounds = new Bounds(Vector3.zero, Vector3.one * 100000f)
            };

            BuildingWorld buildings = sim.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building b = buildings[i];
                if (!b.Alive) continue;

                bool own = viewer < 0 || b.Owner == viewer;
                // Bars over another player's building need the centre tile visible now, which is
                // stricter than the explored test used for the models.
                if (!own && !sim.Vision.IsVisible(viewer, sim.Map.Index(b.X + b.Size / 2, b.Y + b.Size / 2)))
                    continue;

                float hp = b.HpFraction.ToFloat();
                // While a building goes up, its health grows with its progress, so it counts as
                // damaged only when health falls more than 0.01 below progress. For example,
                // progress 0.5 with health 0.45 shows the bar.
                bool show = (b.Complete ? hp < 0.999f : hp < b.Progress.ToFloat() - 0.01f) || i == selected;
                // And a construction bar over one still going up, the way a capture bar sits
                // over one changing hands, so watching a wall rise is watching a bar fill.
                bool building = !b.Complete && own;
                // Raw > 0 skips a capture that has a capturer but no progress yet.
                bool capturing = b.CapturingPlayer >= 0 && b.CaptureProgress.Raw > 0;
                if (!show && !building && !capturing) continue;

                Vector3 centre = CentreOf(b.X, b.Y, b.Size);
                // Where the model actually rises to, scaled while it is still going up.
                Mesh m = MeshOf(sim, b);
                float rim = b.Complete ? m.bounds.max.y
                                       : m.bounds.max.y * Mathf.Max(0.04f, b.Progress.ToFloat());
                // The bar sits at least 1 above the ground, plus 1.4, so it clears even a building
                // that has barely started.
                Vector3 barCentre = centre + Vector3.up * (System.Math.Max(rim, 1f) + 1.4f);
                // Bars stay between 1.6 and 7 wide however large the building.
                float barSize = Mathf.Clamp(b.Size * tile * 0.6f, 1.6f, 7f);

                // One building can add three bars of two quads each. The batch is flushed first if
                // six more would overflow the arrays.
                if (n + 6 > Batch)
                {
                    Submit(rp, _tile, n, RingColorId);
                    n = 0;
                }

                if (show)
                    Bar(ref n, barCentre, face, right, away, barSize, hp,
                        Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.3f, 0.9f, 0.3f), hp));
                if (building)
                {
                    barCentre += barUp * 0.42f;
                    Bar(ref n, barCentre, face, right, away, barSize, b.Progress.ToFloat(), Construction);
                }
                if (capturing)
                {
                    barCentre += barUp * 0.42f;
                    Bar(ref n, barCentre, face, right, away, barSize, b.CaptureProgress.ToFloat(),
                        TeamColours.For(b.CapturingPlayer));
                }
            }
            if (n > 0) Submit(rp, _tile, n, RingColorId);
        }

        /// <summary>One bar: a dark backing and a fill growing from its left end, nudged toward the camera.</summary>
        private void Bar(ref int n, Vector3 centre, Quaternion facing, Vector3 right, Vector3 toCamera,
                         float width, float fill, Color colour)
        {
            fill = Mathf.Clamp01(fill);
            _matrices[n] = Matrix4x4.TRS(centre, facing, new Vector3(width + 0.12f, 1f, 0.38f));
            _colours[n++] = BarBack;
            Color c = colour.linear;
            // The fill is shifted so its left end stays at the backing's left end. With width 4
            // and fill 0.25, the fill is 1 wide and centred 1.5 left, covering -2 to -1. The small
            // step toward the camera puts it in front of the backing.
            _matrices[n] = Matrix4x4.TRS(centre + right * (-(width * 0.5f) * (1f - fill)) + toCamera * 0.03f,
                                         facing, new Vector3(width * fill, 1f, 0.26f));
            _colours[n++] = new Vector4(c.r, c.g, c.b, 0.95f);
        }

        private static readonly Vector4 BarBack = new Vector4(0.05f, 0.05f, 0.05f, 0.75f);
        private static readonly Color Construction = new Color(0.45f, 0.75f, 1f);

        private void Add(Mesh mesh, Matrix4x4 matrix, Vector4 colour)
        {
            if (!_buckets.TryGetValue(mesh, out Bucket b))
                _buckets[mesh] = b = new Bucket { Mesh = mesh };
            // A bucket joins the used list the first time it gets an entry this frame. This relies
            // on Draw having emptied last frame's buckets first.
            if (b.Matrices.Count == 0) _used.Add(b);
            b.Matrices.Add(matrix);
            b.Colours.Add(colour);
        }

        // The wall's and gate's parts. Null when any part is missing, which leaves the wall
        // and its gate drawn as ordinary buildings.
        private sealed class FenceParts
        {
            public Mesh Post, Span, SpanDiag, GateFrame, GateFrameDiag, GateLeaf, GateLeafDiag;
            public static FenceParts Load(string wallId, string suffix = "")
            {
                // The parts are named after the wall's id when a post exists under it, and
                // otherwise after the id without its _wall ending.
                string kind = UnitModels.Load(wallId + "_post", "Buildings") != null ? wallId
                            : wallId.EndsWith("_wall") ? wallId.Substring(0, wallId.Length - 5) : wallId;
                Mesh Part(string part) => UnitModels.Load(kind + part + suffix, "Buildings");
                var p = new FenceParts
                {
                    Post = Part("_post"), Span = Part("_span"), SpanDiag = Part("_span_diag"),
                    GateFrame = Part("_gate_frame"), GateFrameDiag = Part("_gate_frame_diag"),
                    GateLeaf = Part("_gate_leaf"), GateLeafDiag = Part("_gate_leaf_diag")
                };
                // All seven parts must exist. One missing part discards the whole set.
                return p.Post != null && p.Span != null && p.SpanDiag != null && p.GateFrame != null
                    && p.GateFrameDiag != null && p.GateLeaf != null && p.GateLeafDiag != null ? p : null;
            }
        }

        private sealed class Bucket
        {
            public Mesh Mesh;
            public readonly List<Matrix4x4> Matrices = new List<Matrix4x4>();
            public readonly List<Vector4> Colours = new List<Vector4>();
        }

        /// <summary>
        /// Each submission takes its own property block from a pool, and the pool index goes back
        /// to zero only in Draw, so batches sent in the same frame never share a block and never
        /// overwrite each other's colours.
        /// </summary>
        private void Submit(RenderParams rp, Mesh mesh, int count, int colourId)
        {
            if (_blockIndex == _blocks.Count) _blocks.Add(new MaterialPropertyBlock());
            MaterialPropertyBlock mpb = _blocks[_blockIndex++];
            // The whole colour array is passed every time, so the array keeps the same length on
            // every block; entries past count are left from earlier batches, and only the first
            // count instances read them.
            mpb.SetVectorArray(colourId, _colours);
            rp.matProps = mpb;
            Graphics.RenderMeshInstanced(rp, mesh, 0, _matrices, count);
        }
    }
}
