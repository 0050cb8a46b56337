using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Example
{
    /// <summary>
    /// Turns the example's commands into what a user's pointer and keyboard would do to the
    /// scene's panel, and prints what the screen shows.
    /// </summary>
    public sealed class CommandRunner
    {
        private readonly DemoScene _scene;
        private readonly TextWriter _output;
        private Vector2 _pointer;

        public CommandRunner(DemoScene scene, TextWriter output)
        {
            _scene = scene;
            _output = output;
            // What a graph's Custom Event units on the scripting host would receive.
            EventBus.Register<CustomEventArgs>(new EventHook(EventHooks.Custom, scene.ScriptingHost),
                e => _output.WriteLine("custom event: " + e.name + "(" + string.Join(", ", e.arguments.Select(a => a ?? "null")) + ")"));
        }

        private IPanel Panel => _scene.Panel;

        /// <summary>Runs one command line. Returns false for quit.</summary>
        public bool Execute(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#", StringComparison.Ordinal)) return true;
            var logged = StandInGraphRunner.Log.Count;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "quit": return false;
                    case "click": Click(Find(words[1]), Button(words, 2)); break;
                    case "dblclick": Click(Find(words[1]), 0); Click(Find(words[1]), 0); break;
                    case "drag": Drag(Find(words[1]), Number(words[2]), Number(words[3])); break;
                    case "press": Press(Center(Find(words[1])), Button(words, 2)); break;
                    case "move": Move(new Vector2(Number(words[1]), Number(words[2]))); break;
                    case "release": Release(_pressedButton); break;
                    case "hover": Hover(Find(words[1])); break;
                    case "key": Key((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true)); break;
                    case "type": Type(words[1], string.Join(" ", words.Skip(2))); break;
                    case "wait": Wait(Number(words[1])); break;
                    case "tree": _output.Write(Tree(words.Length > 1 ? Find(words[1]) : _scene.Root)); break;
                    case "send": Send(words[1], words[2], words.Length > 3 ? string.Join(" ", words.Skip(3)) : null); break;
                    case "unit": _output.Write(UnitCommand.Run(_scene, words[1], words.Skip(2).ToArray())); break;
                    default: _output.WriteLine("unknown command: " + words[0]); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is FormatException || e is InvalidOperationException || e is MissingMethodException)
            {
                _output.WriteLine("error: " + e.Message);
            }
            if (!words[0].Equals("unit", StringComparison.OrdinalIgnoreCase)) _output.Write(UnitCommand.Events(logged, null));
            return true;
        }

        private static int Button(string[] words, int index)
            => words.Length > index && words[index].Equals("right", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// The first displayed element by name, or by class with a leading dot; "#name" is a
        /// name too; "NAME@N" is the Nth displayed one (from 1).
        /// </summary>
        public VisualElement Find(string selector)
        {
            int at = selector.LastIndexOf('@'), index = at > 0 ? int.Parse(selector.Substring(at + 1), CultureInfo.InvariantCulture) - 1 : 0;
            var name = at > 0 ? selector.Substring(0, at) : selector;
            var element = name.StartsWith(".", StringComparison.Ordinal)
                ? _scene.Root.panel.visualTree.Query(className: name.Substring(1)).Where(Shown).AtIndex(index)
                : _scene.Root.panel.visualTree.Query(name.TrimStart('#')).Where(Shown).AtIndex(index);
            return element ?? throw new ArgumentException("no element " + selector);
        }

        private static bool Shown(VisualElement element)
        {
            for (var e = element; e != null; e = e.hierarchy.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        private static Vector2 Center(VisualElement element) => element.worldBound.center;

        private int _pressedButton;

        public void Click(VisualElement element, int button)
        {
            var at = Center(element);
            Press(at, button);
            Release(button);
        }

        public void Press(Vector2 at, int button)
        {
            Move(at);
            _pressedButton = button;
            StandInInput.PointerDown(Panel, at, button);
            StandInPlayerLoop.Frame();
        }

        public void Move(Vector2 to)
        {
            _pointer = to;
            StandInInput.PointerMove(Panel, to);
            StandInPlayerLoop.Frame();
        }

        public void Release(int button)
        {
            StandInInput.PointerUp(Panel, _pointer, button);
            StandInPlayerLoop.Frame();
        }

        /// <summary>Press at the centre, move by the offset in ten steps, release.</summary>
        public void Drag(VisualElement element, float dx, float dy)
        {
            var start = Center(element);
            Press(start, 0);
            for (int step = 1; step <= 10; step++) Move(new Vector2(start.x + dx * step / 10f, start.y + dy * step / 10f));
            Release(0);
        }

        /// <summary>Moves onto the element, then once more inside it, as a resting pointer does.</summary>
        public void Hover(VisualElement element)
        {
            var at = Center(element);
            Move(at);
            Move(at + new Vector2(1, 0));
        }

        public void Key(KeyCode key)
        {
            StandInInput.KeyDown(Panel, key);
            StandInInput.KeyUp(Panel, key);
            StandInPlayerLoop.Frame();
        }

        public void Type(string name, string text)
        {
            // The query includes the element itself, so a text field found by name is its own match.
            var field = Find(name).Q<TextField>() ?? throw new ArgumentException(name + " is not a text field");
            field.Focus();
            field.value = text;
            StandInPlayerLoop.Frame();
        }

        /// <summary>
        /// Runs frames for that long, and for at least as many frames as a 60 fps player would,
        /// so a slow machine still lets the framework's short scheduled steps run.
        /// </summary>
        public void Wait(float seconds)
        {
            int frames = Time.frameCount + (int)(seconds * 60);
            StandInPlayerLoop.RunFor(seconds);
            while (Time.frameCount < frames) StandInPlayerLoop.Frame();
        }

        public void Send(string objectName, string method, string argument)
        {
            if (!_scene.Objects.TryGetValue(objectName, out var target)) throw new ArgumentException("no object " + objectName);
            // SendMessage (as in Unity) reaches no method with more parameters than the value it
            // passes, so the named public method is called directly, defaults filling the rest.
            var args = argument == null ? Array.Empty<object>() : new object[] { argument };
            var call = target.GetComponents<MonoBehaviour>()
                .SelectMany(c => c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Select(m => (c, m)))
                .FirstOrDefault(x => x.m.Name == method && x.m.GetParameters().Count(p => !p.IsOptional) <= args.Length && x.m.GetParameters().Length >= args.Length);
            if (call.m == null) throw new MissingMethodException(objectName + " has no public " + method + " taking " + args.Length + " argument(s)");
            var values = call.m.GetParameters().Select((p, i) => i >= args.Length ? p.DefaultValue
                : p.ParameterType.IsInstanceOfType(args[i]) ? args[i] : Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            try { call.m.Invoke(call.c, values); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
            StandInPlayerLoop.Frame();
        }

        /// <summary>
        /// One line an element: type, name, classes, rect, display/visible/opacity, background and
        /// text with its colour;
        /// children indented below their parent.
        /// </summary>
        public static string Tree(VisualElement element)
        {
            var text = new StringBuilder();
            Write(element, 0, text);
            return text.ToString();
        }

        private static void Write(VisualElement element, int depth, StringBuilder text)
        {
            var rect = element.worldBound;
            text.Append(' ', depth * 2).Append(element.GetType().Name);
            if (!string.IsNullOrEmpty(element.name)) text.Append(" #").Append(element.name);
            foreach (var c in element.GetClasses()) text.Append(" .").Append(c);
            text.Append(FormattableString.Invariant($" [{rect.x:0},{rect.y:0} {rect.width:0}x{rect.height:0}]"));
            if (element.resolvedStyle.display == DisplayStyle.None) text.Append(" display:none");
            if (!element.visible) text.Append(" hidden");
            if (element.resolvedStyle.opacity < 1f) text.Append(FormattableString.Invariant($" opacity:{element.resolvedStyle.opacity:0.##}"));
            if (element.resolvedStyle.backgroundColor.a > 0) text.Append(" bg:#").Append(ColorUtility.ToHtmlStringRGBA(element.resolvedStyle.backgroundColor));
            if (element is TextElement t && !string.IsNullOrEmpty(t.text)) text.Append(" \"").Append(t.text).Append("\" color:#").Append(ColorUtility.ToHtmlStringRGBA(t.resolvedStyle.color));
            text.Append('\n');
            if (element.resolvedStyle.display == DisplayStyle.None) return;
            foreach (var child in element.hierarchy.Children()) Write(child, depth + 1, text);
        }
    }
}
