// Stands in for the Unity engine's Input System package (a host engine that can't be had here): one keyboard and
// one mouse whose state the host sets each frame (ButtonControl.Set, Vector2Control.value), and actions that read
// their bindings from that state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Unity's values: A..Z and Digit1..Digit0 are contiguous. Unity's aliases (AltGr, LeftWindows, ...) are left out.
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    public enum InputActionType { Value, Button, PassThrough }

    public class InputDevice : InputControl
    {
        internal readonly Dictionary<string, InputControl> _byPath = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        internal T Add<T>(T c) where T : InputControl { _byPath[c.name] = c; return c; }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// The keyboard and mouse always exist here, while Unity's current is null when no such
        /// device is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly KeyControl[] _keys = new KeyControl[(int)Key.IMESelected];
        public IReadOnlyList<KeyControl> allKeys { get; }
        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        Keyboard()
        {
            name = "Keyboard";
            for (Key k = Key.Space; k < Key.IMESelected; k++)
            {
                string n = k.ToString();
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                _keys[(int)k] = Add(new KeyControl { name = n, keyCode = k });
            }
            allKeys = _keys.Where(c => c != null).ToArray();
            // anyKey is not added to the path table, so the binding "<Keyboard>/anyKey" resolves
            // to nothing here; Unity does bind that path.
            anyKey = new ButtonControl { name = "anyKey", _any = allKeys.ToArray() };
            shiftKey = Add(new ButtonControl { name = "shift", _any = new ButtonControl[] { this[Key.LeftShift], this[Key.RightShift] } });
            ctrlKey = Add(new ButtonControl { name = "ctrl", _any = new ButtonControl[] { this[Key.LeftCtrl], this[Key.RightCtrl] } });
            altKey = Add(new ButtonControl { name = "alt", _any = new ButtonControl[] { this[Key.LeftAlt], this[Key.RightAlt] } });
        }

        public KeyControl this[Key key] => _keys[(int)key];
        public KeyControl aKey => this[Key.A];
        public KeyControl fKey => this[Key.F];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        Mouse()
        {
            name = "Mouse";
            position = Add(new Vector2Control { name = "position" });
            scroll = Add(new Vector2Control { name = "scroll" });
            leftButton = Add(new ButtonControl { name = "leftButton" });
            rightButton = Add(new ButtonControl { name = "rightButton" });
            middleButton = Add(new ButtonControl { name = "middleButton" });
        }
    }

    public sealed class InputActionMap : IDisposable
    {
        readonly List<InputAction> _actions = new List<InputAction>();
        public string name { get; }
        public bool enabled { get; private set; }
        public InputActionMap(string name = null) { this.name = name; }

        /// <summary>
        /// The action type is ignored: every action reads the same way here, where Unity keeps the
        /// type and uses it to decide how values are read.
        /// </summary>
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var a = new InputAction(name, this);
            if (binding != null) a.AddBinding(binding);
            _actions.Add(a);
            return a;
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() { Disable(); _actions.Clear(); }
    }

    public sealed class InputAction
    {
        // A composite binding under construction: AddCompositeBinding("2DVector").With("Up", path)...
        public struct CompositeSyntax
        {
            readonly Dictionary<string, string> _parts;
            internal CompositeSyntax(Dictionary<string, string> parts) { _parts = parts; }
            public CompositeSyntax With(string name, string binding) { _parts[name] = binding; return this; }
        }

        readonly InputActionMap _map;
        readonly List<string> _bindings = new List<string>();
        readonly List<Dictionary<string, string>> _composites = new List<Dictionary<string, string>>();
        public string name { get; }

        internal InputAction(string name, InputActionMap map) { this.name = name; _map = map; }

        public void AddBinding(string path) => _bindings.Add(path);

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _composites.Add(parts);
            return new CompositeSyntax(parts);
        }

        // "<Keyboard>/w", "<Mouse>/scroll/y", "<Pointer>/position".
        static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string[] p = path.Split('/');
            // Any device other than <Keyboard>, such as <Gamepad>, is looked up on the mouse, and
            // only the second segment is matched. "<Mouse>/scroll/y" therefore resolves to the
            // whole scroll control, and ReadValue picks the axis from the path's ending.
            InputDevice device = p[0] == "<Keyboard>" ? Keyboard.current : Mouse.current;
            return p.Length > 1 && device._byPath.TryGetValue(p[1], out var c) ? c : null;
        }

        float Part(Dictionary<string, string> parts, string part) =>
            parts.TryGetValue(part, out var path) && Resolve(path) is ButtonControl b && b.isPressed ? 1f : 0f;

        IEnumerable<ButtonControl> Buttons => _bindings.Select(Resolve).OfType<ButtonControl>();

        public T ReadValue<T>() where T : struct
        {
            if (!_map.enabled) return default;
            if (typeof(T) == typeof(Vector2))
            {
                var v = Vector2.zero;
                foreach (string b in _bindings) if (Resolve(b) is Vector2Control c) v += c.ReadValue();
                foreach (var c in _composites) v += new Vector2(Part(c, "Right") - Part(c, "Left"), Part(c, "Up") - Part(c, "Down"));
                return (T)(object)(_composites.Count > 0 && v.sqrMagnitude > 1f ? v.normalized : v);
            }
            float f = Buttons.Any(b => b.isPressed) ? 1f : 0f;
            // Values from all bindings and composites are added together, so two pressed bindings
            // give 2. Unity instead reads the one control with the largest actuation.
            foreach (string b in _bindings)
                if (Resolve(b) is Vector2Control c) f += b.EndsWith("/x") ? c.ReadValue().x : c.ReadValue().y;
            foreach (var c in _composites) f += Part(c, "Positive") - Part(c, "Negative");
            // Any type other than float or Vector2 yields default here, while Unity throws when
            // the type does not match the bound controls.
            return typeof(T) == typeof(float) ? (T)(object)f : default;
        }

        public bool IsPressed() => _map.enabled && Buttons.Any(b => b.isPressed);
        public bool WasPressedThisFrame() => _map.enabled && Buttons.Any(b => b.wasPressedThisFrame);
        public bool WasReleasedThisFrame() => _map.enabled && Buttons.Any(b => b.wasReleasedThisFrame);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal ButtonControl[] _any;   // a button made of others (shift, ctrl, alt, any key)
        bool _down;
        int _downFrame = -1, _upFrame = -1;
        public bool isPressed => _any?.Any(b => b.isPressed) ?? _down;
        public bool wasPressedThisFrame => _any?.Any(b => b.wasPressedThisFrame) ?? _downFrame == Player.s_frames;
        public bool wasReleasedThisFrame => _any?.Any(b => b.wasReleasedThisFrame) ?? _upFrame == Player.s_frames;

        // The host presses and releases; a change counts as this frame's.
        public void Set(bool down)
        {
            if (down == _down) return;
            _down = down;
            if (down) _downFrame = Player.s_frames; else _upFrame = Player.s_frames;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public sealed class Vector2Control : InputControl
    {
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string name { get; internal set; }
        public override string ToString() => name;
    }
}

namespace UnityEngine.InputSystem.UI
{
    // 002 imports this namespace and uses nothing in it; the Input System's UI module is what lives here.
    public class InputSystemUIInputModule : MonoBehaviour { }
}
