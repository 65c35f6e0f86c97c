using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Economy;

namespace WarOfTimes.Sim.Combat
{
    /// <summary>
    /// One general per player while he lives.
    ///
    /// When he dies a cooldown starts; once it has run out, the player can pay for another one
    /// and it is queued at the capital like any other unit, going through the same pop check.
    /// </summary>
    public sealed class GeneralSystem
    {
        private readonly GameSimulation _sim;

        /// <summary>Unit index, -1 while none is alive. Indexed by player.</summary>
        private readonly int[] _unit;
        /// <summary>Tick he died, -1 while none is dead. Cleared the moment the next one spawns.</summary>
        private readonly int[] _diedTick;

        internal GeneralSystem(GameSimulation sim)
        {
            _sim = sim;
            _unit = new int[sim.Players];
            _diedTick = new int[sim.Players];
            for (int i = 0; i < sim.Players; i++) { _unit[i] = -1; _diedTick[i] = -1; }
        }

        public int UnitOf(int player) => _unit[player];
        public bool IsAlive(int player) => _unit[player] >= 0;
        public bool IsDead(int player) => _unit[player] < 0 && _diedTick[player] >= 0;

        /// <summary>Seconds until the clock runs out, for the panel; zero once it has.</summary>
        public Fix64 ReviveSecondsLeft(int player)
        {
            if (!IsDead(player)) return Fix64.Zero;
            int remainingTicks = _diedTick[player] + CooldownTicks - _sim.Tick;
            return Fix64.Max(Fix64.Zero, Fix64.Ratio(remainingTicks, _sim.Settings.TicksPerSecond));
        }

        private int CooldownTicks => (_sim.Data.Combat.General.ReviveCooldown * _sim.Settings.TicksPerSecond).FloorToInt();

        /// <summary>Is a new one already queued at the capital?</summary>
        public bool IsReviving(int player)
        {
            var cap = _sim.CapitalOf(player);
            return cap != null && cap.Alive && cap.QueueList.Contains(_sim.Data.Combat.General.Unit);
        }

        public bool CanRevive(int player)
        {
            if (!IsDead(player) || _sim.Player(player).Defeated || IsReviving(player)) return false;
            if (_sim.Tick < _diedTick[player] + CooldownTicks) return false;
            var cap = _sim.CapitalOf(player);
            return cap != null && cap.Alive
                && cap.Complete
                && cap.Owner == player
                && cap.QueueList.Count < _sim.Data.Rules.QueueSize;
        }

        internal bool Revive(byte player, int building)
        {
            var cap = _sim.CapitalOf(player);
            if (cap == null || cap.Id != building || !CanRevive(player)) return false;

            var def = _sim.Data.Units[_sim.Data.Combat.General.Unit];
            if (!_sim.Player(player).TryPay(_sim.UnitCost(player, def.Kind))) return false;

            cap.QueueList.Add(def.Kind);
            return true;
        }

        // ------------------------------------------------------------------

        internal void OnSpawn(int unit)
        {
            byte player = _sim.Units.Owner[unit];
            _unit[player] = unit;
            _diedTick[player] = -1;
        }

        internal void OnKilled(int unit)
        {
            byte player = _sim.Units.Owner[unit];
            if (_unit[player] != unit) return;
            _unit[player] = -1;
            _diedTick[player] = _sim.Tick;
        }

        // ------------------------------------------------------------------
        // Save/load - "is there a cooldown running" is not recoverable from the units
        // in the world.
        // ------------------------------------------------------------------

        public ulong ComputeHash()
        {
            StateHasher h = default;
            for (int i = 0; i < _unit.Length; i++) { h.Add(_unit[i]); h.Add(_diedTick[i]); }
            return h.Value;
        }

        internal void Save(SnapshotWriter s)
        {
            s.Ints("Unit", _unit, _unit.Length);
            s.Ints("DiedTick", _diedTick, _diedTick.Length);
        }

        internal void Load(SnapshotReader r)
        {
            r.Ints(_unit, _unit.Length);
            r.Ints(_diedTick, _diedTick.Length);
        }
    }
}
