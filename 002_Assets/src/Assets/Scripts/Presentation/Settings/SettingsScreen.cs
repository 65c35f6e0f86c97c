using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using WarOfTimes.Presentation.UI;

namespace WarOfTimes.Presentation.Settings {

// The settings screen. One builder, two hosts: `Build` puts its own modal over a
// full-screen layer (title and main menu), `OpenIn` fills a tab of an existing screen
// (the Game Menu).
public sealed class SettingsScreen {
    public Action Closed;

    private enum Tab { Graphics, Interface, Keys }
    private static readonly int[] FrameCaps = { 0, 30, 60, 120, 144, 240 };
    // 0 = follow the window (Auto), then fixed steps
    private static readonly float[] UiScales = { 0f, 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f };
    private static readonly float[] SoundVolumes = { 0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f };
    private static readonly FullScreenMode[] WindowModes = {
        FullScreenMode.Windowed, FullScreenMode.FullScreenWindow, FullScreenMode.ExclusiveFullScreen };

    private Tab _tab;
    private GameAction? _waiting;      // the key action being rebound, awaiting a press
    private int _keyTakenFrame = -1;   // last frame a rebinding took a key (so the game does not react to it)
    private string _message;
    private VisualElement _layer;
    private VisualElement _content;
    private VisualElement _embed;
    private Func<Action> _quit;
    private Func<Action> _leave;   // the way out to the main menu, mid-game
    private string _sig;               // what was last built from
    private Vector2 _scroll;

    public bool IsOpen { get; private set; }
    public bool IsWaitingForKey => IsOpen && _waiting.HasValue;

    /// <summary>True while the settings owns the keyboard this frame: it is waiting for a key,
    /// OR a key was just captured for a rebinding. The caller checks this first and steps
    /// aside, or the same press would also reach the game.</summary>
    public bool KeyTaken => IsWaitingForKey || _keyTakenFrame == Time.frameCount;

    /// <summary>Modal only when it owns its own dim layer: embedded in the game menu's panel
    /// the screen is just a tab.</summary>
    public bool IsModal => IsOpen && _embed == null;

    private GameSettings S => GameSettings.Current;

    public void Open() {
        IsOpen = true;
        _waiting = null; _message = null;
        _embed = null;
        _sig = null;
    }

    /// <summary>Show the whole settings (tabs and Done too) inside `container`, the Game
    /// Menu's Settings tab. Done leaves it while the menu keeps running.</summary>
    public void OpenIn(VisualElement container) {
        Open();
        _embed = container;
    }

    public void Close() {
        if (!IsOpen) return;
        IsOpen = false;
        _waiting = null;
        _embed?.Clear();
        _embed = null;
        S.Save();
        Closed?.Invoke();
    }

    // ---- input: captures the next key for a rebinding -----------------------------------

    public void Update() {
        if (!IsOpen || _waiting == null) return;
        Keyboard kb = Keyboard.current;
        if (kb == null || !kb.anyKey.wasPressedThisFrame) return;

        _keyTakenFrame = Time.frameCount;   // this press belongs to the settings: see KeyTaken
        if (kb.escapeKey.wasPressedThisFrame) { _waiting = null; _message = null; return; }

        foreach (KeyControl key in kb.allKeys) {
            if (key == null || !key.wasPressedThisFrame) continue;
            Key k = key.keyCode;
            GameAction slot = _waiting.Value;   // read BEFORE clearing: the message names it
            if (KeyBindings.Fixed.Contains(k)) {
                _message = KeyBindings.KeyName(k) + " has a fixed job; pick another key";
                return;   // keep waiting
            }
            // A key already bound elsewhere is TAKEN FROM it: the two actions swap keys.
            Key previous = KeyBindings.Get(slot);
            List<GameAction> taken = KeyBindings.Clashes(slot, k);
            KeyBindings.Set(slot, k);
            foreach (GameAction other in taken) KeyBindings.Set(other, previous);
            _message = taken.Count == 0 ? null
                : KeyBindings.Label(slot) + ": " + KeyBindings.KeyName(k)
                  + "; swapped with " + KeyBindings.Label(taken[0]) + " (now " + KeyBindings.KeyName(previous) + ")";
            _waiting = null;
            return;
        }
    }

    // ---- layout ------------------------------------------------------------------------

    /// <summary>Create the modal and hang the two action callbacks it needs: quit the game,
    /// and (mid-game only, null on the title) go back to the main menu.</summary>
    public void Build(VisualElement layer, Func<Action> quit, Func<Action> leave = null) {
        _layer = layer;
        _quit = quit;
        _leave = leave;
        VisualElement dim = Ui.El("screen-dim", layer);   // "dim" alone also matched Unity's own .unity-dim
        _content = Ui.El(null, Ui.Slab("modal", dim));
        Ui.Show(layer, false);
    }

    public void Refresh() {
        if (_layer == null) return;
        Ui.Show(_layer, IsModal);
        if (!IsOpen) { _sig = null; return; }

        VisualElement c = _embed ?? _content;
        Action quit = _quit?.Invoke();
        // Includes everything the Keys tab shows, or a rebinding would not appear
        StringBuilder sb = new StringBuilder().Append(_tab).Append(_waiting).Append(_message).Append('|')
            .Append(S.Graphics).Append(S.Window).Append(S.Width).Append(S.Height)
            .Append(S.VSync).Append(S.FrameCap).Append(S.UiScale).Append(S.EffectiveUiScale).Append(S.SoundVolume).Append(S.AlertVolume).Append(quit != null).Append(_leave?.Invoke() != null).Append('|');
        if (_tab == Tab.Keys)
            foreach (GameAction a in (GameAction[])Enum.GetValues(typeof(GameAction)))
                sb.Append(KeyBindings.Get(a)).Append(',');
        string sig = sb.ToString();
        if (sig == _sig) return;
        _sig = sig;

        ScrollView keep = c.Q<ScrollView>();   // a rebind rebuilds the list: keep the scroll
        if (keep != null) _scroll = keep.scrollOffset;

        c.Clear();
        Ui.Text("Settings", _embed != null ? "panel-title" : "title", c);

        VisualElement tabs = Ui.El("tabs", c);
        foreach (Tab t in (Tab[])Enum.GetValues(typeof(Tab))) {
            Tab tab = t;
            Ui.Lit(Ui.Btn(t.ToString(), () => { _tab = tab; _waiting = null; }, "tab", tabs), _tab == t, "tab--on");
        }

        switch (_tab) {
            case Tab.Graphics:  BuildGraphics(c); break;
            case Tab.Interface: BuildInterface(c); break;
            case Tab.Keys:      BuildKeys(c); break;
        }

        if (_message != null) Ui.Text(_message, "accent", c).style.marginTop = 6;

        VisualElement footer = Ui.El("row", c);
        footer.style.marginTop = 10;
        if (quit != null) Ui.Btn("Quit the game", quit, "btn--danger", footer).style.width = 150;
        Action back = _leave?.Invoke();
        if (back != null) Ui.Btn("Main menu", () => { Close(); back(); }, parent: footer).style.width = 150;
        Ui.El("grow", footer);
        Ui.Btn("Done", Close, "btn--lit", footer).style.width = 150;
    }

    private static VisualElement Row(VisualElement parent, string label) {
        VisualElement row = Ui.El("row", parent);
        Ui.Text(label, "label-col", row).style.width = 150;
        return row;
    }

    private static void Note(VisualElement parent, string text) {
        Ui.Text(text, "muted", parent).style.marginLeft = 152;
    }

    // ---- Graphics ------------------------------------------------------------------------

    private void BuildGraphics(VisualElement c) {
        VisualElement quality = Row(c, "Quality");
        foreach (GraphicsPreset p in (GraphicsPreset[])Enum.GetValues(typeof(GraphicsPreset))) {
            GraphicsPreset preset = p;
            Ui.Lit(Ui.Btn(p.ToString(), () => { S.Graphics = preset; S.Apply(); }, "grow", quality), S.Graphics == p, "btn--lit");
        }
        Note(c, "render scale, anti-aliasing, shadows");

        VisualElement window = Row(c, "Window");
        foreach (FullScreenMode m in WindowModes) {
            FullScreenMode mode = m;
            Ui.Lit(Ui.Btn(WindowName(m), () => { S.Window = mode; S.Apply(); }, "grow", window), S.Window == m, "btn--lit");
        }

        // The resolution as a value, with a button that steps to the next one.
        VisualElement res = Row(c, "Resolution");
        Ui.Text(S.Width > 0
            ? $"{S.Width} x {S.Height}"
            : $"{Screen.width} x {Screen.height} (current)", "grow", res);
        Ui.Btn("Change", NextResolution, parent: res).style.width = 100;
        if (Application.isEditor) Note(c, "(window and resolution only change in the built game)");

        VisualElement fps = Row(c, "Frame rate");
        Ui.Lit(Ui.Btn("VSync " + (S.VSync ? "on" : "off"), () => { S.VSync = !S.VSync; S.Apply(); }, "grow", fps), S.VSync, "btn--lit");
        Ui.Btn("Frame cap: " + (S.FrameCap == 0 ? "none" : S.FrameCap + " fps"),
            () => { int i = Array.IndexOf(FrameCaps, S.FrameCap); S.FrameCap = FrameCaps[(i + 1) % FrameCaps.Length]; S.Apply(); },
            "grow", fps).SetEnabled(!S.VSync);
    }

    private void NextResolution() {
        List<Vector2Int> modes = new List<Vector2Int>();
        foreach (Resolution r in Screen.resolutions) {
            Vector2Int v = new Vector2Int(r.width, r.height);
            if (r.width >= 1024 && !modes.Contains(v)) modes.Add(v);
        }
        if (modes.Count == 0) return;
        int i = modes.IndexOf(new Vector2Int(S.Width > 0 ? S.Width : Screen.width, S.Height > 0 ? S.Height : Screen.height));
        Vector2Int next = modes[(i + 1) % modes.Count];
        S.Width = next.x; S.Height = next.y;
        S.Apply();
    }

    // ---- Interface ------------------------------------------------------------------------

    private void BuildInterface(VisualElement c) {
        VisualElement ui = Row(c, "UI scale");
        foreach (float v in UiScales) {
            float scale = v;
            Ui.Lit(Ui.Btn(v == 0f ? "Auto" : v.ToString("0.##") + "x",
                () => S.UiScale = scale, "grow", ui), Mathf.Approximately(S.UiScale, v), "btn--lit");
        }
        Note(c, $"now {S.EffectiveUiScale:0.##}x; Auto = 1x at 1080p; this window allows up to {GameSettings.MaxUiScale:0.##}x");

        // A gap between the UI scale and the sound rows
        Ui.El("gap", c);

        VisualElement sounds = Row(c, "Sound effects");
        foreach (float v in SoundVolumes) {
            float vol = v;
            Ui.Lit(Ui.Btn(v == 0f ? "Off" : Mathf.RoundToInt(v * 100f) + "%",
                () => S.SoundVolume = vol, "grow", sounds), Mathf.Approximately(S.SoundVolume, v), "btn--lit");
        }
        VisualElement alerts = Row(c, "Alerts and horns");
        foreach (float v in SoundVolumes) {
            float vol = v;
            Ui.Lit(Ui.Btn(v == 0f ? "Off" : Mathf.RoundToInt(v * 100f) + "%",
                () => S.AlertVolume = vol, "grow", alerts), Mathf.Approximately(S.AlertVolume, v), "btn--lit");
        }
    }

    // ---- Keys -----------------------------------------------------------------------------

    private void BuildKeys(VisualElement c) {
        VisualElement top = Ui.El("row", c);
        Ui.Text("Click a key, then press the new one (Esc cancels). Fixed: Esc, Shift / Ctrl, groups 1-9, mouse, letters after B.", "muted grow", top);
        Ui.Btn("Reset keys", () => { KeyBindings.ResetAll(); _message = "keys reset to the defaults"; _waiting = null; }, parent: top).style.width = 110;

        ScrollView list = new ScrollView(ScrollViewMode.Vertical);
        list.AddToClassList("keys-list");
        list.AddToClassList("inset");
        c.Add(list);

        foreach (GameAction a in (GameAction[])Enum.GetValues(typeof(GameAction))) {
            GameAction action = a;
            VisualElement row = Ui.El("key-row", list);
            Ui.Text(KeyBindings.Label(a), "grow", row).style.paddingLeft = 6;
            bool waiting = _waiting == a;
            VisualElement btn = Ui.Btn(waiting ? "press a key..." : KeyBindings.KeyName(KeyBindings.Get(a)),
                () => { _waiting = action; _message = null; }, parent: row);
            btn.style.width = 150;
            Ui.Lit(btn, waiting, "btn--lit");
        }

        Vector2 keep = _scroll;
        list.schedule.Execute(() => list.scrollOffset = keep);   // the rebuild resets it to the top
    }

    private static string WindowName(FullScreenMode m) => m switch {
        FullScreenMode.Windowed => "Windowed",
        FullScreenMode.FullScreenWindow => "Borderless",
        FullScreenMode.ExclusiveFullScreen => "Fullscreen",
        _ => m.ToString()
    };
}

}
