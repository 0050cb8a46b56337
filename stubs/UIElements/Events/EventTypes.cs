// Stand-in for Unity: the UI Toolkit event types the project uses, with their propagation rules.

namespace UnityEngine.UIElements
{
    public enum MouseButton
    {
        LeftMouse = 0,
        RightMouse = 1,
        MiddleMouse = 2
    }

    public static class PointerId
    {
        public static readonly int mousePointerId = 0;
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        Vector2 position { get; }
        Vector2 localPosition { get; }
        int button { get; }
        int pressedButtons { get; }
        int clickCount { get; }
    }

    public interface IMouseEvent
    {
        Vector2 mousePosition { get; }
        Vector2 localMousePosition { get; }
        int button { get; }
        int pressedButtons { get; }
        int clickCount { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public int pointerId { get; internal set; }
        public Vector2 position { get; internal set; }
        public Vector2 localPosition => ToLocal(position);
        public int button { get; internal set; }
        public int pressedButtons { get; internal set; }
        public int clickCount { get; internal set; }
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }

    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }

    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }

    public class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }

    public class ClickEvent : PointerEventBase<ClickEvent> { }

    // Enter and leave go to each element entered or left; ancestors see them only in trickle-down.
    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent()
        {
            bubbles = false;
        }
    }

    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent()
        {
            bubbles = false;
        }
    }

    public abstract class MouseEventBase<T> : EventBase<T>, IMouseEvent where T : MouseEventBase<T>, new()
    {
        protected MouseEventBase()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public Vector2 mousePosition { get; internal set; }
        public Vector2 localMousePosition => ToLocal(mousePosition);
        public int button { get; internal set; }
        public int pressedButtons { get; internal set; }
        public int clickCount { get; internal set; }
    }

    public class MouseDownEvent : MouseEventBase<MouseDownEvent> { }

    public class MouseUpEvent : MouseEventBase<MouseUpEvent> { }

    public class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }

    public class WheelEvent : MouseEventBase<WheelEvent> { }

    public class MouseLeaveWindowEvent : MouseEventBase<MouseLeaveWindowEvent> { }

    public class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        public MouseEnterEvent()
        {
            bubbles = false;
        }
    }

    public class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        public MouseLeaveEvent()
        {
            bubbles = false;
        }
    }

    // Capture events go to the capturing (or released) element only.
    public class PointerCaptureEvent : EventBase<PointerCaptureEvent> { }

    public class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        protected KeyboardEventBase()
        {
            bubbles = true;
            tricklesDown = true;
        }

        /// <summary>
        /// Shift is the only modifier here; Unity's keyboard events also carry modifiers and Ctrl,
        /// Alt and Command flags.
        /// </summary>
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public bool shiftKey { get; internal set; }
    }

    public class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    public class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        protected NavigationEventBase()
        {
            bubbles = true;
            tricklesDown = true;
        }
    }

    public class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public enum Direction
        {
            None,
            Left,
            Up,
            Right,
            Down,
            Next,
            Previous
        }

        public Direction direction { get; internal set; }
    }

    public class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }

    public class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }

    // FocusIn/FocusOut bubble; Focus/Blur only trickle down.
    public class FocusInEvent : EventBase<FocusInEvent>
    {
        public FocusInEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }
    }

    public class FocusOutEvent : EventBase<FocusOutEvent>
    {
        public FocusOutEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }
    }

    public class FocusEvent : EventBase<FocusEvent>
    {
        public FocusEvent()
        {
            tricklesDown = true;
        }
    }

    public class BlurEvent : EventBase<BlurEvent>
    {
        public BlurEvent()
        {
            tricklesDown = true;
        }
    }

    // Sent to every element of an attached or detached subtree; ancestors see them in trickle-down only.
    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        protected PanelChangedEventBase()
        {
            tricklesDown = true;
        }

        public IPanel originPanel { get; internal set; }
        public IPanel destinationPanel { get; internal set; }
    }

    public class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }

    public class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            return new GeometryChangedEvent { oldRect = oldRect, newRect = newRect };
        }
    }

    public class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }

    public abstract class TransitionEventBase<T> : EventBase<T> where T : TransitionEventBase<T>, new()
    {
        protected TransitionEventBase()
        {
            bubbles = true;
            tricklesDown = true;
        }
    }

    public class TransitionRunEvent : TransitionEventBase<TransitionRunEvent> { }

    public class TransitionEndEvent : TransitionEventBase<TransitionEndEvent> { }

    public class TransitionCancelEvent : TransitionEventBase<TransitionCancelEvent> { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public ChangeEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public T previousValue { get; private set; }
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            return new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
        }
    }
}
