// Stand-in for Unity: manipulators (target hookup, activation filters) and Clickable.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        VisualElement m_Target;

        protected abstract void RegisterCallbacksOnTarget();

        protected abstract void UnregisterCallbacksFromTarget();

        public VisualElement target
        {
            get => m_Target;
            set
            {
                if (m_Target != null)
                {
                    UnregisterCallbacksFromTarget();
                }
                m_Target = value;
                if (m_Target != null)
                {
                    RegisterCallbacksOnTarget();
                }
            }
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null)
            {
                manipulator.target = ele;
            }
        }
    }

    public struct ManipulatorActivationFilter
    {
        public MouseButton button;
        public int clickCount;

        // clickCount 0 accepts any count; otherwise the event needs at least that many clicks.
        internal bool Matches(int eventButton, int eventClickCount)
        {
            // Modifier keys are not compared here, while Unity's filter also requires the event's
            // modifiers to match its own.
            return (int)button == eventButton && (clickCount == 0 || eventClickCount >= clickCount);
        }
    }

    public abstract class MouseManipulator : Manipulator
    {
        ManipulatorActivationFilter m_CurrentActivator;

        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        internal bool Matches(int button, int clickCount)
        {
            foreach (var activator in activators)
            {
                if (activator.Matches(button, clickCount))
                {
                    m_CurrentActivator = activator;
                    return true;
                }
            }
            return false;
        }

        protected bool CanStartManipulation(IMouseEvent e)
        {
            return e != null && Matches(e.button, e.clickCount);
        }

        protected bool CanStopManipulation(IMouseEvent e)
        {
            return e != null && e.button == (int)m_CurrentActivator.button && target.HasMouseCapture();
        }

        internal bool IsCurrentButton(int button)
        {
            return button == (int)m_CurrentActivator.button;
        }
    }

    public abstract class PointerManipulator : MouseManipulator
    {
    }

    // Press on the target captures the pointer; release over the target invokes clicked.
    public class Clickable : PointerManipulator
    {
        bool m_Active;

        public event Action clicked;

        public Clickable(Action handler)
        {
            clicked = handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            if (m_Active)
            {
                m_Active = false;
                target.ReleasePointer(PointerId.mousePointerId);
            }
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (!Matches(evt.button, evt.clickCount))
            {
                return;
            }
            // The target gets no active pseudo-state while pressed, unlike Unity's Clickable,
            // which sets it on press and clears it on release.
            m_Active = true;
            target.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!m_Active || !IsCurrentButton(evt.button))
            {
                return;
            }
            m_Active = false;
            target.ReleasePointer(evt.pointerId);
            // This tests the world rectangle against the panel position, so an overridden
            // ContainsPoint or a transform is not taken into account. Unity's Clickable checks
            // ContainsPoint with the local position.
            if (target.panel != null && target.enabledInHierarchy && target.worldBound.Contains(evt.position))
            {
                clicked?.Invoke();
            }
            evt.StopPropagation();
        }
    }
}
