/*
 * Builds a generated map and its terrain in the scene, optionally with the fog-of-war demo, and
 * drives it every frame. Start reads command-line overrides, finds or adds the RTS camera and
 * calls Rebuild. Rebuild generates the map (through the demo scenario when the demo is on), builds
 * the world meshes, creates the FogDemoView and frames the camera on player one's start. Update
 * handles debug keys, advances the demo and submits props, scouts and icons; Capture reuses that
 * draw path to write a PNG. The demo and the global fog shader parameters are released on rebuild
 * and on destroy.
 */
using System;
using System.Diagnostics;
using System.IO;
using WarOfTimes.Sim.Map;
using WarOfTimes.Sim.Spike;
using WarOfTimes.Sim.Vision;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using FogMode = WarOfTimes.Sim.Vision.FogMode;

namespace WarOfTimes.Presentation.World
{
    public sealed class MapViewRunner : MonoBehaviour
    {
        [SerializeField] private Material terrainMaterial;
        [SerializeField] private Material waterMaterial;
        [SerializeField] private Material propMaterial;
        [SerializeField] private Material iconMaterial;
        [SerializeField] private Material fogFadeMaterial;
        [SerializeField] private Camera viewCamera;
        /// <summary>
        /// These inspector defaults can be overridden by ReadArguments at start.
        /// </summary>
        [SerializeField] private ulong seed = 1;
        [SerializeField] private MapSize size = MapSize.Medium;
        [SerializeField] private int players = 4;
        [SerializeField] private RiverMode river;
        [SerializeField] private bool fogDemo = true;
        [SerializeField] private FogMode fogMode;

        private Transform _terrainRoot;
        private WorldView _world;
        private RtsCamera _camera;
        private IconRenderer _icons;
        private GUIStyle _labelStyle;

        public GameMap Map { get; private set; }
        public PropRenderer Props { get; private set; }
        public FogDemoView Demo { get; private set; }
        public double GenerateMs { get; private set; }
        public double BuildMs { get; private set; }

        private void Start()
        {
            ReadArguments();
            if (viewCamera == null) viewCamera = Camera.main;
            _camera = viewCamera.GetComponent<RtsCamera>();
            // The RTS camera component is added if the view camera has none.
            if (_camera == null) _camera = viewCamera.gameObject.AddComponent<RtsCamera>();
            _icons = new IconRenderer(iconMaterial);
            Rebuild();
        }

        private void OnDestroy()
        {
            // Release already clears the fog parameters; calling Disable again also covers the
            // case where there is no demo.
            Demo?.Release();
            FogView.Disable();
        }

        /// <summary>
        /// Built anew on each read, so argument overrides and fog-mode changes always use the
        /// current fields.
        /// </summary>
        private MapSettings Settings => new MapSettings(seed, size, players, river);

        public void Rebuild()
        {
            // The old terrain root, which also parents the demo's markers, is destroyed, and the
            // demo is released before a new map is made.
            if (_terrainRoot != null) Object.Destroy(_terrainRoot.gameObject);
            Demo?.Release();
            Demo = null;
            var stopwatch = Stopwatch.StartNew();
            // The demo scenario generates its own map, so when the demo is on, GenerateMs includes
            // scenario setup.
            FogDemoScenario scenario = fogDemo ? new FogDemoScenario(Settings, fogMode, 10) : null;
            Map = scenario != null ? scenario.Map : MapGenerator.Generate(Settings);
            GenerateMs = stopwatch.Elapsed.TotalMilliseconds;
            stopwatch.Restart();
            // The world must exist before the demo, because the demo calls GroundHeight, which
            // reads _world, while placing its markers.
            _world = new WorldView(Map, terrainMaterial, waterMaterial, propMaterial, transform);
            _terrainRoot = _world.Root;
            Props = _world.Props;
            if (scenario != null)
                Demo = new FogDemoView(scenario, propMaterial, fogFadeMaterial, _terrainRoot, GroundHeight, 0);
            else
                FogView.Disable();
            BuildMs = stopwatch.Elapsed.TotalMilliseconds;
            float worldSize = Map.Width * TerrainMeshBuilder.TileSize;
            // The camera is bounded to the square world, Width tiles times TileSize on each side.
            _camera.Configure(new Rect(0f, 0f, worldSize, worldSize), GroundHeight);
            var focus = Map.StartPosition(0);
            _camera.SnapTo(new Vector3(focus.X.ToFloat(), 0f, focus.Z.ToFloat()), distance: 140f, yaw: 0f);
            UnityEngine.Debug.Log($"[MapView] {Map.Settings}: hash {Map.ComputeHash():X16}, generate {GenerateMs:0} ms, meshes {BuildMs:0} ms, " +
                $"{Props.InstanceCount} props, river {Map.River}, fog demo {(Demo != null ? fogMode.ToString() : "off")}");
        }

        /// <summary>Debug: switch fog models without rebuilding the terrain.</summary>
        public void SetFogMode(FogMode mode)
        {
            fogMode = mode;
            if (!fogDemo) return;
            // The viewing player carries over. A new scenario is built from the same settings, so
            // the demo starts over while the terrain is kept.
            int player = Demo?.Player ?? 0;
            Demo?.Release();
            Demo = new FogDemoView(new FogDemoScenario(Settings, fogMode, 10),
                propMaterial, fogFadeMaterial, _terrainRoot, GroundHeight, player);
        }

        private void Update()
        {
            // Input first, then simulation, then drawing, so a key press shows in the same frame.
            HandleDebugKeys();
            Demo?.Update(Time.deltaTime);
            DrawWorld();
        }

        private void DrawWorld()
        {
            Props?.Draw(viewCamera);
            Demo?.Draw();
            BuildIcons();
            _icons.Draw(viewCamera, _camera.StrategicBlend);
        }

        private void HandleDebugKeys()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || Demo == null) return;
            Key[] keys = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8 };
            // Keys 1 to 8 select players, limited to the number of players on the map.
            for (int i = 0; i < keys.Length && i < Map.StartTiles.Length; i++)
                if (keyboard[keys[i]].wasPressedThisFrame) Demo.SetPlayer(i);
            if (keyboard.fKey.wasPressedThisFrame)
                SetFogMode((FogMode)(((int)fogMode + 1) % 3));
        }

        private void BuildIcons()
        {
            // Icons are rebuilt from scratch every frame.
            _icons.Clear();
            float tileSize = TerrainMeshBuilder.TileSize;
            if (Demo != null)
                Demo.AddIcons(_icons);
            else
                for (int i = 0; i < Map.StartTiles.Length; i++)
                {
                    var position = Map.StartPosition(i);
                    _icons.Add(new Vector3(position.X.ToFloat(), 2f, position.Z.ToFloat()), IconRenderer.Shape.Square, TeamColours.For(i), 22f);
                }
            // Gold and stone never move: show them once their tile is explored.
            foreach (ResourceNode node in Map.Resources)
                if (node.Kind == ResourceKind.Gold || node.Kind == ResourceKind.Stone)
                {
                    // Resources are hidden only in the demo, and the explored check uses the
                    // node's corner tile at X, Y.
                    if (Demo != null && !Demo.IsExplored(Map.Index(node.X, node.Y))) continue;
                    // Icons sit at the centre of the node's footprint, e.g. X 10 with Size 2 gives
                    // 11 tiles, raised 2 m.
                    var position = new Vector3((node.X + node.Size * 0.5f) * tileSize, 2f, (node.Y + node.Size * 0.5f) * tileSize);
                    _icons.Add(position, IconRenderer.Shape.Diamond,
                        node.Kind == ResourceKind.Gold ? new Color(0.95f, 0.78f, 0.2f) : new Color(0.7f, 0.7f, 0.72f), 11f);
                }
        }

        private void OnGUI()
        {
            if (Demo == null) return;
            // The style is created lazily because GUI.skin can only be read inside OnGUI.
            _labelStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 15, normal = { textColor = Color.white } };
            var team = TeamColours.For(Demo.Player);
            string label = $"Fog demo (debug)   Viewing: Player {Demo.Player + 1}   Fog: {Demo.Mode}   " +
                $"Explored {Demo.Scenario.Vision.CountExplored(Demo.Player) * 100 / Map.TileCount}%   " +
                $"[1-{Map.StartTiles.Length}] player  [F] fog mode";
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(8f, 8f, 760f, 28f), Texture2D.whiteTexture);
            GUI.color = team;
            GUI.DrawTexture(new Rect(12f, 14f, 16f, 16f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(34f, 11f, 740f, 24f), label, _labelStyle);
        }

        public void SetView(Vector3 focus, float distance, float yaw) => _camera.SnapTo(focus, distance, yaw);

        /// <summary>
        /// Renders the world through the view camera into a PNG at the given
        /// path and returns that path.
        /// </summary>
        public string Capture(string path, int width = 1600, int height = 900)
        {
            var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 4,
            };
            var texture = viewCamera.targetTexture;
            viewCamera.targetTexture = target;
            // Props, scouts and icons are submitted before Render so the capture includes them.
            DrawWorld();
            viewCamera.Render();
            // The camera's own target is restored before reading back.
            viewCamera.targetTexture = texture;
            // ReadPixels reads from the active render texture, so the capture target is made
            // active for the read and cleared afterwards.
            RenderTexture.active = target;
            var image = new Texture2D(width, height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            image.Apply();
            RenderTexture.active = null;
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllBytes(path, image.EncodeToPNG());
            Object.Destroy(image);
            target.Release();
            Object.Destroy(target);
            return path;
        }

        private void ReadArguments()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // A flag at the end of the list gets an empty value. Parsing an empty or malformed
                // value throws, which stops Start before any map is built.
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "-wotSeed": seed = ulong.Parse(value); break;
                    case "-wotSize": size = (MapSize)Enum.Parse(typeof(MapSize), value, true); break;
                    case "-wotPlayers": players = int.Parse(value); break;
                    case "-wotRiver": river = (RiverMode)Enum.Parse(typeof(RiverMode), value, true); break;
                    case "-wotFog": fogMode = (FogMode)Enum.Parse(typeof(FogMode), value, true); break;
                    // This flag takes no value.
                    case "-wotNoFogDemo": fogDemo = false; break;
                }
            }
        }

        /// <summary>
        /// Valid only after Rebuild has created _world.
        /// </summary>
        private float GroundHeight(float x, float z) => _world.GroundHeight(x, z);
    }
}
