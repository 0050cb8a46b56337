// Stand-in for Unity: pointer and mouse capture (the mouse is pointer id 0, so both share one capture).
namespace UnityEngine.UIElements
{
    public static class PointerCaptureHelper
    {
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        {
            return handler is VisualElement element && element.panel != null
                && StandInInput.Capturing(element.panel, pointerId) == element;
        }

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (!(handler is VisualElement element) || element.panel == null)
            {
                return;
            }
            var previous = StandInInput.Capturing(element.panel, pointerId);
            if (previous == element)
            {
                return;
            }
            // The capture takes effect and both capture events are sent immediately. Unity instead
            // records a pending capture and sends PointerCaptureOutEvent and PointerCaptureEvent
            // when it next processes pointer capture.
            StandInInput.For(element.panel).captures[pointerId] = element;
            previous?.SendEvent(PointerCaptureOutEvent.GetPooled());
            element.SendEvent(PointerCaptureEvent.GetPooled());
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler.HasPointerCapture(pointerId))
            {
                var element = (VisualElement)handler;
                StandInInput.For(element.panel).captures.Remove(pointerId);
                element.SendEvent(PointerCaptureOutEvent.GetPooled());
            }
        }

        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId)
        {
            return StandInInput.Capturing(panel, pointerId);
        }
    }

    public static class MouseCaptureController
    {
        public static bool HasMouseCapture(this IEventHandler handler)
        {
            return handler.HasPointerCapture(PointerId.mousePointerId);
        }

        public static void CaptureMouse(this IEventHandler handler)
        {
            handler.CapturePointer(PointerId.mousePointerId);
        }

        public static void ReleaseMouse(this IEventHandler handler)
        {
            handler.ReleasePointer(PointerId.mousePointerId);
        }
    }
}
