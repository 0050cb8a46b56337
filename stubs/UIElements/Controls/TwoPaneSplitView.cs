// Stand-in for Unity: TwoPaneSplitView (horizontal; the first child is the fixed pane) with its dragline.
namespace UnityEngine.UIElements
{
    public enum TwoPaneSplitViewOrientation
    {
        Horizontal
    }

    public class TwoPaneSplitView : VisualElement
    {
        const float AnchorWidth = 6f;

        readonly VisualElement m_Content;
        readonly VisualElement m_DragLineAnchor;
        VisualElement m_FixedPane;
        bool m_Dragging;
        float m_StartPointer;
        float m_StartDimension;

        public TwoPaneSplitView()
        {
            AddToClassList("unity-two-pane-split-view");
            m_Content = new VisualElement { name = "unity-content-container" };
            m_Content.AddToClassList("unity-two-pane-split-view__content-container");
            m_Content.style.flexGrow = 1;
            m_Content.style.flexDirection = FlexDirection.Row;
            m_DragLineAnchor = new VisualElement { name = "unity-dragline-anchor" };
            m_DragLineAnchor.AddToClassList("unity-two-pane-split-view__dragline-anchor");
            m_DragLineAnchor.AddToClassList("unity-two-pane-split-view__dragline-anchor--horizontal");
            m_DragLineAnchor.style.position = Position.Absolute;
            m_DragLineAnchor.style.top = 0;
            m_DragLineAnchor.style.bottom = 0;
            m_DragLineAnchor.style.width = AnchorWidth;
            m_DragLineAnchor.style.display = DisplayStyle.None;
            var dragLine = new VisualElement { name = "unity-dragline" };
            dragLine.AddToClassList("unity-two-pane-split-view__dragline");
            dragLine.AddToClassList("unity-two-pane-split-view__dragline--horizontal");
            dragLine.style.flexGrow = 1;
            m_DragLineAnchor.Add(dragLine);
            hierarchy.Add(m_Content);
            hierarchy.Add(m_DragLineAnchor);
            RegisterCallback<AttachToPanelEvent>(evt => Init());
            RegisterCallback<GeometryChangedEvent>(evt => Init());
            m_DragLineAnchor.RegisterCallback<PointerDownEvent>(OnPointerDown);
            m_DragLineAnchor.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            m_DragLineAnchor.RegisterCallback<PointerUpEvent>(OnPointerUp);
        }

        public override VisualElement contentContainer => m_Content;

        public float fixedPaneInitialDimension { get; set; } = 100f;

        /// <summary>
        /// Always horizontal here, and the orientation cannot be set, unlike Unity, where
        /// orientation can also be set to vertical; the fixed pane is always the first child, while
        /// Unity lets the fixed pane be chosen by index.
        /// </summary>
        public TwoPaneSplitViewOrientation orientation => TwoPaneSplitViewOrientation.Horizontal;

        // Once two panes are present: the first keeps the initial width, the second takes the rest.
        void Init()
        {
            if (m_Content.childCount < 2)
            {
                m_DragLineAnchor.style.display = DisplayStyle.None;
                return;
            }
            if (m_FixedPane != m_Content[0])
            {
                m_FixedPane = m_Content[0];
                m_FixedPane.style.width = fixedPaneInitialDimension;
                m_FixedPane.style.flexGrow = 0;
                m_FixedPane.style.flexShrink = 0;
                m_Content[1].style.flexGrow = 1;
                m_Content[1].style.flexShrink = 1;
                m_FixedPane.RegisterCallback<GeometryChangedEvent>(evt => UpdateAnchor());
            }
            m_DragLineAnchor.style.display = DisplayStyle.Flex;
            UpdateAnchor();
        }

        void UpdateAnchor()
        {
            if (m_FixedPane == null || float.IsNaN(m_FixedPane.layout.width))
                return;
            m_DragLineAnchor.style.left = m_FixedPane.layout.xMax - AnchorWidth / 2f;
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.button != 0 || m_FixedPane == null)
                return;
            m_Dragging = true;
            m_StartPointer = evt.position.x;
            m_StartDimension = m_FixedPane.layout.width;
            m_DragLineAnchor.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        void OnPointerMove(PointerMoveEvent evt)
        {
            if (!m_Dragging || !m_DragLineAnchor.HasPointerCapture(evt.pointerId))
                return;
            // The fixed pane keeps its min width and leaves the flexed pane its min width.
            float total = m_Content.layout.width;
            float min = MinWidth(m_FixedPane);
            float max = Mathf.Max(min, total - MinWidth(m_Content[1]));
            m_FixedPane.style.width = Mathf.Clamp(m_StartDimension + evt.position.x - m_StartPointer, min, max);
            evt.StopPropagation();
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!m_Dragging)
                return;
            m_Dragging = false;
            if (m_DragLineAnchor.HasPointerCapture(evt.pointerId))
                m_DragLineAnchor.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
        }

        static float MinWidth(VisualElement pane)
        {
            float min = pane.resolvedStyle.minWidth.value;
            return float.IsNaN(min) ? 0f : min;
        }
    }
}
