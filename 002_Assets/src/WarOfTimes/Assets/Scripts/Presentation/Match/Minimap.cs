/*
 * Builds a minimap texture from a GameMap with one pixel per tile. The constructor computes shaded
 * ground colours once into _base. Refresh copies _base into _pixels through the viewer's fog of
 * war, then paints resources, buildings and units on top and uploads the result, at most every
 * quarter second unless forced. UpdateView keeps a separate square texture with the camera's
 * ground outline and redraws it only when a corner moves. Pings keep their start time; DrawPings
 * both paints and prunes them, and ToWorld turns a minimap point back into world x/z.
 */
using System.Collections.Generic;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Vision;
using WarOfTimes.Presentation.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace WarOfTimes.Presentation.Match
{
    // The map, at a glance: terrain, water, resources, every building, every fighter and the box your
    // camera is looking through. Terrain is drawn once up front; resources, buildings and fighters
    // four times a second into one small texture.
    public sealed class Minimap
    {
        readonly GameMap _map;
        readonly int _w, _h;
        /// <summary>
        /// _base holds the fixed ground colours; _pixels is the working copy that each Refresh
        /// rebuilds from it.
        /// </summary>
        readonly Color32[] _base;
        readonly Color32[] _pixels;
        readonly Texture2D _texture;

        // The camera's footprint, on a layer of its own over the map.
        Texture2D _view;
        Color32[] _viewPixels;
        bool _viewChanged;
        /// <summary>
        /// Owner colours are cached once and indexed by owner modulo 8, so owner 9 shares a colour
        /// with owner 1.
        /// </summary>
        readonly Color32[] _team = new Color32[8];
        readonly List<(Vector3 at, Color colour, float born)> _pings = new List<(Vector3, Color, float)>();
        /// <summary>
        /// Flags indexed by unit slot, marking the current selection; Refresh grows it as needed
        /// and clears it every time.
        /// </summary>
        bool[] _selected = new bool[0];
        /// <summary>
        /// Starting at -1 lets the first Refresh through the throttle, because unscaledTime is
        /// never negative.
        /// </summary>
        float _refreshAt = -1f;

        static readonly Color32 Unexplored = new Color32(22, 19, 16, 255);
        static readonly Color32 TreeColour = new Color32(38, 66, 28, 255);
        static readonly Color32 GoldColour = new Color32(240, 200, 50, 255);
        static readonly Color32 StoneColour = new Color32(175, 175, 170, 255);
        static readonly Color32 CoalColour = new Color32(40, 40, 44, 255);
        static readonly Color32 Selected = new Color32(255, 255, 255, 255);
        const float RefreshSeconds = .25f;
        const float PingSeconds = 4f;

        public Minimap(GameMap map)
        {
            _map = map; _w = map.Width; _h = map.Height;
            _base = new Color32[_w * _h];
            _pixels = new Color32[_w * _h];
            for (int i = 0; i < _team.Length; i++) _team[i] = TeamColours.For(i);
            for (int y = 0; y < _h; y++)
                for (int x = 0; x < _w; x++)
                    _base[map.Index(x, y)] = Ground(x, y);
            _texture = new Texture2D(_w, _h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Minimap" };
        }

        /// <summary>
        /// The world extent of the map's width, used to scale both world axes to and from the
        /// minimap.
        /// </summary>
        float WorldSize => _w * TerrainMeshBuilder.TileSize;

        Color32 Ground(int x, int y)
        {
            int i = _map.Index(x, y);
            Color c;
            if (_map.Water[i] == WaterKind.Sea) c = new Color(.07f, .17f, .30f);
            else if (_map.Water[i] == WaterKind.River) c = new Color(.20f, .38f, .48f);
            else if (_map.Terrain[i] == TerrainKind.Water) c = new Color(.33f, .50f, .50f);
            else if (_map.Terrain[i] == TerrainKind.Sand) c = new Color(.69f, .62f, .45f);
            else if (_map.Terrain[i] == TerrainKind.Rock) c = new Color(.47f, .43f, .37f);
            else c = new Color(.34f, .44f, .22f);
            // Height shading, so ridges read as ridges.
            float h = _map.CornerHeight[_map.CornerIndex(x, y + 1)].ToFloat();
            float r = _map.CornerHeight[_map.CornerIndex(x + 1, y)].ToFloat();
            // The shade factor is 1 plus 0.12 times the height difference between two neighbouring
            // corners, clamped to 0.75–1.25; h=3 and r=1 gives 1.24, and a difference of 5 clamps
            // to 1.25.
            float shade = Mathf.Clamp(1f + (h - r) * .12f, .75f, 1.25f);
            // A shaded channel can exceed 1, but the Color to Color32 conversion clamps it.
            return new Color(c.r * shade, c.g * shade, c.b * shade, 1f);
        }

        // A pulse where the player points on the map: it fades and expires after a few seconds.
        public void Ping(Vector3 world, Color colour) => _pings.Add((world, colour, Time.unscaledTime));

        public void Refresh(GameSimulation sim, int viewer, IReadOnlyList<int> selection, bool force = false)
        {
            // Throttles refreshes to one per RefreshSeconds of unscaled time; force skips the wait
            // but still resets the timer.
            if (!force && Time.unscaledTime < _refreshAt) return;
            _refreshAt = Time.unscaledTime + RefreshSeconds;
            var vis = sim.Vision;
            for (int i = 0; i < _pixels.Length; i++)
            {
                // A negative viewer means no fog; tiles that were explored but are not currently
                // visible get halved colours.
                if (viewer < 0 || vis.IsVisible(viewer, i)) _pixels[i] = _base[i];
                else if (vis.IsExplored(viewer, i))         _pixels[i] = Dim(_base[i]);
                else                                        _pixels[i] = Unexplored;
            }
            // Resources: still standing only.
            var res = _map.Resources;
            for (int i = 0; i < res.Count; i++)
            {
                var n = res[i];
                // Unknown kinds map to a default Color32 with alpha 0, which the next check uses
                // to skip them.
                var c = n.Kind switch { ResourceKind.Tree => TreeColour, ResourceKind.Gold => GoldColour,
                    ResourceKind.Stone => StoneColour, ResourceKind.Coal => CoalColour, _ => new Color32() };
                if (c.a == 0 || !sim.Resources.IsGatherable(i)) continue;
                int idx = _map.Index(n.X, n.Y);
                if (viewer >= 0 && !vis.IsExplored(viewer, idx)) continue;
                // The square grows up and right from the node's tile, and is at least one pixel
                // even when Size is 0.
                Fill(n.X, n.Y, System.Math.Max(1, n.Size), viewer < 0 || vis.IsVisible(viewer, idx) ? c : Dim(c));
            }
            var bs = sim.Buildings;
            for (int i = 0; i < bs.Count; i++)
            {
                var b = bs[i];
                if (!b.Alive) continue;
                // Other players' buildings show once their centre tile is explored, not only while
                // it is visible, so the last-known layout stays drawn; X=10 and Size=3 tests tile
                // 11.
                if (viewer >= 0 && b.Owner != viewer && !vis.IsExplored(viewer, _map.Index(b.X + b.Size / 2, b.Y + b.Size / 2))) continue;
                Fill(b.X, b.Y, b.Size, _team[b.Owner % _team.Length]);
            }
            var u = sim.Units;
            // When the array is too short it is reallocated to the full capacity of the position
            // array; selection indices at or beyond its length are ignored.
            if (_selected.Length < u.Count) _selected = new bool[u.Position.Length];
            System.Array.Clear(_selected, 0, _selected.Length);
            if (selection != null) foreach (var s in selection) if (s < _selected.Length) _selected[s] = true;
            // Unit dots are 3 pixels on maps wider than 300 tiles and 2 otherwise; the offset by
            // dot/2 centres them, so 3 covers x-1..x+1 and 2 covers x-1..x.
            int dot = _w > 300 ? 3 : 2;
            for (int i = 0; i < u.Count; i++)
            {
                if (!u.IsActive(i)) continue;
                int x = Mathf.Clamp((int)(u.Position[i].X.ToFloat() / TerrainMeshBuilder.TileSize), 0, _w - 1);
                int y = Mathf.Clamp((int)(u.Position[i].Z.ToFloat() / TerrainMeshBuilder.TileSize), 0, _h - 1);
                // Enemy units, unlike buildings, need current visibility of the tile they stand
                // on.
                if (viewer >= 0 && u.Owner[i] != viewer && !vis.IsVisible(viewer, _map.Index(x, y))) continue;
                Fill(x - dot / 2, y - dot / 2, dot, _selected[i] ? Selected : _team[u.Owner[i] % _team.Length]);
            }
            // Apply(false) uploads without generating mipmaps, which this texture does not have.
            _texture.SetPixels32(_pixels); _texture.Apply(false);
        }

        /// <summary>
        /// Halves each channel and forces alpha to 255, so (240,200,50) becomes (120,100,25).
        /// </summary>
        static Color32 Dim(Color32 c) => new Color32((byte)(c.r * .5f), (byte)(c.g * .5f), (byte)(c.b * .5f), 255);

        /// <summary>
        /// Clips the square to the map, so squares that overhang an edge are drawn only in part.
        /// </summary>
        void Fill(int x0, int y0, int size, Color32 c)
        {
            for (int y = System.Math.Max(0, y0); y < System.Math.Min(_h, y0 + size); y++)
                for (int x = System.Math.Max(0, x0); x < System.Math.Min(_w, x0 + size); x++)
                    _pixels[y * _w + x] = c;
        }

        // The terrain, resources, buildings and fighters as last refreshed.
        public Texture2D Texture => _texture;

        static readonly Color32 Clear = new Color32(0, 0, 0, 0);
        /// <summary>
        /// Edge is a half-transparent dark border drawn under ViewLine to give the outline its
        /// shadow.
        /// </summary>
        static readonly Color32 Edge = new Color32(0, 0, 0, 200);
        static readonly Color32 ViewLine = new Color32(255, 255, 255, 235);

        // The viewport's corners on the ground, as found now and as last drawn.
        readonly Vector2[] _viewCorners = new Vector2[4];
        /// <summary>
        /// The corners drawn last time, kept so DrawView can skip redrawing when the camera has
        /// barely moved.
        /// </summary>
        readonly Vector2[] _drawnCorners = new Vector2[4];

        // Redraws the camera's footprint into its own layer and says whether the picture changed, so
        // the UI is only told to repaint when it does.
        public bool UpdateView(int size, Camera camera, float groundY)
        {
            // The layer is never smaller than 16 pixels square.
            size = Mathf.Max(16, size);
            var before = _view;
            DrawView(size, camera, groundY);
            // Also true when the texture was replaced because the size changed.
            return _view != before || _viewChanged;
        }

        public Texture2D ViewTexture => _view;

        // The pulses, drawn with a Painter2D the caller hands over; expired ones are dropped.
        public void DrawPings(Painter2D painter, Vector2 size)
        {
            var local = new Rect(0, 0, size.x, size.y);
            // Walking backwards keeps RemoveAt from skipping the next entry.
            for (int i = _pings.Count - 1; i >= 0; i--)
            {
                float age = Time.unscaledTime - _pings[i].born;
                if (age > PingSeconds) { _pings.RemoveAt(i); continue; }
                var at = ToGui(_pings[i].at, local);
                // The ring shrinks from 18 to 4 pixels once a second while its alpha fades
                // linearly; at age 2.5 the radius is 11 and alpha is 0.375.
                float r = 18f - 14f * Mathf.Repeat(age, 1f);
                var colour = _pings[i].colour;
                colour.a = 1f - age / PingSeconds;
                painter.strokeColor = colour;
                painter.lineWidth = 2f;
                painter.BeginPath();
                painter.Arc(at, r, 0f, 360f, ArcDirection.Clockwise);
                painter.Stroke();
            }
        }

        public bool HasPings => _pings.Count > 0;

        void DrawView(int size, Camera camera, float groundY)
        {
            _viewChanged = false;
            // A size change destroys the old texture and allocates new buffers, and counts as a
            // move so the outline gets drawn.
            bool fresh = _view == null || _view.width != size;
            if (fresh)
            {
                if (_view != null) UnityEngine.Object.Destroy(_view);
                _view = new Texture2D(size, size, TextureFormat.RGBA32, false)
                    { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Minimap view" };
                _viewPixels = new Color32[size * size];
            }
            var ground = new Plane(Vector3.up, new Vector3(0, groundY, 0));
            float worldSize = WorldSize;
            bool moved = fresh;
            for (int i = 0; i < 4; i++)
            {
                // Corners run bottom-left, bottom-right, top-right, top-left, so joining i to i+1
                // traces the frame in order.
                var ray = camera.ViewportPointToRay(new Vector3(i == 1 || i == 2 ? 1 : 0, i >= 2 ? 1 : 0, 0));
                Vector3 world;
                // Ground hits farther than three map widths are treated like misses, which keeps
                // the outline bounded.
                if (ground.Raycast(ray, out float t) && t < worldSize * 3) world = ray.GetPoint(t);
                else
                {
                    // Looking past the horizon: extend the corner that ray is running out along.
                    var along = Vector3.ProjectOnPlane(ray.direction, Vector3.up).normalized;
                    world = ray.origin + along * (worldSize * 3);
                }
                // World to layer pixels: with a 128-unit world and size 256, x=64 maps to 128.
                _viewCorners[i] = new Vector2((world.x / worldSize) * size, (world.z / worldSize) * size);
                // 0.04 is 0.2 pixels squared; smaller shifts are not redrawn.
                if ((_viewCorners[i] - _drawnCorners[i]).sqrMagnitude > .04f) moved = true;
            }
            if (!moved) return;
            _viewChanged = true;
            System.Array.Copy(_viewCorners, _drawnCorners, 4);
            // Each redraw starts from a fully transparent layer.
            System.Array.Fill(_viewPixels, Clear);
            // The line the player sees is one pixel wide, with a one-pixel shadow either side of it
            // to keep it readable over green.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < 4; i++)
                    Segment(_viewCorners[i], _viewCorners[(i + 1) % 4], size, pass == 0 ? 1 : 0, pass == 0 ? Edge : ViewLine);
            _view.SetPixels32(_viewPixels); _view.Apply(false);
        }

        void Segment(Vector2 a, Vector2 b, int size, int radius, Color32 colour)
        {
            // Two steps to the pixel, so the line is unbroken however steep it runs.
            int steps = Mathf.Min(Mathf.CeilToInt(Vector2.Distance(a, b) * 2f), size * 8);
            for (int s = 0; s <= steps; s++)
            {
                // With steps at 0 the two ends coincide and only one point is stamped.
                var p = steps == 0 ? a : Vector2.Lerp(a, b, s / (float)steps);
                int cx = Mathf.FloorToInt(p.x), cy = Mathf.FloorToInt(p.y);
                for (int y = cy - radius; y <= cy + radius; y++)
                {
                    if (y < 0 || y >= size) continue;
                    for (int x = cx - radius; x <= cx + radius; x++)
                    {
                        if (x < 0 || x >= size) continue;
                        _viewPixels[y * size + x] = colour;
                    }
                }
            }
        }

        // GUI maths (y grows downward).
        Vector2 ToGui(Vector3 world, Rect r) => new Vector2(
            r.x + world.x / WorldSize * r.width, r.yMax - world.z / WorldSize * r.height);

        /// <summary>
        /// Inverse of ToGui: the y axis is flipped and the point is clamped onto the map; with a
        /// 100×100 widget and a 256-unit world, (50,25) gives x=128, z=192, and y is always 0 for
        /// the caller to resolve.
        /// </summary>
        public Vector3 ToWorld(Vector2 local, Vector2 size)
        {
            float x = Mathf.Clamp01(local.x / size.x) * WorldSize;
            float z = Mathf.Clamp01((size.y - local.y) / size.y) * WorldSize;
            return new Vector3(x, 0, z);
        }

        /// <summary>
        /// Destroys both textures; the owner should call it when the minimap is no longer used.
        /// </summary>
        public void Release()
        {
            UnityEngine.Object.Destroy(_texture);
            if (_view != null) UnityEngine.Object.Destroy(_view);
        }
        }
}
