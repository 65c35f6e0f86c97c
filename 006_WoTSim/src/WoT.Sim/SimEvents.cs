using WarOfTimes.Math;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// One thing that happened during a turn, in enough detail for the engine to
    /// announce it without asking the simulation again.
    /// </summary>
    /// <remarks>
    /// Struct rather than class: a busy turn can have a few hundred of these and
    /// they are thrown away at the next turn, so there is no reason to allocate
    /// them individually.
    /// </remarks>
    public struct SimEvent
    {
        public SimEventType Type;
        /// <summary>The tick it happened at.</summary>
        public int Tick;
        public FixVec2 Position;

        public int Player;
        public int OtherPlayer;
        public int Unit;
        /// <summary>The generation of <see cref="Unit"/>'s slot, or -1.</summary>
        public int UnitGeneration;
        /// <summary>
        /// The definition index of the unit concerned, or -1 if unknown. For a
        /// finished upgrade, the kind it upgrades to.
        /// </summary>
        public int UnitKind;
        public int Building;
        /// <summary>The definition index of the building concerned, or -1 if unknown.</summary>
        public int BuildingKind;
        public int Target;
        /// <summary>The generation of <see cref="Target"/>'s slot, or -1.</summary>
        public int TargetGeneration;
        /// <summary>Whether <see cref="Target"/> names a building (slot index) rather than a unit.</summary>
        public bool TargetIsBuilding;
        /// <summary>A resource node, or -1.</summary>
        public int Node;
        public ResourceKind ResourceKind;

        public AttackKind Attack;
        public Math.Fix64 Damage;

        // Research.
        /// <summary>Which tech, or -1.</summary>
        public int Tech;
        /// <summary>The age the player is in after the research, or -1.</summary>
        public int Era;
        /// <summary>The civilisation a player just picked, or -1.</summary>
        public int Civ;

        internal static SimEvent Blank(SimEventType type, int tick) => new SimEvent
        {
            Type = type,
            Tick = tick,
            Player = -1,
            OtherPlayer = -1,
            Unit = -1,
            UnitGeneration = -1,
            UnitKind = -1,
            Building = -1,
            BuildingKind = -1,
            Target = -1,
            TargetGeneration = -1,
            Node = -1,
            Tech = -1,
            Era = -1,
            Civ = -1,
        };

        public override string ToString() => $"{Type} t{Tick} P{Player}/P{OtherPlayer} unit {Unit} building {Building} target {Target} node {Node} at {Position}";
    }

    /// <summary>
    /// The log of what the current turn's ticks did. Cleared at the start of
    /// each turn.
    /// </summary>
    public sealed class SimEventFeed
    {
        private readonly System.Collections.Generic.List<SimEvent> _events = new System.Collections.Generic.List<SimEvent>(256);
        private int _tick;

        public System.Collections.Generic.IReadOnlyList<SimEvent> Events => _events;
        public int Count => _events.Count;
        public SimEvent this[int i] => _events[i];

        /// <summary>The turn these events belong to; -1 until a turn has run.</summary>
        public int Turn { get; private set; } = -1;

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
            if (Enabled)
            {
                _events.Add(e);
            }
        }

        /// <summary>When false nothing is recorded.</summary>
        public bool Enabled = true;
    }
}
