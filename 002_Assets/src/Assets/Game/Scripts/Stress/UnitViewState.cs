using UnityEngine;
using WarOfTimes.Sim;

namespace WarOfTimes.Presentation.Stress
{
    /// <summary>
    /// What the two unit renderers draw, the same for both so they are compared on the same work:
    /// each unit's place between its last two ticks, its heading, and its walk.
    /// </summary>
    public sealed class UnitViewState
    {
        /// <summary>World units a stride covers: one walk cycle per this distance.</summary>
        private const float CycleLength = 1.6f;
        /// <summary>The speed, in world units a second, at which the stride is full.</summary>
        private const float FullStrideSpeed = 2f;

        private readonly Vector3[] _previous, _current;

        public int Count { get; private set; }
        public readonly Vector3[] Interpolated;
        /// <summary>Radians about the up axis, 0 facing +z.</summary>
        public readonly float[] Yaw;
        /// <summary>Where each unit is in its walk cycle, 0..1.</summary>
        public readonly float[] Phase;
        /// <summary>How far each unit's limbs swing, 0 standing to 1 walking.</summary>
        public readonly float[] Stride;

        public UnitViewState(int capacity)
        {
            _previous = new Vector3[capacity];
            _current = new Vector3[capacity];
            Interpolated = new Vector3[capacity];
            Yaw = new float[capacity];
            Phase = new float[capacity];
            Stride = new float[capacity];
            for (int i = 0; i < capacity; i++) Phase[i] = Mathf.Repeat(i * 0.37f, 1f);   // not all in step
        }

        /// <summary>Takes the world after a tick: that tick becomes the one interpolated from.</summary>
        public void Capture(UnitWorld world)
        {
            Count = world.Count;
            for (int i = 0; i < Count; i++)
            {
                _previous[i] = _current[i];
                _current[i] = new Vector3(world.Position[i].X.ToFloat(), 0f, world.Position[i].Z.ToFloat());
                Yaw[i] = Mathf.Atan2(world.Facing[i].X.ToFloat(), world.Facing[i].Z.ToFloat());
            }
        }

        /// <summary>Places every unit <paramref name="alpha"/> of the way through the tick and walks
        /// it by how far that moved it this frame.</summary>
        public void Interpolate(float alpha, float dt)
        {
            for (int i = 0; i < Count; i++)
            {
                Vector3 now = Vector3.Lerp(_previous[i], _current[i], alpha);
                float moved = Vector3.Distance(now, Interpolated[i]);
                Interpolated[i] = now;
                Phase[i] = Mathf.Repeat(Phase[i] + moved / CycleLength, 1f);
                Stride[i] = dt > 0f ? Mathf.Clamp01(moved / dt / FullStrideSpeed) : 0f;
            }
        }
    }
}
