// Stand-in for Unity: Visual Scripting event units, the event bus and custom events.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.VisualScripting
{
    public interface IGraphEventListener
    {
        void StartListening(GraphStack stack);
        void StopListening(GraphStack stack);
    }

    /// <summary>
    /// This stub's hook holds only a name and a target; Unity's EventHook also carries an optional
    /// tag that takes part in equality.
    /// </summary>
    public readonly struct EventHook : IEquatable<EventHook>
    {
        public readonly string name;
        public readonly object target;

        public EventHook(string name, object target = null)
        {
            this.name = name;
            this.target = target;
        }

        public bool Equals(EventHook other)
        {
            return name == other.name && Equals(target, other.target);
        }

        public override bool Equals(object obj)
        {
            return obj is EventHook other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(name, target);
        }
    }

    public static class EventHooks
    {
        public const string Custom = "Custom";
    }

    public static class EventBus
    {
        private static readonly Dictionary<EventHook, List<Delegate>> handlers = new Dictionary<EventHook, List<Delegate>>();

        public static void Register<TArgs>(EventHook hook, Action<TArgs> handler)
        {
            if (!handlers.TryGetValue(hook, out var list))
            {
                handlers[hook] = list = new List<Delegate>();
            }
            if (!list.Contains(handler))
            {
                list.Add(handler);
            }
        }

        public static void Unregister(EventHook hook, Delegate handler)
        {
            if (handlers.TryGetValue(hook, out var list))
            {
                list.Remove(handler);
            }
        }

        // Calls every handler registered for the hook with this argument type.
        public static void Trigger<TArgs>(EventHook hook, TArgs args)
        {
            if (!handlers.TryGetValue(hook, out var list))
            {
                return;
            }
            foreach (var handler in list.ToArray())
            {
                if (handler is Action<TArgs> action)
                {
                    action(args);
                }
            }
        }

        internal static void Clear()
        {
            handlers.Clear();
        }
    }

    public readonly struct CustomEventArgs
    {
        public readonly string name;
        public readonly object[] arguments;

        public CustomEventArgs(string name, object[] arguments)
        {
            this.name = name;
            this.arguments = arguments;
        }
    }

    // Only the static trigger the code calls; listeners register on the "Custom" hook of the target.
    public static class CustomEvent
    {
        public static void Trigger(GameObject target, string name, params object[] args)
        {
            EventBus.Trigger(new EventHook(EventHooks.Custom, target), new CustomEventArgs(name, args));
        }
    }

    public abstract class EventUnit<TArgs> : Unit, IGraphEventListener
    {
        private readonly Dictionary<IGraphRoot, (EventHook hook, Action<TArgs> handler)> listening =
            new Dictionary<IGraphRoot, (EventHook hook, Action<TArgs> handler)>();

        [DoNotSerialize]
        public ControlOutput trigger { get; private set; }

        protected abstract bool register { get; }

        protected override void Definition()
        {
            trigger = ControlOutput("trigger");
        }

        public virtual EventHook GetHook(GraphReference reference)
        {
            throw new NotSupportedException($"{GetType().Name} registers on the event bus but gives no hook.");
        }

        // Registers one handler per graph root; each trigger runs a new flow out of "trigger".
        public virtual void StartListening(GraphStack stack)
        {
            if (!register || listening.ContainsKey(stack.root))
            {
                return;
            }
            var reference = stack.ToReference();
            var hook = GetHook(reference);
            Action<TArgs> handler = args => Trigger(reference, args);
            EventBus.Register(hook, handler);
            listening[stack.root] = (hook, handler);
        }

        public virtual void StopListening(GraphStack stack)
        {
            if (listening.Remove(stack.root, out var entry))
            {
                EventBus.Unregister(entry.hook, entry.handler);
            }
        }

        protected virtual void AssignArguments(Flow flow, TArgs args)
        {
        }

        /// <summary>
        /// Runs a flow for every trigger; Unity's EventUnit first calls ShouldTrigger and disposes
        /// the flow without running it when that returns false, a step this stub lacks.
        /// </summary>
        private void Trigger(GraphReference reference, TArgs args)
        {
            var flow = Flow.New(reference);
            AssignArguments(flow, args);
            flow.Run(trigger);
        }
    }
}
