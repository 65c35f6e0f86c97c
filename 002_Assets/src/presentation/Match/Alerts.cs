using System;
using System.Collections.Generic;
using UnityEngine;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Data;

namespace WarOfTimes.Presentation.Match
{
    using Math = System.Math;

    /// <summary>
    /// What the player is shouted about: an army, workers or a building under attack,
    /// a building finished, training stalling for want of houses, a capital being
    /// captured, an era reached, a technology researched. Each event becomes a line,
    /// kept for the HUD, with a sound and the place where it happened.
    ///
    /// Edge-detected off the sim's own state.
    /// </summary>
    public sealed class Alerts
    {
        /// <summary>
        /// The finished alert passes this explicitly; other quiet alerts leave Sound null.
        /// </summary>
        public const string Silent = "-";

        public System.Action<Alert> Raised;

        public struct Alert
        {
            public string Text;
            public Color Colour;
            public Vector3 At;
            public float Time;
            public int Turn;

            /// <summary>Sound key to play. Null or <see cref="Silent"/> stays quiet.</summary>
            public string Sound;

            /// <summary>A call to arms: worth pulling the minimap scope in.</summary>
            public bool Town;
        }

        public readonly List<Alert> Recent = new List<Alert>();
        const int MaxShown = 5;
        const float AttackRepeatSeconds = 20f;
        const int AreaTiles = 24;

        bool _primed;
        int _turn;
        float[] _unitHp = new float[0];
        int[] _unitGen = new int[0];
        int[] _buildingHp = new int[0];
        bool[] _complete = new bool[0];
        bool[] _housed = new bool[0];
        bool[] _capturing = new bool[0];
        readonly Dictionary<long, float> _quietUntil = new Dictionary<long, float>();

        public void Rebase()
        {
            _primed = false;
        }

        public static readonly Color Danger = new Color(1f, 0.42f, 0.36f);
        public static readonly Color Good = new Color(0.55f, 0.95f, 0.55f);
        public static readonly Color Warning = new Color(1f, 0.85f, 0.35f);

        public void Check(GameSimulation sim, int player)
        {
            // With a negative player nothing is checked and the baseline is left as it was.
            if (player < 0) return;
            // Read before setting, so the first call after Rebase only records a baseline and
            // raises nothing.
            bool primed = _primed;
            _primed = true;
            _turn = sim.Turn;
            float tile = TerrainMeshBuilder.TileSize;

            var units = sim.Units;
            // These arrays are replaced rather than resized, so every recorded HP is lost.
            if (_unitHp.Length < units.Position.Length)
            {
                _unitHp = new float[units.Position.Length];
                _unitGen = new int[units.Position.Length];
                primed = false; // a refit after a load: take the new baseline quietly
            }
            for (int u = 0; u < units.Count; u++)
            {
                // -1 marks the slot as untracked, so the next owned unit there is taken as a fresh
                // baseline.
                if (units.Owner[u] != player || !units.Alive[u]) { _unitHp[u] = -1; continue; }
                float hp = sim.Combat.Hp(u).ToFloat();
                // _unitGen guards against a recycled slot: a brave replacing a fallen
                // worker must not raise a phantom alert.
                bool known = _unitGen[u] == units.Generation[u] && _unitHp[u] >= 0f;
                // Drops under 0.001 HP are ignored.
                if (primed && known && hp < _unitHp[u] - 0.001f)
                {
                    bool worker = sim.Workers.IsWorker(u);
                    Vector3 at = new Vector3(units.Position[u].X.ToFloat(), 0, units.Position[u].Z.ToFloat());
                    AttackAlert(worker ? 1 : 0, at, worker ? "Your workers are under attack" : "Your army is under attack");
                }
                _unitHp[u] = hp;
                _unitGen[u] = units.Generation[u];
            }

            var buildings = sim.Buildings;
            // Grows to at least double, keeping the recorded values of existing slots.
            if (_buildingHp.Length < buildings.Count)
            {
                int n = Math.Max(buildings.Count, 2 * _buildingHp.Length);
                Array.Resize(ref _buildingHp, n);
                Array.Resize(ref _complete, n);
                Array.Resize(ref _housed, n);
                Array.Resize(ref _capturing, n);
            }
            // Compared with the building slot b below.
            int capital = sim.Player(player).Capital;
            for (int b = 0; b < buildings.Count; b++)
            {
                Building building = buildings[b];
                // -1 marks the slot as untracked, as for units.
                if (!building.Alive || building.Owner != player) { _buildingHp[b] = -1; continue; }
                bool known = _buildingHp[b] >= 0;
                Vector3 at = new Vector3((building.X + building.Size * 0.5f) * tile, 0,
                    (building.Y + building.Size * 0.5f) * tile);
                if (primed && known)
                {
                    // Only complete buildings raise an attack alert when their HP falls.
                    if (building.Complete && building.Hp < _buildingHp[b])
                        AttackAlert(1000 + b, at, $"Your {building.Def.Name.ToLowerInvariant()} is under attack");
                    // Walls and gates are not "finished" in the shouting sense.
                    if (building.Complete && !_complete[b]
                        && !building.Def.IsWall && !building.Def.Id.EndsWith("_gate"))
                        Raise($"{building.Def.Name} finished", Good, at, Silent);
                    if (building.Housed && !_housed[b])
                        Raise($"{building.Def.Name}: training stopped, build more houses", Warning, at);
                    // Calls to arms, worth pulling the minimap scope in for.
                    if (building.CapturingPlayer >= 0 && !_capturing[b])
                        Raise(b == capital ? "Your CAPITAL is being captured!"
                            : $"Your {building.Def.Name.ToLowerInvariant()} is being captured", Danger, at, town: true);
                }
                _buildingHp[b] = building.Hp;
                _complete[b] = building.Complete;
                _housed[b] = building.Housed;
                _capturing[b] = building.CapturingPlayer >= 0;
            }

            // Eras and discoveries are logged into the turn's events, not raised as edges
            // on state.
            if (!primed) return;
            var events = sim.Events;
            for (int i = 0; i < events.Count; i++)
            {
                SimEvent e = events[i];
                if (e.Type != SimEventType.EraAdvanced && e.Type != SimEventType.ResearchFinished) continue;
                Vector3 at = new Vector3(e.Position.X.ToFloat(), 0, e.Position.Z.ToFloat());
                // An era index out of range falls back to "a new era".
                string era = e.Era >= 0 && e.Era < sim.Data.Eras.Count ? sim.Data.Eras[e.Era].Name : "a new era";
                if (e.Type == SimEventType.EraAdvanced)
                    Raise(e.Player == player ? $"You have reached the {era}" : $"Player {e.Player + 1} has reached the {era}",
                        e.Player == player ? Good : Warning, at, e.Player == player ? "era" : null);
                else if (e.Player == player && e.Tech >= 0 && e.Tech < sim.Data.Techs.Count
                    && !sim.Data.Techs[e.Tech].Advance)
                {
                    TechDef tech = sim.Data.Techs[e.Tech];
                    string line = tech.IsUpgrade
                        ? $"{tech.Name} researched: your {Plural(sim.Data.Units[tech.UpgradeFrom].Name)} are now "
                          + Plural(sim.Data.Units[tech.UpgradeTo].Name)
                        : $"{tech.Name} researched";
                    Raise(line, Good, at, "researched");
                }
            }
        }

        /// <summary>Throttled per asset and place: one raid is not forty alerts.</summary>
        void AttackAlert(int kind, Vector3 at, string text)
        {
            // Cells are AreaTiles tiles square; the int cast truncates toward zero.
            int cx = (int)(at.x / (TerrainMeshBuilder.TileSize * AreaTiles));
            int cz = (int)(at.z / (TerrainMeshBuilder.TileSize * AreaTiles));
            // Packs the kind into the high 32 bits and the area cell into the low ones, e.g. kind
            // 1, cell (2, 3) gives (1 << 32) | 2051. Army is kind 0, workers 1, building slot b is
            // 1000 + b.
            long key = ((long)kind << 32) | (long)(cx * 1024 + cz);
            float now = Time.unscaledTime;
            if (_quietUntil.TryGetValue(key, out float until) && now < until)
            {
                // Every hit inside the quiet window pushes it out again, so a steady raid stays
                // silent until it has gone 20 seconds without a hit.
                _quietUntil[key] = now + AttackRepeatSeconds; // still fighting: extend the quiet
                return;
            }
            _quietUntil[key] = now + AttackRepeatSeconds;
            // Only the army (kind 0) is not a call to arms.
            Raise(text, Danger, at, town: kind != 0);
        }

        /// <summary>A unit kind's plural for the log: "warriors", "pikemen",
        /// "men-at-arms", "priests".</summary>
        public static string Plural(string name)
        {
            // "Man-at-arms" gives "men-at-arms", "Pikeman" gives "pikemen", "Priest" gives
            // "priests", and a name already ending in "s" is kept.
            string n = name.ToLowerInvariant();
            if (n.StartsWith("man-")) return "men-" + n.Substring(4);
            if (n.EndsWith("man")) return n.Substring(0, n.Length - 3) + "men";
            return n.EndsWith("s") ? n : n + "s";
        }

        void Raise(string text, Color colour, Vector3 at, string sound = null, bool town = false)
        {
            var alert = new Alert { Text = text, Colour = colour, At = at, Time = Time.unscaledTime, Turn = _turn, Sound = sound, Town = town };
            Recent.Add(alert);
            // Only the MaxShown newest are kept; the oldest is dropped first.
            if (Recent.Count > MaxShown) Recent.RemoveAt(0);
            // Listeners run after the alert is already in Recent.
            Raised?.Invoke(alert);
        }

        /// <summary>The newest alert, within <paramref name="seconds"/> - the HUD tints
        /// itself while one is fresh.</summary>
        public bool Latest(float seconds, out Alert alert)
        {
            alert = default;
            // False when there are no alerts or the newest is older than the given seconds.
            if (Recent.Count == 0 || Time.unscaledTime - Recent[Recent.Count - 1].Time > seconds) return false;
            alert = Recent[Recent.Count - 1];
            return true;
        }
    }
}
