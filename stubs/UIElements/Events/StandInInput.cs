// Stand-in for Unity: the input device. Tests and the example inject pointer and key input here;
// it picks the element under the pointer and sends the events a real panel would.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    public static class StandInInput
    {
        internal sealed class State
        {
            public readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();
            public readonly Dictionary<int, VisualElement> pressTargets = new Dictionary<int, VisualElement>();
            public List<VisualElement> hovered = new List<VisualElement>();
            public Vector2 position;
            public bool hasPosition;
            public int pressedButtons;
            public int clickCount;
            public int lastDownButton = -1;
            public double lastDownTime = double.NegativeInfinity;
            public Vector2 lastDownPosition;
            public bool shift;
        }

        // Two presses of one button at most this far apart in time and space count as a double click.
        const double DoubleClickTime = 0.5;
        const float DoubleClickDistance = 5f;

        static readonly ConditionalWeakTable<IPanel, State> s_States = new ConditionalWeakTable<IPanel, State>();

        internal static State For(IPanel panel)
        {
            return s_States.GetValue(panel, _ => new State());
        }

        public static void Reset()
        {
            s_States.Clear();
        }

        // Topmost element under the point: later children first, display none skips the subtree,
        // pickingMode Ignore and visibility hidden skip only the element itself.
        public static VisualElement Pick(IPanel panel, Vector2 position)
        {
            return panel?.visualTree == null ? null : PickIn(panel.visualTree, position);
        }

        static VisualElement PickIn(VisualElement element, Vector2 position)
        {
            if (element.resolvedStyle.display == DisplayStyle.None)
            {
                return null;
            }
            for (int i = element.hierarchy.childCount - 1; i >= 0; i--)
            {
                var hit = PickIn(element.hierarchy[i], position);
                if (hit != null)
                {
                    return hit;
                }
            }
            if (element.pickingMode == PickingMode.Ignore || element.resolvedStyle.visibility == Visibility.Hidden)
            {
                return null;
            }
            return element.worldBound.Contains(position) ? element : null;
        }

        // Disabled elements don't receive pointer events: the nearest enabled ancestor does.
        static VisualElement TargetAt(IPanel panel, Vector2 position)
        {
            var element = Pick(panel, position);
            while (element != null && !element.enabledInHierarchy)
            {
                element = element.hierarchy.parent;
            }
            return element ?? panel.visualTree;
        }

        internal static VisualElement Capturing(IPanel panel, int pointerId)
        {
            if (panel == null || !s_States.TryGetValue(panel, out var state) || !state.captures.TryGetValue(pointerId, out var element))
            {
                return null;
            }
            if (element.panel != panel)
            {
                state.captures.Remove(pointerId);
                return null;
            }
            return element;
        }

        public static void PointerMove(IPanel panel, Vector2 position)
        {
            var state = For(panel);
            state.position = position;
            state.hasPosition = true;
            var captured = Capturing(panel, PointerId.mousePointerId);
            var target = captured ?? TargetAt(panel, position);
            var pointerEvent = Pointer(PointerMoveEvent.GetPooled(), state, position, -1);
            Send(pointerEvent, target, captured != null);
            if (!pointerEvent.defaultPrevented)
            {
                Send(Mouse(MouseMoveEvent.GetPooled(), state, position, 0), target, captured != null);
            }
            UpdateHover(panel, state, position);
        }

        public static void PointerDown(IPanel panel, Vector2 position, int button = 0)
        {
            var state = For(panel);
            if (!state.hasPosition || position != state.position)
            {
                PointerMove(panel, position);
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // Fixed thresholds; Unity takes the double-click time from the system settings.
            bool repeat = button == state.lastDownButton && now - state.lastDownTime <= DoubleClickTime
                && (position - state.lastDownPosition).magnitude <= DoubleClickDistance;
            state.clickCount = repeat ? state.clickCount + 1 : 1;
            state.lastDownButton = button;
            state.lastDownTime = now;
            state.lastDownPosition = position;
            state.pressedButtons |= 1 << button;

            var hit = TargetAt(panel, position);
            state.pressTargets[button] = hit;
            var captured = Capturing(panel, PointerId.mousePointerId);
            var target = captured ?? hit;
            var pointerEvent = Pointer(PointerDownEvent.GetPooled(), state, position, button);
            Send(pointerEvent, target, captured != null);
            if (pointerEvent.defaultPrevented)
            {
                return;
            }
            // A capture taken during the pointer event applies to the mouse event that follows it.
            captured = Capturing(panel, PointerId.mousePointerId);
            target = captured ?? hit;
            var mouseEvent = Mouse(MouseDownEvent.GetPooled(), state, position, button);
            Send(mouseEvent, target, captured != null);
            if (!mouseEvent.defaultPrevented)
            {
                FocusOnPress(panel, target);
            }
        }

        public static void PointerUp(IPanel panel, Vector2 position, int button = 0)
        {
            var state = For(panel);
            if (!state.hasPosition || position != state.position)
            {
                PointerMove(panel, position);
            }
            state.pressedButtons &= ~(1 << button);
            if (button != state.lastDownButton)
            {
                state.clickCount = 1;
            }
            var captured = Capturing(panel, PointerId.mousePointerId);
            var under = TargetAt(panel, position);
            var target = captured ?? under;
            var pointerEvent = Pointer(PointerUpEvent.GetPooled(), state, position, button);
            Send(pointerEvent, target, captured != null);
            if (!pointerEvent.defaultPrevented)
            {
                Send(Mouse(MouseUpEvent.GetPooled(), state, position, button), target, captured != null);
            }
            // A primary press and release over the same element is a click on it (not when an
            // element shown since the press covers it).
            if (state.pressTargets.Remove(button, out var pressed) && button == 0 && pressed.panel == panel
                && (under == pressed || pressed.Contains(under)))
            {
                Send(Pointer(ClickEvent.GetPooled(), state, position, button), pressed, false);
            }
        }

        public static void KeyDown(IPanel panel, KeyCode key, char character = '\0')
        {
            var state = For(panel);
            if (key == KeyCode.LeftShift || key == KeyCode.RightShift)
            {
                state.shift = true;
            }
            var keyEvent = Key(KeyDownEvent.GetPooled(), state, key, character);
            Send(keyEvent, FocusTarget(panel), false);
            if (keyEvent.defaultPrevented)
            {
                return;
            }
            // Navigation derived from the key, sent to whatever has focus now.
            EventBase navigation = null;
            switch (key)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                case KeyCode.Space:
                    navigation = NavigationSubmitEvent.GetPooled();
                    break;
                case KeyCode.Escape:
                    navigation = NavigationCancelEvent.GetPooled();
                    break;
                case KeyCode.Tab:
                    navigation = Move(state.shift ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next);
                    break;
                case KeyCode.LeftArrow:
                    navigation = Move(NavigationMoveEvent.Direction.Left);
                    break;
                case KeyCode.RightArrow:
                    navigation = Move(NavigationMoveEvent.Direction.Right);
                    break;
                case KeyCode.UpArrow:
                    navigation = Move(NavigationMoveEvent.Direction.Up);
                    break;
                case KeyCode.DownArrow:
                    navigation = Move(NavigationMoveEvent.Direction.Down);
                    break;
            }
            if (navigation == null)
            {
                return;
            }
            navigation.originalMousePosition = state.position;
            Send(navigation, FocusTarget(panel), false);
            if (navigation is NavigationMoveEvent move && !move.defaultPrevented
                && (move.direction == NavigationMoveEvent.Direction.Next || move.direction == NavigationMoveEvent.Direction.Previous))
            {
                panel.focusController.FocusNext(move.direction == NavigationMoveEvent.Direction.Previous);
            }
        }

        public static void KeyUp(IPanel panel, KeyCode key, char character = '\0')
        {
            var state = For(panel);
            if (key == KeyCode.LeftShift || key == KeyCode.RightShift)
            {
                state.shift = false;
            }
            Send(Key(KeyUpEvent.GetPooled(), state, key, character), FocusTarget(panel), false);
        }

        static VisualElement FocusTarget(IPanel panel)
        {
            return panel.focusController.focusedElement as VisualElement ?? panel.visualTree;
        }

        // A press focuses the nearest element (target or ancestor) that can take focus, else blurs.
        static void FocusOnPress(IPanel panel, VisualElement target)
        {
            var element = target;
            while (element != null && !element.canGrabFocus)
            {
                element = element.hierarchy.parent;
            }
            panel.focusController.SwitchFocus(element);
        }

        // Enter/leave to each element that the pointer entered or left (the picked element and its ancestors).
        static void UpdateHover(IPanel panel, State state, Vector2 position)
        {
            var now = new List<VisualElement>();
            for (var element = TargetAt(panel, position); element != null; element = element.hierarchy.parent)
            {
                now.Add(element);
            }
            var before = state.hovered;
            state.hovered = now;
            foreach (var element in before)
            {
                if (now.Contains(element)) continue;
                element.hovered = false;
                if (element.panel == panel)
                {
                    Send(Pointer(PointerLeaveEvent.GetPooled(), state, position, -1), element, false);
                    Send(Mouse(MouseLeaveEvent.GetPooled(), state, position, 0), element, false);
                }
            }
            for (int i = now.Count - 1; i >= 0; i--)
            {
                if (!before.Contains(now[i]))
                {
                    now[i].hovered = true;
                    Send(Pointer(PointerEnterEvent.GetPooled(), state, position, -1), now[i], false);
                    Send(Mouse(MouseEnterEvent.GetPooled(), state, position, 0), now[i], false);
                }
            }
        }

        static void Send(EventBase e, VisualElement target, bool exclusive)
        {
            e.target = target;
            CallbackEventHandler.Dispatch(e, target, exclusive);
        }

        static T Pointer<T>(T e, State state, Vector2 position, int button) where T : PointerEventBase<T>, new()
        {
            e.pointerId = PointerId.mousePointerId;
            e.position = position;
            e.originalMousePosition = position;
            e.button = button;
            e.pressedButtons = state.pressedButtons;
            e.clickCount = state.clickCount;
            return e;
        }

        static T Mouse<T>(T e, State state, Vector2 position, int button) where T : MouseEventBase<T>, new()
        {
            e.mousePosition = position;
            e.originalMousePosition = position;
            e.button = button;
            e.pressedButtons = state.pressedButtons;
            e.clickCount = state.clickCount;
            return e;
        }

        static T Key<T>(T e, State state, KeyCode key, char character) where T : KeyboardEventBase<T>, new()
        {
            e.keyCode = key;
            e.character = character;
            e.shiftKey = state.shift;
            e.originalMousePosition = state.position;
            return e;
        }

        static NavigationMoveEvent Move(NavigationMoveEvent.Direction direction)
        {
            var e = NavigationMoveEvent.GetPooled();
            e.direction = direction;
            return e;
        }
    }
}
