// Stands in for the Unity engine's UI Toolkit (a host engine that can't be had here): a real element tree with
// names, classes, inline styles, callbacks and clickable buttons. There is no layout: resolvedStyle sizes are NaN
// and Pick finds nothing, as before Unity's first layout pass.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum PickingMode { Position, Ignore }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat { keyword = k };
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor { keyword = k };
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value;
        public StyleKeyword keyword;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T> { keyword = k };
    }

    public struct Background
    {
        public Texture2D texture;
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;
        public StyleBackground(Texture2D v) : this() { value.texture = v; }
        public StyleBackground(VectorImage v) : this() { }
        public StyleBackground(StyleKeyword k) : this() { keyword = k; }
    }

    // The element's inline style (Unity's IStyle).
    public sealed class InlineStyle
    {
        public StyleLength width, height, left, top, right, bottom, marginTop, marginLeft, paddingLeft, fontSize;
        public StyleFloat opacity, flexShrink;
        public StyleEnum<Wrap> flexWrap;
        public StyleEnum<Justify> justifyContent;
        public StyleEnum<Position> position;
        public StyleEnum<DisplayStyle> display;
        public StyleColor color, backgroundColor, borderLeftColor;
        public StyleBackground backgroundImage;
    }

    // Computed values (Unity's IResolvedStyle): sizes are NaN with no layout pass; the rest follow the inline style.
    public sealed class ResolvedStyle
    {
        readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }
        public float width => float.NaN;
        public float height => float.NaN;
        /// <summary>
        /// Reads only the inline style, so a display set by a style sheet is not seen; Unity
        /// resolves it from sheets too.
        /// </summary>
        public DisplayStyle display => _e.style.display.value;
        public Background backgroundImage => _e.style.backgroundImage.value;
    }

    public interface IPanel
    {
        VisualElement Pick(Vector2 point);
    }

    public sealed class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> _sheets = new List<StyleSheet>();
        /// <summary>
        /// Sheets are kept but never applied to any element, unlike Unity.
        /// </summary>
        public void Add(StyleSheet sheet) => _sheets.Add(sheet);
    }

    public interface IVisualElementScheduledItem { }
    public interface IVisualElementScheduler { IVisualElementScheduledItem Execute(Action updateEvent); }

    // Scheduled actions run when the host calls Run, as Unity runs them on the next panel update.
    public sealed class Scheduler : IVisualElementScheduler, IVisualElementScheduledItem
    {
        static readonly List<Action> s_due = new List<Action>();
        public IVisualElementScheduledItem Execute(Action updateEvent) { s_due.Add(updateEvent); return this; }
        public static void Run() { var due = s_due.ToArray(); s_due.Clear(); foreach (var a in due) a(); }
    }

    public sealed class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = new Color(0, 0, 0);
        public void BeginPath() { }
        public void Arc(Vector2 center, float radius, float startAngle, float endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void Stroke() { }
    }

    public sealed class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        /// <summary>
        /// Does nothing here, since SendEvent reaches only the target's own callbacks; Unity
        /// dispatches the event down and up the tree, and this call stops that.
        /// </summary>
        public void StopPropagation() { }
    }

    public abstract class PointerEventBase : EventBase
    {
        public int button { get; set; }
        public int pointerId { get; set; }
        public Vector3 localPosition { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }
    public sealed class PointerEnterEvent : PointerEventBase { }
    public sealed class PointerLeaveEvent : PointerEventBase { }

    public sealed class ChangeEvent<T> : EventBase
    {
        public T newValue { get; set; }
    }

    public class VisualElement
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly HashSet<string> _classes = new HashSet<string>();
        readonly List<(Type type, Delegate callback)> _callbacks = new List<(Type, Delegate)>();
        internal IPanel _panel;

        public VisualElement() { resolvedStyle = new ResolvedStyle(this); }

        public string name { get; set; }
        public string tooltip { get; set; }
        public object userData { get; set; }
        public bool focusable { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public VisualElement parent { get; private set; }
        public IPanel panel => parent != null ? parent.panel : _panel;
        public InlineStyle style { get; } = new InlineStyle();
        public ResolvedStyle resolvedStyle { get; }
        public VisualElementStyleSheetSet styleSheets { get; } = new VisualElementStyleSheetSet();
        public IVisualElementScheduler schedule { get; } = new Scheduler();
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public int childCount => _children.Count;
        public VisualElement this[int index] => _children[index];
        public IEnumerable<VisualElement> Children() => _children;

        public void Add(VisualElement child) => Insert(_children.Count, child);
        public void Insert(int index, VisualElement child)
        {
            child.parent?._children.Remove(child);
            child.parent = this;
            _children.Insert(Math.Min(index, _children.Count), child);
        }
        public void Remove(VisualElement child) { if (_children.Remove(child)) child.parent = null; }
        public void Clear() { foreach (var c in _children) c.parent = null; _children.Clear(); }
        public void BringToFront() { var p = parent; if (p != null) { p._children.Remove(this); p._children.Add(this); } }

        public void AddToClassList(string className) => _classes.Add(className);
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) _classes.Add(className); else _classes.Remove(className); }
        public bool ClassListContains(string className) => _classes.Contains(className);

        /// <summary>
        /// Only the element's own flag changes; nothing tracks the state inherited from parents,
        /// which Unity keeps as enabledInHierarchy.
        /// </summary>
        public void SetEnabled(bool value) => enabledSelf = value;
        /// <summary>
        /// Calls the content generator at once, unlike Unity, which waits for the next repaint.
        /// </summary>
        public void MarkDirtyRepaint() => generateVisualContent?.Invoke(new MeshGenerationContext());
        public void CapturePointer(int pointerId) { }
        public void ReleasePointer(int pointerId) { }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase => _callbacks.Add((typeof(TEventType), callback));

        // Sends an event to this element's callbacks (the host's stand-in for Unity's event dispatch).
        public void SendEvent(EventBase e)
        {
            foreach (var (type, callback) in _callbacks.ToArray())
                if (type == e.GetType()) callback.DynamicInvoke(e);
        }

        // Depth-first, self included, as Unity's Q.
        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            if (this is T t && (name == null || this.name == name) && (className == null || _classes.Contains(className))) return t;
            foreach (var c in _children) { var found = c.Q<T>(name, className); if (found != null) return found; }
            return null;
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public static readonly string ussClassName = "unity-button";
        public event Action clicked;
        public Button(Action clickEvent) { AddToClassList(ussClassName); focusable = true; if (clickEvent != null) clicked += clickEvent; }

        // The host's stand-in for a click: an enabled button runs its clicked handlers.
        public void Click() { if (enabledSelf) clicked?.Invoke(); }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public class TextField : TextElement, INotifyValueChanged<string>
    {
        string _value = "";
        public int maxLength { get; set; } = -1;
        public string value
        {
            get => _value;
            set
            {
                if (value == _value) return;
                // The event carries only newValue, taken before maxLength trims it; Unity's
                // ChangeEvent also gives previousValue.
                var e = new ChangeEvent<string> { newValue = value };
                SetValueWithoutNotify(value);
                SendEvent(e);
            }
        }
        public override string text { get => _value; set => SetValueWithoutNotify(value); }
        public void SetValueWithoutNotify(string newValue)
        {
            newValue ??= "";
            _value = maxLength >= 0 && newValue.Length > maxLength ? newValue.Substring(0, maxLength) : newValue;
        }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement e) return false;
            e.RegisterCallback(callback);
            return true;
        }
    }

    public class ScrollView : VisualElement
    {
        public Vector2 scrollOffset { get; set; }
        public ScrollView(ScrollViewMode scrollViewMode) { }
    }

    public class StyleSheet : ScriptableObject { }
    public class ThemeStyleSheet : StyleSheet { }
    public sealed class VectorImage : Object { }

    public sealed class PanelSettings : ScriptableObject
    {
        public float scale { get; set; } = 1f;
        public PanelScaleMode scaleMode { get; set; }
        public float sortingOrder { get; set; }
        public ThemeStyleSheet themeStyleSheet { get; set; }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        sealed class Panel : IPanel { public VisualElement Pick(Vector2 point) => null; }
        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement { get; } = new VisualElement { name = "root", _panel = new Panel() };
    }
}
