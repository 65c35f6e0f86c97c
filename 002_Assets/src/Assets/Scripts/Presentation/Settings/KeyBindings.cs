/*
 * Keeps the live key for each game action, seeded from Defaults, and reports whether an action's
 * key went down this frame. A rebinding reads the current key with Get, asks Clashes which other
 * actions hold the new key, and then writes with Set. Save emits only the rows that differ from
 * Defaults. Load rebuilds from Defaults and then applies those rows, so a saved list round-trips.
 * The mutable bindings live in one static dictionary shared by every caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WarOfTimes.Presentation.Settings {

// Rebindable keys. Fixed, and so not listed here: Esc, the modifiers (Shift, Ctrl, Alt
// and the system keys), the control groups 1-9 and the mouse.
public static class KeyBindings {
    /// <summary>
    /// Serves both as the starting table and as the baseline Save compares against. An action
    /// absent here reads as Key.None through Get until it is Set.
    /// </summary>
    public static readonly IReadOnlyDictionary<GameAction, Key> Defaults =
        new Dictionary<GameAction, Key> {
            [GameAction.CameraUp] = Key.W, [GameAction.CameraDown] = Key.S,
            [GameAction.CameraLeft] = Key.A, [GameAction.CameraRight] = Key.D,
            [GameAction.RotateLeft] = Key.Q, [GameAction.RotateRight] = Key.E,
            [GameAction.ResetNorth]   = Key.Home,
            [GameAction.AttackMove]   = Key.T, [GameAction.Stop] = Key.X,
            [GameAction.HoldPosition] = Key.H, [GameAction.Formation] = Key.G,
            [GameAction.Stance]       = Key.V, [GameAction.IdleWorker] = Key.Period,
            [GameAction.BuildMenu]    = Key.B, [GameAction.BattleCry] = Key.R,
            [GameAction.Train1] = Key.Z, [GameAction.Train2] = Key.X,
            [GameAction.Train3] = Key.C, [GameAction.Train4] = Key.V,
            [GameAction.Train5] = Key.F,
            [GameAction.JumpToAlert] = Key.Space,
            [GameAction.Pause]   = Key.P,
            [GameAction.SpeedDown] = Key.F7, [GameAction.SpeedUp] = Key.F8,
            [GameAction.AiOverlay] = Key.F9,
            [GameAction.Menu]      = Key.F10,
            // the select group on the function keys
            [GameAction.SelectArmy]     = Key.F1,
            [GameAction.SelectInfantry] = Key.F2, [GameAction.SelectRanged] = Key.F3,
            [GameAction.SelectCavalry]  = Key.F4, [GameAction.SelectSiege]  = Key.F5,
            [GameAction.SelectWorkers]  = Key.F6,
            // comma: "." is the idle-worker command
            [GameAction.SelectIdleWorkers] = Key.Comma,
            [GameAction.SelectNavy]        = Key.F11,
        };

    // Keys with fixed jobs that may not be taken: Esc, the modifiers and the group keys 1-9.
    public static readonly HashSet<Key> Fixed = new HashSet<Key> {
        Key.Escape, Key.LeftShift, Key.RightShift, Key.LeftCtrl, Key.RightCtrl,
        Key.LeftAlt, Key.RightAlt,
        Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
        Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9,
        Key.LeftMeta, Key.RightMeta,
    };

    /// <summary>
    /// Copied from Defaults, so Set and Clear change only this table and Defaults stays intact for
    /// ResetAll and Save.
    /// </summary>
    private static readonly Dictionary<GameAction, Key> _keys = new Dictionary<GameAction, Key>(Defaults);

    // Two actions may SHARE a physical key: a unit order and a train key (X is both stop
    // and train slot 2, V both stance and train slot 4).
    private static bool MayShare(GameAction a, GameAction b) =>
        UnitOrder(a) && TrainKey(b) || (TrainKey(a) && UnitOrder(b));
    // The orders from attack-move through battle cry
    private static bool UnitOrder(GameAction a) =>
        a >= GameAction.AttackMove && a <= GameAction.BattleCry;
    // The five train keys
    private static bool TrainKey(GameAction a) =>
        a >= GameAction.Train1 && a <= GameAction.Train5;

    /// <summary>
    /// Key.None means unbound: Pressed then returns false, and KeyName shows "-".
    /// </summary>
    public static Key Get(GameAction a) => _keys.TryGetValue(a, out Key k) ? k : Key.None;

    /// <summary>
    /// Checks neither Fixed nor Clashes; the caller decides whether the key is allowed.
    /// </summary>
    public static void Set(GameAction a, Key k) => _keys[a] = k;

    public static void ResetAll() {
        // Clearing first also drops bindings for actions that Defaults lacks, instead of leaving
        // them over.
        _keys.Clear();
        foreach (KeyValuePair<GameAction, Key> kv in Defaults) _keys[kv.Key] = kv.Value;
    }

    // Pressed this frame.
    public static bool Pressed(GameAction a) {
        Key k = Get(a);
        // An unbound action never reaches the keyboard lookup. With no keyboard, the
        // null-conditional yields null, and null == true is false.
        return k != Key.None && Keyboard.current?[k].wasPressedThisFrame == true;
    }

    // Which OTHER actions are on this key and may not share it (see MayShare above).
    public static List<GameAction> Clashes(GameAction action, Key key) {
        List<GameAction> hit = new List<GameAction>();
        // The action's own entry is skipped, so pressing its current key reports nothing. An
        // action that is neither a unit order nor a train key clashes with every other action on
        // the key. Two unit orders, or two train keys, also clash with each other. An empty list
        // means the key is free, or is shared only by allowed pairs.
        foreach (KeyValuePair<GameAction, Key> kv in _keys)
            if (kv.Key != action && kv.Value == key && !MayShare(kv.Key, action)) hit.Add(kv.Key);
        return hit;
    }

    /// <summary>
    /// Period, Comma and Space get readable names; every other key shows its enum name.
    /// </summary>
    public static string KeyName(Key k) => k switch {
        Key.None => "-", Key.Period => ".", Key.Comma => ",", Key.Space => "Space",
        _ => k.ToString()
    };

    /// <summary>
    /// Any action without a case here falls back to its enum name.
    /// </summary>
    public static string Label(GameAction a) => a switch {
        GameAction.CameraUp => "Camera forward", GameAction.CameraDown => "Camera back",
        GameAction.CameraLeft => "Camera left", GameAction.CameraRight => "Camera right",
        GameAction.RotateLeft => "Rotate camera left", GameAction.RotateRight => "Rotate camera right",
        GameAction.ResetNorth => "Camera north",
        GameAction.AttackMove => "Attack-move", GameAction.Stop => "Stop",
        GameAction.HoldPosition => "Hold position", GameAction.Formation => "Next formation",
        GameAction.Stance => "Next stance", GameAction.IdleWorker => "Next idle worker",
        GameAction.BuildMenu => "Build menu", GameAction.BattleCry => "Battle cry (warbands)",
        GameAction.Train1 => "Train slot 1", GameAction.Train2 => "Train slot 2",
        GameAction.Train3 => "Train slot 3", GameAction.Train4 => "Train slot 4",
        GameAction.Train5 => "Train slot 5",
        GameAction.JumpToAlert => "Jump to newest alert",
        GameAction.Pause => "Pause (host)", GameAction.SpeedDown => "Slower (host)",
        GameAction.SpeedUp => "Faster (host)", GameAction.AiOverlay => "Debug overlay (AI, match details)",
        GameAction.Menu => "Settings in a match",
        GameAction.SelectArmy => "Select whole army",
        GameAction.SelectInfantry => "Select infantry", GameAction.SelectRanged => "Select ranged",
        GameAction.SelectCavalry => "Select cavalry", GameAction.SelectSiege => "Select siege",
        GameAction.SelectNavy => "Select all ships",
        GameAction.SelectWorkers => "Select all workers",
        GameAction.SelectIdleWorkers => "Select all idle workers",
        _ => a.ToString()
    };

    // Only the bindings that differ from the defaults, as "Action=Key" strings.
    public static List<string> Save() {
        List<string> rows = new List<string>();
        // A binding equal to its default is omitted, and an action missing from Defaults is always
        // written. For example, Stop moved to K gives "Stop=K".
        foreach (KeyValuePair<GameAction, Key> kv in _keys)
            if (!Defaults.TryGetValue(kv.Key, out Key d) || d != kv.Value)
                rows.Add(kv.Key + "=" + kv.Value);
        return rows;
    }

    public static void Load(IEnumerable<string> saved) {
        // Resetting first means any action without a row falls back to its default; null input
        // leaves just the defaults.
        ResetAll();
        if (saved == null) return;
        foreach (string row in saved) {
            int sep = row.IndexOf('=');
            // Skips rows with no '=' (index -1) or an empty action name (index 0).
            if (sep <= 0) continue;
            // Rows with an unknown name or a fixed key are ignored, keeping the default. Clashes
            // are not checked here. If two rows name the same action, the later row wins.
            if (Enum.TryParse(row.Substring(0, sep), out GameAction a)
             && Enum.TryParse(row.Substring(sep + 1), out Key k)
             && !Fixed.Contains(k))
                _keys[a] = k;
        }
    }
}

}
