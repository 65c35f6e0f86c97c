// Stands in for the Unity engine (a host engine that can't be had here): the object model, scenes, application,
// time, screen, logging and resources. The host sets Time, Screen and Application values each frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A small object model: every GameObject is kept in one static list, and components are
    /// created by reflection. Their messages (Awake, OnEnable, OnDisable, OnDestroy) are sent by
    /// name. Static application, time, screen, quality, logging, resource and scene settings sit
    /// alongside.
    /// </summary>
    public class Object
    {
        internal bool _destroyed;
        public string name { get; set; }

        // Unity's "fake null": a destroyed object compares equal to null.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Destruction takes effect at once here, unlike Unity, which delays it until after the
        /// current frame's update loop, so the object already equals null when this returns.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is Component c)
            {
                var mb = c as MonoBehaviour;
                if (mb != null && mb.enabled && c.gameObject.activeInHierarchy) mb.Send("OnDisable"); // Unity's OnDisable, then OnDestroy
                c._destroyed = true; c.gameObject._components.Remove(c); mb?.Send("OnDestroy"); return;
            }
            obj._destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.s_all.Remove(go);
                foreach (var child in go.transform._children.ToArray()) Destroy(child.gameObject);
                foreach (var comp in go._components.ToArray()) Destroy(comp);
                go.transform.SetParent(null);
            }
        }

        public static T FindAnyObjectByType<T>() where T : Object =>
            GameObject.s_all.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g._components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene { get; } = SceneManagement.SceneManager.GetActiveScene();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            s_all.Add(this);
        }

        public static GameObject Find(string name) => s_all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // This is always a plain Collider, where Unity adds the type that suits the primitive,
            // such as a BoxCollider for a cube.
            go.AddComponent<Collider>();
            return go;
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            // Every MonoBehaviour here gets the message, even disabled ones, and children get
            // none, unlike Unity, which messages only enabled behaviours down the whole hierarchy.
            foreach (var b in _components.OfType<MonoBehaviour>().ToArray()) b.Send(value ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Adds what [RequireComponent] asks for first, then runs Awake and OnEnable, as Unity does.
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            _components.Add(c);
            if (c is MonoBehaviour mb) { mb.Send("Awake"); if (activeInHierarchy) mb.Send("OnEnable"); }
            return c;
        }

        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// worldPositionStays is ignored, and position stays a world value that the parent never
        /// moves, unlike Unity, where children follow their parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs one of the script's messages (Awake, Start, Update, ...) if it declares it. As in Unity, an
        // exception a message throws is logged and the frame goes on.
        public void Send(string message)
        {
            try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class TextAsset : Object
    {
        public byte[] bytes { get; set; } = Array.Empty<byte>();
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) { this.loadType = loadType; }
    }

    public static class Application
    {
        public static bool isEditor => false;
        public static string version { get; set; } = "0.0.0";
        public static string streamingAssetsPath { get; set; } = "StreamingAssets";
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;
        public static event LogCallback logMessageReceived;
        // Ends the player at the end of this frame (Player.Frame sends OnApplicationQuit, then quitting).
        public static void Quit() => Player.s_quit = true;
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void Log(LogType type, object message, string stackTrace = "") => logMessageReceived?.Invoke(message?.ToString(), stackTrace, type);
        /// <summary>
        /// Only logs the address, where Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;
    }

    public struct Resolution
    {
        public int width, height;
        public override string ToString() => width + " x " + height;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height };
        public static Resolution[] resolutions { get; set; } = { currentResolution };
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class QualitySettings
    {
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
        public static int vSyncCount { get; set; } = 1;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); Application.Log(LogType.Log, message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("warning: " + message); Application.Log(LogType.Warning, message); }
        public static void LogError(object message) { Console.Error.WriteLine("error: " + message); Application.Log(LogType.Error, message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine(exception); Application.Log(LogType.Exception, exception.Message, exception.StackTrace); }
    }

    // No assets ship here: every load finds nothing, but for one silent placeholder clip in each sound folder (as the
    // scenes' materials are blank placeholders), so that the game's voices are allocated, played and counted.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static T[] LoadAll<T>(string path) where T : Object =>
            typeof(T) == typeof(AudioClip) ? new[] { (T)(Object)new AudioClip { name = path } } : Array.Empty<T>();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        internal static Scene s_active = new Scene { name = "Match" };
        public static Scene GetActiveScene() => s_active;

        // At the end of this frame the player unloads every object and the host builds the named scene.
        public static void LoadScene(string sceneName) => Player.s_loadScene = sceneName;
    }
}
