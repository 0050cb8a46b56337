// Stand-in for Unity: UI Toolkit style value types (Length, Style* wrappers, keywords and style enums).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum PickingMode { Position, Ignore }
    public enum TimeUnit { Second, Millisecond }
    /// <summary>
    /// This stub has only three flags. Unity's UsageHints also defines MaskContainer and
    /// DynamicColor, so code that uses them will not compile against this stub.
    /// </summary>
    [Flags] public enum UsageHints { None = 0, DynamicTransform = 1, GroupTransform = 2 }

    // Every Style* wrapper exposes its keyword so the inline style can hand back keyword Null when unset.
    internal interface IStyleValue
    {
        StyleKeyword keyword { get; set; }
    }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length other) => value.Equals(other.value) && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
    }

    public struct StyleLength : IEquatable<StyleLength>, IStyleValue
    {
        private Length m_Value;
        public Length value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { m_Value = default; keyword = k; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public bool Equals(StyleLength o) => keyword == o.keyword && m_Value == o.m_Value;
        public override bool Equals(object obj) => obj is StyleLength o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? m_Value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>, IStyleValue
    {
        private float m_Value;
        public float value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { m_Value = 0; keyword = k; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public bool Equals(StyleFloat o) => keyword == o.keyword && m_Value.Equals(o.m_Value);
        public override bool Equals(object obj) => obj is StyleFloat o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? m_Value.ToString(CultureInfo.InvariantCulture) : keyword.ToString();
    }

    /// <summary>
    /// In this stub, StyleInt defines no == or != and no ToString, so `a == b` on two StyleInt
    /// values does not compile and must go through Equals. StyleCursor, StyleFont,
    /// StyleFontDefinition, StyleTranslate and StyleList also lack these operators here, while
    /// Unity's Style* structs define them.
    /// </summary>
    public struct StyleInt : IEquatable<StyleInt>, IStyleValue
    {
        private int m_Value;
        public int value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleInt(int v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { m_Value = 0; keyword = k; }
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public bool Equals(StyleInt o) => keyword == o.keyword && m_Value == o.m_Value;
        public override bool Equals(object obj) => obj is StyleInt o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
    }

    public struct StyleColor : IEquatable<StyleColor>, IStyleValue
    {
        private Color m_Value;
        public Color value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { m_Value = default; keyword = k; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public bool Equals(StyleColor o) => keyword == o.keyword && m_Value.Equals(o.m_Value);
        public override bool Equals(object obj) => obj is StyleColor o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? m_Value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>>, IStyleValue where T : struct, IConvertible
    {
        private T m_Value;
        public T value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { m_Value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(m_Value, o.m_Value);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? m_Value.ToString() : keyword.ToString();
    }

    /// <summary>
    /// These are plain auto-properties, so several image sources can be set at once, and only
    /// FromTexture2D and FromVectorImage are given. Unity's Background clears the other sources
    /// when one is assigned and also offers FromSprite and FromRenderTexture.
    /// </summary>
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
        public bool Equals(Background o) => ReferenceEquals(texture, o.texture) && ReferenceEquals(sprite, o.sprite)
            && ReferenceEquals(renderTexture, o.renderTexture) && ReferenceEquals(vectorImage, o.vectorImage);
        public override bool Equals(object obj) => obj is Background o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture, vectorImage);
    }

    public struct StyleBackground : IEquatable<StyleBackground>, IStyleValue
    {
        private Background m_Value;
        public Background value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword k) { m_Value = default; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public bool Equals(StyleBackground o) => keyword == o.keyword && m_Value.Equals(o.m_Value);
        public override bool Equals(object obj) => obj is StyleBackground o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
    }

    public struct Cursor : IEquatable<Cursor>
    {
        public Texture2D texture { get; set; }
        public Vector2 hotspot { get; set; }
        public bool Equals(Cursor o) => ReferenceEquals(texture, o.texture) && hotspot.Equals(o.hotspot);
        public override bool Equals(object obj) => obj is Cursor o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(texture, hotspot);
    }

    public struct StyleCursor : IEquatable<StyleCursor>, IStyleValue
    {
        private Cursor m_Value;
        public Cursor value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleCursor(Cursor v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleCursor(StyleKeyword k) { m_Value = default; keyword = k; }
        public static implicit operator StyleCursor(StyleKeyword k) => new StyleCursor(k);
        public static implicit operator StyleCursor(Cursor v) => new StyleCursor(v);
        public bool Equals(StyleCursor o) => keyword == o.keyword && m_Value.Equals(o.m_Value);
        public override bool Equals(object obj) => obj is StyleCursor o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
    }

    /// <summary>
    /// This stub holds only a Font and offers only FromFont. Unity's FontDefinition also carries an
    /// SDF fontAsset and has FromSDFFont.
    /// </summary>
    public struct FontDefinition : IEquatable<FontDefinition>
    {
        public Font font { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public bool Equals(FontDefinition o) => ReferenceEquals(font, o.font);
        public override bool Equals(object obj) => obj is FontDefinition o && Equals(o);
        public override int GetHashCode() => font == null ? 0 : font.GetHashCode();
    }

    public struct StyleFont : IEquatable<StyleFont>, IStyleValue
    {
        private Font m_Value;
        public Font value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleFont(Font v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword k) { m_Value = null; keyword = k; }
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(k);
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
        public bool Equals(StyleFont o) => keyword == o.keyword && ReferenceEquals(m_Value, o.m_Value);
        public override bool Equals(object obj) => obj is StyleFont o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
    }

    public struct StyleFontDefinition : IEquatable<StyleFontDefinition>, IStyleValue
    {
        private FontDefinition m_Value;
        public FontDefinition value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { m_Value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public bool Equals(StyleFontDefinition o) => keyword == o.keyword && m_Value.Equals(o.m_Value);
        public override bool Equals(object obj) => obj is StyleFontDefinition o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
    }

    public struct Translate : IEquatable<Translate>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y) : this(x, y, 0) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public bool Equals(Translate o) => x == o.x && y == o.y && z.Equals(o.z);
        public override bool Equals(object obj) => obj is Translate o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct StyleTranslate : IEquatable<StyleTranslate>, IStyleValue
    {
        private Translate m_Value;
        public Translate value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { m_Value = default; keyword = k; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public bool Equals(StyleTranslate o) => keyword == o.keyword && m_Value.Equals(o.m_Value);
        public override bool Equals(object obj) => obj is StyleTranslate o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Value, keyword);
    }

    public struct TimeValue : IEquatable<TimeValue>
    {
        public float value { get; set; }
        public TimeUnit unit { get; set; }
        public TimeValue(float value) : this(value, TimeUnit.Second) { }
        public TimeValue(float value, TimeUnit unit) { this.value = value; this.unit = unit; }
        public static implicit operator TimeValue(float value) => new TimeValue(value);
        public bool Equals(TimeValue o) => value.Equals(o.value) && unit == o.unit;
        public override bool Equals(object obj) => obj is TimeValue o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    public struct StyleList<T> : IEquatable<StyleList<T>>, IStyleValue
    {
        private List<T> m_Value;
        public List<T> value { get => m_Value; set { m_Value = value; keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get; set; }
        public StyleList(List<T> v) { m_Value = v; keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword k) { m_Value = null; keyword = k; }
        public static implicit operator StyleList<T>(StyleKeyword k) => new StyleList<T>(k);
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
        public bool Equals(StyleList<T> o) => keyword == o.keyword
            && (ReferenceEquals(m_Value, o.m_Value) || (m_Value != null && o.m_Value != null && m_Value.SequenceEqual(o.m_Value)));
        public override bool Equals(object obj) => obj is StyleList<T> o && Equals(o);
        public override int GetHashCode() => keyword.GetHashCode();
    }
}
