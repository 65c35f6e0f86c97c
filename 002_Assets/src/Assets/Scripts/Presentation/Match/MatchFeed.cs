using System;
using System.Collections.Generic;
using UnityEngine;
using WarOfTimes.Sim;

namespace WarOfTimes.Presentation.Match
{
    /// <summary>
    /// Hands a turn's sim events to the audio, the effects and the shots at the moment the view
    /// shows them. A turn runs all at once, but its units are drawn moving through it over the
    /// next turn's worth of seconds: an event is played that far into those seconds, by its tick,
    /// and only if the viewer may know of it.
    /// </summary>
    public sealed class MatchFeed
    {
        private readonly List<(float due, SimEvent e, Vector3 at)> _pending = new List<(float, SimEvent, Vector3)>();
        private int _next;
        private float _clock;

        /// <summary>An event, at its place on the ground, as the view reaches it.</summary>
        public event Action<SimEvent, Vector3> Played;

        /// <summary>Takes the events of the turn the sim has just run. Any of the previous turn
        /// still waiting are played first, at once: the view has moved past them.</summary>
        /// <param name="viewer">The player watching; -1 sees everything.</param>
        /// <param name="turnSeconds">How long the view takes to show the turn.</param>
        public void Capture(GameSimulation sim, int viewer, float turnSeconds, Func<float, float, float> groundHeight)
        {
            Play(float.MaxValue);
            _pending.Clear();
            _next = 0;
            _clock = 0f;

            SimEventFeed events = sim.Events;
            int ticks = sim.Settings.TicksPerTurn;
            int first = sim.Tick - ticks;
            for (int i = 0; i < events.Count; i++)
            {
                SimEvent e = events[i];
                // A party to an event knows of it wherever it was, and a capital falling is news to
                // all (the audio sounds someone else's as a far-off horn); anyone else has to see the place.
                if (viewer >= 0 && e.Player != viewer && e.OtherPlayer != viewer
                    && e.Type != SimEventType.CapitalCaptured
                    && !sim.Vision.IsVisible(viewer, sim.Units.Grid.CellIndexOf(e.Position)))
                    continue;
                float x = e.Position.X.ToFloat(), z = e.Position.Z.ToFloat();
                float due = Mathf.Clamp01((e.Tick - first) / (float)ticks) * turnSeconds;
                _pending.Add((due, e, new Vector3(x, groundHeight(x, z), z)));
            }
        }

        /// <summary>Plays, in tick order, the events the view has reached.</summary>
        public void Update(float dt)
        {
            _clock += dt;
            Play(_clock);
        }

        /// <summary>Drops what is waiting: it refers to units of a sim that is gone.</summary>
        public void Clear()
        {
            _pending.Clear();
            _next = 0;
        }

        private void Play(float until)
        {
            while (_next < _pending.Count && _pending[_next].due <= until)
            {
                var (_, e, at) = _pending[_next++];
                Played?.Invoke(e, at);
            }
        }
    }
}
