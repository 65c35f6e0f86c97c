// Stands in for the Unity engine (a host engine that can't be had here): particles and audio. Nothing is
// simulated or heard: particle systems and audio sources only hold their settings and whether they are playing.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public class AnimationCurve
    {
        /// <summary>
        /// The arguments are ignored and an empty curve comes back, unlike Unity, which returns a
        /// curve with the two given keys.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }
            /// <summary>
            /// A float converts to an all-default curve here, losing the constant, whereas Unity
            /// gives a constant curve of that value.
            /// </summary>
            public static implicit operator MinMaxCurve(float constant) => default;
        }

        public struct MinMaxGradient
        {
            public static implicit operator MinMaxGradient(Gradient gradient) => default;
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        // Modules are held by the system, so setting a member on a copy sets it on the system, as in Unity.
        public sealed class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public MinMaxCurve gravityModifier, startSpeed = 5f;
        }
        public sealed class EmissionModule { public bool enabled = true; }
        public sealed class ShapeModule { public bool enabled = true; }
        public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public sealed class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve drag; }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();

        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// No particles are emitted, unlike Unity, which spawns count particles with these
        /// parameters.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float time { get; set; }
        /// <summary>
        /// isPlaying stays true until Stop, even for a non-looping clip; in Unity it turns false
        /// once the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}

namespace UnityEngine.Audio
{
    // 002 imports this namespace and uses nothing in it; Unity's mixer asset is what lives here.
    public class AudioMixer : Object { }
}
