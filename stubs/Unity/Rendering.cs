// Stands in for the Unity engine (a host engine that can't be had here): cameras, meshes, materials, textures,
// draw calls, GUI and URP. Nothing is drawn: draws are listed and blits counted; textures, meshes and materials keep
// only what is read back (sizes, names, a mesh's vertices for its bounds).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled camera on any active object, with no tag check, unlike Unity,
        /// which returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.s_all.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelWidth / (float)pixelHeight;
        /// <summary>
        /// Draws nothing here, unlike Unity, which renders the camera into its target at once.
        /// </summary>
        public void Render() { }

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            return new Vector3(v.x / (v.z * TanHalf * aspect) * 0.5f + 0.5f, v.y / (v.z * TanHalf) * 0.5f + 0.5f, v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        // The ray starts on the near plane, as Unity's does.
        public Ray ViewportPointToRay(Vector3 v)
        {
            Vector3 d = transform.rotation * new Vector3((v.x * 2f - 1f) * TanHalf * aspect, (v.y * 2f - 1f) * TanHalf, 1f);
            return new Ray(transform.position + d * nearClipPlane, d);
        }

        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0f));
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Hands back the shared material itself, so a change shows on every renderer that shares
        /// it; Unity's getter instead gives this renderer its own copy on first use.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
    public class Collider : Component { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// The getter returns the stored array itself, unlike Unity, which returns a copy, so
        /// writing into it here changes the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = (Vector3[])v.Clone();
        // Only the vertices are kept, for the bounds: nothing reads the rest back.
        public void SetNormals(List<Vector3> n) { }
        public void SetNormals(Vector3[] n) { }
        public void SetColors(List<Color> c) { }
        public void SetColors(Color[] c) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetUVs(int channel, Vector2[] uvs) { }
        public void SetTriangles(List<int> t, int submesh) { }
        public void SetTriangles(int[] t, int submesh) { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateNormals() { }

        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        public static void SetGlobalFloat(int id, float value) { }
        public static void SetGlobalVector(int id, Vector4 value) { }
        public static void SetGlobalTexture(int id, Texture value) { }
    }

    // Takes the properties set on it; nothing reads them back.
    public class PropertyHolder : Object
    {
        public void SetColor(int id, Color value) { }
        public void SetColor(string name, Color value) { }
        public void SetFloat(int id, float value) { }
        public void SetTexture(int id, Texture value) { }
    }

    public class Material : PropertyHolder
    {
        /// <summary>
        /// The shader is ignored here; Unity builds the material from it.
        /// </summary>
        public Material(Shader shader) { }
        /// <summary>
        /// Only the name is copied, unlike Unity, which copies the source's shader and all its
        /// properties.
        /// </summary>
        public Material(Material source) { name = source.name; }
    }

    public sealed class MaterialPropertyBlock : PropertyHolder
    {
        public void SetBuffer(string name, GraphicsBuffer value) { }
        public void SetVectorArray(int id, Vector4[] values) { }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
        }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        public void SetPixels32(Color32[] colors) { }
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
        /// <summary>
        /// Gives an empty array, unlike Unity, which returns the encoded image bytes.
        /// </summary>
        public byte[] EncodeToPNG() => Array.Empty<byte>();
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width;
            this.height = height;
        }
        /// <summary>
        /// Allocates nothing and always reports success.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
        public GraphicsBuffer(Target target, int count, int stride) { }
        public void SetData<T>(List<T> data) where T : struct { }
        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct { }
        public void Release() { }
        public void Dispose() { }
    }

    public struct RenderParams
    {
        public Material material;
        public MaterialPropertyBlock matProps;
        public Bounds worldBounds;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public RenderParams(Material mat) : this() { material = mat; shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; }
    }

    // Draws are listed (mesh, material, instances), not drawn, and blits are counted; the player clears the list each frame.
    public static class Graphics
    {
        public static int blits;
        public static readonly List<(string mesh, string material, int instances)> drawn = new List<(string, string, int)>();
        static void Count(in RenderParams rp, Mesh mesh, int instances) => drawn.Add((mesh?.name, rp.material?.name, instances));
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) => Count(rparams, mesh, 1);
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged =>
            Count(rparams, mesh, instanceCount < 0 ? instanceData.Length : instanceCount);
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged =>
            Count(rparams, mesh, instanceCount < 0 ? instanceData.Count : instanceCount);
        public static void RenderMeshPrimitives(in RenderParams rparams, Mesh mesh, int submeshIndex, int instanceCount = 1) => Count(rparams, mesh, instanceCount);
        /// <summary>
        /// Only counts the call; no pixels are copied into dest as they are in Unity.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => blits++;
        public static void Blit(Texture source, RenderTexture dest, Material mat) => blits++;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; }
    }

    public sealed class GUIStyleState { public Color textColor { get; set; } = Color.white; }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; normal = new GUIStyleState { textColor = other.normal.textColor }; }
    }

    public sealed class GUISkin { public GUIStyle label { get; } = new GUIStyle { fontSize = 12 }; }

    // Immediate-mode GUI: labels are kept for the frame so a host can read them.
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static readonly List<string> labels = new List<string>();
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Records the text and draws nothing; the style overload ignores its style.
        /// </summary>
        public static void Label(Rect position, string text) => labels.Add(text);
        public static void Label(Rect position, string text, GUIStyle style) => labels.Add(text);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeParameter<T>
    {
        public T value;
        public VolumeParameter(T value = default) { this.value = value; }
        public void Override(T x) => value = x;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile profile { get; set; } = ScriptableObject.CreateInstance<VolumeProfile>();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public int shadowCascadeCount { get; set; } = 1;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public float shadowDistance { get; set; } = 50f;
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public sealed class DepthOfField : VolumeComponent { public VolumeParameter<float> focusDistance = new VolumeParameter<float>(10f); }
    public sealed class WhiteBalance : VolumeComponent { public VolumeParameter<float> temperature = new VolumeParameter<float>(); }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> saturation = new VolumeParameter<float>(), contrast = new VolumeParameter<float>(), postExposure = new VolumeParameter<float>();
    }
}
