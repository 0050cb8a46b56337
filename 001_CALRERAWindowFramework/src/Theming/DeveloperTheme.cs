/*
 * Describes and validates a theme extension: a dotted namespace, typed settings that each map to a
 * custom CSS variable, and rules that pair a selector and a style property with a value. Validate
 * checks counts, text limits and value ranges. It also checks that every rule agrees with its
 * referenced setting and with the framework token catalog, throwing ArgumentException at the first
 * problem. The selector class parses a small CSS subset and computes its specificity for that
 * check. It also compiles a selector into per-compound terms, matched right to left against a UI
 * Toolkit element tree bounded by a scope element.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>
    /// Construction and deserialization perform no checks; Validate is the only place the limits
    /// below are enforced.
    /// </summary>
    [Serializable]
    public sealed class DeveloperThemeDefinition
    {
        [SerializeField] private string _namespace;
        [SerializeField] private List<Setting> _settings = new();
        [SerializeField] private List<Rule> _rules = new();

        public string Namespace => _namespace;
        public IReadOnlyList<Setting> Settings => _settings.AsReadOnly();
        public IReadOnlyList<Rule> Rules => _rules.AsReadOnly();

        /// <summary>
        /// Throws ArgumentException at the first violation and otherwise returns normally without
        /// changing either list. Settings are checked first so the key dictionary is complete
        /// before any rule looks up its key.
        /// </summary>
        public void Validate()
        {
            // The namespace must be lowercase, start with a letter and have at least one
            // dot-separated segment after the first, e.g. "studio.tools" passes while "tools" or
            // "Studio.tools" fail; 100 characters at most.
            if (_namespace == null || _namespace.Length > 100 ||
                !Regex.IsMatch(_namespace, @"\A[a-z][a-z0-9_-]*(?:\.[a-z0-9_-]+)+\z"))
                throw new ArgumentException("Invalid developer namespace.");
            // One to 128 settings are required; rules may be empty but are capped at 8192. A null
            // list can only come from serialized data, since the constructor replaces null with an
            // empty list.
            if (_settings == null || _settings.Count == 0 || _settings.Count > 128 ||
                _rules == null || _rules.Count > 8192)
                throw new ArgumentException("Developer definition exceeds record limits.");

            // Ordinal comparison makes keys case-sensitive, so "Gap" and "gap" are distinct and
            // both allowed.
            var keys = new Dictionary<string, Setting>(StringComparer.Ordinal);
            foreach (var setting in _settings)
            {
                if (setting == null || setting.Key == null || setting.Key.Length > 80 ||
                    !Regex.IsMatch(setting.Key, @"\A[A-Za-z][A-Za-z0-9_-]*\z") || keys.ContainsKey(setting.Key))
                    throw new ArgumentException("Invalid or duplicate developer key.");
                // The variable must be a custom property name with 1 to 100 characters after the
                // leading "--"; names starting with "--wfw-" are refused.
                if (setting.Variable == null ||
                    !Regex.IsMatch(setting.Variable, @"\A--[A-Za-z0-9_-]{1,100}\z") ||
                    setting.Variable.StartsWith("--wfw-", StringComparison.Ordinal))
                    throw new ArgumentException("Invalid developer variable.");
                // A null label or description counts as length zero; embedded NUL characters are
                // refused.
                if ((setting.Label?.Length ?? 0) > 160 || (setting.Description?.Length ?? 0) > 2048 ||
                    (setting.Label != null && setting.Label.IndexOf('\0') >= 0) ||
                    (setting.Description != null && setting.Description.IndexOf('\0') >= 0))
                    throw new ArgumentException("Developer editor text exceeds limits.");
                if (setting.Kind == "number")
                {
                    // Numeric settings must use px and have finite bounds within -4096..4096, with
                    // Minimum not above Maximum. An exclusive minimum needs Maximum strictly above
                    // it, or no value could pass. The default Number must itself pass
                    // AcceptsNumber.
                    if (setting.Unit != "px" || float.IsNaN(setting.Minimum) || float.IsInfinity(setting.Minimum) ||
                        float.IsNaN(setting.Maximum) || float.IsInfinity(setting.Maximum) ||
                        setting.Minimum < -4096f || setting.Maximum > 4096f || setting.Minimum > setting.Maximum ||
                        (setting.MinimumExclusive && setting.Minimum == setting.Maximum) ||
                        !setting.AcceptsNumber(setting.Number))
                        throw new ArgumentException("Developer numeric definition/default is invalid.");
                }
                else if (setting.Kind == "color")
                {
                    // Colour defaults must be #RRGGBB or #RRGGBBAA hex; image settings get no
                    // default check here.
                    if (setting.Text == null || !Regex.IsMatch(setting.Text, @"\A#(?:[A-Fa-f0-9]{6}|[A-Fa-f0-9]{8})\z"))
                        throw new ArgumentException("Developer color default is invalid.");
                }
                else if (setting.Kind != "image") throw new ArgumentException("Unsupported developer value type.");
                // Only numeric settings may carry a unit, so a colour or image setting with "px"
                // is rejected even after passing its kind check.
                if (setting.Kind != "number" && !string.IsNullOrEmpty(setting.Unit))
                    throw new ArgumentException("Nonnumeric setting has numeric units.");
                keys.Add(setting.Key, setting);
            }
            foreach (var rule in _rules)
            {
                // Specificity throws its own ArgumentException for a malformed selector; for a
                // parsable one the stored weight must equal the recomputed value. SupportsProperty
                // returns false for null, which keeps the EndsWith call below from seeing null.
                if (rule == null || rule.Selector == null || rule.Selector.Length > 512 ||
                    DeveloperThemeSelector.Specificity(rule.Selector) != rule.Specificity ||
                    !SupportsProperty(rule.Property) || rule.Order < 0)
                    throw new ArgumentException("Invalid developer property consumer.");
                // The kind follows from the property: background-image takes an image, any
                // property ending in "color" takes a colour, and every other supported property is
                // a length.
                var expectedKind = rule.Property == "background-image" ? "image" :
                    rule.Property.EndsWith("color", StringComparison.Ordinal) ? "color" : "number";
                if (rule.Kind != expectedKind) throw new ArgumentException("Incompatible developer property type.");
                // An optional framework token must name a catalog entry of the same kind; a token
                // that exists only under another kind still fails.
                if (!string.IsNullOrEmpty(rule.FrameworkToken))
                {
                    var match = false;
                    foreach (var entry in PlayerThemeTokenCatalog.Entries)
                        if (entry.Token == rule.FrameworkToken && (rule.Kind == "number"
                                ? entry.Kind == PlayerThemeTokenCatalog.ValueKind.Number
                                : rule.Kind == "color"
                                    ? entry.Kind == PlayerThemeTokenCatalog.ValueKind.Color
                                    : entry.Kind == PlayerThemeTokenCatalog.ValueKind.Image)) match = true;
                    if (!match) throw new ArgumentException("Invalid developer rule catalog provenance.");
                }
                // Numeric rules get the same finite ±4096 bound as settings even when they have no
                // key; colour and image rules skip it.
                if (rule.Kind == "number" && (float.IsNaN(rule.Number) || float.IsInfinity(rule.Number) ||
                    rule.Number < -4096f || rule.Number > 4096f))
                    throw new ArgumentException("Invalid developer consumer number.");
                // A keyed rule must reference a setting of the same kind, and a numeric value must
                // also fit that setting's range, e.g. number 0 fails against a setting with
                // exclusive minimum 0.
                if (!string.IsNullOrEmpty(rule.Key))
                {
                    if (!keys.TryGetValue(rule.Key, out var setting) || setting.Kind != rule.Kind ||
                        (setting.Kind == "number" && !setting.AcceptsNumber(rule.Number)))
                        throw new ArgumentException("Developer consumer disagrees with its setting.");
                }
            }
        }

        /// <summary>
        /// Accepts background image and colour, text colour, width and height with their min and
        /// max forms, the four padding and margin sides, each border side's width and colour, and
        /// the four corner radii; null returns false.
        /// </summary>
        public static bool SupportsProperty(string property)
        {
            return property == "background-image" || property == "background-color" || property == "color" ||
                property == "width" || property == "height" || property == "min-width" || property == "min-height" ||
                property == "max-width" || property == "max-height" ||
                (property != null && (Regex.IsMatch(property, @"\A(?:padding|margin)-(?:left|right|top|bottom)\z") ||
                    Regex.IsMatch(property, @"\Aborder-(?:left|right|top|bottom)-(?:width|color)\z") ||
                    Regex.IsMatch(property, @"\Aborder-(?:top|bottom)-(?:left|right)-radius\z")));
        }

        /// <summary>
        /// Copies the lists so later changes to the caller's lists do not affect this definition,
        /// though the Setting and Rule objects are shared. Null lists become empty, which Validate
        /// then rejects for settings.
        /// </summary>
        public DeveloperThemeDefinition(string extensionNamespace, List<Setting> settings, List<Rule> rules)
        {
            _namespace = extensionNamespace;
            _settings = settings == null ? new List<Setting>() : new List<Setting>(settings);
            _rules = rules == null ? new List<Rule>() : new List<Rule>(rules);
        }

        /// <summary>
        /// One editable value: a colour default lives in Text and a numeric one in Number, bounded
        /// by Minimum, Maximum and MinimumExclusive.
        /// </summary>
        [Serializable]
        public sealed class Setting
        {
            [SerializeField] private string _key;
            [SerializeField] private string _label;
            [SerializeField] private string _description;
            [SerializeField] private string _kind;
            [SerializeField] private string _text;
            [SerializeField] private string _source;
            [SerializeField] private string _unit;
            [SerializeField] private string _variable;
            [SerializeField] private bool _minimumExclusive;
            [SerializeField] private float _number;
            [SerializeField] private float _minimum;
            [SerializeField] private float _maximum;
            [SerializeField] private Texture2D _image;
            public string Unit => _unit;
            public string Variable => _variable;
            public bool MinimumExclusive => _minimumExclusive;
            /// <summary>
            /// False for any non-number setting and for NaN or infinities. The upper bound is
            /// inclusive; the lower bound is inclusive or exclusive by flag. With Minimum 0
            /// exclusive and Maximum 10, 0 is refused while 0.5 and 10 pass.
            /// </summary>
            public bool AcceptsNumber(float number)
            {
                return _kind == "number" && !float.IsNaN(number) && !float.IsInfinity(number) && number <= _maximum &&
                    (_minimumExclusive ? number > _minimum : number >= _minimum);
            }
            public string Key => _key; public string Label => _label; public string Description => _description;
            public string Kind => _kind; public string Text => _text; public float Number => _number;
            public float Minimum => _minimum; public float Maximum => _maximum; public Texture2D Image => _image; public string Source => _source;
            /// <summary>
            /// Null label and description become empty strings; every other argument is stored as
            /// given.
            /// </summary>
            public Setting(string key, string label, string description, string kind, string text, float number, float minimum, float maximum, Texture2D image, string source, string unit, bool minimumExclusive, string variable)
            { _key = key; _label = label ?? ""; _description = description ?? ""; _kind = kind; _text = text;
              _number = number; _minimum = minimum; _maximum = maximum; _image = image; _source = source; _unit = unit; _minimumExclusive = minimumExclusive; _variable = variable; }
        }

        /// <summary>
        /// Binds one style Property on elements matched by Selector to a value of Kind, optionally
        /// tied to a setting by Key and to a catalog entry by FrameworkToken.
        /// </summary>
        [Serializable]
        public sealed class Rule
        {
            [SerializeField] private string _selector;
            [SerializeField] private string _property;
            [SerializeField] private string _key;
            [SerializeField] private string _kind;
            [SerializeField] private string _text;
            [SerializeField] private string _source;
            [SerializeField] private string _frameworkToken;
            [SerializeField] private float _number;
            [SerializeField] private Texture2D _image;
            [SerializeField] private int _specificity;
            [SerializeField] private int _order;
            public string FrameworkToken => _frameworkToken;
            public string Selector => _selector; public string Property => _property; public string Key => _key;
            public string Kind => _kind; public string Text => _text; public float Number => _number;
            public Texture2D Image => _image; public string Source => _source; public int Specificity => _specificity; public int Order => _order;
            /// <summary>
            /// A null frameworkToken means Validate performs no catalog lookup for this rule.
            /// </summary>
            public Rule(string selector, string property, string key, string kind, string text, float number, Texture2D image, string source, int specificity, int order, string frameworkToken = null)
            { _selector = selector; _property = property; _key = key; _kind = kind; _text = text;
              _number = number; _image = image; _source = source; _specificity = specificity; _order = order; _frameworkToken = frameworkToken; }
        }
    }

    public static class DeveloperThemeSelector
    {
        /// <summary>
        /// \G anchors each match at the given offset. A part is an identifier, optionally prefixed
        /// by . (class), # (name) or : (state), or a lone *; any other character fails the match.
        /// </summary>
        private static readonly Regex Part = new Regex(@"\G(?:(?<prefix>[.#:])?(?<name>[A-Za-z_][A-Za-z0-9_-]*)|(?<star>\*))");
        /// <summary>
        /// Sums weights per part: 100 for #name, 10 for a class or state, 1 for a type name and 0
        /// for *. For example "Button.primary:hover &gt; #close" gives 1 + 10 + 10 + 100 = 121.
        /// Only whitespace and &gt; combinators are accepted.
        /// </summary>
        public static int Specificity(string selector)
        {
            if (string.IsNullOrWhiteSpace(selector) || selector.Length > 512) throw new ArgumentException("Empty or oversized developer selector.");
            var specificity = 0;
            var tokens = Tokens(selector);
            // True at the start and after each >, so a leading >, two > in a row or a trailing >
            // are all rejected.
            var expectsCompound = true;
            foreach (var token in tokens)
            {
                if (token == ">")
                {
                    if (expectsCompound) throw new ArgumentException("Malformed child selector.");
                    expectsCompound = true;
                    continue;
                }
                var consumed = 0;
                // A compound like "Label.title" is consumed by successive anchored matches; a
                // character where no match can start, such as '[', throws.
                while (consumed < token.Length)
                {
                    var match = Part.Match(token, consumed);
                    if (!match.Success) throw new ArgumentException("Unsupported developer selector: " + selector);
                    var prefix = match.Groups["prefix"].Value;
                    var name = match.Groups["name"].Value;
                    // Only these state names are accepted; any other pseudo-class throws.
                    if (prefix == ":" && name != "hover" && name != "active" && name != "focus" && name != "disabled" && name != "enabled" && name != "checked" && name != "root")
                        throw new ArgumentException("Unsupported developer state: " + name);
                    specificity += prefix == "#" ? 100 : prefix == "." || prefix == ":" ? 10 : match.Groups["star"].Success ? 0 : 1;
                    consumed += match.Length;
                }
                expectsCompound = false;
            }
            if (expectsCompound) throw new ArgumentException("Incomplete developer selector.");
            return specificity;
        }
        /// <summary>
        /// Pads every &gt; with spaces before splitting on whitespace, so "a&gt;b", "a &gt; b" and
        /// "a  &gt;b" all yield ["a", "&gt;", "b"].
        /// </summary>
        private static string[] Tokens(string selector) { return Regex.Split(selector.Trim().Replace(">", " > ").Trim(), @"\s+"); }
        public static bool Matches(string selector, VisualElement element, VisualElement scope, ISet<VisualElement> hovered = null, ISet<VisualElement> active = null, bool ignoreStates = false)
        {
            // The selector is compiled anew on each call, which validates it and throws
            // ArgumentException if it is malformed.
            return new Compiled(selector).Matches(element, scope, hovered, active, ignoreStates);
        }

        internal sealed class Compiled
        {
            private struct Term { internal string Name, Prefix; internal bool Universal; }
            /// <summary>
            /// One slot per token; slots for &gt; tokens stay null and the matching _children entry
            /// is true instead.
            /// </summary>
            private readonly Term[][] _parts;
            private readonly bool[] _children;
            /// <summary>
            /// True when any pseudo-class other than :root appears, meaning the result can change
            /// with hover, active, focus, enabled or checked state.
            /// </summary>
            internal bool HasStates { get; private set; }
            internal Compiled(string selector)
            {
                // Called for its validation alone. Once it succeeds, every Part.Match below
                // succeeds, so match results are used without checking Success.
                Specificity(selector);
                var tokens = Tokens(selector);
                _parts = new Term[tokens.Length][];
                _children = new bool[tokens.Length];
                for (var token = 0; token < tokens.Length; token++)
                {
                    if (tokens[token] == ">") { _children[token] = true; continue; }
                    var terms = new List<Term>();
                    for (var offset = 0; offset < tokens[token].Length;)
                    {
                        var match = Part.Match(tokens[token], offset);
                        var term = new Term
                        {
                            Name = match.Groups["name"].Value,
                            Prefix = match.Groups["prefix"].Value,
                            Universal = match.Groups["star"].Success
                        };
                        terms.Add(term);
                        if (term.Prefix == ":" && term.Name != "root") HasStates = true;
                        offset += match.Length;
                    }
                    _parts[token] = terms.ToArray();
                }
            }
            internal bool Matches(VisualElement element, VisualElement scope, ISet<VisualElement> hovered, ISet<VisualElement> active, bool ignoreStates = false)
            {
                // Matching starts at the rightmost compound, which must match element itself.
                return Match(_parts.Length - 1, element, scope, hovered, active, ignoreStates);
            }
            /// <summary>
            /// Recursion runs right to left: the compound at index must match element, then the
            /// rest must match above it. A child combinator sends index-2 to the direct parent. A
            /// descendant combinator tries each ancestor in turn, backtracking to higher ones when
            /// the rest fails, and stops after testing scope.
            /// </summary>
            private bool Match(int index, VisualElement element, VisualElement scope, ISet<VisualElement> hovered, ISet<VisualElement> active, bool ignoreStates)
            {
                if (element == null || !Simple(_parts[index], element, scope, hovered, active, ignoreStates)) return false;
                if (index == 0) return true;
                // Scope is the upper boundary: if compounds remain once scope is reached, nothing
                // above it is consulted and the match fails.
                if (element == scope) return false;
                if (_children[index - 1]) return Match(index - 2, element.parent, scope, hovered, active, ignoreStates);
                for (var ancestor = element.parent; ancestor != null; ancestor = ancestor.parent)
                    if (Match(index - 1, ancestor, scope, hovered, active, ignoreStates)) return true;
                    else if (ancestor == scope) break;
                return false;
            }
            /// <summary>
            /// Every term of a compound must hold. Types match by simple runtime type name
            /// including base classes, so "VisualElement" matches every element and "Button" also
            /// matches Button subclasses; namespaces are not compared.
            /// </summary>
            private static bool Simple(Term[] terms, VisualElement element, VisualElement scope, ISet<VisualElement> hovered, ISet<VisualElement> active, bool ignoreStates)
            {
                foreach (var term in terms)
                {
                    if (term.Universal) continue;
                    var value = term.Name;
                    if (term.Prefix == "#") { if (element.name != value) return false; continue; }
                    if (term.Prefix == ".") { if (!element.ClassListContains(value)) return false; continue; }
                    if (term.Prefix == ":")
                    {
                        // With ignoreStates, every state term except :root counts as satisfied, so
                        // ":hover" behaves as if the element were hovered.
                        if (ignoreStates && value != "root") continue;
                        switch (value)
                        {
                            // Each case continues to the next term when its state holds and
                            // otherwise breaks to the return false below. Hover and active consult
                            // only the caller's sets, so a null set never matches, and :checked
                            // holds only for a Toggle whose value is true.
                            case "root": if (element == scope) continue; break;
                            case "hover": if (hovered != null && hovered.Contains(element)) continue; break;
                            case "active": if (active != null && active.Contains(element)) continue; break;
                            case "focus": if (element.panel != null && element.panel.focusController.focusedElement == element) continue; break;
                            case "disabled": if (!element.enabledInHierarchy) continue; break;
                            case "enabled": if (element.enabledInHierarchy) continue; break;
                            case "checked": if (element is Toggle t && t.value) continue; break;
                            default: continue;
                        }
                        return false;
                    }
                    var matched = false;
                    for (var type = element.GetType(); type != null; type = type.BaseType)
                        if (type.Name == value) { matched = true; break; }
                    if (!matched) return false;
                }
                return true;
            }
        }
    }
}
