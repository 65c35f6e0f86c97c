using System;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace WarOfTimes.Presentation.UI
{
    // Owns the single UIDocument for a screen: panel settings, theme, root classes, tooltip layer.
    // One per screen; Destroy() disposes its document.
    public sealed class UiHost
    {
        public readonly VisualElement Root;
        readonly PanelSettings _panel;
        readonly UIDocument _doc;
        readonly VisualElement _tip;
        Func<TipCard> _tipCard;
        VisualElement _tipOwner;
        string _tipSig;
        string _civ, _era;

        // Exactly ONE root class per axis (`.civ-<id>`, `.era-<id>`), so a swap mid-game
        // mustn't leave the old one matching.
        public void SetCiv(string civId)
        {
            // Passing null removes the current class and leaves none for that axis.
            if (civId == _civ) return;
            if (_civ != null) Root.RemoveFromClassList("civ-" + _civ);
            _civ = civId;
            if (_civ != null) Root.AddToClassList("civ-" + _civ);
        }

        public void SetEra(string eraId)
        {
            if (eraId == _era) return;
            if (_era != null) Root.RemoveFromClassList("era-" + _era);
            _era = eraId;
            if (_era != null) Root.AddToClassList("era-" + _era);
        }

        public UiHost(Transform parent, string era = "ancient")
        {
            _panel = ScriptableObject.CreateInstance<PanelSettings>();
            _panel.name = "War of Times UI";
            _panel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/WarOfTimesTheme");
            _panel.scaleMode = PanelScaleMode.ConstantPixelSize;
            _panel.sortingOrder = 10;

            // UIDocument builds its panel when it is enabled; keeping the object inactive until
            // the panel settings are assigned makes it come up fully configured.
            var go = new GameObject("UI");
            // The object starts inactive so that the panel settings are already assigned when
            // UIDocument builds its panel on enable.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            _doc = go.AddComponent<UIDocument>();
            _doc.panelSettings = _panel;
            go.SetActive(true);

            Root = new VisualElement { name = "wot-root", pickingMode = PickingMode.Ignore };
            Root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Theme"));
            Root.AddToClassList("wot-root");
            // This runs before Root is attached, so the era class is already present on first
            // layout.
            SetEra(era);
            _doc.rootVisualElement.Add(Root);
            _doc.rootVisualElement.pickingMode = PickingMode.Ignore;

            _tip = Ui.El("tip");
            Ui.Ignore(_tip);
            Ui.Show(_tip, false);
            Root.Add(_tip);
        }

        // Callers pick a scale so panel pixels land near Screen.width/height; Size is derived from it.
        public float Scale
        {
            get => _panel.scale;
            set
            {
                // The panel scale is written only when it really changes.
                if (!Mathf.Approximately(_panel.scale, value)) _panel.scale = value;
            }
        }

        // Panel units — pointer math, clamping, icon pixel sizes.
        public Vector2 Size => new Vector2(Screen.width / Scale, Screen.height / Scale);
        /// <summary>
        /// Screen Y grows upward and panel Y grows downward, so Y is flipped before scaling.
        /// </summary>
        public Vector2 ToPanel(Vector2 screen) => new Vector2(screen.x / Scale, (Screen.height - screen.y) / Scale);

        // True if the screen position is over any interactive UI element (not the bare document root).
        public bool IsOver(Vector2 screen)
        {
            var panel = Root.panel;
            if (panel == null) return false;
            var hit = panel.Pick(ToPanel(screen));
            // Only hits below the two ignore-picking roots count.
            return hit != null && hit != Root && hit != _doc.rootVisualElement;
        }

        public void Tip(VisualElement e, Func<string> text) => Tip(e, () => new TipCard { Body = text() });

        public void Tip(VisualElement e, Func<TipCard> card)
        {
            // The last element entered owns the tip. Leave clears it only while that element still
            // owns it, so entering B before A's leave fires keeps B's tip.
            e.RegisterCallback<PointerEnterEvent>(_ => { _tipOwner = e; _tipCard = card; });
            e.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (_tipOwner == e) { _tipOwner = null; _tipCard = null; }
            });
        }

        // cursorText != null paints a warning tip at the cursor.
        public void Update(Vector2 pointerScreen, string cursorText = null)
        {
            // Detached owners (e.g., a modal closing while hovered) must not leave a stale tip up.
            if (_tipOwner != null && _tipOwner.panel == null) { _tipOwner = null; _tipCard = null; }
            // A cursor warning takes precedence over any hovered card.
            var c = cursorText != null
                ? new TipCard { Body = cursorText, Warning = true }
                : _tipCard?.Invoke();
            var visible = c != null && !c.IsEmpty;
            Ui.Show(_tip, visible);
            if (!visible) { _tipSig = null; return; }
            var sig = c.Signature();
            // The tip is refilled only when its content signature changes, not every frame.
            if (sig != _tipSig) { _tipSig = sig; c.Fill(_tip); }
            _tip.BringToFront();
            var pos = ToPanel(pointerScreen);
            var size = Size;
            // Before the tip's first layout the resolved size is NaN, so a 200×24 estimate is
            // used.
            var w = float.IsNaN(_tip.resolvedStyle.width) ? 200f : _tip.resolvedStyle.width;
            var h = float.IsNaN(_tip.resolvedStyle.height) ? 24f : _tip.resolvedStyle.height;
            var x = pos.x + 18;
            var y = pos.y + 16;
            // Near the edge the tip flips to the other side of the pointer. Example: size.x =
            // 1000, pos.x = 900, w = 200 gives 1118 > 996, so x becomes 690.
            if (x + w > size.x - 4) x = pos.x - w - 10;
            if (y + h > size.y - 4) y = pos.y - h - 8;
            _tip.style.left = x;
            _tip.style.top = y;
        }

        public void Destroy()
        {
            if (_doc != null) UnityEngine.Object.Destroy(_doc.gameObject);
            // The panel settings came from CreateInstance and are not owned by the document, so
            // they are destroyed separately.
            UnityEngine.Object.Destroy(_panel);
        }
    }

    // Tooltip content: rich card (title, key, cost with icons, body, note) or plain text (warnings).
    // Rebuilt only when it changes (UiHost compares Signature to skip per-frame allocations).
    public sealed class TipCard
    {
        public string Title;
        public string Key;
        public string Body;
        public string Note; // small trailing line
        public bool Warning; // renders as bad
        /// <summary>
        /// Cost entries count toward non-emptiness, so a card with only costs still shows.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(Title) && string.IsNullOrEmpty(Body) && Cost.Count == 0;

        public readonly System.Collections.Generic.List<(string icon, int amount, bool warn)> Cost
            = new System.Collections.Generic.List<(string, int, bool)>();

        public TipCard AddCost(string icon, int amount, bool isShort)
        {
            // Zero or negative amounts are dropped, so they never show and never make a card
            // non-empty.
            if (amount > 0) Cost.Add((icon, amount, isShort));
            return this;
        }

        internal string Signature()
        {
            // The '|' separators keep text shifting between Title, Key and Body from producing
            // equal signatures.
            var sb = new StringBuilder().Append(Title).Append('|').Append(Key).Append('|').Append(Body).Append('|').Append(Note).Append(Warning);
            foreach (var (icon, amount, warn) in Cost) sb.Append(icon).Append(amount).Append(warn);
            return sb.ToString();
        }

        internal void Fill(VisualElement tip)
        {
            tip.Clear();
            // The head row appears when either a title or a key is present; the title text is
            // added even when empty so the keycap stays right-aligned.
            if (!string.IsNullOrEmpty(Title) || !string.IsNullOrEmpty(Key))
            {
                var head = Ui.El("row tip__head", tip);
                Ui.Text(Title, "tip__title grow", head);
                if (!string.IsNullOrEmpty(Key)) Ui.Text(Key, "keycap", head);
            }
            if (Cost.Count > 0)
            {
                var cost = Ui.El("row tip__cost", tip);
                foreach (var (icon, amount, warn) in Cost)
                {
                    var row = Ui.El("row tip__res", cost);
                    Ui.Icon(icon, null, row);
                    Ui.Text(amount.ToString(), warn ? "bad bold" : "bold", row);
                }
            }
            if (!string.IsNullOrEmpty(Body)) Ui.Text(Body, Warning ? "tip__body bad" : "tip__body", tip);
            if (!string.IsNullOrEmpty(Note)) Ui.Text(Note, "tip__note", tip);
        }
    }
}
