// Stand-in for Unity's UIElements controls: Label, Button, TextField, SliderInt/Slider and
// ScrollView, with Unity's value and change-event semantics (a ChangeEvent only on a change).
using System;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        private string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() { }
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
            if (evt is ClickEvent && evt.target == this && enabledInHierarchy) clicked?.Invoke();
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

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
        public string label { get; set; }
        public virtual T value
        {
            get => _value;
            set
            {
                T clamped = Coerce(value);
                if (Equals(clamped, _value)) return;
                T old = _value;
                SetValueWithoutNotify(clamped);
                SendEvent(ChangeEvent<T>.GetPooled(old, _value));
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

        public TextField() : this(null) { }
        public TextField(string label)
        {
            this.label = label;
            focusable = true;
            AddToClassList(ussClassName);
            var input = new VisualElement { name = "unity-text-input" };
            input.AddToClassList(inputUssClassName);
            input.Add(_shown);
            HierarchyAdd(input);
            SetValueWithoutNotify("");
        }

        public string text { get => value; set => this.value = value; }
        public bool isDelayed { get; set; }
        public int maxLength { get; set; } = -1;
        public bool isReadOnly { get; set; }
        public bool multiline { get; set; }
        public ITextSelection textSelection => this;
        public Color cursorColor { get; set; }
        public Color selectionColor { get; set; }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue ?? "");
            _shown.text = value;
        }
        protected override string Coerce(string v) => maxLength >= 0 && v != null && v.Length > maxLength ? v.Substring(0, maxLength) : v ?? "";
    }

    public enum SliderDirection { Horizontal, Vertical }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        public static readonly string ussClassName = "unity-base-slider";
        public static readonly string dragContainerUssClassName = ussClassName + "__drag-container";
        public static readonly string trackerUssClassName = ussClassName + "__tracker";
        public static readonly string draggerUssClassName = ussClassName + "__dragger";

        protected BaseSlider(TValueType start, TValueType end, SliderDirection direction, float pageSize)
        {
            lowValue = start;
            highValue = end;
            this.direction = direction;
            this.pageSize = pageSize;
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

        public TValueType lowValue { get; set; }
        public TValueType highValue { get; set; }
        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }
        public bool showInputField { get; set; }

        protected override TValueType Coerce(TValueType v)
        {
            if (v.CompareTo(lowValue) < 0) return lowValue;
            if (v.CompareTo(highValue) > 0) return highValue;
            return v;
        }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(0, 10) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : base(start, end, direction, pageSize) { }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(0f, 10f) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : base(start, end, direction, pageSize) { }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public class Scroller : VisualElement
    {
        public Slider slider { get; } = new Slider(0f, 100f, SliderDirection.Vertical);
        public Scroller() { HierarchyAdd(slider); }
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content;
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode mode)
        {
            this.mode = mode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            _content = new VisualElement { name = "unity-content-container" };
            contentViewport.Add(_content);
            HierarchyAdd(contentViewport);
            HierarchyAdd(verticalScroller);
        }
        public ScrollViewMode mode { get; set; }
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; } = new Scroller { name = "unity-vertical-scroller" };
        public Vector2 scrollOffset { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public override VisualElement contentContainer => _content;
    }
}
