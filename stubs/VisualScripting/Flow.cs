// Stand-in for Unity: Visual Scripting flows and graph references.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Unity.VisualScripting
{
    public interface IGraphRoot
    {
    }

    // The root the stand-in gives a GameObject's graph (Unity's would be a script machine).
    internal sealed class StandInGraphRoot : IGraphRoot
    {
        internal readonly GameObject gameObject;

        internal StandInGraphRoot(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }
    }

    public abstract class GraphPointer
    {
        public IGraphRoot root { get; protected set; }
        public GameObject gameObject { get; protected set; }
    }

    public sealed class GraphReference : GraphPointer
    {
        private GraphReference()
        {
        }

        /// <summary>
        /// Only a null root counts as invalid here; Unity's New also rejects roots that are not
        /// valid graph roots when ensureValid is set.
        /// </summary>
        public static GraphReference New(IGraphRoot root, bool ensureValid)
        {
            if (ensureValid && root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }
            return new GraphReference { root = root, gameObject = (root as StandInGraphRoot)?.gameObject };
        }
    }

    public sealed class GraphStack : GraphPointer
    {
        internal GraphStack(IGraphRoot root, GameObject gameObject)
        {
            this.root = root;
            this.gameObject = gameObject;
        }

        public GraphReference ToReference()
        {
            return GraphReference.New(root, true);
        }
    }

    // One run through a graph: holds the values assigned to ports while it lasts.
    public sealed class Flow : IDisposable
    {
        private readonly Dictionary<IUnitPort, object> locals = new Dictionary<IUnitPort, object>();

        private Flow(GraphStack stack)
        {
            this.stack = stack;
        }

        // Released when the flow is disposed, as a pooled flow's stack is.
        public GraphStack stack { get; private set; }

        public static Flow New(GraphReference reference)
        {
            return new Flow(new GraphStack(reference.root, reference.gameObject));
        }

        /// <summary>
        /// Converts with Convert.ChangeType, so only IConvertible values convert; Unity's flow goes
        /// through its own conversion utility, which handles more types.
        /// </summary>
        public T GetValue<T>(ValueInput input)
        {
            var value = GetValue(input);
            if (value is T typed)
            {
                return typed;
            }
            if (value == null)
            {
                return default;
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        // A value set on the flow, else the connected output, else the port's default.
        internal object GetValue(ValueInput input)
        {
            if (locals.TryGetValue(input, out var value))
            {
                return value;
            }
            if (input.connection != null)
            {
                return GetValue(input.connection);
            }
            if (input.hasDefaultValue)
            {
                return input.defaultValue;
            }
            throw new InvalidOperationException($"Missing input value for '{input.key}' on {input.unit.GetType().Name}.");
        }

        internal object GetValue(ValueOutput output)
        {
            if (TryGetValue(output, out var value))
            {
                return value;
            }
            throw new InvalidOperationException($"Output '{output.key}' on {output.unit.GetType().Name} has no value in this flow.");
        }

        internal bool TryGetValue(ValueOutput output, out object value)
        {
            if (locals.TryGetValue(output, out value))
            {
                return true;
            }
            if (output.getValue != null)
            {
                value = output.getValue(this);
                return true;
            }
            return false;
        }

        public void SetValue(ValueOutput output, object value)
        {
            locals[output] = value;
        }

        internal void SetValue(ValueInput input, object value)
        {
            locals[input] = value;
        }

        // Follows the output to its connected input, runs it, and so on until nothing is connected.
        public void Invoke(ControlOutput output)
        {
            // Unlike Unity's flow, this stub adds each output it reaches to the runner's log
            // before following the output's connection.
            while (output != null)
            {
                StandInGraphRunner.Record(this, output);
                if (output.connection == null)
                {
                    return;
                }
                output = output.connection.action(this);
            }
        }

        internal void Enter(ControlInput input)
        {
            Invoke(input.action(this));
        }

        public void Run(ControlOutput output)
        {
            Invoke(output);
            Dispose();
        }

        public void Dispose()
        {
            locals.Clear();
            stack = null;
        }
    }
}
