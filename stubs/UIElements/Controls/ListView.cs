// Stand-in for Unity: ListView (one row per item, no virtualisation; a press on a row selects it).
using System;
using System.Collections;

namespace UnityEngine.UIElements
{
    public class ListView : VisualElement
    {
        readonly ScrollView m_ScrollView;
        Func<VisualElement> m_MakeItem;
        Action<VisualElement, int> m_BindItem;
        IList m_ItemsSource;
        float m_FixedItemHeight = 22f;
        int m_SelectedIndex = -1;

        public ListView()
        {
            AddToClassList("unity-collection-view");
            AddToClassList("unity-list-view");
            m_ScrollView = new ScrollView { name = "unity-list-view__scroll-view" };
            m_ScrollView.AddToClassList("unity-collection-view__scroll-view");
            m_ScrollView.style.flexGrow = 1;
            hierarchy.Add(m_ScrollView);
        }

        public Func<VisualElement> makeItem
        {
            get => m_MakeItem;
            set
            {
                m_MakeItem = value;
                Rebuild();
            }
        }

        public Action<VisualElement, int> bindItem
        {
            get => m_BindItem;
            set
            {
                m_BindItem = value;
                Rebuild();
            }
        }

        public IList itemsSource
        {
            get => m_ItemsSource;
            set
            {
                m_ItemsSource = value;
                Rebuild();
            }
        }

        public float fixedItemHeight
        {
            get => m_FixedItemHeight;
            set
            {
                m_FixedItemHeight = value;
                Rebuild();
            }
        }

        /// <summary>
        /// This is read-only here, whereas Unity's ListView also lets selectedIndex be set.
        /// </summary>
        public int selectedIndex => m_SelectedIndex;

        /// <summary>
        /// Unlike Unity's ListView, a selection made here raises no selection-changed callback,
        /// whether it comes from this call or from a press on a row. Only the stored index and the
        /// selected class on the rows change.
        /// </summary>
        public void SetSelection(int index)
        {
            m_SelectedIndex = m_ItemsSource != null && index >= 0 && index < m_ItemsSource.Count ? index : -1;
            for (int i = 0; i < m_ScrollView.childCount; i++)
                m_ScrollView[i].EnableInClassList("unity-collection-view__item--selected", i == m_SelectedIndex);
        }

        // Makes and binds a fresh row for every item.
        public void Rebuild()
        {
            m_ScrollView.Clear();
            if (m_ItemsSource == null || m_MakeItem == null)
                return;
            for (int i = 0; i < m_ItemsSource.Count; i++)
            {
                VisualElement row = m_MakeItem();
                row.AddToClassList("unity-collection-view__item");
                row.AddToClassList("unity-list-view__item");
                row.style.height = m_FixedItemHeight;
                row.style.flexShrink = 0;
                int index = i;
                row.RegisterCallback<PointerDownEvent>(evt => SetSelection(index));
                m_ScrollView.Add(row);
                m_BindItem?.Invoke(row, i);
            }
            SetSelection(m_SelectedIndex);
        }
    }
}
