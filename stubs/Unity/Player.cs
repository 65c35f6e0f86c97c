// Stands in for the Unity player (a host engine that can't be had here): what it does around the game's scripts.
// Boot hands the game its command line (Environment.GetCommandLineArgs), runs the [RuntimeInitializeOnLoadMethod]
// statics and loads the first scene; Frame runs one frame in Unity's order: Start once, Update, LateUpdate, the UI
// panels' scheduled work, OnGUI. A scene load or a quit asked for during a frame happens at its end. What a scene
// holds is the host's to say (its scene builder), as scene files say it in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Player
    {
        static readonly HashSet<MonoBehaviour> s_started = new HashSet<MonoBehaviour>();
        static Action<string> s_build;
        internal static string s_loadScene;
        internal static bool s_quit;
        internal static int s_frames;   // frames since the process began, never reset: a key pressed in an earlier Boot is not this one's

        public static void Boot(string[] commandLine, string scene, Action<string> buildScene)
        {
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, commandLine);
            s_build = buildScene;
            s_quit = false;
            Time.frameCount = 0;
            Time.time = Time.unscaledTime = 0f;
            var init = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine"))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).ToList();
            // Unity's order: SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad, the scene, AfterSceneLoad.
            RuntimeInitializeLoadType[] before = { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad };
            foreach (var t in before) foreach (var x in init.Where(x => x.a.loadType == t)) x.m.Invoke(null, null);
            Load(scene);
            foreach (var x in init.Where(x => x.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad)) x.m.Invoke(null, null);
        }

        static void Load(string scene)
        {
            s_loadScene = null;
            foreach (var go in GameObject.s_all.ToArray()) if (go.transform.parent == null) Object.Destroy(go);
            s_started.Clear();
            SceneManager.s_active = new Scene { name = scene, buildIndex = 0 };
            s_build(scene);
        }

        // Sends a message to every enabled script; one not yet started gets Start first, before its first Update.
        static void Each(string message)
        {
            var live = GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g._components.OfType<MonoBehaviour>()).ToArray();
            foreach (var b in live)
            {
                if (b == null || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (message == "Start" || message == "Update") { if (s_started.Add(b)) b.Send("Start"); if (message == "Start") continue; }
                else if (!s_started.Contains(b)) continue;
                if (b != null) b.Send(message);
            }
        }

        /// <summary>One frame of dt seconds; input, if given, sets this frame's device state. False once the game has quit.</summary>
        public static bool Frame(float dt, Action input = null)
        {
            Time.frameCount++;
            s_frames++;
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            input?.Invoke();
            Graphics.drawn.Clear();
            Each("Start");
            Each("Update");
            Each("LateUpdate");
            UIElements.Scheduler.Run();
            GUI.labels.Clear();
            Each("OnGUI");
            if (s_quit)
            {
                Each("OnApplicationQuit");
                Application.RaiseQuitting();
                foreach (var go in GameObject.s_all.ToArray()) if (go.transform.parent == null) Object.Destroy(go);
                return false;
            }
            if (s_loadScene != null) Load(s_loadScene);
            return true;
        }
    }
}
