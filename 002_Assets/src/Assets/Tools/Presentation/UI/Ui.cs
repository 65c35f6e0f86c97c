using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace WarOfTimes.Presentation.UI
{
    // Builder and reactive helpers over UI Toolkit. No code edits USS — it only sets classes and
    // Update()s values, so the theme file stays the single look-source.
    public static class Ui
    {
        static readonly Dictionary<string, VectorImage> Icons = new Dictionary<string, VectorImage>();

        // Every icon is its own vector asset, loaded once and cached.
        // A missing id degrades to an empty slot rather than an exception mid-draw.
        public static VectorImage IconImage(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (!Icons.TryGetValue(id, out var v))
            {
                v = Resources.Load<VectorImage>("UI/Icons/" + id);
                Icons[id] = v;
            }
            return v;
        }

        public static VisualElement El(string classes = null, VisualElement parent = null)
        {
            var e = new VisualElement();
            AddClasses(e, classes);
            parent?.Add(e);
            return e;
        }

        public static Label Text(string text, string classes = null, VisualElement parent = null)
        {
            var l = new Label(text);
            AddClasses(l, "text " + classes);
            parent?.Add(l);
            return l;
        }

        public static VisualElement Icon(string id, string classes = null, VisualElement parent = null)
        {
            var e = El("icon " + classes, parent);
            SetIcon(e, id);
            return e;
        }

        public static void SetIcon(VisualElement e, string id)
        {
            var v = IconImage(id);
            e.style.backgroundImage = v != null ? new StyleBackground(v) : new StyleBackground(StyleKeyword.None);
        }

        public static Button Btn(string text, Action clicked, string classes = null, VisualElement parent = null)
        {
            var b = new Button(clicked) { text = text, focusable = false };
            b.RemoveFromClassList(Button.ussClassName); // theme styles .btn as a class
            AddClasses(b, "btn " + classes);
            parent?.Add(b);
            return b;
        }

        // An icon button with an optional label beside it.
        public static Button IconBtn(string icon, string text, Action clicked, string classes = null, VisualElement parent = null)
        {
            var b = Btn("", clicked, classes, parent);
            Icon(icon, null, b);
            if (!string.IsNullOrEmpty(text)) Text(text, null, b).pickingMode = PickingMode.Ignore;
            return b;
        }

        public static TextField Field(string value, int maxLength = -1, string classes = null, VisualElement parent = null)
        {
            var f = new TextField { value = value, maxLength = maxLength };
            AddClasses(f, "field " + classes);
            parent?.Add(f);
            return f;
        }

        // A progress track: bar > bar__fill. SetBar drives the fill width and colour.
        public static VisualElement Bar(string classes = null, VisualElement parent = null)
        {
            var bar = El("bar " + classes, parent);
            El("bar__fill", bar);
            return bar;
        }

        public static void SetBar(VisualElement bar, float fraction, Color? colour = null)
        {
            var fill = bar[0];
            fill.style.width = new StyleLength(Length.Percent(Mathf.Clamp01(fraction) * 100f));
            if (colour.HasValue) fill.style.backgroundColor = colour.Value;
        }

        public static void Show(VisualElement e, bool show) => e.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;

        // Panels are the game's slabs: a field with a fixed frame border.
        public static VisualElement Slab(string classes = null, VisualElement parent = null)
        {
            var s = El("slab " + classes, parent);
            Ignore(El("slab__frame", s));
            return s;
        }

        // "Lit" segmented button: set or clear the highlight.
        public static void Lit(VisualElement e, bool lit, string litClass = "btn--lit") => e.EnableInClassList(litClass, lit);

        public static void Set(Label l, string text)
        {
            if (l.text != text) l.text = text;
        }

        // HUD output boxes let the pointer through to the game (PickingMode is a property, not a style).
        public static void Ignore(VisualElement e) => e.pickingMode = PickingMode.Ignore;

        static void AddClasses(VisualElement e, string classes)
        {
            if (string.IsNullOrEmpty(classes)) return;
            foreach (var c in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
        }
    }
}
