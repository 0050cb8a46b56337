// Stand-in for Unity: the plain flex layout (column/row, grow/shrink, wrap, align/justify, absolute, px/%, min/max, box widths) and text measure.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    // The layout-relevant values of one computed style, read once.
    internal sealed class LayoutValues
    {
        internal readonly StyleLength width, height, minWidth, minHeight, maxWidth, maxHeight, flexBasis, left, top, right, bottom;
        internal readonly StyleLength marginLeft, marginTop, marginRight, marginBottom, paddingLeft, paddingTop, paddingRight, paddingBottom;
        internal readonly float borderLeft, borderTop, borderRight, borderBottom, grow, shrink;
        internal readonly bool row, reverse, wrap, absolute, none, normalWhiteSpace;
        internal readonly Align alignItems, alignSelf;
        internal readonly Justify justify;

        internal LayoutValues(ComputedStyle c)
        {
            width = c.Get<StyleLength>("width"); height = c.Get<StyleLength>("height");
            minWidth = c.Get<StyleLength>("min-width"); minHeight = c.Get<StyleLength>("min-height");
            maxWidth = c.Get<StyleLength>("max-width"); maxHeight = c.Get<StyleLength>("max-height");
            flexBasis = c.Get<StyleLength>("flex-basis");
            left = c.Get<StyleLength>("left"); top = c.Get<StyleLength>("top"); right = c.Get<StyleLength>("right"); bottom = c.Get<StyleLength>("bottom");
            marginLeft = c.Get<StyleLength>("margin-left"); marginTop = c.Get<StyleLength>("margin-top");
            marginRight = c.Get<StyleLength>("margin-right"); marginBottom = c.Get<StyleLength>("margin-bottom");
            paddingLeft = c.Get<StyleLength>("padding-left"); paddingTop = c.Get<StyleLength>("padding-top");
            paddingRight = c.Get<StyleLength>("padding-right"); paddingBottom = c.Get<StyleLength>("padding-bottom");
            borderLeft = c.Float("border-left-width"); borderTop = c.Float("border-top-width");
            borderRight = c.Float("border-right-width"); borderBottom = c.Float("border-bottom-width");
            grow = c.Float("flex-grow"); shrink = c.Float("flex-shrink");
            var dir = c.Enum<FlexDirection>("flex-direction");
            row = dir == FlexDirection.Row || dir == FlexDirection.RowReverse;
            reverse = dir == FlexDirection.RowReverse || dir == FlexDirection.ColumnReverse;
            // Wrap-reverse lays out the same as wrap here, with lines stacked from the start of
            // the cross axis, unlike Unity, which stacks them in reverse.
            wrap = c.Enum<Wrap>("flex-wrap") != Wrap.NoWrap;
            absolute = c.Enum<Position>("position") == Position.Absolute;
            none = c.Enum<DisplayStyle>("display") == DisplayStyle.None;
            normalWhiteSpace = c.Enum<WhiteSpace>("white-space") == WhiteSpace.Normal;
            alignItems = c.Enum<Align>("align-items");
            alignSelf = c.Enum<Align>("align-self");
            justify = c.Enum<Justify>("justify-content");
        }
    }

    /// <summary>
    /// Unlike Unity, which measures text with real font metrics, text here is sized by character
    /// count alone: "hello" measures 5 × 8 = 40 by 16 pixels, and two lines of it measure 40 by 32.
    /// </summary>
    internal sealed class LayoutEngine
    {
        // Text measure: fixed advance per character and one line height.
        internal const float CharWidth = 8f;
        internal const float LineHeight = 16f;

        private readonly Dictionary<(VisualElement, float, float, float), Vector2> m_Measured = new Dictionary<(VisualElement, float, float, float), Vector2>();
        private readonly Dictionary<TextElement, string> m_Texts = new Dictionary<TextElement, string>();
        private int m_Version;
        private Vector2 m_Size;
        internal readonly List<(VisualElement element, Rect oldRect)> changed = new List<(VisualElement, Rect)>();

        private struct Edges
        {
            public float l, t, r, b;
        }

        // Lays out the tree unless nothing that affects layout changed since the last run; false when skipped.
        internal bool Run(VisualElement root, float width, float height)
        {
            if (m_Version == VisualElement.s_LayoutVersion && m_Size == new Vector2(width, height) && !TextChanged(root)) return false;
            m_Version = VisualElement.s_LayoutVersion;
            m_Size = new Vector2(width, height);
            m_Texts.Clear();
            m_Measured.Clear();
            changed.Clear();
            SetRect(root, new Rect(0, 0, width, height));
            LayoutChildren(root);
            RecordTexts(root);
            return true;
        }

        private bool TextChanged(VisualElement e)
        {
            if (e is TextElement te && (!m_Texts.TryGetValue(te, out var t) || !ReferenceEquals(t, te.text))) return true;
            foreach (var c in e.m_Children)
            {
                if (TextChanged(c)) return true;
            }
            return false;
        }

        private void RecordTexts(VisualElement e)
        {
            if (e is TextElement te) m_Texts[te] = te.text;
            foreach (var c in e.m_Children) RecordTexts(c);
        }

        private void SetRect(VisualElement e, Rect r)
        {
            var old = e.m_Layout;
            if (old == r) return;
            e.m_Layout = r;
            changed.Add((e, old));
        }

        private void Hide(VisualElement e)
        {
            SetRect(e, new Rect(0, 0, 0, 0));
            foreach (var c in e.m_Children) Hide(c);
        }

        // A definite length in pixels, or NaN for auto/none or a percentage of an unknown basis.
        private static float Def(StyleLength l, float basis)
        {
            if (l.keyword != StyleKeyword.Undefined) return float.NaN;
            if (l.value.unit == LengthUnit.Percent) return float.IsNaN(basis) ? float.NaN : basis * l.value.value / 100f;
            return l.value.value;
        }

        private static float Px(StyleLength l, float basis)
        {
            float v = Def(l, basis);
            return float.IsNaN(v) ? 0 : v;
        }

        private static Edges Margin(LayoutValues v, float basis) => new Edges
        {
            l = Px(v.marginLeft, basis), t = Px(v.marginTop, basis), r = Px(v.marginRight, basis), b = Px(v.marginBottom, basis),
        };

        private static Edges Inner(LayoutValues v, float basis) => new Edges
        {
            l = Px(v.paddingLeft, basis) + v.borderLeft, t = Px(v.paddingTop, basis) + v.borderTop,
            r = Px(v.paddingRight, basis) + v.borderRight, b = Px(v.paddingBottom, basis) + v.borderBottom,
        };

        private static float Clamp(float size, LayoutValues v, bool horizontal, float basis)
        {
            float min = Def(horizontal ? v.minWidth : v.minHeight, basis);
            float max = Def(horizontal ? v.maxWidth : v.maxHeight, basis);
            if (!float.IsNaN(max)) size = Math.Min(size, max);
            if (!float.IsNaN(min)) size = Math.Max(size, min);
            return Math.Max(0, size);
        }

        private static Align AlignOf(LayoutValues parent, LayoutValues child) => child.alignSelf == Align.Auto ? parent.alignItems : child.alignSelf;

        // Border-box size of e. Given sizes (not NaN) are used when e's own style leaves that axis auto;
        // basisW/basisH are the parent's content size for percentages.
        internal Vector2 Measure(VisualElement e, float givenW, float givenH, float basisW, float basisH)
        {
            var v = e.computedStyle.Layout;
            float w = Def(v.width, basisW), h = Def(v.height, basisH);
            if (float.IsNaN(w)) w = givenW;
            if (float.IsNaN(h)) h = givenH;
            if (!float.IsNaN(w)) w = Clamp(w, v, true, basisW);
            if (!float.IsNaN(h)) h = Clamp(h, v, false, basisH);
            if (!float.IsNaN(w) && !float.IsNaN(h)) return new Vector2(w, h);
            var key = (e, w, h, basisW);
            if (m_Measured.TryGetValue(key, out var known)) return known;
            var inner = Inner(v, basisW);
            float iw = float.IsNaN(w) ? float.NaN : Math.Max(0, w - inner.l - inner.r);
            float ih = float.IsNaN(h) ? float.NaN : Math.Max(0, h - inner.t - inner.b);
            var content = ContentSize(e, v, iw, ih);
            if (float.IsNaN(w)) w = Clamp(content.x + inner.l + inner.r, v, true, basisW);
            if (float.IsNaN(h)) h = Clamp(content.y + inner.t + inner.b, v, false, basisH);
            var size = new Vector2(w, h);
            m_Measured[key] = size;
            return size;
        }

        private Vector2 ContentSize(VisualElement e, LayoutValues v, float iw, float ih)
        {
            if (e is TextElement te && !string.IsNullOrEmpty(te.text))
            {
                var lines = te.text.Split('\n');
                float longest = lines.Max(l => l.Length) * CharWidth;
                int count = lines.Length;
                if (!float.IsNaN(iw) && longest > iw && v.normalWhiteSpace)
                {
                    // Wraps at a fixed number of characters per line rather than at word breaks,
                    // unlike Unity's text layout: an inner width of 100 px fits 12 characters, so
                    // a 30-character line takes 3 lines.
                    int perLine = Math.Max(1, (int)(iw / CharWidth));
                    count = lines.Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine));
                    longest = iw;
                }
                return new Vector2(longest, count * LineHeight);
            }
            bool row = v.row, wrap = v.wrap && row && !float.IsNaN(iw);
            float main = 0, cross = 0, lineMain = 0, lineCross = 0;
            foreach (var child in e.m_Children)
            {
                var cv = child.computedStyle.Layout;
                if (cv.none || cv.absolute) continue;
                var m = Margin(cv, iw);
                // A column child stretched across a known width takes that width.
                float given = !row && !float.IsNaN(iw) && AlignOf(v, cv) == Align.Stretch ? Math.Max(0, iw - m.l - m.r) : float.NaN;
                var s = Measure(child, given, float.NaN, iw, ih);
                float cm = row ? s.x + m.l + m.r : s.y + m.t + m.b;
                float cx = row ? s.y + m.t + m.b : s.x + m.l + m.r;
                if (wrap && lineMain > 0 && lineMain + cm > iw)
                {
                    main = Math.Max(main, lineMain);
                    cross += lineCross;
                    lineMain = 0;
                    lineCross = 0;
                }
                lineMain += cm;
                lineCross = Math.Max(lineCross, cx);
            }
            main = Math.Max(main, lineMain);
            cross += lineCross;
            return row ? new Vector2(main, cross) : new Vector2(cross, main);
        }

        private sealed class Item
        {
            public VisualElement e;
            public LayoutValues v;
            public Edges m;
            public float main, cross, minMain, maxMain, mainPos, crossPos;
            public float OuterMain(bool row) => main + (row ? m.l + m.r : m.t + m.b);
        }

        // Lays out the children of e, whose rect is already set.
        private void LayoutChildren(VisualElement e)
        {
            var v = e.computedStyle.Layout;
            float w = e.m_Layout.width, h = e.m_Layout.height;
            var inner = Inner(v, e.m_HierarchyParent?.m_Layout.width ?? w);
            float cw = Math.Max(0, w - inner.l - inner.r), ch = Math.Max(0, h - inner.t - inner.b);
            bool row = v.row;
            float mainSize = row ? cw : ch, crossSize = row ? ch : cw;

            var items = new List<Item>();
            foreach (var child in e.m_Children)
            {
                var cv = child.computedStyle.Layout;
                if (cv.none) { Hide(child); continue; }
                if (cv.absolute) continue;
                var it = new Item { e = child, v = cv, m = Margin(cv, cw) };
                float size = Def(row ? cv.width : cv.height, mainSize);
                if (float.IsNaN(size)) size = Def(cv.flexBasis, mainSize);
                if (float.IsNaN(size))
                {
                    bool stretch = AlignOf(v, cv) == Align.Stretch;
                    float givenW = !row && stretch ? Math.Max(0, cw - it.m.l - it.m.r) : float.NaN;
                    float givenH = row && stretch && !v.wrap ? Math.Max(0, ch - it.m.t - it.m.b) : float.NaN;
                    var s = Measure(child, givenW, givenH, cw, ch);
                    size = row ? s.x : s.y;
                }
                it.main = Clamp(size, cv, row, mainSize);
                it.minMain = Clamp(0, cv, row, mainSize);
                float max = Def(row ? cv.maxWidth : cv.maxHeight, mainSize);
                it.maxMain = float.IsNaN(max) ? float.PositiveInfinity : max;
                items.Add(it);
            }

            // Break into lines (one line unless wrapping).
            var lines = new List<List<Item>>();
            var line = new List<Item>();
            float used = 0;
            foreach (var it in items)
            {
                if (v.wrap && line.Count > 0 && used + it.OuterMain(row) > mainSize)
                {
                    lines.Add(line);
                    line = new List<Item>();
                    used = 0;
                }
                line.Add(it);
                used += it.OuterMain(row);
            }
            if (line.Count > 0) lines.Add(line);

            // Lines are packed from the start of the cross axis with no align-content step, unlike
            // Unity, which distributes wrapped lines by align-content.
            float crossOffset = 0;
            foreach (var ln in lines)
            {
                // Grow or shrink along the main axis.
                float free = mainSize - ln.Sum(it => it.OuterMain(row));
                float grow = ln.Sum(it => it.v.grow);
                float weight = ln.Sum(it => it.v.shrink * it.main);
                if (free > 0 && grow > 0)
                {
                    foreach (var it in ln) it.main = Math.Min(it.maxMain, it.main + free * it.v.grow / grow);
                }
                else if (free < 0 && weight > 0)
                {
                    foreach (var it in ln) it.main = Math.Max(it.minMain, it.main + free * it.v.shrink * it.main / weight);
                }

                // Cross sizes and positions.
                bool oneLine = lines.Count == 1 && !v.wrap;
                foreach (var it in ln)
                {
                    float size = Def(row ? it.v.height : it.v.width, crossSize);
                    // A stretched item on the single line takes the line's cross size below; no need to measure it.
                    if (float.IsNaN(size) && oneLine && AlignOf(v, it.v) == Align.Stretch) size = 0;
                    else if (float.IsNaN(size))
                    {
                        var s = row ? Measure(it.e, it.main, float.NaN, cw, ch) : Measure(it.e, float.NaN, it.main, cw, ch);
                        size = row ? s.y : s.x;
                    }
                    it.cross = Clamp(size, it.v, !row, crossSize);
                }
                float lineCross = oneLine ? crossSize : ln.Max(it => it.cross + (row ? it.m.t + it.m.b : it.m.l + it.m.r));
                foreach (var it in ln)
                {
                    float ms = row ? it.m.t : it.m.l, me = row ? it.m.b : it.m.r;
                    var align = AlignOf(v, it.v);
                    bool autoCross = (row ? it.v.height : it.v.width).keyword != StyleKeyword.Undefined;
                    if (align == Align.Stretch && autoCross) it.cross = Clamp(lineCross - ms - me, it.v, !row, crossSize);
                    float room = lineCross - it.cross - ms - me;
                    it.crossPos = crossOffset + ms + (align == Align.Center ? room / 2 : align == Align.FlexEnd ? room : 0);
                }

                // Main positions.
                float rest = mainSize - ln.Sum(it => it.OuterMain(row)), pos = 0, gap = 0;
                switch (v.justify)
                {
                    case Justify.Center: pos = rest / 2; break;
                    case Justify.FlexEnd: pos = rest; break;
                    case Justify.SpaceBetween: gap = ln.Count > 1 ? Math.Max(0, rest) / (ln.Count - 1) : 0; break;
                    case Justify.SpaceAround: gap = Math.Max(0, rest) / ln.Count; pos = gap / 2; break;
                    case Justify.SpaceEvenly: gap = Math.Max(0, rest) / (ln.Count + 1); pos = gap; break;
                }
                foreach (var it in ln)
                {
                    float ms = row ? it.m.l : it.m.t, me = row ? it.m.r : it.m.b;
                    it.mainPos = v.reverse ? mainSize - pos - ms - it.main : pos + ms;
                    pos += ms + it.main + me + gap;
                }
                crossOffset += lineCross;
            }

            foreach (var it in items)
            {
                float x = inner.l + (row ? it.mainPos : it.crossPos);
                float y = inner.t + (row ? it.crossPos : it.mainPos);
                // Relative offsets move the element without affecting its siblings.
                float left = Def(it.v.left, cw), top = Def(it.v.top, ch), right = Def(it.v.right, cw), bottom = Def(it.v.bottom, ch);
                x += !float.IsNaN(left) ? left : !float.IsNaN(right) ? -right : 0;
                y += !float.IsNaN(top) ? top : !float.IsNaN(bottom) ? -bottom : 0;
                SetRect(it.e, row ? new Rect(x, y, it.main, it.cross) : new Rect(x, y, it.cross, it.main));
                LayoutChildren(it.e);
            }

            // Absolute children, placed against the padding box.
            float pw = w - v.borderLeft - v.borderRight, ph = h - v.borderTop - v.borderBottom;
            foreach (var child in e.m_Children)
            {
                var cv = child.computedStyle.Layout;
                if (cv.none || !cv.absolute) continue;
                var m = Margin(cv, pw);
                float left = Def(cv.left, pw), top = Def(cv.top, ph), right = Def(cv.right, pw), bottom = Def(cv.bottom, ph);
                float gw = !float.IsNaN(left) && !float.IsNaN(right) ? Math.Max(0, pw - left - right - m.l - m.r) : float.NaN;
                float gh = !float.IsNaN(top) && !float.IsNaN(bottom) ? Math.Max(0, ph - top - bottom - m.t - m.b) : float.NaN;
                var s = Measure(child, gw, gh, pw, ph);
                float x = !float.IsNaN(left) ? v.borderLeft + left + m.l : !float.IsNaN(right) ? v.borderLeft + pw - right - m.r - s.x : inner.l + m.l;
                float y = !float.IsNaN(top) ? v.borderTop + top + m.t : !float.IsNaN(bottom) ? v.borderTop + ph - bottom - m.b - s.y : inner.t + m.t;
                SetRect(child, new Rect(x, y, s.x, s.y));
                LayoutChildren(child);
            }
        }
    }
}
