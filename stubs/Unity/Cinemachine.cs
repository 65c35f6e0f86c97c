// Stands in for the Unity engine's Cinemachine package (a host engine that can't be had here): the trailer
// camera's settings are held; nothing drives the view camera from them.
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView, NearClipPlane, FarClipPlane, Dutch;
        public static LensSettings Default => new LensSettings { FieldOfView = 40f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
    }

    public class NoiseSettings : ScriptableObject { }

    public class CinemachineCamera : MonoBehaviour
    {
        public LensSettings Lens = LensSettings.Default;
    }

    public class CinemachineBasicMultiChannelPerlin : MonoBehaviour
    {
        public NoiseSettings NoiseProfile;
        public float AmplitudeGain = 1f, FrequencyGain = 1f;
    }

    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }
        public Styles Style;
        public float Time;
        public CinemachineBlendDefinition(Styles style, float time) { Style = style; Time = time; }
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);
    }
}
