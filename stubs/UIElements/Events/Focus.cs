// Stand-in for Unity: Focusable and the per-panel FocusController (focus events, Tab order).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        bool m_Focusable;

        public virtual FocusController focusController => (this as VisualElement)?.panel?.focusController;

        public virtual bool focusable
        {
            get => m_Focusable;
            set => m_Focusable = value;
        }

        public int tabIndex { get; set; }

        // Focusable, on a panel, enabled, visible and displayed up to the root.
        public virtual bool canGrabFocus
        {
            get
            {
                if (!focusable || !(this is VisualElement element) || element.panel == null || !element.enabledInHierarchy || !element.visible)
                {
                    return false;
                }
                for (var current = element; current != null; current = current.hierarchy.parent)
                {
                    if (current.resolvedStyle.display == DisplayStyle.None)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public virtual void Focus()
        {
            if (canGrabFocus)
            {
                focusController?.SwitchFocus(this);
            }
        }
    }

    public class FocusController
    {
        readonly IPanel m_Panel;
        Focusable m_Focused;
        int m_Version;

        internal FocusController(IPanel panel)
        {
            m_Panel = panel;
        }

        // An element that left the panel no longer holds focus.
        public Focusable focusedElement
        {
            get
            {
                if (m_Focused is VisualElement element && element.panel != m_Panel)
                {
                    m_Focused = null;
                }
                return m_Focused;
            }
        }

        // FocusOut to the old, FocusIn to the new, then the switch, then Blur and Focus. A handler
        // that moves focus again while FocusOut/FocusIn is sent wins; this switch then stops.
        internal void SwitchFocus(Focusable next)
        {
            var previous = focusedElement;
            if (previous == next)
            {
                return;
            }
            int version = ++m_Version;
            if (previous != null)
            {
                previous.SendEvent(FocusOutEvent.GetPooled());
                if (version != m_Version)
                {
                    return;
                }
            }
            if (next != null)
            {
                next.SendEvent(FocusInEvent.GetPooled());
                if (version != m_Version)
                {
                    return;
                }
            }
            m_Focused = next;
            previous?.SendEvent(BlurEvent.GetPooled());
            next?.SendEvent(FocusEvent.GetPooled());
        }

        // Tab order: tree order of elements that can take focus and have tabIndex >= 0, wrapping.
        internal void FocusNext(bool backwards)
        {
            var elements = new List<VisualElement>();
            Collect(m_Panel.visualTree, elements);
            if (elements.Count == 0)
            {
                return;
            }
            int index = elements.IndexOf(focusedElement as VisualElement);
            index = backwards ? (index <= 0 ? elements.Count - 1 : index - 1) : (index + 1) % elements.Count;
            elements[index].Focus();
        }

        static void Collect(VisualElement element, List<VisualElement> elements)
        {
            if (element == null || element.resolvedStyle.display == DisplayStyle.None)
            {
                return;
            }
            if (element.tabIndex >= 0 && element.canGrabFocus)
            {
                elements.Add(element);
            }
            for (int i = 0; i < element.hierarchy.childCount; i++)
            {
                Collect(element.hierarchy[i], elements);
            }
        }
    }
}
