// Stand-in for Unity: VisualElement (tree, hierarchy vs contentContainer, names, classes, enabled/visible, styles, geometry).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public partial class VisualElement : Focusable
    {
        public static readonly string disabledUssClassName = "unity-disabled";

        // Bumped by anything that can move or resize elements; the panel skips layout while it is unchanged.
        internal static int s_LayoutVersion = 1;

        private string m_Name;
        private readonly List<string> m_Classes = new List<string>();
        internal readonly List<VisualElement> m_Children = new List<VisualElement>();
        internal VisualElement m_HierarchyParent;
        private VisualElement m_LogicalParent;
        internal Panel m_Panel;
        internal readonly List<StyleSheet> m_StyleSheets = new List<StyleSheet>();
        internal readonly InlineStyle m_InlineStyle;
        internal Rect m_Layout = new Rect(0, 0, float.NaN, float.NaN);
        private bool m_EnabledSelf = true;
        private string m_Tooltip;

        public VisualElement()
        {
            m_InlineStyle = new InlineStyle(this);
        }

        public string name
        {
            get => m_Name;
            set { if (m_Name != value) { m_Name = value; InvalidateStyle(true, true); } }
        }

        public object userData { get; set; }
        public string tooltip { get => m_Tooltip ?? string.Empty; set => m_Tooltip = value; }
        public PickingMode pickingMode { get; set; }
        public UsageHints usageHints { get; set; }
        public IPanel panel => m_Panel;
        public IStyle style => m_InlineStyle;
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        // Styles are computed on demand; a change drops the cached result of this element (and its subtree
        // when descendants can see it: selectors or inherited values).
        internal void InvalidateStyle(bool rematch, bool subtree)
        {
            s_LayoutVersion++;
            m_Computed = null;
            if (rematch) m_Matched = null;
            if (!subtree) return;
            foreach (var c in m_Children) c.InvalidateStyle(rematch, true);
        }

        // ---- classes

        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || m_Classes.Contains(className)) return;
            m_Classes.Add(className);
            InvalidateStyle(true, true);
        }

        public void RemoveFromClassList(string className)
        {
            if (m_Classes.Remove(className)) InvalidateStyle(true, true);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public IEnumerable<string> GetClasses() => m_Classes;
        internal List<string> classList => m_Classes;

        // ---- logical tree (through contentContainer)

        public VisualElement parent => m_LogicalParent;
        public virtual VisualElement contentContainer => this;

        public void Add(VisualElement child)
        {
            if (child == null) return;
            var container = contentContainer;
            if (container == this) hierarchy.Add(child);
            else container?.Add(child);
            child.m_LogicalParent = this;
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null) return;
            var container = contentContainer;
            if (container == this) hierarchy.Insert(index, element);
            else container?.Insert(index, element);
            element.m_LogicalParent = this;
        }

        public void Remove(VisualElement element)
        {
            var container = contentContainer;
            if (container == this) hierarchy.Remove(element);
            else container?.Remove(element);
        }

        public void RemoveAt(int index)
        {
            var container = contentContainer;
            if (container == this) hierarchy.RemoveAt(index);
            else container?.RemoveAt(index);
        }

        public void Clear()
        {
            var container = contentContainer;
            if (container == this) hierarchy.Clear();
            else container?.Clear();
        }

        public int childCount => contentContainer == this ? m_Children.Count : contentContainer?.childCount ?? 0;
        public VisualElement this[int key] => contentContainer == this ? m_Children[key] : contentContainer[key];
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer?.IndexOf(element) ?? -1;
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children.ToList() : contentContainer?.Children() ?? Enumerable.Empty<VisualElement>();

        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.m_HierarchyParent)
            {
                if (e.m_HierarchyParent == this) return true;
            }
            return false;
        }

        public void RemoveFromHierarchy()
        {
            m_HierarchyParent?.hierarchy.Remove(this);
        }

        public void BringToFront()
        {
            var p = m_HierarchyParent;
            if (p == null || p.m_Children[p.m_Children.Count - 1] == this) return;
            p.m_Children.Remove(this);
            p.m_Children.Add(this);
            s_LayoutVersion++;
        }

        public void SendToBack()
        {
            var p = m_HierarchyParent;
            if (p == null || p.m_Children[0] == this) return;
            p.m_Children.Remove(this);
            p.m_Children.Insert(0, this);
            s_LayoutVersion++;
        }

        public T GetFirstOfType<T>() where T : class
        {
            for (var e = this; e != null; e = e.m_HierarchyParent)
            {
                if (e is T t) return t;
            }
            return null;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            return m_HierarchyParent?.GetFirstOfType<T>();
        }

        public Hierarchy hierarchy => new Hierarchy(this);

        public struct Hierarchy
        {
            private readonly VisualElement m_Owner;
            internal Hierarchy(VisualElement owner) { m_Owner = owner; }

            public VisualElement parent => m_Owner.m_HierarchyParent;
            public int childCount => m_Owner.m_Children.Count;
            public VisualElement this[int key] => m_Owner.m_Children[key];
            public int IndexOf(VisualElement element) => m_Owner.m_Children.IndexOf(element);
            public IEnumerable<VisualElement> Children() => m_Owner.m_Children.ToList();
            public void Add(VisualElement child) => Insert(m_Owner.m_Children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == m_Owner) throw new ArgumentException("Cannot insert an element into itself");
                if (child.m_HierarchyParent == m_Owner)
                {
                    // Moving within the same parent keeps it attached.
                    int old = m_Owner.m_Children.IndexOf(child);
                    m_Owner.m_Children.RemoveAt(old);
                    if (old < index) index--;
                    m_Owner.m_Children.Insert(Math.Min(index, m_Owner.m_Children.Count), child);
                    s_LayoutVersion++;
                    return;
                }
                child.RemoveFromHierarchy();
                m_Owner.m_Children.Insert(Math.Min(index, m_Owner.m_Children.Count), child);
                child.m_HierarchyParent = m_Owner;
                child.m_LogicalParent = m_Owner;
                child.InvalidateStyle(true, true);
                if (m_Owner.m_Panel != null) child.SetPanel(m_Owner.m_Panel);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.m_HierarchyParent != m_Owner) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(m_Owner.m_Children.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                var child = m_Owner.m_Children[index];
                if (child.m_Panel != null) child.SetPanel(null);
                // Detach callbacks may reorder the siblings (BringToFront), so the child is found again.
                m_Owner.m_Children.Remove(child);
                child.m_HierarchyParent = null;
                child.m_LogicalParent = null;
                child.InvalidateStyle(true, true);
                s_LayoutVersion++;
            }

            public void Clear()
            {
                while (m_Owner.m_Children.Count > 0) RemoveAt(m_Owner.m_Children.Count - 1);
            }
        }

        // ---- panel attach / detach

        internal void SetPanel(Panel newPanel)
        {
            if (m_Panel == newPanel) return;
            var all = new List<VisualElement>();
            Collect(this, all);
            if (m_Panel != null)
            {
                var old = m_Panel;
                foreach (var e in all)
                {
                    using (var evt = DetachFromPanelEvent.GetPooled())
                    {
                        evt.originPanel = old;
                        evt.destinationPanel = newPanel;
                        e.SendEvent(evt);
                    }
                }
                foreach (var e in all) e.m_Panel = null;
            }
            if (newPanel != null)
            {
                foreach (var e in all)
                {
                    e.m_Panel = newPanel;
                    e.m_SentCustom = null;
                }
                foreach (var e in all)
                {
                    using (var evt = AttachToPanelEvent.GetPooled())
                    {
                        evt.originPanel = null;
                        evt.destinationPanel = newPanel;
                        e.SendEvent(evt);
                    }
                }
            }
        }

        internal static void Collect(VisualElement root, List<VisualElement> into)
        {
            into.Add(root);
            foreach (var c in root.m_Children) Collect(c, into);
        }

        // ---- enabled / visible

        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy => m_EnabledSelf && (m_HierarchyParent == null || m_HierarchyParent.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            if (m_EnabledSelf == value) return;
            m_EnabledSelf = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        // The :hover state, set as the pointer enters and leaves the element.
        private bool m_Hovered;
        internal bool hovered
        {
            get => m_Hovered;
            set { if (m_Hovered != value) { m_Hovered = value; InvalidateStyle(true, true); } }
        }

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Empty in this stub; in Unity this marks the element to be redrawn.
        /// </summary>
        public void MarkDirtyRepaint()
        {
        }

        // ---- geometry

        public Rect layout => m_Layout;

        public Rect contentRect
        {
            get
            {
                var c = computedStyle;
                float l = c.Px("padding-left", m_Layout.width) + c.Float("border-left-width");
                float t = c.Px("padding-top", m_Layout.width) + c.Float("border-top-width");
                float r = c.Px("padding-right", m_Layout.width) + c.Float("border-right-width");
                float b = c.Px("padding-bottom", m_Layout.width) + c.Float("border-bottom-width");
                return new Rect(l, t, m_Layout.width - l - r, m_Layout.height - t - b);
            }
        }

        // Top-left of this element in panel coordinates, including translate.
        internal Vector2 WorldOrigin()
        {
            var p = Vector2.zero;
            for (var e = this; e != null; e = e.m_HierarchyParent)
            {
                float x = float.IsNaN(e.m_Layout.x) ? 0 : e.m_Layout.x, y = float.IsNaN(e.m_Layout.y) ? 0 : e.m_Layout.y;
                var tr = e.computedStyle.Get<StyleTranslate>("translate");
                if (tr.keyword == StyleKeyword.Undefined)
                {
                    x += ResolveLength(tr.value.x, e.m_Layout.width);
                    y += ResolveLength(tr.value.y, e.m_Layout.height);
                }
                p += new Vector2(x, y);
            }
            return p;
        }

        internal static float ResolveLength(Length l, float basis)
        {
            if (l.unit == LengthUnit.Percent) return float.IsNaN(basis) ? 0 : basis * l.value / 100f;
            return l.value;
        }

        /// <summary>
        /// Unlike Unity, which applies each element's full transform, this stub adds up only layout
        /// positions and translate along the parent chain, so rotate and scale have no effect on
        /// this rectangle or on WorldToLocal and LocalToWorld.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var o = WorldOrigin();
                return new Rect(o.x, o.y, m_Layout.width, m_Layout.height);
            }
        }

        public Vector2 WorldToLocal(Vector2 p) => p - WorldOrigin();
        public Vector2 LocalToWorld(Vector2 p) => p + WorldOrigin();
        public Rect WorldToLocal(Rect r) => new Rect(WorldToLocal(r.position), r.size);
        public Rect LocalToWorld(Rect r) => new Rect(LocalToWorld(r.position), r.size);

        public override string ToString() => $"{GetType().Name} {name} {m_Layout}";
    }

    public struct VisualElementStyleSheetSet
    {
        private readonly VisualElement m_Element;
        internal VisualElementStyleSheetSet(VisualElement element) { m_Element = element; }

        public int count => m_Element.m_StyleSheets.Count;
        public StyleSheet this[int index] => m_Element.m_StyleSheets[index];
        public bool Contains(StyleSheet sheet) => m_Element.m_StyleSheets.Contains(sheet);

        public void Add(StyleSheet sheet)
        {
            if (sheet == null) throw new ArgumentNullException(nameof(sheet));
            if (m_Element.m_StyleSheets.Contains(sheet)) return;
            m_Element.m_StyleSheets.Add(sheet);
            m_Element.InvalidateStyle(true, true);
        }

        public bool Remove(StyleSheet sheet)
        {
            if (!m_Element.m_StyleSheets.Remove(sheet)) return false;
            m_Element.InvalidateStyle(true, true);
            return true;
        }

        public void Clear()
        {
            m_Element.m_StyleSheets.Clear();
            m_Element.InvalidateStyle(true, true);
        }
    }
}
