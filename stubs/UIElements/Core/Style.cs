// Stand-in for Unity: inline style (IStyle), computed and resolved style, custom style properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Keeps element styles in dictionaries keyed by USS property name. InlineStyle stores values
    /// set from code. StyleProperties holds the initial values, the inherited set and the parser
    /// that turns USS text, shorthands included, into typed Style* values.
    /// VisualElement.computedStyle builds an element's cascaded ComputedStyle lazily and caches it:
    /// inherited and custom properties come from the parent, own custom properties get var()
    /// substitution, then theme defaults, matched sheet declarations in order and inline values are
    /// laid on top, an inline Initial removing the entry so the default shows through.
    /// ResolvedStyle and CustomStyleAccess read those computed values on demand. This IStyle covers
    /// only part of Unity's inline properties: flex-basis, for one, is parsed from USS but has no
    /// member here.
    /// </summary>
    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleFloat opacity { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleColor color { get; set; }
        StyleLength fontSize { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleCursor cursor { get; set; }
        StyleTranslate translate { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
    }

    // Inline style: values kept by USS property name; an unset property reads back with keyword Null.
    internal sealed class InlineStyle : IStyle
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private readonly VisualElement m_Owner;

        internal InlineStyle(VisualElement owner) { m_Owner = owner; }

        private void Changed(string name) => m_Owner.InvalidateStyle(false, StyleProperties.Inherited.Contains(name));

        private T Get<T>(string name) where T : struct, IStyleValue
        {
            if (values.TryGetValue(name, out var o)) return (T)o;
            var t = new T();
            t.keyword = StyleKeyword.Null;
            return t;
        }

        private void Set<T>(string name, T value) where T : struct, IStyleValue
        {
            if (value.keyword == StyleKeyword.Null)
            {
                if (values.Remove(name)) Changed(name);
                return;
            }
            if (values.TryGetValue(name, out var old) && old.Equals(value)) return;
            values[name] = value;
            Changed(name);
        }

        public StyleLength width { get => Get<StyleLength>("width"); set => Set("width", value); }
        public StyleLength height { get => Get<StyleLength>("height"); set => Set("height", value); }
        public StyleLength minWidth { get => Get<StyleLength>("min-width"); set => Set("min-width", value); }
        public StyleLength minHeight { get => Get<StyleLength>("min-height"); set => Set("min-height", value); }
        public StyleLength maxWidth { get => Get<StyleLength>("max-width"); set => Set("max-width", value); }
        public StyleLength maxHeight { get => Get<StyleLength>("max-height"); set => Set("max-height", value); }
        public StyleLength left { get => Get<StyleLength>("left"); set => Set("left", value); }
        public StyleLength top { get => Get<StyleLength>("top"); set => Set("top", value); }
        public StyleLength right { get => Get<StyleLength>("right"); set => Set("right", value); }
        public StyleLength bottom { get => Get<StyleLength>("bottom"); set => Set("bottom", value); }
        public StyleLength marginLeft { get => Get<StyleLength>("margin-left"); set => Set("margin-left", value); }
        public StyleLength marginTop { get => Get<StyleLength>("margin-top"); set => Set("margin-top", value); }
        public StyleLength marginRight { get => Get<StyleLength>("margin-right"); set => Set("margin-right", value); }
        public StyleLength marginBottom { get => Get<StyleLength>("margin-bottom"); set => Set("margin-bottom", value); }
        public StyleLength paddingLeft { get => Get<StyleLength>("padding-left"); set => Set("padding-left", value); }
        public StyleLength paddingTop { get => Get<StyleLength>("padding-top"); set => Set("padding-top", value); }
        public StyleLength paddingRight { get => Get<StyleLength>("padding-right"); set => Set("padding-right", value); }
        public StyleLength paddingBottom { get => Get<StyleLength>("padding-bottom"); set => Set("padding-bottom", value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>("border-left-width"); set => Set("border-left-width", value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>("border-top-width"); set => Set("border-top-width", value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>("border-right-width"); set => Set("border-right-width", value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>("border-bottom-width"); set => Set("border-bottom-width", value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>("border-left-color"); set => Set("border-left-color", value); }
        public StyleColor borderTopColor { get => Get<StyleColor>("border-top-color"); set => Set("border-top-color", value); }
        public StyleColor borderRightColor { get => Get<StyleColor>("border-right-color"); set => Set("border-right-color", value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>("border-bottom-color"); set => Set("border-bottom-color", value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>("border-top-left-radius"); set => Set("border-top-left-radius", value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>("border-top-right-radius"); set => Set("border-top-right-radius", value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>("border-bottom-left-radius"); set => Set("border-bottom-left-radius", value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>("border-bottom-right-radius"); set => Set("border-bottom-right-radius", value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>("flex-grow"); set => Set("flex-grow", value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>("flex-shrink"); set => Set("flex-shrink", value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>("flex-direction"); set => Set("flex-direction", value); }
        public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>("flex-wrap"); set => Set("flex-wrap", value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>("align-items"); set => Set("align-items", value); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>("align-self"); set => Set("align-self", value); }
        public StyleEnum<Align> alignContent { get => Get<StyleEnum<Align>>("align-content"); set => Set("align-content", value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>("justify-content"); set => Set("justify-content", value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>("position"); set => Set("position", value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>("display"); set => Set("display", value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>("visibility"); set => Set("visibility", value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>("overflow"); set => Set("overflow", value); }
        public StyleFloat opacity { get => Get<StyleFloat>("opacity"); set => Set("opacity", value); }
        public StyleColor backgroundColor { get => Get<StyleColor>("background-color"); set => Set("background-color", value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>("background-image"); set => Set("background-image", value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>("-unity-background-image-tint-color"); set => Set("-unity-background-image-tint-color", value); }
        public StyleColor color { get => Get<StyleColor>("color"); set => Set("color", value); }
        public StyleLength fontSize { get => Get<StyleLength>("font-size"); set => Set("font-size", value); }
        public StyleFont unityFont { get => Get<StyleFont>("-unity-font"); set => Set("-unity-font", value); }
        public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>("-unity-font-definition"); set => Set("-unity-font-definition", value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>("-unity-font-style"); set => Set("-unity-font-style", value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>("-unity-text-align"); set => Set("-unity-text-align", value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>("white-space"); set => Set("white-space", value); }
        public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>("text-overflow"); set => Set("text-overflow", value); }
        public StyleCursor cursor { get => Get<StyleCursor>("cursor"); set => Set("cursor", value); }
        public StyleTranslate translate { get => Get<StyleTranslate>("translate"); set => Set("translate", value); }
        public StyleList<TimeValue> transitionDuration { get => Get<StyleList<TimeValue>>("transition-duration"); set => Set("transition-duration", value); }
    }

    // The cascaded values of one element: typed Style* values by USS name plus custom properties as raw text.
    internal sealed class ComputedStyle
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal static readonly Dictionary<string, string> NoCustom = new Dictionary<string, string>();
        // Shared with the parent while the element declares no custom property of its own.
        internal Dictionary<string, string> custom = NoCustom;
        internal Dictionary<string, StyleSheet> customSheet = new Dictionary<string, StyleSheet>();

        private LayoutValues m_Layout;
        internal LayoutValues Layout => m_Layout ??= new LayoutValues(this);

        internal T Get<T>(string name) where T : struct
        {
            if (values.TryGetValue(name, out var o) || StyleProperties.Defaults.TryGetValue(name, out o)) return (T)o;
            return default;
        }

        internal float Float(string name) => Get<StyleFloat>(name).value;

        // A length in pixels; percent against basis; auto/none give 0.
        internal float Px(string name, float basis)
        {
            var l = Get<StyleLength>(name);
            return l.keyword == StyleKeyword.Undefined ? VisualElement.ResolveLength(l.value, basis) : 0;
        }

        internal TEnum Enum<TEnum>(string name) where TEnum : struct, IConvertible => Get<StyleEnum<TEnum>>(name).value;
        internal Color Color(string name) => Get<StyleColor>(name).value;
    }

    internal static class StyleProperties
    {
        internal static readonly Dictionary<string, object> Defaults = new Dictionary<string, object>
        {
            ["width"] = new StyleLength(StyleKeyword.Auto), ["height"] = new StyleLength(StyleKeyword.Auto),
            ["min-width"] = new StyleLength(StyleKeyword.Auto), ["min-height"] = new StyleLength(StyleKeyword.Auto),
            ["max-width"] = new StyleLength(StyleKeyword.None), ["max-height"] = new StyleLength(StyleKeyword.None),
            ["left"] = new StyleLength(StyleKeyword.Auto), ["top"] = new StyleLength(StyleKeyword.Auto),
            ["right"] = new StyleLength(StyleKeyword.Auto), ["bottom"] = new StyleLength(StyleKeyword.Auto),
            ["flex-basis"] = new StyleLength(StyleKeyword.Auto),
            ["margin-left"] = new StyleLength(0f), ["margin-top"] = new StyleLength(0f), ["margin-right"] = new StyleLength(0f), ["margin-bottom"] = new StyleLength(0f),
            ["padding-left"] = new StyleLength(0f), ["padding-top"] = new StyleLength(0f), ["padding-right"] = new StyleLength(0f), ["padding-bottom"] = new StyleLength(0f),
            ["border-left-width"] = new StyleFloat(0f), ["border-top-width"] = new StyleFloat(0f), ["border-right-width"] = new StyleFloat(0f), ["border-bottom-width"] = new StyleFloat(0f),
            ["border-left-color"] = new StyleColor(UnityEngine.Color.clear), ["border-top-color"] = new StyleColor(UnityEngine.Color.clear),
            ["border-right-color"] = new StyleColor(UnityEngine.Color.clear), ["border-bottom-color"] = new StyleColor(UnityEngine.Color.clear),
            ["border-top-left-radius"] = new StyleLength(0f), ["border-top-right-radius"] = new StyleLength(0f),
            ["border-bottom-left-radius"] = new StyleLength(0f), ["border-bottom-right-radius"] = new StyleLength(0f),
            ["flex-grow"] = new StyleFloat(0f), ["flex-shrink"] = new StyleFloat(1f),
            ["flex-direction"] = new StyleEnum<FlexDirection>(FlexDirection.Column), ["flex-wrap"] = new StyleEnum<Wrap>(Wrap.NoWrap),
            ["align-items"] = new StyleEnum<Align>(Align.Stretch), ["align-self"] = new StyleEnum<Align>(Align.Auto),
            ["align-content"] = new StyleEnum<Align>(Align.FlexStart), ["justify-content"] = new StyleEnum<Justify>(Justify.FlexStart),
            ["position"] = new StyleEnum<Position>(Position.Relative), ["display"] = new StyleEnum<DisplayStyle>(DisplayStyle.Flex),
            ["visibility"] = new StyleEnum<Visibility>(Visibility.Visible), ["overflow"] = new StyleEnum<Overflow>(Overflow.Visible),
            ["opacity"] = new StyleFloat(1f), ["background-color"] = new StyleColor(UnityEngine.Color.clear),
            ["background-image"] = new StyleBackground(StyleKeyword.None),
            ["-unity-background-image-tint-color"] = new StyleColor(UnityEngine.Color.white),
            ["color"] = new StyleColor(UnityEngine.Color.black), ["font-size"] = new StyleLength(12f),
            ["-unity-font"] = new StyleFont(StyleKeyword.None), ["-unity-font-definition"] = new StyleFontDefinition(StyleKeyword.None),
            ["-unity-font-style"] = new StyleEnum<FontStyle>(FontStyle.Normal), ["-unity-text-align"] = new StyleEnum<TextAnchor>(TextAnchor.UpperLeft),
            ["white-space"] = new StyleEnum<WhiteSpace>(WhiteSpace.Normal), ["text-overflow"] = new StyleEnum<TextOverflow>(TextOverflow.Clip),
            ["cursor"] = new StyleCursor(StyleKeyword.None), ["translate"] = new StyleTranslate(new Translate(0, 0)),
            ["transition-duration"] = new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(0) }),
        };

        internal static readonly HashSet<string> Inherited = new HashSet<string>
        {
            "color", "font-size", "visibility", "-unity-font", "-unity-font-definition", "-unity-font-style", "-unity-text-align", "white-space",
        };

        // Shorthands expanded by the USS reader.
        internal static readonly Dictionary<string, string[]> Shorthands = new Dictionary<string, string[]>
        {
            ["margin"] = new[] { "margin-top", "margin-right", "margin-bottom", "margin-left" },
            ["padding"] = new[] { "padding-top", "padding-right", "padding-bottom", "padding-left" },
            ["border-width"] = new[] { "border-top-width", "border-right-width", "border-bottom-width", "border-left-width" },
            ["border-color"] = new[] { "border-top-color", "border-right-color", "border-bottom-color", "border-left-color" },
            ["border-radius"] = new[] { "border-top-left-radius", "border-top-right-radius", "border-bottom-right-radius", "border-bottom-left-radius" },
        };

        // Parses one longhand value into its typed Style* value, or null when the text does not fit the property.
        internal static object Parse(string name, string raw, StyleSheet sheet)
        {
            if (!Defaults.TryGetValue(name, out var def)) return null;
            raw = raw.Trim();
            if (raw == "initial") return def;
            switch (def)
            {
                case StyleLength _:
                    if (raw == "auto") return new StyleLength(StyleKeyword.Auto);
                    if (raw == "none") return new StyleLength(StyleKeyword.None);
                    return UssValues.TryLength(raw, out var len) ? new StyleLength(len) : (object)null;
                case StyleFloat _:
                    return UssValues.TryNumber(raw, true, out var f) ? new StyleFloat(f) : (object)null;
                case StyleColor _:
                    return UssValues.TryColor(raw, out var c) ? new StyleColor(c) : (object)null;
                case StyleBackground _:
                    if (raw == "none") return new StyleBackground(StyleKeyword.None);
                    var tex = UssValues.LoadAsset<Texture2D>(raw, sheet);
                    if (tex != null) return new StyleBackground(tex);
                    var vec = UssValues.LoadAsset<VectorImage>(raw, sheet);
                    return vec != null ? new StyleBackground(vec) : (object)null;
                case StyleCursor _:
                    var parts = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var cur = UssValues.LoadAsset<Texture2D>(parts[0], sheet);
                    if (cur == null) return new StyleCursor(StyleKeyword.None);
                    var hot = Vector2.zero;
                    if (parts.Length >= 3 && UssValues.TryNumber(parts[1], true, out var hx) && UssValues.TryNumber(parts[2], true, out var hy)) hot = new Vector2(hx, hy);
                    return new StyleCursor(new Cursor { texture = cur, hotspot = hot });
                case StyleTranslate _:
                    var xy = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (xy.Length == 0 || !UssValues.TryLength(xy[0], out var tx)) return null;
                    var ty = new Length(0);
                    if (xy.Length > 1 && !UssValues.TryLength(xy[1], out ty)) return null;
                    return new StyleTranslate(new Translate(tx, ty));
                case StyleList<TimeValue> _:
                    var list = new List<TimeValue>();
                    foreach (var part in raw.Split(','))
                    {
                        if (!UssValues.TryTime(part.Trim(), out var tv)) return null;
                        list.Add(tv);
                    }
                    return new StyleList<TimeValue>(list);
                case StyleFont _:
                    var font = UssValues.LoadAsset<Font>(raw, sheet);
                    return font != null ? new StyleFont(font) : new StyleFont(StyleKeyword.None);
                case StyleFontDefinition _:
                    var fd = UssValues.LoadAsset<Font>(raw, sheet);
                    return fd != null ? new StyleFontDefinition(FontDefinition.FromFont(fd)) : new StyleFontDefinition(StyleKeyword.None);
                case StyleEnum<FlexDirection> _: return ParseEnum<FlexDirection>(raw);
                case StyleEnum<Wrap> _: return ParseEnum<Wrap>(raw);
                case StyleEnum<Align> _: return ParseEnum<Align>(raw);
                case StyleEnum<Justify> _: return ParseEnum<Justify>(raw);
                case StyleEnum<Position> _: return ParseEnum<Position>(raw);
                case StyleEnum<DisplayStyle> _: return ParseEnum<DisplayStyle>(raw);
                case StyleEnum<Visibility> _: return ParseEnum<Visibility>(raw);
                case StyleEnum<Overflow> _: return ParseEnum<Overflow>(raw);
                case StyleEnum<FontStyle> _: return ParseEnum<FontStyle>(raw);
                case StyleEnum<TextAnchor> _: return ParseEnum<TextAnchor>(raw);
                case StyleEnum<WhiteSpace> _: return ParseEnum<WhiteSpace>(raw);
                case StyleEnum<TextOverflow> _: return ParseEnum<TextOverflow>(raw);
            }
            return null;
        }

        private static object ParseEnum<T>(string raw) where T : struct, IConvertible
        {
            return System.Enum.TryParse<T>(raw.Replace("-", ""), true, out var v) ? new StyleEnum<T>(v) : (object)null;
        }

        // Expands one declaration (shorthands included) into typed longhand values.
        internal static IEnumerable<KeyValuePair<string, object>> Expand(string name, string raw, StyleSheet sheet)
        {
            if (Shorthands.TryGetValue(name, out var longhands))
            {
                var p = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) yield break;
                string[] four = p.Length == 1 ? new[] { p[0], p[0], p[0], p[0] }
                    : p.Length == 2 ? new[] { p[0], p[1], p[0], p[1] }
                    : p.Length == 3 ? new[] { p[0], p[1], p[2], p[1] }
                    : new[] { p[0], p[1], p[2], p[3] };
                for (int i = 0; i < 4; i++)
                {
                    var v = Parse(longhands[i], four[i], sheet);
                    if (v != null) yield return new KeyValuePair<string, object>(longhands[i], v);
                }
                yield break;
            }
            if (name == "flex")
            {
                var p = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 1 && p[0] == "none")
                {
                    p = new[] { "0", "0", "auto" };
                }
                if (p.Length > 0 && UssValues.TryNumber(p[0], false, out var g)) yield return new KeyValuePair<string, object>("flex-grow", new StyleFloat(g));
                if (p.Length > 1 && UssValues.TryNumber(p[1], false, out var s)) yield return new KeyValuePair<string, object>("flex-shrink", new StyleFloat(s));
                if (p.Length > 2)
                {
                    var b = Parse("flex-basis", p[2], sheet);
                    if (b != null) yield return new KeyValuePair<string, object>("flex-basis", b);
                }
                yield break;
            }
            var value = Parse(name, raw, sheet);
            if (value != null) yield return new KeyValuePair<string, object>(name, value);
        }
    }

    /// <summary>
    /// Unity's IResolvedStyle exposes many more resolved values, such as the other paddings,
    /// margins and border widths; this stub keeps only these members.
    /// </summary>
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        StyleFloat minWidth { get; }
        StyleFloat minHeight { get; }
        StyleFloat maxWidth { get; }
        StyleFloat maxHeight { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        float paddingTop { get; }
        float borderLeftWidth { get; }
        Color borderLeftColor { get; }
        Color borderTopColor { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        Color unityBackgroundImageTintColor { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement m_Element;
        internal ResolvedStyle(VisualElement element) { m_Element = element; }
        private ComputedStyle C => m_Element.computedStyle;
        private float ParentWidth => m_Element.hierarchy.parent?.layout.width ?? float.NaN;

        /// <summary>
        /// Every limit here resolves a percentage against the parent's layout width, min-height and
        /// max-height included, whereas Unity measures height percentages against the parent's
        /// height; a percentage max-height can therefore differ from Unity's.
        /// </summary>
        private StyleFloat Limit(string name)
        {
            var l = C.Get<StyleLength>(name);
            if (l.keyword == StyleKeyword.None) return new StyleFloat(StyleKeyword.None);
            return l.keyword == StyleKeyword.Undefined ? new StyleFloat(VisualElement.ResolveLength(l.value, ParentWidth)) : new StyleFloat(0f);
        }

        public float width => m_Element.layout.width;
        public float height => m_Element.layout.height;
        public float left => m_Element.layout.x;
        public float top => m_Element.layout.y;
        public StyleFloat minWidth => Limit("min-width");
        public StyleFloat minHeight => Limit("min-height");
        public StyleFloat maxWidth => Limit("max-width");
        public StyleFloat maxHeight => Limit("max-height");
        public DisplayStyle display => C.Enum<DisplayStyle>("display");
        public Visibility visibility => C.Enum<Visibility>("visibility");
        public float opacity => C.Float("opacity");
        public float paddingTop => C.Px("padding-top", ParentWidth);
        public float borderLeftWidth => C.Float("border-left-width");
        public Color borderLeftColor => C.Color("border-left-color");
        public Color borderTopColor => C.Color("border-top-color");
        public Color color => C.Color("color");
        public Color backgroundColor => C.Color("background-color");
        public Background backgroundImage => C.Get<StyleBackground>("background-image").value;
        public Color unityBackgroundImageTintColor => C.Color("-unity-background-image-tint-color");
    }

    public struct CustomStyleProperty<T> : IEquatable<CustomStyleProperty<T>>
    {
        public string name { get; private set; }

        public CustomStyleProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName) || !propertyName.StartsWith("--"))
                throw new ArgumentException("Custom style property \"" + propertyName + "\" must start with \"--\" prefix.");
            name = propertyName;
        }

        public bool Equals(CustomStyleProperty<T> other) => name == other.name;
        public override bool Equals(object obj) => obj is CustomStyleProperty<T> o && Equals(o);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// Unity's ICustomStyle has further overloads, for int, bool, Sprite and VectorImage among
    /// them; this stub offers only these four.
    /// </summary>
    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value);
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
    }

    internal sealed class CustomStyleAccess : ICustomStyle
    {
        private readonly VisualElement m_Element;
        internal CustomStyleAccess(VisualElement element) { m_Element = element; }

        private bool Raw(string name, out string raw, out StyleSheet sheet)
        {
            var c = m_Element.computedStyle;
            sheet = null;
            if (name == null || !c.custom.TryGetValue(name, out raw)) { raw = null; return false; }
            c.customSheet.TryGetValue(name, out sheet);
            raw = raw.Trim();
            return true;
        }

        public bool TryGetValue(CustomStyleProperty<float> property, out float value)
        {
            value = 0;
            return Raw(property.name, out var raw, out _) && UssValues.TryNumber(raw, false, out value);
        }

        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value)
        {
            value = Color.clear;
            return Raw(property.name, out var raw, out _) && UssValues.TryColor(raw, out value);
        }

        public bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value)
        {
            value = null;
            if (!Raw(property.name, out var raw, out var sheet)) return false;
            value = UssValues.LoadAsset<Texture2D>(raw, sheet);
            return value != null;
        }

        public bool TryGetValue(CustomStyleProperty<string> property, out string value)
        {
            if (Raw(property.name, out value, out _))
            {
                if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0]) value = value.Substring(1, value.Length - 2);
                return true;
            }
            return false;
        }
    }

    public partial class VisualElement
    {
        private ComputedStyle m_Computed;
        private List<StyleDeclaration> m_Matched;
        private ResolvedStyle m_Resolved;
        private CustomStyleAccess m_CustomStyle;
        // What Unity's default theme gives a built-in control, below every style sheet rule.
        internal Dictionary<string, object> unityDefaults;
        // The custom property set last announced with CustomStyleResolvedEvent.
        internal Dictionary<string, string> m_SentCustom;

        public IResolvedStyle resolvedStyle => m_Resolved ??= new ResolvedStyle(this);
        public ICustomStyle customStyle => m_CustomStyle ??= new CustomStyleAccess(this);

        internal ComputedStyle computedStyle
        {
            get
            {
                if (m_Computed != null) return m_Computed;
                var parentStyle = m_HierarchyParent?.computedStyle;
                m_Matched ??= StyleMatcher.Match(this);
                var cs = new ComputedStyle();
                if (parentStyle != null)
                {
                    cs.custom = parentStyle.custom;
                    cs.customSheet = parentStyle.customSheet;
                    foreach (var n in StyleProperties.Inherited)
                    {
                        if (parentStyle.values.TryGetValue(n, out var v)) cs.values[n] = v;
                    }
                }
                // Own custom properties (last declaration wins), var() resolved against own then inherited ones.
                var own = new Dictionary<string, StyleDeclaration>();
                foreach (var d in m_Matched)
                {
                    if (d.name.StartsWith("--")) own[d.name] = d;
                }
                if (own.Count > 0)
                {
                    var inherited = cs.custom;
                    cs.custom = new Dictionary<string, string>(inherited);
                    cs.customSheet = new Dictionary<string, StyleSheet>(cs.customSheet);
                    var resolving = new HashSet<string>();
                    string Lookup(string n)
                    {
                        if (own.TryGetValue(n, out var d) && resolving.Add(n))
                        {
                            var v = UssValues.Substitute(d.value, Lookup);
                            resolving.Remove(n);
                            return v;
                        }
                        return inherited.TryGetValue(n, out var iv) ? iv : null;
                    }
                    foreach (var kv in own)
                    {
                        cs.custom[kv.Key] = Lookup(kv.Key);
                        cs.customSheet[kv.Key] = kv.Value.sheet;
                    }
                }
                if (unityDefaults != null)
                {
                    foreach (var kv in unityDefaults) cs.values[kv.Key] = kv.Value;
                }
                foreach (var d in m_Matched)
                {
                    if (d.name.StartsWith("--")) continue;
                    foreach (var kv in d.Values(cs.custom)) cs.values[kv.Key] = kv.Value;
                }
                foreach (var kv in m_InlineStyle.values)
                {
                    if (((IStyleValue)kv.Value).keyword == StyleKeyword.Initial) cs.values.Remove(kv.Key);
                    else cs.values[kv.Key] = kv.Value;
                }
                m_Computed = cs;
                return cs;
            }
        }

        // True when the custom property set differs from the one last announced (and either is non-empty).
        internal bool TakeCustomStyleChange()
        {
            var current = computedStyle.custom;
            var sent = m_SentCustom;
            if (ReferenceEquals(current, sent)) return false;
            m_SentCustom = current;
            if (sent == null) return current.Count > 0;
            if (current.Count != sent.Count) return true;
            foreach (var kv in current)
            {
                if (!sent.TryGetValue(kv.Key, out var v) || v != kv.Value) return true;
            }
            return false;
        }
    }
}
