// Stand-in for Unity: StyleSheet/ThemeStyleSheet assets, the plain USS reader and selector matching.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        internal readonly List<StyleRule> rules = new List<StyleRule>();
        internal readonly List<StyleSheet> imports = new List<StyleSheet>();
        internal string directory;

        public int contentHash { get; set; }

        private Dictionary<string, List<(StyleRule, StyleSelector)>> m_Index;

        // Selectors bucketed by what their rightmost part needs: "#name", ".class", a type name, or "*".
        internal Dictionary<string, List<(StyleRule, StyleSelector)>> Index
        {
            get
            {
                if (m_Index != null) return m_Index;
                m_Index = new Dictionary<string, List<(StyleRule, StyleSelector)>>();
                foreach (var rule in rules)
                {
                    foreach (var sel in rule.selectors)
                    {
                        var last = sel.parts[sel.parts.Count - 1];
                        var key = last.id != null ? "#" + last.id : last.classes.Count > 0 ? "." + last.classes[0] : last.type ?? "*";
                        if (!m_Index.TryGetValue(key, out var list)) m_Index[key] = list = new List<(StyleRule, StyleSelector)>();
                        list.Add((rule, sel));
                    }
                }
                return m_Index;
            }
        }

        // Reads a .uss file (a .tss file gives a ThemeStyleSheet; its @import lines pull in other sheets).
        public static StyleSheet FromFile(string path)
        {
            path = Path.GetFullPath(path);
            StyleSheet sheet = path.EndsWith(".tss", StringComparison.OrdinalIgnoreCase)
                ? CreateInstance<ThemeStyleSheet>()
                : CreateInstance<StyleSheet>();
            sheet.name = Path.GetFileNameWithoutExtension(path);
            sheet.directory = Path.GetDirectoryName(path);
            sheet.Parse(File.ReadAllText(path));
            return sheet;
        }

        internal void Parse(string text)
        {
            int hash = unchecked((int)2166136261);
            foreach (var ch in text) hash = unchecked((hash ^ ch) * 16777619);
            contentHash = hash;
            text = Regex.Replace(text, @"/\*.*?\*/", " ", RegexOptions.Singleline);
            int i = 0, order = rules.Count;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i])) { i++; continue; }
                if (text[i] == '@')
                {
                    int end = text.IndexOf(';', i);
                    if (end < 0) break;
                    var at = text.Substring(i, end - i);
                    i = end + 1;
                    if (at.StartsWith("@import") && directory != null)
                    {
                        var file = UssValues.UrlPath(at.Substring(7).Trim());
                        var full = Path.Combine(directory, file ?? string.Empty);
                        if (file != null && File.Exists(full)) imports.Add(FromFile(full));
                    }
                    continue;
                }
                int open = text.IndexOf('{', i);
                if (open < 0) break;
                int close = text.IndexOf('}', open);
                if (close < 0) close = text.Length;
                var selectors = text.Substring(i, open - i).Trim();
                var body = text.Substring(open + 1, Math.Max(0, close - open - 1));
                i = close + 1;
                var rule = new StyleRule { order = order++ };
                foreach (var sel in selectors.Split(','))
                {
                    var complex = StyleSelector.Parse(sel);
                    if (complex != null) rule.selectors.Add(complex);
                }
                rule.declarations.AddRange(ParseDeclarations(body, this));
                if (rule.selectors.Count > 0) rules.Add(rule);
            }
        }

        internal static List<StyleDeclaration> ParseDeclarations(string body, StyleSheet sheet)
        {
            var list = new List<StyleDeclaration>();
            foreach (var part in UssValues.SplitTopLevel(body, ';'))
            {
                int colon = part.IndexOf(':');
                if (colon <= 0) continue;
                var name = part.Substring(0, colon).Trim();
                var value = part.Substring(colon + 1).Replace("!important", "").Trim();
                if (name.Length == 0 || value.Length == 0) continue;
                list.Add(new StyleDeclaration(name.StartsWith("--") ? name : name.ToLowerInvariant(), value, sheet));
            }
            return list;
        }
    }

    public class ThemeStyleSheet : StyleSheet
    {
    }

    internal sealed class StyleRule
    {
        internal int order;
        internal readonly List<StyleSelector> selectors = new List<StyleSelector>();
        internal readonly List<StyleDeclaration> declarations = new List<StyleDeclaration>();
    }

    internal sealed class StyleDeclaration
    {
        internal readonly string name;
        internal readonly string value;
        internal readonly StyleSheet sheet;
        private List<KeyValuePair<string, object>> m_Parsed;

        internal StyleDeclaration(string name, string value, StyleSheet sheet)
        {
            this.name = name;
            this.value = value;
            this.sheet = sheet;
        }

        internal IEnumerable<KeyValuePair<string, object>> Values(Dictionary<string, string> custom)
        {
            if (value.Contains("var("))
            {
                var v = UssValues.Substitute(value, n => custom.TryGetValue(n, out var c) ? c : null);
                return StyleProperties.Expand(name, v, sheet).ToList();
            }
            return m_Parsed ??= StyleProperties.Expand(name, value, sheet).ToList();
        }
    }

    // One complex selector: compound parts from left to right, each with the combinator that links it to the previous one.
    internal sealed class StyleSelector
    {
        internal sealed class Part
        {
            internal string type;
            internal string id;
            internal readonly List<string> classes = new List<string>();
            internal readonly List<string> pseudo = new List<string>();
            internal bool child;
        }

        internal readonly List<Part> parts = new List<Part>();
        internal int specificity;

        internal static StyleSelector Parse(string text)
        {
            text = text.Trim();
            if (text.Length == 0) return null;
            var s = new StyleSelector();
            bool child = false;
            foreach (Match m in Regex.Matches(text, @">|[^\s>]+"))
            {
                if (m.Value == ">") { child = true; continue; }
                var p = new Part { child = child };
                child = false;
                foreach (Match t in Regex.Matches(m.Value, @"([.#:]?)([\w\-]+|\*)"))
                {
                    var prefix = t.Groups[1].Value;
                    var ident = t.Groups[2].Value;
                    if (prefix == ".") { p.classes.Add(ident); s.specificity += 10; }
                    else if (prefix == "#") { p.id = ident; s.specificity += 100; }
                    else if (prefix == ":") { p.pseudo.Add(ident); s.specificity += 10; }
                    else if (ident != "*") { p.type = ident; s.specificity += 1; }
                }
                s.parts.Add(p);
            }
            return s.parts.Count > 0 ? s : null;
        }

        internal bool Matches(VisualElement e, VisualElement owner) => Matches(parts.Count - 1, e, owner);

        private bool Matches(int index, VisualElement e, VisualElement owner)
        {
            var p = parts[index];
            if (!MatchesPart(p, e, owner)) return false;
            if (index == 0) return true;
            if (p.child) return e.hierarchy.parent != null && Matches(index - 1, e.hierarchy.parent, owner);
            for (var a = e.hierarchy.parent; a != null; a = a.hierarchy.parent)
            {
                if (Matches(index - 1, a, owner)) return true;
            }
            return false;
        }

        private static bool MatchesPart(Part p, VisualElement e, VisualElement owner)
        {
            if (p.id != null && e.name != p.id) return false;
            if (p.type != null && e.GetType().Name != p.type) return false;
            foreach (var c in p.classes)
            {
                if (!e.ClassListContains(c)) return false;
            }
            foreach (var ps in p.pseudo)
            {
                switch (ps)
                {
                    case "root":
                        if (e != owner && e.hierarchy.parent != null) return false;
                        break;
                    case "disabled":
                        if (e.enabledInHierarchy) return false;
                        break;
                    case "enabled":
                        if (!e.enabledInHierarchy) return false;
                        break;
                    case "hover":
                        if (!e.hovered) return false;
                        break;
                    // Any pseudo-class other than root, disabled, enabled and hover makes the part
                    // fail here, so rules using :focus, :active, :checked and the like never apply
                    // in this stub. Unity matches those against the element's pseudo-states.
                    default:
                        return false;
                }
            }
            return true;
        }
    }

    internal static class StyleMatcher
    {
        // Declarations that apply to e in cascade order (later wins): sheets on farther ancestors first,
        // then by specificity, then by sheet and rule order.
        internal static List<StyleDeclaration> Match(VisualElement e)
        {
            var found = new List<(int depth, int spec, int sheet, int rule, StyleRule r)>();
            var chain = new List<VisualElement>();
            for (var a = e; a != null; a = a.hierarchy.parent) chain.Add(a);
            var keys = new List<string> { "*", e.GetType().Name };
            if (e.name != null) keys.Add("#" + e.name);
            foreach (var c in e.classList) keys.Add("." + c);
            var best = new Dictionary<StyleRule, int>();
            int depth = 0, sheetIndex = 0;
            for (int i = chain.Count - 1; i >= 0; i--, depth++)
            {
                var owner = chain[i];
                if (owner.m_StyleSheets.Count == 0) continue;
                foreach (var sheet in owner.m_StyleSheets)
                {
                    foreach (var s in Flatten(sheet))
                    {
                        sheetIndex++;
                        best.Clear();
                        var index = s.Index;
                        foreach (var key in keys)
                        {
                            if (!index.TryGetValue(key, out var candidates)) continue;
                            foreach (var (rule, sel) in candidates)
                            {
                                if ((!best.TryGetValue(rule, out var b) || sel.specificity > b) && sel.Matches(e, owner)) best[rule] = sel.specificity;
                            }
                        }
                        foreach (var kv in best) found.Add((depth, kv.Value, sheetIndex, kv.Key.order, kv.Key));
                    }
                }
            }
            found.Sort((x, y) => x.depth != y.depth ? x.depth.CompareTo(y.depth) : x.spec != y.spec ? x.spec.CompareTo(y.spec)
                : x.sheet != y.sheet ? x.sheet.CompareTo(y.sheet) : x.rule.CompareTo(y.rule));
            var list = new List<StyleDeclaration>();
            foreach (var f in found) list.AddRange(f.r.declarations);
            return list;
        }

        private static IEnumerable<StyleSheet> Flatten(StyleSheet sheet)
        {
            if (sheet == null) yield break;
            foreach (var imp in sheet.imports)
            {
                foreach (var s in Flatten(imp)) yield return s;
            }
            yield return sheet;
        }
    }

    internal static class UssValues
    {
        private static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        internal static List<string> SplitTopLevel(string text, char separator)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            int depth = 0;
            char quote = '\0';
            foreach (var ch in text)
            {
                if (quote != '\0') { if (ch == quote) quote = '\0'; }
                else if (ch == '"' || ch == '\'') quote = ch;
                else if (ch == '(') depth++;
                else if (ch == ')') depth--;
                else if (ch == separator && depth == 0) { list.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(ch);
            }
            if (sb.Length > 0) list.Add(sb.ToString());
            return list;
        }

        internal static bool TryNumber(string raw, bool allowPx, out float value)
        {
            raw = raw.Trim();
            if (allowPx && raw.EndsWith("px")) raw = raw.Substring(0, raw.Length - 2);
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        internal static bool TryLength(string raw, out Length length)
        {
            raw = raw.Trim();
            length = default;
            if (raw.EndsWith("%"))
            {
                if (!TryNumber(raw.Substring(0, raw.Length - 1), false, out var p)) return false;
                length = Length.Percent(p);
                return true;
            }
            if (!TryNumber(raw, true, out var v)) return false;
            length = new Length(v);
            return true;
        }

        internal static bool TryTime(string raw, out TimeValue time)
        {
            time = default;
            if (raw.EndsWith("ms") && TryNumber(raw.Substring(0, raw.Length - 2), false, out var ms)) { time = new TimeValue(ms, TimeUnit.Millisecond); return true; }
            if (raw.EndsWith("s") && TryNumber(raw.Substring(0, raw.Length - 1), false, out var s)) { time = new TimeValue(s, TimeUnit.Second); return true; }
            return false;
        }

        /// <summary>
        /// This stub knows only these color names, and any other keyword makes TryColor return
        /// false. Unity's USS accepts the full list of CSS named colors.
        /// </summary>
        private static readonly Dictionary<string, Color> s_Named = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["black"] = new Color(0, 0, 0, 1), ["white"] = new Color(1, 1, 1, 1), ["red"] = new Color(1, 0, 0, 1),
            ["green"] = new Color(0, 128 / 255f, 0, 1), ["lime"] = new Color(0, 1, 0, 1), ["blue"] = new Color(0, 0, 1, 1),
            ["yellow"] = new Color(1, 1, 0, 1), ["cyan"] = new Color(0, 1, 1, 1), ["magenta"] = new Color(1, 0, 1, 1),
            ["gray"] = new Color(128 / 255f, 128 / 255f, 128 / 255f, 1), ["grey"] = new Color(128 / 255f, 128 / 255f, 128 / 255f, 1),
            ["orange"] = new Color(1, 165 / 255f, 0, 1), ["transparent"] = new Color(0, 0, 0, 0), ["clear"] = new Color(0, 0, 0, 0),
        };

        internal static bool TryColor(string raw, out Color color)
        {
            raw = raw.Trim();
            color = Color.clear;
            if (s_Named.TryGetValue(raw, out color)) return true;
            if (raw.StartsWith("#"))
            {
                var hex = raw.Substring(1);
                if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
                if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
                if (hex.Length == 6) v = (v << 8) | 0xFF;
                color = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
                return true;
            }
            var m = Regex.Match(raw, @"^rgba?\(([^)]*)\)$");
            if (!m.Success) return false;
            var p = m.Groups[1].Value.Split(',');
            if (p.Length < 3) return false;
            var n = new float[4] { 0, 0, 0, 1 };
            for (int i = 0; i < p.Length && i < 4; i++)
            {
                if (!TryNumber(p[i], false, out n[i])) return false;
            }
            color = new Color(n[0] / 255f, n[1] / 255f, n[2] / 255f, n[3]);
            return true;
        }

        // var(--name) and var(--name, fallback) replaced from lookup; unresolved without fallback stays as written.
        internal static string Substitute(string value, Func<string, string> lookup)
        {
            for (int guard = 0; guard < 32; guard++)
            {
                int start = value.IndexOf("var(", StringComparison.Ordinal);
                if (start < 0) return value;
                int depth = 0, end = -1;
                for (int i = start + 3; i < value.Length; i++)
                {
                    if (value[i] == '(') depth++;
                    else if (value[i] == ')' && --depth == 0) { end = i; break; }
                }
                if (end < 0) return value;
                var inner = value.Substring(start + 4, end - start - 4);
                int comma = inner.IndexOf(',');
                var name = (comma < 0 ? inner : inner.Substring(0, comma)).Trim();
                var replacement = lookup(name) ?? (comma < 0 ? null : inner.Substring(comma + 1).Trim());
                if (replacement == null) return value;
                value = value.Substring(0, start) + replacement + value.Substring(end + 1);
            }
            return value;
        }

        // The path inside url("...") or resource("..."), or null.
        internal static string UrlPath(string raw)
        {
            var m = Regex.Match(raw.Trim(), @"^(?:url|resource)\(\s*[""']?([^""')]*)[""']?\s*\)");
            return m.Success ? m.Groups[1].Value : null;
        }

        // Loads the asset named by url() (file relative to the sheet) or resource() (Resources folder).
        internal static T LoadAsset<T>(string raw, StyleSheet sheet) where T : Object
        {
            raw = raw.Trim();
            var path = UrlPath(raw);
            if (path == null) return null;
            if (raw.StartsWith("resource"))
            {
                var dot = path.LastIndexOf('.');
                return Resources.Load<T>(dot > path.LastIndexOf('/') ? path.Substring(0, dot) : path);
            }
            if (path.StartsWith("project://")) path = path.Substring("project://".Length);
            var full = sheet?.directory != null ? Path.GetFullPath(Path.Combine(sheet.directory, path.TrimStart('/'))) : Path.GetFullPath(path);
            if (!File.Exists(full))
            {
                int r = path.IndexOf("Resources/", StringComparison.Ordinal);
                if (r < 0) return null;
                var rel = path.Substring(r + "Resources/".Length);
                var dot = rel.LastIndexOf('.');
                return Resources.Load<T>(dot > 0 ? rel.Substring(0, dot) : rel);
            }
            var key = typeof(T).Name + ":" + full;
            if (s_Loaded.TryGetValue(key, out var cached) && cached != null) return cached as T;
            Object loaded = null;
            if (typeof(T) == typeof(Texture2D) && !full.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(File.ReadAllBytes(full), false)) return null;
                loaded = tex;
            }
            else if (typeof(T) == typeof(VectorImage) && full.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                // An .svg file gives an empty VectorImage that carries only its name, because the
                // file is never read. In Unity, a VectorImage holds the shape data imported from
                // the SVG.
                loaded = ScriptableObject.CreateInstance<VectorImage>();
            }
            if (loaded == null) return null;
            loaded.name = Path.GetFileNameWithoutExtension(full);
            s_Loaded[key] = loaded;
            return loaded as T;
        }
    }

    public class VectorImage : ScriptableObject
    {
    }
}
