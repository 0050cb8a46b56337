/*
 * Sorts pointer down, move and up events on this element into the start, progress and end of a
 * left-button click, and writes a log message at each stage. The constructor routes all three
 * event types into one generic handler. The handler tells the events apart by event type id and
 * calls one of three logging methods.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace CALRERA.WindowFramework.Experimental
{
    public class ClickDetector : VisualElement
    {
        public ClickDetector()
        {
            // Registered in the trickle-down phase, so the handler sees pointer events aimed at
            // child elements before those children do.
            RegisterCallback<PointerDownEvent>(ProcessEvent<PointerDownEvent>, TrickleDown.TrickleDown);
            RegisterCallback<PointerMoveEvent>(ProcessEvent<PointerMoveEvent>, TrickleDown.TrickleDown);
            RegisterCallback<PointerUpEvent>(ProcessEvent<PointerUpEvent>, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// A left press starts tracking and returns. Every move ends in the move branch: button 0
        /// with bit 1 of pressedButtons set restarts tracking, button 0 with that bit clear
        /// completes the click, and any other move only updates status.
        /// </summary>
        void ProcessEvent<TEvent>(PointerEventBase<TEvent> evt) where TEvent : PointerEventBase<TEvent>, new()
        {
            if (evt.eventTypeId == EventBase<PointerDownEvent>.TypeId() && evt.button == 0)
            {
                // Start tracking click
                StartClickTracking(evt);
                return;
            }

            if (evt.eventTypeId == EventBase<PointerMoveEvent>.TypeId())
            {
                // Resume tracking if button 0 pressed during move (drag)
                if (evt.button == 0 && (evt.pressedButtons & 1) == 1)
                {
                    StartClickTracking(evt);
                    return;
                }

                // Button 0 released during move?
                if (evt.button == 0 && (evt.pressedButtons & 1) == 0)
                {
                    SendClickEvent(evt);
                    return;
                }

                // Normal move - update tracking status
                UpdateClickStatus(evt);
                return;
            }

            if (evt.eventTypeId == EventBase<PointerUpEvent>.TypeId() && evt.button == 0)
            {
                // Complete click
                SendClickEvent(evt);
            }
        }

        void StartClickTracking(IPointerEvent evt)
        {
            Debug.Log("Starting click sequence");
        }

        void UpdateClickStatus(IPointerEvent evt)
        {
            Debug.Log("Tracking");
        }

        void SendClickEvent(IPointerEvent evt)
        {
            Debug.Log("Completed click");
        }

    }
}
