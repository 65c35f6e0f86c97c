using System.Collections.Generic;
using UnityEngine.InputSystem;
using WarOfTimes.Data;
using WarOfTimes.Presentation.Settings;

namespace WarOfTimes.Presentation.Match
{
    /// <summary>
    /// The build command card: every building gets a fixed hotkey, a preferred letter where one is set, otherwise
    /// the first free letter of its name, so the same building always answers to the same key.
    /// </summary>
    public static class CommandGrid
    {
        /// <summary>
        /// Letters picked by hand for the buildings that should have them.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.InputSystem.Key> Preferred =
            new System.Collections.Generic.Dictionary<string, UnityEngine.InputSystem.Key>
            {
                ["House"] = UnityEngine.InputSystem.Key.H,
                ["Town Centre"] = UnityEngine.InputSystem.Key.C,
                ["Lumber Camp"] = UnityEngine.InputSystem.Key.L,
                ["Mining Camp"] = UnityEngine.InputSystem.Key.M,
                ["Mill"] = UnityEngine.InputSystem.Key.I,
                ["Farm"] = UnityEngine.InputSystem.Key.F,
                ["Barracks"] = UnityEngine.InputSystem.Key.B,
                ["Archery Range"] = UnityEngine.InputSystem.Key.R,
                ["Stable"] = UnityEngine.InputSystem.Key.K,
                ["Palisade Wall"] = UnityEngine.InputSystem.Key.Z,
                ["Watch Tower"] = UnityEngine.InputSystem.Key.T,
            };
        private const Key GateKey = Key.G;

        /// <summary>
        /// Keys never handed to a building.
        /// </summary>
        private static readonly HashSet<Key> Reserved = new HashSet<Key>
        {
            Key.W, Key.A, Key.S, Key.D, Key.Q, Key.E, Key.P
        };

        public static Key BuildKey => KeyBindings.Get(GameAction.BuildMenu);
        public static Key[] TrainKeys => new[]
        {
            KeyBindings.Get(GameAction.Train1),
            KeyBindings.Get(GameAction.Train2),
            KeyBindings.Get(GameAction.Train3),
            KeyBindings.Get(GameAction.Train4),
            KeyBindings.Get(GameAction.Train5),
        };

        /// <summary>
        /// One button on the build card: a building, or the gate that goes into a wall.
        /// </summary>
        public readonly struct BuildSlot
        {
            public readonly int Building;
            public readonly bool Gate;
            public readonly Key Key;
            public readonly string Label;
            public BuildSlot(int building, bool gate, Key key, string label)
            { Building = building; Gate = gate; Key = key; Label = label; }
        }

        private static GameData _cachedFor;
        private static List<BuildSlot> _slots;

        public static IReadOnlyList<BuildSlot> BuildSlots(GameData data)
        {
            if (ReferenceEquals(_cachedFor, data)) return _slots;

            var slots = new List<BuildSlot>();
            var used = new HashSet<Key>(Reserved) { GateKey };
            var buildings = data.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                BuildingDef b = buildings[i];
                if (b.IsGate) continue;
                slots.Add(new BuildSlot(i, false, PickKey(b.Name, used), b.Name));
                if (b.IsWall && b.Gate >= 0)
                    // Every wall's gate shares the one gate key.
                    slots.Add(new BuildSlot(i, true, GateKey, buildings[b.Gate].Name));
            }

            _cachedFor = data;
            _slots = slots;
            return slots;
        }

        /// <summary>
        /// Explicit letter for names in <see cref="Preferred"/>, first free letter of the name otherwise, then any
        /// free A-Z key.
        /// </summary>
        private static Key PickKey(string name, HashSet<Key> used)
        {
            if (Preferred.TryGetValue(name, out Key chosen) && used.Add(chosen)) return chosen;
            string up = name.ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if (c >= 'A' && c <= 'Z' && used.Add((Key)((int)Key.A + (c - 'A')))) return (Key)((int)Key.A + (c - 'A'));
            }
            for (Key k = Key.A; k <= Key.Z; k++) if (used.Add(k)) return k;
            return Key.None;
        }

        public static string Name(Key key) => key == Key.None ? "" : key.ToString().ToUpperInvariant();
    }
}
