using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Unity.Cinemachine;
using UnityEngine.UIElements;
using WarOfTimes.Presentation.Match;
using WarOfTimes.Presentation.Stress;
using WarOfTimes.Presentation.World;
using Object = UnityEngine.Object;

namespace WarOfTimes.GameHost
{
    /// <summary>
    /// Does the Unity player's part for the game here: builds the match, map-view or stress scene as the engine
    /// would load it from its scene file and runs frames until the game quits. The keyboard and mouse are fed from a
    /// script of timed presses; the text the UI shows goes to a file, which is this program's screen.
    /// </summary>
    public static class Program
    {
        /// <summary>The build's scenes: the runner each one holds, by the name the game loads it with.</summary>
        private static readonly Dictionary<string, Type> Scenes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["Match"] = typeof(MatchRunner), ["MapView"] = typeof(MapViewRunner), ["Stress"] = typeof(StressRunner),
            ["Trailer"] = typeof(MatchRunner),
        };

        private const string Usage = "usage: GameHost [--scene match|mapview|stress|trailer] [--frames N] [--fps F] [--fast] [--input script.txt] [--screen screen.txt] [game arguments]";

        public static int Main(string[] args) => Run(args, int.MaxValue);

        /// <summary>
        /// Runs the game until it quits, or until maxFrames frames have run, when the host closes it as a closed
        /// window would. Host options come first in args; every other argument is the game's command line.
        /// Exit code 1 if a script threw.
        /// </summary>
        public static int Run(string[] args, int maxFrames)
        {
            string scene = "Match", inputPath = null, screenPath = null;
            float fps = 30f;
            bool fast = false;
            var commandLine = new List<string> { Path.Combine(AppContext.BaseDirectory, "WarOfTimes") };
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--scene": scene = args[++i]; break;
                    case "--frames": maxFrames = int.Parse(args[++i]); break;
                    case "--fps": fps = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--fast": fast = true; break;
                    case "--input": inputPath = args[++i]; break;
                    case "--screen": screenPath = args[++i]; break;
                    case "--help": Console.WriteLine(Usage); return 0;
                    default: commandLine.Add(args[i]); break;
                }
            scene = Scenes.Keys.FirstOrDefault(k => k.Equals(scene, StringComparison.OrdinalIgnoreCase));
            if (scene == null) { Console.Error.WriteLine(Usage); return 2; }

            // A player build's StreamingAssets sits beside the executable; the csproj copies data/ there.
            Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            int exceptions = 0;
            LogCallback onLog = (text, stack, type) => { if (type == LogType.Exception) exceptions++; };
            Application.logMessageReceived += onLog;
            Action<string> record = id => MatchRunner.TrailerGo = true; // the recorder: a staged shot rolls at once
            MatchRunner.TrailerReady += record;
            var script = inputPath == null ? new Queue<string[]>() : new Queue<string[]>(File.ReadAllLines(inputPath)
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(' ', 3)));
            var released = new List<ButtonControl>();
            string shown = null;
            int frames = 0, blits = 0;
            bool running = true;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            ConsoleCancelEventHandler onCancel = (s, e) => { e.Cancel = true; Application.Quit(); };
            Console.CancelKeyPress += onCancel;
            try
            {
                Player.Boot(commandLine.ToArray(), scene, Build);
                while (running)
                {
                    if (frames + 1 == maxFrames) Application.Quit(); // the window closes: the last frame quits
                    int b = Graphics.blits;
                    running = Player.Frame(1f / fps, () =>
                    {
                        foreach (var c in released) c.Set(false);
                        released.Clear();
                        Mouse.current.scroll.value = Vector2.zero; // the wheel's delta lasts one frame
                        while (script.Count > 0 && float.Parse(script.Peek()[0], CultureInfo.InvariantCulture) <= Time.time)
                            Press(script.Dequeue(), released);
                    });
                    frames++;
                    double ahead = frames / fps - clock.Elapsed.TotalSeconds; // paced as a player's frames are, unless --fast
                    if (!fast && ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
                    blits = Graphics.blits - b;
                    string text = running && screenPath != null ? ScreenText() : shown; // the screen goes dark at the end: keep its last
                    if (text != shown) File.WriteAllText(screenPath, shown = text);
                }
            }
            finally
            {
                Application.logMessageReceived -= onLog;
                MatchRunner.TrailerReady -= record;
                Console.CancelKeyPress -= onCancel;
            }
            Console.WriteLine($"GameHost: {scene} scene, {frames} frames ({Time.time:0.0} s), last frame {Graphics.drawn.Count} draws, " +
                              $"{Graphics.drawn.Sum(x => x.instances)} instances, {blits} blits; {exceptions} exceptions");
            return exceptions > 0 ? 1 : 0;
        }

        /// <summary>Loads a scene as its scene file would: the main camera, the sun, and the runner with its serialized fields.</summary>
        private static void Build(string scene)
        {
            // The project's quality settings give every scene its URP asset; GameSettings.Apply makes the "(settings)" copy.
            var pipe = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            pipe.name = "URP";
            QualitySettings.renderPipeline = pipe;
            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 60f, -60f);
            new GameObject("Sun").AddComponent<Light>().transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            var go = new GameObject(scene);
            go.SetActive(false); // the serialized values are in place before the scripts are enabled
            Component runner = go.AddComponent(Scenes[scene]);
            if (scene == "Trailer") Trailer(runner, camera);
            foreach (var f in runner.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (f.IsDefined(typeof(SerializeField)) && f.FieldType == typeof(Material)) f.SetValue(runner, new Material((Shader)null) { name = f.Name });
                else if (f.IsDefined(typeof(SerializeField)) && f.FieldType == typeof(Camera)) f.SetValue(runner, camera);
            go.SetActive(true);
        }

        /// <summary>The trailer scene's extras: the runner's trailer mode and noise, the camera's brain, the
        /// post-processing volume.</summary>
        private static void Trailer(Component runner, Camera camera)
        {
            runner.GetType().GetField("trailerMode", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(runner, true);
            runner.GetType().GetField("trailerNoise", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(runner, ScriptableObject.CreateInstance<NoiseSettings>());
            camera.gameObject.AddComponent<CinemachineBrain>();
            var profile = new GameObject("Volume").AddComponent<Volume>().profile;
            profile.components.AddRange(new VolumeComponent[] { ScriptableObject.CreateInstance<DepthOfField>(),
                ScriptableObject.CreateInstance<WhiteBalance>(), ScriptableObject.CreateInstance<ColorAdjustments>() });
        }

        /// <summary>
        /// One line of the input script: "SECONDS key|keydown|keyup KEY", "SECONDS move X Y",
        /// "SECONDS click|mousedown|mouseup left|right|middle", "SECONDS scroll DY", "SECONDS button TEXT[#N]" (a UI button by its
        /// text or name; #N the Nth) or "SECONDS point NAME X Y [left|right]" (a press and release at X,Y inside the shown element of
        /// that name or class). A key, click or scroll lasts one frame.
        /// </summary>
        private static void Press(string[] line, List<ButtonControl> released)
        {
            string verb = line[1], what = line.Length > 2 ? line[2] : "";
            var mouse = Mouse.current;
            ButtonControl button = verb.StartsWith("key")
                ? Keyboard.current[Enum.Parse<Key>(what, true)]
                : what == "right" ? mouse.rightButton : what == "middle" ? mouse.middleButton : mouse.leftButton;
            switch (verb)
            {
                case "key": case "click": button.Set(true); released.Add(button); break;
                case "keydown": case "mousedown": button.Set(true); break;
                case "keyup": case "mouseup": button.Set(false); break;
                case "move":
                    string[] xy = what.Split(' ');
                    mouse.position.value = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                    break;
                case "scroll": mouse.scroll.value = new Vector2(0f, float.Parse(what, CultureInfo.InvariantCulture)); break;
                case "button":
                    string[] nth = what.Split('#'); // "TEXT#N": the Nth button of that text
                    var b = Shown().OfType<Button>().Where(e => e.enabledSelf && (Text(e) == nth[0] || e.name == nth[0]))
                        .ElementAtOrDefault(nth.Length > 1 ? int.Parse(nth[1]) - 1 : 0);
                    if (b != null) b.Click(); else Debug.LogWarning("input: no button " + what);
                    break;
                case "point": // the events a click at X,Y inside that element sends it: local position, button 0 left, 1 right
                    string[] p = what.Split(' ');
                    var el = Shown().FirstOrDefault(e => e.name == p[0] || e.ClassListContains(p[0]));
                    var at = new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture), 0f);
                    int side = p.Length > 3 && p[3] == "right" ? 1 : 0;
                    if (el == null) { Debug.LogWarning("input: no element " + p[0]); break; }
                    el.SendEvent(new PointerDownEvent { localPosition = at, button = side });
                    el.SendEvent(new PointerUpEvent { localPosition = at, button = side });
                    break;
            }
        }

        /// <summary>The elements the UI documents show, depth first; a button stands for its contents.</summary>
        private static IEnumerable<VisualElement> Shown() =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).SelectMany(d => Shown(d.rootVisualElement));

        private static IEnumerable<VisualElement> Shown(VisualElement e)
        {
            if (e.style.display.value == DisplayStyle.None) return Enumerable.Empty<VisualElement>();
            return e is Button ? new[] { e } : new[] { e }.Concat(e.Children().SelectMany(Shown));
        }

        private static string Text(VisualElement e) => e is TextElement t && t.text != "" ? t.text
            : string.Join(" ", e.Children().Where(c => c.style.display.value != DisplayStyle.None).Select(Text).Where(s => s != ""));

        /// <summary>The screen: one line per label, [button], text field and OnGUI label.</summary>
        private static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (var e in Shown())
                if (e is Button) sb.Append('[').Append(Text(e)).AppendLine("]");
                else if (e is TextField f) sb.Append('<').Append(f.value).AppendLine(">");
                else if (e is TextElement t && t.text != "") sb.AppendLine(t.text);
            foreach (string label in GUI.labels) sb.AppendLine(label);
            return sb.ToString();
        }
    }
}
