// Stand-in for Unity's UIElements events: trickle-down, target and bubble phases, callbacks'
// exceptions logged and swallowed, pointer capture.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UIElements event dispatch, and SendEvent runs synchronously. It collects the
    /// target's parent chain and calls the trickle callbacks from the root down, then the target's
    /// own callbacks, then the bubble callbacks going up. It stops once StopPropagation is called.
    /// Focus changes and pointer captures notify only the element that loses them.
    /// </summary>
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { TrickleDown, AtTarget, BubbleUp }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2 }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public IEventHandler target { get; set; }
        public bool isPropagationStopped { get; private set; }
        public virtual bool bubbles => true;
        public virtual bool tricklesDown => true;
        public void StopPropagation() { isPropagationStopped = true; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; } = -1;
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public int clickCount { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { public override bool bubbles => false; }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
        public Vector2 mousePosition { get; set; }
    }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; set; }
    }

    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }
    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Entry { public Type Type; public Delegate Callback; public bool Trickle; }
        private readonly List<Entry> _callbacks = new List<Entry>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            foreach (var e in _callbacks)
                if (e.Type == typeof(TEventType) && e.Callback.Equals(callback) && e.Trickle == (useTrickleDown == TrickleDown.TrickleDown)) return;
            _callbacks.Add(new Entry { Type = typeof(TEventType), Callback = callback, Trickle = useTrickleDown == TrickleDown.TrickleDown });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            _callbacks.RemoveAll(e => e.Type == typeof(TEventType) && e.Callback.Equals(callback) && e.Trickle == (useTrickleDown == TrickleDown.TrickleDown));
        }

        /// Whether a callback for this event type (or a base of it) is registered here.
        public bool HasCallback(Type eventType) => _callbacks.Exists(e => e.Type.IsAssignableFrom(eventType));

        /// Runs this handler's callbacks for the event in the given phase; exceptions are logged and swallowed.
        internal void Invoke(EventBase evt, PropagationPhase phase)
        {
            foreach (var e in _callbacks.ToArray())
            {
                if (!e.Type.IsInstanceOfType(evt)) continue;
                if (phase == PropagationPhase.TrickleDown && !e.Trickle) continue;
                if (phase == PropagationPhase.BubbleUp && e.Trickle) continue;
                if (!_callbacks.Contains(e)) continue;
                try { e.Callback.DynamicInvoke(evt); }
                catch (System.Reflection.TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
            }
            if (phase == PropagationPhase.AtTarget || phase == PropagationPhase.BubbleUp) ExecuteDefaultAction(evt);
        }

        /// The element's own reaction (a Button's click), run after its callbacks.
        protected virtual void ExecuteDefaultAction(EventBase evt) { }

        public virtual void HandleEvent(EventBase evt) => Invoke(evt, PropagationPhase.AtTarget);

        /// Dispatches through the trickle-down, target and bubble-up phases of the target's ancestors.
        public void SendEvent(EventBase e)
        {
            // Dispatch runs even when the element is on no panel, unlike Unity, where SendEvent
            // does nothing for an element that is not on a panel.
            e.target ??= this;
            var path = new List<CallbackEventHandler>();
            for (var ve = (this as VisualElement)?.hierarchyParent; ve != null; ve = ve.hierarchyParent) path.Add(ve);
            if (e.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, PropagationPhase.TrickleDown);
            if (!e.isPropagationStopped) Invoke(e, PropagationPhase.AtTarget);
            if (e.bubbles)
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Invoke(e, PropagationPhase.BubbleUp);
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
        public virtual FocusController focusController => (this as VisualElement)?.panel?.focusController;
        /// <summary>
        /// Ignores focusable and the enabled state, unlike Unity, where Focus takes effect only
        /// when the element can grab focus.
        /// </summary>
        public virtual void Focus() => focusController?.SetFocus(this);
        public void Blur() { if (focusController?.focusedElement == this) focusController.SetFocus(null); }
    }

    public sealed class FocusController
    {
        public Focusable focusedElement { get; private set; }

        internal void SetFocus(Focusable f)
        {
            if (f == focusedElement) return;
            var old = focusedElement;
            focusedElement = f;
            // Only FocusOutEvent is sent here, unlike Unity, which also sends BlurEvent to the old
            // element and FocusInEvent and FocusEvent to the new one.
            old?.SendEvent(new FocusOutEvent());
        }
    }

    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> Captures = new Dictionary<int, IEventHandler>();

        public static IEventHandler GetCapturingElement(int pointerId) => Captures.TryGetValue(pointerId, out var h) ? h : null;
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => GetCapturingElement(pointerId) == handler;

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            var old = GetCapturingElement(pointerId);
            if (old == handler) return;
            // The new holder gets no PointerCaptureEvent here, unlike Unity, which sends one to
            // the element that takes the capture.
            Captures[pointerId] = handler;
            old?.SendEvent(new PointerCaptureOutEvent());
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (GetCapturingElement(pointerId) != handler) return;
            Captures.Remove(pointerId);
            handler.SendEvent(new PointerCaptureOutEvent());
        }

        /// Drops every capture held by an element no longer on a panel.
        internal static void ReleaseDetached(VisualElement ve)
        {
            foreach (var kv in new List<KeyValuePair<int, IEventHandler>>(Captures))
                if (kv.Value is VisualElement v && (v == ve || ve.Contains(v))) { Captures.Remove(kv.Key); v.SendEvent(new PointerCaptureOutEvent()); }
        }
    }
}
