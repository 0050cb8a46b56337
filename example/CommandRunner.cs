using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        }

        private IPanel Panel => _scene.Panel;

        /// <summary>Runs one command line. Returns false for quit.</summary>
        public bool Execute(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#", StringComparison.Ordinal)) return true;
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
            return true;
        }

        private static int Button(string[] words, int index)
            => words.Length > index && words[index].Equals("right", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// The first displayed element by name, or by class with a leading dot; "#name" is a
        /// name too.
        /// </summary>
        public VisualElement Find(string selector)
        {
            var element = selector.StartsWith(".", StringComparison.Ordinal)
                ? _scene.Root.panel.visualTree.Query(className: selector.Substring(1)).Where(Shown).First()
                : _scene.Root.panel.visualTree.Query(selector.TrimStart('#')).Where(Shown).First();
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
            var field = Find(name) as TextField ?? Find(name).Q<TextField>() ?? throw new ArgumentException(name + " is not a text field");
            field.Focus();
            field.value = text;
            StandInPlayerLoop.Frame();
        }

        public void Wait(float seconds) => StandInPlayerLoop.RunFor(seconds);

        public void Send(string objectName, string method, string argument)
        {
            if (!_scene.Objects.TryGetValue(objectName, out var target)) throw new ArgumentException("no object " + objectName);
            if (argument == null) target.SendMessage(method);
            else target.SendMessage(method, argument);
            StandInPlayerLoop.Frame();
        }

        /// <summary>
        /// One line an element: type, name, classes, rect, display/visible/opacity and text;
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
            if (element is TextElement t && !string.IsNullOrEmpty(t.text)) text.Append(" \"").Append(t.text).Append('"');
            text.Append('\n');
            if (element.resolvedStyle.display == DisplayStyle.None) return;
            foreach (var child in element.hierarchy.Children()) Write(child, depth + 1, text);
        }
    }
}
