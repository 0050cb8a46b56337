// Stand-in for Unity: UI Toolkit event base classes, callback delegate and propagation enums.
using System;
using System.Threading;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown
    {
        NoTrickleDown = 0,
        TrickleDown = 1
    }

    public enum PropagationPhase
    {
        None = 0,
        TrickleDown = 1,
        AtTarget = 2,
        BubbleUp = 3
    }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        static long s_LastTypeId;

        internal bool bubbles;
        internal bool tricklesDown;
        internal bool immediatePropagationStopped;
        internal bool defaultPrevented;

        internal static long RegisterEventType()
        {
            return Interlocked.Increment(ref s_LastTypeId);
        }

        public abstract long eventTypeId { get; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public Vector2 originalMousePosition { get; internal set; }

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            immediatePropagationStopped = true;
        }

        public void PreventDefault()
        {
            defaultPrevented = true;
        }

        /// <summary>
        /// This does nothing here because events are never pooled. In Unity, disposing an event
        /// returns it to its pool.
        /// </summary>
        public void Dispose()
        {
        }

        // Positions are panel coordinates; "local" is relative to the current target's world rect.
        internal Vector2 ToLocal(Vector2 position)
        {
            // Only the world rectangle's offset is subtracted, so scale or rotation on the element
            // or its ancestors is not undone. Unity maps the position through the element's world
            // transform.
            return currentTarget is VisualElement element ? position - element.worldBound.position : position;
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        static readonly long s_TypeId = RegisterEventType();

        public static long TypeId()
        {
            return s_TypeId;
        }

        public override long eventTypeId => s_TypeId;

        // No pooling: every event is a fresh object.
        public static T GetPooled()
        {
            return new T();
        }
    }
}
