/*
 * Runs a fixed-rate simulation from the frame clock and renders its moving scouts, the player
 * start markers and the viewing player's fog. The constructor builds static start-marker objects
 * under one root, takes a first snapshot of scout positions and creates the fog texture. Update
 * then steps the scenario in whole ticks and keeps the last two scout positions, so Draw and
 * AddIcons can interpolate between them by the time left over. Visibility checks always use the
 * viewing player, which SetPlayer sets and clamps. Release frees the fog textures and destroys the
 * markers.
 */
using System;
using WarOfTimes.Math;
using WarOfTimes.Sim.Spike;
using WarOfTimes.Sim.Vision;
using UnityEngine;
using UnityEngine.Rendering;
using FogMode = WarOfTimes.Sim.Vision.FogMode;

namespace WarOfTimes.Presentation.World
{
    /// <summary>
    /// The presentation half of the <see cref="FogDemoScenario"/>: drives the
    /// simulation from the frame clock, draws the scouts and the player
    /// markers, and shows the viewing player's fog of war through a
    /// <see cref="FogView"/>.
    /// </summary>
    public sealed class FogDemoView
    {
        public readonly FogDemoScenario Scenario;
        public int Player { get; private set; }
        public FogMode Mode => Scenario.Vision.Mode;

        private readonly FogView _fog;
        private readonly Material _material;
        private readonly Mesh[] _scoutMeshes;
        /// <summary>
        /// Ground height at world x, z. Scout positions are read with y = 0, so this seats both
        /// markers and scouts on the terrain.
        /// </summary>
        private readonly Func<float, float, float> _ground;
        private readonly GameObject _root;

        // Two most recent simulation states, for motion interpolation.
        private readonly Vector3[] _previous;
        private readonly Vector3[] _current;
        /// <summary>
        /// Seconds per simulation tick; at 10 ticks per second this is 0.1.
        /// </summary>
        private readonly float _tickSeconds;
        /// <summary>
        /// Frame time not yet used up by whole ticks. Divided by _tickSeconds it gives the
        /// interpolation blend, e.g. 0.05 left of 0.1 gives 0.5.
        /// </summary>
        private float _accumulator;

        public FogDemoView(FogDemoScenario scenario, Material propMaterial,
            Material fadeMaterial, Transform parent,
            Func<float, float, float> groundHeight, int player)
        {
            Scenario = scenario;
            _material = propMaterial;
            _ground = groundHeight;
            _tickSeconds = 1f / scenario.World.TicksPerSecond;
            var map = scenario.Map;
            int players = map.StartTiles.Length;

            _root = new GameObject("Fog demo");
            _root.transform.SetParent(parent, false);

            for (int i = 0; i < players; i++)
            {
                var position = map.StartPosition(i);
                float x = position.X.ToFloat(), z = position.Z.ToFloat();
                var marker = new GameObject($"Town centre (placeholder) P{i + 1}");
                marker.transform.SetParent(_root.transform, false);
                marker.transform.SetPositionAndRotation(
                    new Vector3(x, _ground(x, z), z),
                    Quaternion.Euler(0f, i * 37 % 360, 0f));
                marker.AddComponent<MeshFilter>().sharedMesh =
                    PropMeshes.TownCentre(TeamColours.For(i));
                var renderer = marker.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = propMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.On;
            }

            _scoutMeshes = new Mesh[players];
            for (int i = 0; i < players; i++)
                _scoutMeshes[i] = PropMeshes.Scout(TeamColours.For(i));
            _previous = new Vector3[players];
            _current = new Vector3[players];
            ReadScouts(_current);
            // Both buffers start equal, so scouts are drawn still and without a heading until the
            // first tick runs.
            Array.Copy(_current, _previous, players);

            // The fog is sized from the map width alone, so both the texture and the world extent
            // are square.
            float worldSize = map.Width * TerrainMeshBuilder.TileSize;
            _fog = new FogView(map.Width, worldSize, fadeMaterial);
            // SetPlayer snaps the fog, so the first frame shows this player's view without a fade.
            SetPlayer(player);
        }

        public void SetPlayer(int player)
        {
            // Out-of-range indices clamp to the nearest player, e.g. 9 with four players becomes
            // 3. Snap skips the fade so a player switch changes the fog at once.
            Player = Mathf.Clamp(player, 0, Scenario.Map.StartTiles.Length - 1);
            _fog.UpdateTarget(Scenario.Vision, Player, snap: true);
        }

        /// <summary>Runs simulation ticks up to the frame time (at most five a frame), then animates the fade.</summary>
        public void Update(float deltaTime)
        {
            _accumulator += deltaTime;
            int ticks = 0;
            // With 0.1 s ticks and a 0.25 s frame, two ticks run and 0.05 s stays for
            // interpolation; the cap of five bounds the work per frame.
            while (_accumulator >= _tickSeconds && ticks < 5)
            {
                // Current becomes previous before stepping, so interpolation always spans the last
                // completed tick.
                Array.Copy(_current, _previous, _current.Length);
                Scenario.Step();
                ReadScouts(_current);
                _accumulator -= _tickSeconds;
                ticks++;
            }
            if (ticks == 5) _accumulator = 0f; // after a hitch: skip, never spiral

            // The fog target is re-uploaded only when the simulation changed, but the fade still
            // advances every frame so transitions keep easing.
            if (ticks > 0)
                _fog.UpdateTarget(Scenario.Vision, Player, snap: false);
            _fog.Tick(deltaTime);
        }

        private void ReadScouts(Vector3[] into)
        {
            for (int i = 0; i < into.Length; i++)
            {
                // Scout i fills slot i, so the buffers and Scenario.Scouts are indexed by player.
                // Only x and z are kept; height comes from the ground later.
                var position = Scenario.World.Position[Scenario.Scouts[i]];
                into[i] = new Vector3(position.X.ToFloat(), 0f, position.Z.ToFloat());
            }
        }

        private bool CanSee(int player, Vector3 position)
        {
            // A scout owned by the viewer, or any scout under FogMode.None, is always shown.
            // Otherwise its tile must be visible right now to the viewer, not to the scout's
            // owner.
            if (player == Player || Mode == FogMode.None) return true;
            var map = Scenario.Map;
            float tileSize = TerrainMeshBuilder.TileSize;
            // Truncation and then clamping put off-map or negative positions on the edge tiles;
            // e.g. a position 2.5 tiles in gives tile 2.
            int tx = Mathf.Clamp((int)(position.x / tileSize), 0, map.Width - 1);
            int ty = Mathf.Clamp((int)(position.z / tileSize), 0, map.Height - 1);
            return Scenario.Vision.IsVisible(Player, map.Index(tx, ty));
        }

        /// <summary>Draws the scouts, hiding any the player can't see right now.</summary>
        public void Draw()
        {
            float blend = Mathf.Clamp01(_accumulator / _tickSeconds);
            var rp = new RenderParams(_material)
            {
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
            };
            for (int i = 0; i < _current.Length; i++)
            {
                Vector3 position = Vector3.Lerp(_previous[i], _current[i], blend);
                if (!CanSee(i, position)) continue;
                position.y = _ground(position.x, position.z);
                // Heading comes from the whole last tick's movement, not the blended position. It
                // is skipped below a tiny length because LookRotation needs a non-zero direction.
                Vector3 ahead = _current[i] - _previous[i];
                Quaternion heading = ahead.sqrMagnitude > 1e-6f
                    ? Quaternion.LookRotation(new Vector3(ahead.x, 0f, ahead.z))
                    : Quaternion.identity;
                Graphics.RenderMesh(rp, _scoutMeshes[i], 0,
                    Matrix4x4.TRS(position, heading, Vector3.one * 1.2f));
            }
        }

        /// <summary>Markers live in the icon batcher: they must show through the fog.</summary>
        public void AddIcons(IconRenderer icons)
        {
            var map = Scenario.Map;
            for (int i = 0; i < map.StartTiles.Length; i++)
            {
                // Start markers always show for the viewer, and for other players once their start
                // tile is explored, so they stay after the fog closes again; scouts need live
                // visibility instead.
                if (i != Player && !Scenario.Vision.IsExplored(Player, map.StartTiles[i]))
                    continue;
                var position = map.StartPosition(i);
                icons.Add(new Vector3(position.X.ToFloat(), 2f, position.Z.ToFloat()),
                    IconRenderer.Shape.Square, TeamColours.For(i), 22f);
            }
            float blend = Mathf.Clamp01(_accumulator / _tickSeconds);
            for (int i = 0; i < _current.Length; i++)
            {
                Vector3 position = Vector3.Lerp(_previous[i], _current[i], blend);
                if (CanSee(i, position))
                    icons.Add(position + Vector3.up * 2f, IconRenderer.Shape.Circle,
                        TeamColours.For(i), 12f);
            }
        }

        /// <summary>Whether a tile has been explored by the viewing player.</summary>
        public bool IsExplored(int tile) => Scenario.Vision.IsExplored(Player, tile);

        /// <summary>
        /// Frees the fog textures, zeroes the global fog parameters and destroys the root along
        /// with every marker.
        /// </summary>
        public void Release()
        {
            _fog.Release();
            UnityEngine.Object.Destroy(_root);
        }
    }
}
