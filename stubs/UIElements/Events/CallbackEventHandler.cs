// Stand-in for Unity: callback registration and the event dispatcher (trickle-down, target, bubble-up).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Entry
        {
            public long typeId;
            public Delegate callback;
            public TrickleDown phase;
            public bool once;
            public bool removed;
            public Action<EventBase> invoke;
        }

        List<Entry> m_Callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Add(callback, useTrickleDown, false);
        }

        public void RegisterCallbackOnce<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Add(callback, useTrickleDown, true);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            var entry = Find(EventBase<TEventType>.TypeId(), callback, useTrickleDown);
            if (entry != null)
            {
                entry.removed = true;
                m_Callbacks.Remove(entry);
            }
        }

        public void SendEvent(EventBase e)
        {
            e.target = this;
            // The event is dispatched at once even when this element is on no panel. Unity's
            // VisualElement passes the event to its panel, so an event sent to an element that is
            // not on a panel is dropped.
            Dispatch(e, this, false);
        }

        void Add<TEventType>(EventCallback<TEventType> callback, TrickleDown phase, bool once)
            where TEventType : EventBase<TEventType>, new()
        {
            long typeId = EventBase<TEventType>.TypeId();
            // A delegate equal to one already registered for the same phase is ignored.
            if (Find(typeId, callback, phase) != null)
            {
                return;
            }
            m_Callbacks ??= new List<Entry>();
            m_Callbacks.Add(new Entry
            {
                typeId = typeId,
                callback = callback,
                phase = phase,
                once = once,
                invoke = e => callback((TEventType)e)
            });
        }

        Entry Find(long typeId, Delegate callback, TrickleDown phase)
        {
            if (m_Callbacks == null)
            {
                return null;
            }
            foreach (var entry in m_Callbacks)
            {
                if (entry.typeId == typeId && entry.phase == phase && entry.callback.Equals(callback))
                {
                    return entry;
                }
            }
            return null;
        }

        // Runs this handler's callbacks of one registration phase for the event.
        void Invoke(EventBase e, PropagationPhase phase, TrickleDown registered)
        {
            if (m_Callbacks == null || e.immediatePropagationStopped)
            {
                return;
            }
            e.currentTarget = this;
            e.propagationPhase = phase;
            foreach (var entry in m_Callbacks.ToArray())
            {
                if (entry.removed || entry.phase != registered || entry.typeId != e.eventTypeId)
                {
                    continue;
                }
                if (entry.once)
                {
                    entry.removed = true;
                    m_Callbacks.Remove(entry);
                }
                entry.invoke(e);
                if (e.immediatePropagationStopped)
                {
                    return;
                }
            }
        }

        // The path is fixed before any callback runs. With exclusive (pointer capture) only the
        // target's own callbacks run.
        internal static void Dispatch(EventBase e, CallbackEventHandler target, bool exclusive)
        {
            var path = new List<CallbackEventHandler>();
            if (!exclusive && target is VisualElement element)
            {
                for (var ancestor = element.hierarchy.parent; ancestor != null; ancestor = ancestor.hierarchy.parent)
                {
                    path.Add(ancestor);
                }
            }
            bool trickles = e.tricklesDown && !exclusive;
            if (trickles)
            {
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                {
                    path[i].Invoke(e, PropagationPhase.TrickleDown, TrickleDown.TrickleDown);
                }
                if (!e.isPropagationStopped)
                {
                    target.Invoke(e, PropagationPhase.AtTarget, TrickleDown.TrickleDown);
                }
            }
            else
            {
                // An event that does not trickle still reaches the target's trickle-down callbacks.
                target.Invoke(e, PropagationPhase.AtTarget, TrickleDown.TrickleDown);
            }
            if (!trickles || !e.isPropagationStopped)
            {
                target.Invoke(e, PropagationPhase.AtTarget, TrickleDown.NoTrickleDown);
            }
            if (e.bubbles)
            {
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++)
                {
                    path[i].Invoke(e, PropagationPhase.BubbleUp, TrickleDown.NoTrickleDown);
                }
            }
            // Only registered callbacks run here. In Unity an element's own event handling (its
            // default actions) also runs as part of dispatch, so behavior that Unity elements add
            // that way does not happen in this stub.
            e.currentTarget = null;
            e.propagationPhase = PropagationPhase.None;
        }
    }
}
