using System;
using System.Collections.Generic;
using UnityEngine;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Combat;
using WarOfTimes.Sim.Economy;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Presentation.World
{
    using Math = System.Math;

    // Unit bodies as instanced meshes (one mesh per unit kind and era, team colour from a
    // per-instance property), plus selection rings and move markers.
    public sealed class UnitRenderer
    {
        public readonly Vector3[] Position;
        public readonly bool[] Shown;

        readonly Mesh _ring, _idleMarker, _bar, _arrow, _bullet, _cannonball;
        readonly Material _unitMaterial;
        readonly Material _ringMaterial;
        readonly Mesh[] _loads = new Mesh[6];
        int _count, _kinds;
        readonly Vector2[] _previous, _current;
        readonly float[] _yaw;
        readonly int[] _generation;
        readonly float[] _diedAt;
        readonly float[] _walked;
        readonly float[] _walkWeight;
        readonly float[] _actionWeight;
        readonly bool[] _corpse;
        float _alpha;
        Func<float, float, float> _ground;
        bool[] _naval;

        public int IdlePlayer = -1; // >= 0 shows the send-me-work crest above that player's idle workers
        /// <summary>
        /// Indexed by unit kind, so every kind byte must be below 64.
        /// </summary>
        readonly Mesh[][] _meshes = new Mesh[64][];
        readonly Plane[] _planes = new Plane[6];
        readonly Matrix4x4[] _matrices = new Matrix4x4[Batch];
        readonly Vector4[] _colours = new Vector4[Batch];
        readonly Vector4[] _anims = new Vector4[Batch];

        // Graphics.RenderMeshInstanced takes the property block by reference, so each batch
        // gets its own block from a pool that is grown once and reused every frame.
        readonly List<MaterialPropertyBlock> _blocks = new List<MaterialPropertyBlock>();
        int _blockIndex;

        // Which era's model each instance shows: the owner's era, stepping back until that
        // kind has a mesh for that era. meshes[0] is always present.
        int LookEra(int kind, int owner)
        {
            var meshes = _meshes[kind];
            // Without a simulation, or for a kind with a single mesh, the look is always era 0.
            int era = Sim == null || meshes.Length == 1 ? 0 : Mathf.Clamp(Sim.EraOf(owner), 0, meshes.Length - 1);
            while (era > 0 && meshes[era] == null) era--;
            return era;
        }

        /// <summary>
        /// Capacity and the first snapshot come from the given world; later worlds passed to
        /// Capture or Update must not hold more units than that.
        /// </summary>
        public UnitRenderer(UnitWorld units, Material unitMaterial, Material ringMaterial)
        {
            _unitMaterial = unitMaterial;
            _ringMaterial = ringMaterial;
            _ring = UnitMeshes.Ring(32, 0.82f);
            _idleMarker = UnitMeshes.IdleMarker();
            _bar = BuildingMeshes.Tile();
            _arrow = UnitMeshes.Arrow();
            _bullet = UnitMeshes.Shot(0.06f, "Bullet");
            _cannonball = UnitMeshes.Shot(0.17f, "Cannonball");
            for (int i = 0; i < _loads.Length; i++) _loads[i] = UnitMeshes.Load((ResourceType)i);
            // Capacity follows the unit arrays rather than a fixed constant.
            int capacity = units.Position.Length;
            _previous = new Vector2[capacity];
            _current = new Vector2[capacity];
            _yaw = new float[capacity];
            Position = new Vector3[capacity];
            Shown = new bool[capacity];
            _generation = new int[capacity];
            _diedAt = new float[capacity];
            _corpse = new bool[capacity];
            _walked = new float[capacity];
            _walkWeight = new float[capacity];
            _actionWeight = new float[capacity];
            // -1 never matches a real generation, so each slot counts as new the first time it is
            // captured.
            for (int i = 0; i < capacity; i++) _generation[i] = -1;
            Capture(units);
        }

        public void Capture(UnitWorld units)
        {
            // The old interpolation target must become the start before new positions overwrite
            // _current, or every unit would snap to its new spot with nothing to blend from.
            Array.Copy(_current, _previous, _count);
            for (int i = 0; i < units.Count; i++)
                _current[i] = new Vector2(units.Position[i].X.ToFloat(), units.Position[i].Z.ToFloat());
            // A death on an already captured unit is stamped once, so its body can be
            // drawn lying down from that moment on.
            for (int i = 0; i < units.Count; i++)
            {
                // A slot whose generation matches still holds the same unit; a new generation
                // means the slot was reused, so everything below is reset for the new occupant.
                if (i < _count && units.Generation[i] == _generation[i])
                {
                    // Only the first capture that sees the unit dead stamps the time, so the fall
                    // animation is not restarted on later captures.
                    if (!units.Alive[i] && _diedAt[i] < 0f) _diedAt[i] = Time.time;
                    continue;
                }
                _generation[i] = units.Generation[i];
                _diedAt[i] = units.Alive[i] ? -1f : Time.time;
                // Setting previous to current starts a reused slot at its own position instead of
                // sliding it from where the old unit stood.
                _previous[i] = _current[i];
                // Offsetting the walk distance by slot index keeps neighbouring units from
                // stepping in unison.
                _walked[i] = i * 0.71f;
                _walkWeight[i] = _actionWeight[i] = 0f;
                _yaw[i] = Mathf.Atan2(units.Facing[i].X.ToFloat(), units.Facing[i].Z.ToFloat()) * Mathf.Rad2Deg;
                byte kind = units.Kind[i];
                // Meshes are built once per kind and kept. The constructor's Capture runs before
                // Sim can be assigned, so kinds seen there always take their looks from
                // GameData.Default.
                _meshes[kind] ??= Looks(Sim?.Data ?? GameData.Default, kind);
                _kinds = Mathf.Max(_kinds, kind + 1);
            }
            _count = units.Count;
        }

        const int Batch = 1023;

        // One mesh per era: index 0 is the kind's base model, later eras may have none.
        static Mesh[] Looks(GameData data, int kind)
        {
            var def = data.Units[kind];
            var meshes = new Mesh[Math.Max(1, data.Eras.Count)];
            meshes[0] = UnitMeshes.For(def);
            for (int era = 1; era < meshes.Length; era++)
                meshes[era] = UnitMeshes.ForEra(def.Id, data.Eras[era].Id);
            return meshes;
        }

        public void Update(UnitWorld units, float alpha, float frameSeconds,
            Func<float, float, float> ground, Func<int, bool> visible)
        {
            _alpha = alpha;
            _ground = ground;
            for (int i = 0; i < _count; i++)
            {
                var now = Vector2.LerpUnclamped(_previous[i], _current[i], alpha);
                // Stride is measured from the last drawn position. The cap of 1 keeps a jump, such
                // as the first frame from the origin, from spinning the walk phase.
                float stride = Mathf.Min(1f, new Vector2(now.x - Position[i].x, now.y - Position[i].z).magnitude);
                // A ship rides the sea level, bobbing gently, instead of the ground height.
                float lift = units.IsNaval(i)
                    ? TerrainMeshBuilder.WaterLevel + 0.06f * Mathf.Sin(Time.time * 1.3f + i * 1.7f)
                    : ground(now.x, now.y);
                Position[i] = new Vector3(now.x, lift, now.y);
                // 120 is a whole number of 1.5-unit bounce cycles (80), so wrapping keeps the
                // float small without a visible hitch in the bounce.
                _walked[i] = (_walked[i] + stride) % 120f;
                if (frameSeconds > 0f)
                {
                    // Gait follows actual movement on screen: a unit standing still shows no stride.
                    float foot = stride / frameSeconds > 0.25f ? 1 : 0;
                    // Walking means moving faster than 0.25 units per second; for example, 0.01 in
                    // a 1/60 s frame is 0.6 per second. The weight then eases toward that state at
                    // 5 per second, taking 0.2 s for a full change.
                    _walkWeight[i] = Mathf.MoveTowards(_walkWeight[i], foot, frameSeconds * 5f);
                }
                // The array is grown only on the first pass through the loop, and the loop then
                // rewrites every entry before any is read.
                if (_naval == null || _naval.Length < _count) _naval = new bool[Math.Max(_count, 16)];
                _naval[i] = units.IsNaval(i);
                // Garrisoned units are never drawn. Corpses are kept separately from Shown, so
                // dead bodies still draw while live-only passes skip them.
                bool visibleBody = units.GarrisonedIn[i] < 0 && visible(i);
                Shown[i] = visibleBody && units.IsActive(i);
                _corpse[i] = visibleBody && !units.Alive[i];
                var delta = _current[i] - _previous[i];
                // A capture-to-capture move under 0.02 units (squared 0.0004) counts as standing
                // still.
                float target = delta.sqrMagnitude > 0.0004f
                    ? Mathf.Atan2(delta.x, delta.y) * Mathf.Rad2Deg
                    // Standing still, the unit turns toward its facing; ships turn slower.
                    : Mathf.Atan2(units.Facing[i].X.ToFloat(), units.Facing[i].Z.ToFloat()) * Mathf.Rad2Deg;
                // Turn rate in degrees per second; a zero frame time freezes the turn.
                _yaw[i] = Mathf.MoveTowardsAngle(_yaw[i], target, (_naval[i] ? 70f : 360f) * frameSeconds);
            }
        }

        // A click marker grows and fades over a short time.
        struct Marker
        {
            public Vector3 Position;
            public Color Colour;
            public float Born;
        }

        readonly List<Marker> _markers = new List<Marker>();

        public WarOfTimes.Sim.GameSimulation Sim;

        // Tile visibility test; projectiles over hidden tiles are not drawn.
        public Func<int, bool> TileVisible;

        // Suppresses the health bars.
        public bool NoHealthBars;

        const float LobbedArc = 0.4f;

        public void AddClickMarker(Vector3 position, Color colour)
        {
            _markers.Add(new Marker { Position = position, Colour = colour, Born = Time.unscaledTime });
        }

        // Dark backing behind each health bar.
        static readonly Vector4 BarBack = new Vector4(0.05f, 0.05f, 0.05f, 0.75f);

        public void Draw(Camera camera, UnitWorld units, IReadOnlyList<int> selected)
        {
            _blockIndex = 0;
            GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            var body = new RenderParams(_unitMaterial) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, receiveShadows = true };
            for (byte kind = 0; kind < _kinds; kind++)
            for (int look = 0; _meshes[kind] != null && look < _meshes[kind].Length; look++)
            {
                if (_meshes[kind][look] == null) continue;
                int fill = 0;
                for (int i = 0; i < _count; i++)
                {
                    // Corpses pass this test even though they are not Shown.
                    if (units.Kind[i] != kind || (!Shown[i] && !_corpse[i]) || !InView(Position[i])) continue;
                    if (LookEra(kind, units.Owner[i]) != look) continue;
                    var colour = TeamColours.For(units.Owner[i]).linear;
                    if (_corpse[i])
                    {
                        _matrices[fill] = CorpseMatrix(i);
                        colour *= 0.45f; // lying down, dimmed
                    }
                    else
                    {
                        _matrices[fill] = UnitMatrix(i);
                    }
                    _colours[fill] = new Vector4(colour.r, colour.g, colour.b, 1f);
                    _anims[fill] = _corpse[i] ? Vector4.zero : Anim(i, units);
                    // Every fill loop flushes at Batch, the length of all the per-instance arrays.
                    if (++fill == Batch) { Submit(body, _meshes[kind][look], fill, TeamColorId, anims: true); fill = 0; }
                }
                if (fill > 0) Submit(body, _meshes[kind][look], fill, TeamColorId, anims: true);
            }
            // Carried loads, idle markers and projectiles share the body pass.
            if (Sim != null)
            {
                DrawWorkerExtras(body, units);
                DrawProjectiles(body);
            }
            var ring = new RenderParams(_ringMaterial) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, receiveShadows = false };
            int r = 0;
            foreach (int i in selected)
            {
                // Selection entries outside the captured range, or for hidden units, are ignored.
                if (i < 0 || i >= _count || !Shown[i]) continue;
                float size = units.RadiusOf(units.Kind[i]).ToFloat() * 1.9f;
                // The team colour lightened toward white so the ring stands out from the body.
                _matrices[r] = Matrix4x4.TRS(Position[i] + Vector3.up * 0.08f, Quaternion.identity, new Vector3(size, 1f, size));
                var colour = Color.Lerp(TeamColours.For(units.Owner[i]), Color.white, 0.45f).linear;
                _colours[r] = new Vector4(colour.r, colour.g, colour.b, 0.9f);
                if (++r == Batch) { Submit(ring, _ring, r, RingColorId); r = 0; }
            }
            if (r > 0) Submit(ring, _ring, r, RingColorId);
            if (Sim != null && !NoHealthBars) DrawHealthBars(ring, camera, units, selected);

            // Expired markers are dropped; live ones grow and fade out.
            int m = 0;
            // Walking backward lets RemoveAt drop expired markers without skipping the next one.
            // Markers age in unscaled time, so they still fade while the game is paused.
            for (int i = _markers.Count - 1; i >= 0; i--)
            {
                float age = Time.unscaledTime - _markers[i].Born;
                if (age > 0.6f) { _markers.RemoveAt(i); continue; }
                float t = age / 0.6f;
                _matrices[m] = Matrix4x4.TRS(_markers[i].Position + Vector3.up * 0.1f,
                    Quaternion.identity, Vector3.one * Mathf.Lerp(0.6f, 2.2f, t));
                var colour = _markers[i].Colour.linear;
                _colours[m] = new Vector4(colour.r, colour.g, colour.b, 1f - t);
                m++;
            }
            if (m > 0) Submit(ring, _ring, m, RingColorId);
        }

        // The pose packed for the shader:
        // x = distance walked, y = gait weight, z = work or attack beat in 0..1,
        // w = action weight.
        Vector4 Anim(int i, UnitWorld units)
        {
            float phase = 0f, action = 0f;
            if (Sim != null)
            {
                if (WorkCycle(i, out float hz, out _))
                {
                    // The same per-unit phase offset is used in UnitMatrix, so the body bow and
                    // the shader beat stay in step.
                    phase = Mathf.Repeat(Time.time * hz + i * 0.37f, 1f);
                    action = 1f;
                }
                else
                {
                    int last = Sim.Combat.LastAttackTick(i);
                    var attack = Sim.Data.Units[units.Kind[i]].Attack;
                    if (last >= 0 && attack != null)
                    {
                        // The sim steps once a turn, so the time since the last shot is
                        // interpolated by _alpha between steps.
                        float tps = Sim.Settings.TicksPerSecond;
                        // The 0.2 s floor keeps the division below finite and the beat from
                        // flickering.
                        float cooldown = Mathf.Max(0.2f, attack.Cooldown.ToFloat());
                        // Seconds since the last attack, counted back from the interpolated
                        // moment. For example, with Tick 100, TicksPerTurn 4, alpha 0.5, last 90
                        // and 20 ticks per second, this is (100 − 2 − 90) / 20 = 0.4 s.
                        float aged = (Sim.Tick - Sim.Settings.TicksPerTurn * (1f - _alpha) - last) / tps;
                        phase = Mathf.Repeat(aged / cooldown, 1f);
                        // The attack pose holds only while a target exists and for up to two
                        // cooldowns after the last shot.
                        if (Sim.Combat.TargetOf(i) >= 0 && aged < cooldown * 2f) action = 1f;
                    }
                }
            }
            // Eased rather than set, so switching between marching and action poses doesn't jump.
            _actionWeight[i] = Mathf.MoveTowards(_actionWeight[i], action, Time.deltaTime * 4f);
            // The action weight moves at 4 per second, taking 0.25 s for a full swing. Because
            // this runs from Draw, it only advances while the unit is being drawn.
            return new Vector4(_walked[i], _walkWeight[i], phase, _actionWeight[i]);
        }

        // Beat rate and bow angle of a worker busy at its task; false when not working.
        bool WorkCycle(int i, out float hz, out float degrees)
        {
            hz = degrees = 0f;
            if (Sim == null || !Sim.Workers.IsWorker(i) || Sim.Workers.PhaseOf(i) != WorkerPhase.Working) return false;
            switch (Sim.Workers.TaskOf(i))
            {
                case WorkerTask.Build: hz = 0.55f; degrees = 26f; return true;
                case WorkerTask.Gather:
                    // The swing depends on what is being gathered.
                    int target = Sim.Workers.TargetOf(i);
                    // A target outside the resource list falls back to kind 0.
                    var kind = target < 0 || target >= Sim.Resources.Count ? 0 : Sim.Resources.Kind(target);
                    // In the next test, && binds tighter than ||, so Stone always takes the heavy
                    // swing, and Gold takes it only when its node is not alive.
                    if (kind == ResourceKind.Tree || kind == ResourceKind.Berries || kind == ResourceKind.Deer) { hz = 0.9f; degrees = 14f; }
                    else if (kind == ResourceKind.Stone || kind == ResourceKind.Gold && !Sim.Resources.IsAlive(target)) { hz = 0.7f; degrees = 26f; }
                    else { hz = 1.4f; degrees = 8f; }
                    return true;
                default: return false;
            }
        }

        Matrix4x4 UnitMatrix(int i)
        {
            var facing = Quaternion.Euler(0f, _yaw[i], 0f);
            // Limb swing is done in the vertex shader; here only a small bounce while walking.
            float settle = 0.035f * _walkWeight[i] * Mathf.Abs(Mathf.Sin(_walked[i] * Mathf.PI * 2f / 1.5f));
            // The bounce peaks every 0.75 units walked, because the absolute sine halves its
            // 1.5-unit period, and it reaches at most 0.035.
            if (!WorkCycle(i, out float hz, out float degrees))
                return Matrix4x4.TRS(Position[i] + Vector3.up * settle, facing, Vector3.one);
            // Working: bow forward on the beat, lifting slightly.
            float wave = Mathf.Sin((Time.time * hz + i * 0.37f) * Mathf.PI * 2f);
            // Only the positive half of the wave tilts the body, so the bow goes forward by up to
            // the given degrees and never leans back.
            var pitch = Quaternion.Euler(Mathf.Max(0f, wave) * degrees, 0f, 0f);
            return Matrix4x4.TRS(Position[i] + Vector3.up * (0.04f * Mathf.Abs(wave)), facing * pitch, Vector3.one);
        }

        // A dead body tips over, then slowly sinks below the ground.
        Matrix4x4 CorpseMatrix(int i)
        {
            float age = Time.time - _diedAt[i];
            // A land body rolls 88° over 0.4 s, then starts sinking 6 s after death at 0.35 per
            // second; at 10 s it is 1.4 below.
            float t = Mathf.Clamp01(age / 0.4f);
            // A naval body lists onto its side instead and goes down faster.
            float sink = Mathf.Max(0f, age - 6f) * 0.35f;
            // Yaw is applied before the roll, so the body falls sideways relative to its own
            // facing.
            var roll = Quaternion.Euler(0f, _yaw[i], 0f) * Quaternion.Euler(0f, 0f, 88f * t);
            if (_naval != null && i < _naval.Length && _naval[i])
            {
                float list = Mathf.Clamp01(age / 3f);
                // A ship sinks at 0.6 per second from the moment of death and reaches full list
                // after 3 s.
                sink = age * 0.6f;
                roll = Quaternion.Euler(0f, _yaw[i], 0f) * Quaternion.Euler(-12f * list, 0f, 25f * list);
            }
            return Matrix4x4.TRS(Position[i] + Vector3.down * sink, roll, Vector3.one);
        }

        // A bar for each wounded or selected unit: red to green by health, gold for generals.
        void DrawHealthBars(RenderParams rp, Camera camera, UnitWorld units, IReadOnlyList<int> selected)
        {
            var combat = Sim.Combat;
            var view = camera.transform;
            // Turns the flat tile mesh so it faces the camera.
            var toward = view.rotation * Quaternion.Euler(-90f, 0, 0);
            var across = view.right;
            var into = -view.forward;
            int n = 0;
            for (int i = 0; i < _count; i++)
            {
                if (!Shown[i] || !InView(Position[i])) continue;
                float hp = combat.HpFraction(i).ToFloat();
                // Full-health units get a bar only while selected. IsSelected scans the whole
                // selection for each unit.
                if (hp >= 0.999f && !IsSelected(selected, i)) continue;
                float atHeight = units.RadiusOf(units.Kind[i]).ToFloat() > 0.5f ? 3.2f : 2.4f;
                var at = Position[i] + Vector3.up * atHeight;
                // Higher rank gives a thicker border.
                float width = 0.08f + 0.05f * combat.Rank(i);
                // Each unit adds two instances, backing and fill, so the batch is flushed early to
                // keep a pair together in one batch.
                if (n + 2 > Batch) { Submit(rp, _bar, n, RingColorId); n = 0; }
                _matrices[n] = Matrix4x4.TRS(at, toward, new Vector3(1.3f + width, 1f, 0.17f + width));
                _colours[n++] = BarBack;
                var fill = Sim.Data.Units[units.Kind[i]].IsGeneral
                    ? new Color(1f, 0.82f, 0.25f)
                    : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.3f, 0.9f, 0.3f), hp);
                // The fill keeps its left edge fixed by shifting left half its lost width. At hp
                // 0.5 it is 0.65 wide and centred −0.325, so its left edge stays at −0.65. The
                // small offset toward the camera puts it in front of the backing.
                _matrices[n] = Matrix4x4.TRS(
                    at + across * (-0.65f * (1f - hp)) + into * 0.03f,
                    toward,
                    new Vector3(1.3f * hp, 1f, 0.17f));
                _colours[n++] = new Vector4(fill.r, fill.g, fill.b, 0.95f);
            }
            if (n > 0) Submit(rp, _bar, n, RingColorId);
        }

        static bool IsSelected(IReadOnlyList<int> selected, int unit)
        {
            for (int i = 0; i < selected.Count; i++) if (selected[i] == unit) return true;
            return false;
        }

        // Projectiles in flight, one pass per gun: arrows, bullets, cannonballs.
        void DrawProjectiles(RenderParams rp)
        {
            var list = Sim.Combat.Projectiles;
            // _ground is null until Update has run once.
            if (list.Count == 0 || _ground == null) return;
            DrawProjectiles(rp, list, Guns.None, _arrow, 0.12f);
            DrawProjectiles(rp, list, Guns.Musket, _bullet, 0.02f);
            DrawProjectiles(rp, list, Guns.Cannon, _cannonball, 0.07f);
        }

        void DrawProjectiles(RenderParams rp, IReadOnlyList<Projectile> list, int gun, Mesh mesh, float arcFactor)
        {
            int ticksPerTurn = Sim.Settings.TicksPerTurn;
            float tile = TerrainMeshBuilder.TileSize;
            int f = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var shell = list[i];
                if (shell.Ticks <= 0 || Guns.Of(Sim.Data, shell.UnitKind) != gun) continue;
                // Drawn progress lags one turn and is interpolated within it. For example, with
                // Elapsed 8, TicksPerTurn 4, alpha 0.5 and Ticks 16, this gives (8 − 4 + 2) / 16 =
                // 0.375.
                float t = Mathf.Clamp01((shell.Elapsed - ticksPerTurn + ticksPerTurn * _alpha) / shell.Ticks);
                var start = new Vector2(shell.Start.X.ToFloat(), shell.Start.Z.ToFloat());
                var aim = new Vector2(shell.Aim.X.ToFloat(), shell.Aim.Z.ToFloat());
                var horizontal = Vector2.Lerp(start, aim, t);
                int tx = Mathf.FloorToInt(horizontal.x / tile), tz = Mathf.FloorToInt(horizontal.y / tile);
                // Shots over tiles off the map are skipped, and so are shots over hidden tiles
                // when a visibility test is set.
                if (!Sim.Map.InBounds(tx, tz) || TileVisible != null && !TileVisible(Sim.Map.Index(tx, tz))) continue;
                float range = (aim - start).magnitude;
                // A parabola from the muzzle to the aim point: no simulation state to keep.
                float arc = range * (Guns.Lobbed(Sim.Data, shell.UnitKind) ? LobbedArc : arcFactor);
                // The shot leaves 1.5 above the ground at the start and lands 1 above the ground
                // at the aim point. 4·arc·t·(1−t) peaks at arc when t is 0.5; a 10-unit shot with
                // factor 0.12 rises 1.2 above the straight line, and a lobbed one rises 4.
                float sy = _ground(start.x, start.y) + 1.5f, ay = _ground(aim.x, aim.y) + 1f;
                float height = Mathf.Lerp(sy, ay, t) + 4f * arc * t * (1f - t);
                // Pointed along the arc's tangent.
                float slope = (ay - sy + 4f * arc * (1 - 2 * t)) / Mathf.Max(0.01f, range);
                var travel = new Vector3(aim.x - start.x, slope * range, aim.y - start.y);
                // LookRotation needs a non-zero direction.
                if (travel.sqrMagnitude < 0.0001f) continue;
                var at = new Vector3(horizontal.x, height, horizontal.y);
                if (!InView(at)) continue;
                _matrices[f] = Matrix4x4.TRS(at, Quaternion.LookRotation(travel), Vector3.one);
                _colours[f] = Vector4.one;
                if (++f == Batch) { Submit(rp, mesh, f, TeamColorId, anims: false); f = 0; }
            }
            if (f > 0) Submit(rp, mesh, f, TeamColorId, anims: false);
        }

        void DrawWorkerExtras(RenderParams rp, UnitWorld units)
        {
            var workers = Sim.Workers;
            for (int k = 0; k < _loads.Length; k++)
            {
                int n = 0;
                for (int i = 0; i < _count; i++)
                {
                    if (!Shown[i] || !workers.IsWorker(i) || workers.CarryOf(i) <= 0 || (int)workers.CarryTypeOf(i) != k || !InView(Position[i])) continue;
                    // The load uses the body's own matrix, so it follows the bounce and the work
                    // bow.
                    _matrices[n] = UnitMatrix(i);
                    _colours[n] = Vector4.one;
                    if (++n == Batch) { Submit(rp, _loads[k], n, TeamColorId); n = 0; }
                }
                if (n > 0) Submit(rp, _loads[k], n, TeamColorId);
            }
            if (IdlePlayer < 0) return;
            var idle = new RenderParams(_unitMaterial) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, receiveShadows = false };
            // A bob and a slow spin make an idle worker easy to spot.
            float lift = Mathf.Sin(Time.time * 3f) * 0.12f;
            var spin = Quaternion.Euler(0f, Time.time * 90f, 0f);
            int m = 0;
            for (int i = 0; i < _count; i++)
            {
                // Hidden workers get no marker.
                if (!Shown[i] || units.Owner[i] != IdlePlayer || !workers.IsIdle(i) || !InView(Position[i])) continue;
                _matrices[m] = Matrix4x4.TRS(Position[i] + Vector3.up * (2.45f + lift), spin, Vector3.one);
                _colours[m] = Vector4.one;
                if (++m == Batch) { Submit(idle, _idleMarker, m, TeamColorId); m = 0; }
            }
            if (m > 0) Submit(idle, _idleMarker, m, TeamColorId);
        }

        bool InView(Vector3 p)
        {
            // The test point is raised 1 unit and given a 2.5 margin, so bodies partly outside the
            // frustum still draw.
            var q = p + Vector3.up * 1f;
            for (int i = 0; i < 6; i++)
                if (_planes[i].GetDistanceToPoint(q) < -2.5f) return false;
            return true;
        }

        static readonly int TeamColorId = Shader.PropertyToID("_TeamColor");
        static readonly int RingColorId = Shader.PropertyToID("_RingColor");
        static readonly int AnimId = Shader.PropertyToID("_Anim");

        void Submit(RenderParams rp, Mesh mesh, int count, int colourId, bool anims = false)
        {
            // The pool only grows. Draw resets the index each frame, so blocks are reused frame
            // after frame.
            if (_blockIndex == _blocks.Count) _blocks.Add(new MaterialPropertyBlock());
            var block = _blocks[_blockIndex++]; // live until the command buffer executes
            block.SetVectorArray(colourId, _colours);
            if (anims) block.SetVectorArray(AnimId, _anims);
            rp.matProps = block;
            // Huge bounds stop Unity from culling the whole batch; each instance has already been
            // culled by InView.
            rp.worldBounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            Graphics.RenderMeshInstanced(rp, mesh, 0, _matrices, count, 0);
        }
    }
}
