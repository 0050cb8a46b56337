using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CALRERA.WindowFramework.VisualScripting;
using Unity.VisualScripting;

namespace CALRERA.WindowFramework.Example
{
    /// <summary>
    /// The example's unit command: defines a Visual Scripting unit of the project by type name,
    /// gives its inputs values (PORT=VALUE, "_" for a space in the port name or value; a window input takes
    /// a window's title or name), runs its Enter input and prints the output reached and every
    /// value output. An event unit starts listening on the scripting host instead; flows that
    /// events start later (and "On Selected" of a menu) are printed as "event:" lines.
    /// </summary>
    public static class UnitCommand
    {
        public static string Run(DemoScene scene, string typeName, string[] ports)
        {
            var type = typeof(WindowScriptingBridge).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == typeName && typeof(Unit).IsAssignableFrom(t))
                ?? throw new ArgumentException("no unit " + typeName);
            var unit = StandInGraphRunner.Define(type);
            var start = StandInGraphRunner.Log.Count;
            if (unit is IGraphEventListener)
            {
                StandInGraphRunner.StartListening(unit, scene.ScriptingHost);
                return "listening: " + typeName + "\n";
            }
            var inputs = new Dictionary<string, object>();
            foreach (var port in ports)
            {
                var pair = port.Split('=', 2);
                string key = pair[0].Replace('_', ' ');
                object value = pair.Length > 1 ? pair[1].Replace('_', ' ') : "";
                if (!unit.valueInputs.Contains(key)) throw new ArgumentException(typeName + " has no input " + key);
                if (unit.valueInputs[key].type == typeof(WindowFrame)) value = FindWindow((string)value);
                inputs[key] = value;
            }
            var fired = StandInGraphRunner.Run(unit, scene.ScriptingHost, unit.controlInputs.Contains("Enter") ? "Enter" : null, inputs);
            UnityEngine.StandInPlayerLoop.Frame();
            var text = new StringBuilder();
            text.Append("fired: ").Append(fired.output?.key ?? "none").Append('\n');
            foreach (var value in fired.values)
                text.Append(value.Key).Append(" = ").Append(Describe(value.Value)).Append('\n');
            return text.Append(Events(start, unit)).ToString();
        }

        /// <summary>Control outputs reached since the log index, except those of the unit run.</summary>
        public static string Events(int start, Unit except)
        {
            var text = new StringBuilder();
            var log = StandInGraphRunner.Log;
            for (int i = start; i < log.Count; i++)
            {
                if (log[i].output.unit == except) continue;
                text.Append("event: ").Append(log[i].output.unit.GetType().Name).Append(' ').Append(log[i].output.key);
                text.Append(string.Concat(log[i].values.Select(v => ", " + v.Key + " = " + Describe(v.Value)))).Append('\n');
            }
            return text.ToString();
        }

        private static WindowFrame FindWindow(string titleOrName)
            => WindowFrameController.Instance?.ActiveWindowFrames.FirstOrDefault(w => w.Title == titleOrName || w.name == titleOrName);

        private static string Describe(object value) => value switch
        {
            null => "null",
            WindowFrame window => "window '" + window.Title + "'",
            UnityEngine.UIElements.VisualElement element => element.GetType().Name + " #" + element.name,
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
        };
    }
}
