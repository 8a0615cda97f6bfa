// Stand-in for Unity's UIElements controls: Label, Button, TextField, SliderInt/Slider and
// ScrollView, with Unity's value and change-event semantics (a ChangeEvent only on a change).
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates Unity's UIElements controls on top of VisualElement. BaseField coerces each
    /// assigned value, stores it and sends a ChangeEvent only when it differs, and the sliders
    /// clamp values into lowValue to highValue.
    /// </summary>
    public class TextElement : VisualElement
    {
        private string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
    }

    public class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { focusable = true; }
        public Button(Action clickEvent) : this() { clicked += clickEvent; }

        /// A click on an enabled button fires clicked.
        protected override void ExecuteDefaultAction(EventBase evt)
        {
            // Only a ClickEvent fires clicked here, while Unity's button also fires it on a
            // navigation submit such as Enter.
            if (evt is ClickEvent && evt.target == this && enabledInHierarchy) clicked?.Invoke();
        }
    }

    public interface INotifyValueChanged<T> { }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler h) return false;
            h.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        private T _value;
        public virtual T value
        {
            get => _value;
            set
            {
                T clamped = Coerce(value);
                if (Equals(clamped, _value)) return;
                SetValueWithoutNotify(clamped);
                // Only newValue is set, while Unity's change event also carries previousValue.
                SendEvent(new ChangeEvent<T> { newValue = _value });
            }
        }
        public virtual void SetValueWithoutNotify(T newValue) { _value = Coerce(newValue); }
        protected virtual T Coerce(T v) => v;
    }

    public interface ITextSelection
    {
        Color cursorColor { get; set; }
        Color selectionColor { get; set; }
    }

    public class TextField : BaseField<string>, ITextSelection
    {
        public static readonly string ussClassName = "unity-text-field";
        public static readonly string inputUssClassName = "unity-text-field__input";
        private readonly TextElement _shown = new TextElement();

        public TextField()
        {
            focusable = true;
            AddToClassList(ussClassName);
            var input = new VisualElement { name = "unity-text-input" };
            input.AddToClassList(inputUssClassName);
            input.Add(_shown);
            HierarchyAdd(input);
            SetValueWithoutNotify("");
        }

        public ITextSelection textSelection => this;
        public Color cursorColor { get; set; }
        public Color selectionColor { get; set; }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue ?? "");
            _shown.text = value;
        }
        protected override string Coerce(string v) => v ?? "";
    }

    public enum SliderDirection { Horizontal }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        public static readonly string ussClassName = "unity-base-slider";
        public static readonly string dragContainerUssClassName = ussClassName + "__drag-container";
        public static readonly string trackerUssClassName = ussClassName + "__tracker";
        public static readonly string draggerUssClassName = ussClassName + "__dragger";

        protected BaseSlider(TValueType start, TValueType end)
        {
            lowValue = start;
            highValue = end;
            AddToClassList(ussClassName);
            var input = new VisualElement { name = "unity-drag-container" };
            input.AddToClassList(dragContainerUssClassName);
            var tracker = new VisualElement { name = "unity-tracker" };
            tracker.AddToClassList(trackerUssClassName);
            var dragger = new VisualElement { name = "unity-dragger" };
            dragger.AddToClassList(draggerUssClassName);
            input.Add(tracker);
            input.Add(dragger);
            HierarchyAdd(input);
            SetValueWithoutNotify(start);
        }

        /// <summary>
        /// Changing a bound does not re-clamp the current value, unlike Unity, which clamps it at
        /// once.
        /// </summary>
        public TValueType lowValue { get; set; }
        public TValueType highValue { get; set; }

        protected override TValueType Coerce(TValueType v)
        {
            if (v.CompareTo(lowValue) < 0) return lowValue;
            if (v.CompareTo(highValue) > 0) return highValue;
            return v;
        }
    }

    public class SliderInt : BaseSlider<int>
    {
        /// <summary>
        /// direction and pageSize are ignored.
        /// </summary>
        public SliderInt(int start, int end, SliderDirection direction, float pageSize) : base(start, end) { }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider(float start, float end) : base(start, end) { }
    }

    public enum ScrollViewMode { Vertical }

    public class Scroller : VisualElement { }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content;
        /// <summary>
        /// mode is ignored, and only a vertical scroller is built.
        /// </summary>
        public ScrollView(ScrollViewMode mode)
        {
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            _content = new VisualElement { name = "unity-content-container" };
            contentViewport.Add(_content);
            HierarchyAdd(contentViewport);
            HierarchyAdd(verticalScroller);
        }
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; } = new Scroller { name = "unity-vertical-scroller" };
        public override VisualElement contentContainer => _content;
    }
}
