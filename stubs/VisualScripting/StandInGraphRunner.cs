// Stand-in for Unity: the host's graph runner (what a script machine and the editor would do).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Unity.VisualScripting
{
    public static class StandInGraphRunner
    {
        // A control output reached by a flow, with the values its unit's outputs had in that flow.
        public sealed class Fired
        {
            internal Fired(ControlOutput output, Dictionary<string, object> values)
            {
                this.output = output;
                this.values = values;
            }

            public ControlOutput output { get; }
            public IReadOnlyDictionary<string, object> values { get; }
        }

        private static readonly Dictionary<GameObject, StandInGraphRoot> roots =
            new Dictionary<GameObject, StandInGraphRoot>(ReferenceEqualityComparer.Instance);

        // Every control output any flow reached, in order (including flows started by events).
        public static readonly List<Fired> Log = new List<Fired>();

        public static Unit Define(Type unitType)
        {
            var unit = (Unit)Activator.CreateInstance(unitType);
            unit.Define();
            return unit;
        }

        public static GraphReference Reference(GameObject gameObject)
        {
            if (!roots.TryGetValue(gameObject, out var root))
            {
                roots[gameObject] = root = new StandInGraphRoot(gameObject);
            }
            return GraphReference.New(root, true);
        }

        public static void Connect(ControlOutput output, ControlInput input)
        {
            output.connection = input;
        }

        public static void Connect(ValueOutput output, ValueInput input)
        {
            input.connection = output;
        }

        // Sets the inputs (by port key; strings are parsed to the port type), enters the control
        // input (none: only read the outputs) and returns the unit's last control output reached
        // (null if none) with the values of all its value outputs after the run.
        public static Fired Run(Unit unit, GameObject gameObject, string controlInput, IDictionary<string, object> inputs = null)
        {
            var flow = Flow.New(Reference(gameObject));
            if (inputs != null)
            {
                foreach (var pair in inputs)
                {
                    var port = unit.valueInputs[pair.Key];
                    flow.SetValue(port, ConvertTo(pair.Value, port.type));
                }
            }
            var start = Log.Count;
            if (controlInput != null)
            {
                flow.Enter(unit.controlInputs[controlInput]);
            }
            ControlOutput last = null;
            for (var i = start; i < Log.Count; i++)
            {
                if (Log[i].output.unit == unit)
                {
                    last = Log[i].output;
                }
            }
            var result = new Fired(last, ReadOutputs(flow, unit));
            flow.Dispose();
            return result;
        }

        public static void StartListening(Unit unit, GameObject gameObject)
        {
            ((IGraphEventListener)unit).StartListening(Stack(gameObject));
        }

        public static void StopListening(Unit unit, GameObject gameObject)
        {
            ((IGraphEventListener)unit).StopListening(Stack(gameObject));
        }

        // Forgets listeners, roots and the log (for a fresh scene).
        public static void Reset()
        {
            EventBus.Clear();
            roots.Clear();
            Log.Clear();
        }

        internal static void Record(Flow flow, ControlOutput output)
        {
            Log.Add(new Fired(output, ReadOutputs(flow, output.unit)));
        }

        private static GraphStack Stack(GameObject gameObject)
        {
            var reference = Reference(gameObject);
            return new GraphStack(reference.root, reference.gameObject);
        }

        private static Dictionary<string, object> ReadOutputs(Flow flow, Unit unit)
        {
            var values = new Dictionary<string, object>();
            foreach (var output in unit.valueOutputs)
            {
                if (flow.TryGetValue(output, out var value))
                {
                    values[output.key] = value;
                }
            }
            return values;
        }

        // The host's text form: enums by name, Vector2 as "x,y", string lists as "a,b,c".
        private static object ConvertTo(object value, Type type)
        {
            if (!(value is string text) || type == typeof(string) || type == typeof(object))
            {
                return value;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Vector2))
            {
                var parts = text.Split(',');
                return new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
            }
            if (type.IsAssignableFrom(typeof(List<string>)))
            {
                return new List<string>(text.Split(','));
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
