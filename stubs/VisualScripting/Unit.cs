// Stand-in for Unity: Visual Scripting units and their ports.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Unity.VisualScripting
{
    public interface IUnitPort
    {
        Unit unit { get; }
        string key { get; }
    }

    // Ports of one kind on a unit, looked up by key.
    public sealed class UnitPortCollection<TPort> : KeyedCollection<string, TPort> where TPort : IUnitPort
    {
        protected override string GetKeyForItem(TPort item)
        {
            return item.key;
        }
    }

    public abstract class Unit
    {
        public UnitPortCollection<ControlInput> controlInputs { get; } = new UnitPortCollection<ControlInput>();
        public UnitPortCollection<ControlOutput> controlOutputs { get; } = new UnitPortCollection<ControlOutput>();
        public UnitPortCollection<ValueInput> valueInputs { get; } = new UnitPortCollection<ValueInput>();
        public UnitPortCollection<ValueOutput> valueOutputs { get; } = new UnitPortCollection<ValueOutput>();
        public bool isDefined { get; private set; }

        // Rebuilds the ports from Definition; a port key may appear once per kind.
        public void Define()
        {
            // The old ports and the connections stored on them are dropped here; Unity's Define
            // saves a unit's connections and restores them after Definition, and keeps an
            // exception from Definition on the unit instead of letting it escape.
            controlInputs.Clear();
            controlOutputs.Clear();
            valueInputs.Clear();
            valueOutputs.Clear();
            Definition();
            isDefined = true;
        }

        protected abstract void Definition();

        protected ControlInput ControlInput(string key, Func<Flow, ControlOutput> action)
        {
            var port = new ControlInput(this, key, action);
            controlInputs.Add(port);
            return port;
        }

        protected ControlOutput ControlOutput(string key)
        {
            var port = new ControlOutput(this, key);
            controlOutputs.Add(port);
            return port;
        }

        protected ValueInput ValueInput<T>(string key, T @default)
        {
            var port = new ValueInput(this, key, typeof(T));
            port.hasDefaultValue = true;
            port.defaultValue = @default;
            valueInputs.Add(port);
            return port;
        }

        protected ValueOutput ValueOutput<T>(string key)
        {
            var port = new ValueOutput(this, key, typeof(T), null);
            valueOutputs.Add(port);
            return port;
        }

        protected ValueOutput ValueOutput<T>(string key, Func<Flow, T> getValue)
        {
            var port = new ValueOutput(this, key, typeof(T), flow => getValue(flow));
            valueOutputs.Add(port);
            return port;
        }

        // Declares that entering source can lead to destination.
        protected void Succession(ControlInput source, ControlOutput destination)
        {
            // Only stored here; Unity's Succession records a relation between the two ports for
            // graph analysis.
            source.successors.Add(destination);
        }
    }

    public sealed class ControlInput : IUnitPort
    {
        internal readonly Func<Flow, ControlOutput> action;
        internal readonly List<ControlOutput> successors = new List<ControlOutput>();

        internal ControlInput(Unit unit, string key, Func<Flow, ControlOutput> action)
        {
            this.unit = unit;
            this.key = key;
            this.action = action;
        }

        public Unit unit { get; }
        public string key { get; }
    }

    public sealed class ControlOutput : IUnitPort
    {
        internal ControlInput connection;

        internal ControlOutput(Unit unit, string key)
        {
            this.unit = unit;
            this.key = key;
        }

        public Unit unit { get; }
        public string key { get; }
    }

    public sealed class ValueInput : IUnitPort
    {
        internal bool hasDefaultValue;
        internal object defaultValue;
        internal ValueOutput connection;

        internal ValueInput(Unit unit, string key, Type type)
        {
            this.unit = unit;
            this.key = key;
            this.type = type;
        }

        public Unit unit { get; }
        public string key { get; }
        public Type type { get; }
    }

    public sealed class ValueOutput : IUnitPort
    {
        internal readonly Func<Flow, object> getValue;

        internal ValueOutput(Unit unit, string key, Type type, Func<Flow, object> getValue)
        {
            this.unit = unit;
            this.key = key;
            this.type = type;
            this.getValue = getValue;
        }

        public Unit unit { get; }
        public string key { get; }
        public Type type { get; }
    }
}
