using System.Collections.Generic;
using WarOfTimes.Sim.Map;
using WarOfTimes.Math;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// What happened during a turn, as seen by the simulation: starts of things (a shot, a
    /// melee connecting, a death) and results (a building gone). This is the clients' way of
    /// drawing and sounding combat without copying any rule out of the game: the rules stay in
    /// the simulation and the view only reacts to what they produced.
    /// </summary>
    public struct SimEvent
    {
        public SimEventType Type;
        public int Tick;
        public FixVec2 Position;

        public int Player;        // who is responsible (attacker, builder, destroyed thing's owner)
        public int OtherPlayer;   // the other side, where there is one

        public int Unit;          // an actor unit: the one that shot, built or was killed
        public int UnitGeneration;
        public int UnitKind;      // a unit kind, such as the one a finished upgrade turns units into

        public int Building;      // an actor building
        public int BuildingKind;  // which building, where that matters

        public int Target;        // the thing being shot at or built
        public int TargetGeneration;
        public bool TargetIsBuilding;

        public int Node;
        public WarOfTimes.Sim.Map.ResourceKind ResourceKind;
        public AttackKind Attack;
        public WarOfTimes.Math.Fix64 Damage;

        public int Tech;
        public int Era;
        public int Civ;   // a civ, where a finished tech picked one

        internal static SimEvent Blank(SimEventType type, int tick) => new SimEvent
        {
            Type = type,
            Tick = tick,
            Player = -1, OtherPlayer = -1,
            Unit = -1, UnitGeneration = -1, UnitKind = -1,
            Building = -1, BuildingKind = -1,
            Target = -1, TargetGeneration = -1,
            Node = -1, Tech = -1, Era = -1, Civ = -1,
        };

        public override string ToString() =>
            $"{Type} t{Tick} P{Player}/P{OtherPlayer} unit {Unit} building {Building} target {Target} node {Node} at {Position}";
    }

    /// <summary>
    /// The ordered feed of one game turn's events. The simulation asks whether anyone is
    /// listening before building an event.
    /// </summary>
    public sealed class SimEventFeed
    {
        readonly List<SimEvent> _events = new List<SimEvent>(256);
        int _tick;

        /// <summary>False means events are dropped: none are added to the feed.</summary>
        public bool Enabled = true;

        /// <summary>The turn the current events came from, -1 until the first one.</summary>
        public int Turn { get; private set; } = -1;

        public IReadOnlyList<SimEvent> Events => _events;
        public int Count => _events.Count;
        public SimEvent this[int i] => _events[i];

        internal void BeginTurn(int turn, int tick)
        {
            _events.Clear();
            Turn = turn;
            _tick = tick;
        }

        internal void BeginTick(int tick) => _tick = tick;

        internal SimEvent New(SimEventType type) => SimEvent.Blank(type, _tick);

        internal void Add(in SimEvent e)
        {
            if (Enabled) _events.Add(e);
        }
    }
}
