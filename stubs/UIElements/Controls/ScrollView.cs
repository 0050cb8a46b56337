// Stand-in for Unity: ScrollView (viewport, content container, scrollers) and Scroller.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode
    {
        Vertical
    }

    /// <summary>
    /// Unity's ScrollerVisibility also has AlwaysVisible, which this stub lacks.
    /// </summary>
    public enum ScrollerVisibility
    {
        Auto,
        Hidden
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement m_ContentViewport;
        readonly VisualElement m_ContentContainer;
        readonly Scroller m_VerticalScroller;
        readonly Scroller m_HorizontalScroller;
        ScrollerVisibility m_VerticalVisibility;
        ScrollerVisibility m_HorizontalVisibility;
        Vector2 m_ScrollOffset;

        public ScrollView() : this(ScrollViewMode.Vertical)
        {
        }

        // Vertical mode: the content keeps its full height and is moved up inside the clipping viewport.
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            // The mode argument is never read, and the enum here holds only Vertical, so every
            // instance gets the vertical layout. Unity also offers Horizontal and
            // VerticalAndHorizontal modes.
            AddToClassList("unity-scroll-view--vertical");
            var contentAndVertical = new VisualElement { name = "unity-content-and-vertical-scroll-container" };
            contentAndVertical.AddToClassList("unity-scroll-view__content-and-vertical-scroll-container");
            contentAndVertical.style.flexDirection = FlexDirection.Row;
            contentAndVertical.style.flexGrow = 1;
            contentAndVertical.style.flexShrink = 1;
            m_ContentViewport = new VisualElement { name = "unity-content-viewport" };
            m_ContentViewport.AddToClassList("unity-scroll-view__content-viewport");
            m_ContentViewport.style.flexGrow = 1;
            m_ContentViewport.style.flexShrink = 1;
            m_ContentViewport.style.overflow = Overflow.Hidden;
            m_ContentContainer = new VisualElement { name = "unity-content-container" };
            m_ContentContainer.AddToClassList("unity-scroll-view__content-container");
            m_ContentContainer.style.flexShrink = 0;
            m_VerticalScroller = new Scroller(0f, 0f, v => ScrollTo(new Vector2(m_ScrollOffset.x, v)), SliderDirection.Vertical);
            m_VerticalScroller.AddToClassList("unity-scroll-view__vertical-scroller");
            m_HorizontalScroller = new Scroller(0f, 0f, v => ScrollTo(new Vector2(v, m_ScrollOffset.y)), SliderDirection.Horizontal);
            m_HorizontalScroller.AddToClassList("unity-scroll-view__horizontal-scroller");
            m_ContentViewport.hierarchy.Add(m_ContentContainer);
            contentAndVertical.hierarchy.Add(m_ContentViewport);
            contentAndVertical.hierarchy.Add(m_VerticalScroller);
            hierarchy.Add(contentAndVertical);
            hierarchy.Add(m_HorizontalScroller);
            // No WheelEvent callback is registered, so unlike Unity's ScrollView the mouse wheel
            // does not scroll the content. Only the scrollers move it.
            m_ContentViewport.RegisterCallback<GeometryChangedEvent>(evt => UpdateScrollers());
            m_ContentContainer.RegisterCallback<GeometryChangedEvent>(evt => UpdateScrollers());
            UpdateScrollers();
        }

        public override VisualElement contentContainer => m_ContentContainer;

        public ScrollerVisibility verticalScrollerVisibility
        {
            get => m_VerticalVisibility;
            set
            {
                m_VerticalVisibility = value;
                UpdateScrollers();
            }
        }

        public ScrollerVisibility horizontalScrollerVisibility
        {
            get => m_HorizontalVisibility;
            set
            {
                m_HorizontalVisibility = value;
                UpdateScrollers();
            }
        }

        // Shows a scroller (Auto) only while the content is larger than the viewport on its axis.
        void UpdateScrollers()
        {
            Rect content = m_ContentContainer.layout;
            Rect viewport = m_ContentViewport.layout;
            bool known = !float.IsNaN(content.width) && !float.IsNaN(viewport.width);
            float maxX = known ? Mathf.Max(0f, content.width - viewport.width) : 0f;
            float maxY = known ? Mathf.Max(0f, content.height - viewport.height) : 0f;
            Show(m_VerticalScroller, m_VerticalVisibility, maxY);
            Show(m_HorizontalScroller, m_HorizontalVisibility, maxX);
            ScrollTo(m_ScrollOffset);
        }

        static void Show(Scroller scroller, ScrollerVisibility visibility, float max)
        {
            bool shown = visibility == ScrollerVisibility.Auto && max > 0.5f;
            scroller.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            scroller.slider.highValue = max;
        }

        void ScrollTo(Vector2 offset)
        {
            offset.x = Mathf.Clamp(offset.x, 0f, m_HorizontalScroller.slider.highValue);
            offset.y = Mathf.Clamp(offset.y, 0f, m_VerticalScroller.slider.highValue);
            m_ScrollOffset = offset;
            m_VerticalScroller.slider.SetValueWithoutNotify(offset.y);
            m_HorizontalScroller.slider.SetValueWithoutNotify(offset.x);
            var translate = new Translate(-offset.x, -offset.y);
            if (!m_ContentContainer.style.translate.value.Equals(translate) || m_ContentContainer.style.translate.keyword != StyleKeyword.Undefined)
                m_ContentContainer.style.translate = translate;
        }
    }

    public class Scroller : VisualElement
    {
        const float Thickness = 13f;
        const float ButtonStep = 20f;

        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            this.direction = direction;
            bool vertical = direction == SliderDirection.Vertical;
            AddToClassList("unity-scroller");
            AddToClassList(vertical ? "unity-scroller--vertical" : "unity-scroller--horizontal");
            style.flexDirection = vertical ? FlexDirection.Column : FlexDirection.Row;
            slider = new Slider(null, lowValue, highValue, direction) { name = "unity-slider", focusable = false };
            slider.AddToClassList("unity-scroller__slider");
            slider.style.flexGrow = 1;
            slider.RegisterValueChangedCallback(evt => valueChanged?.Invoke(evt.newValue));
            // As Unity's default theme does, the arrow buttons sit over the ends and the slider's
            // margins leave room for them.
            string start = vertical ? "top" : "left", end = vertical ? "bottom" : "right";
            slider.unityDefaults = new Dictionary<string, object> { ["margin-" + start] = new StyleLength(Thickness), ["margin-" + end] = new StyleLength(Thickness) };
            // Each click on an arrow moves the slider once by a fixed step of 20. Unity's arrow
            // buttons are repeat buttons that keep scrolling while they are held.
            lowButton = MakeButton("unity-low-button", "unity-scroller__low-button", -ButtonStep, start);
            highButton = MakeButton("unity-high-button", "unity-scroller__high-button", ButtonStep, end);
            unityDefaults = new Dictionary<string, object> { [vertical ? "min-width" : "min-height"] = new StyleLength(Thickness) };
            hierarchy.Add(lowButton);
            hierarchy.Add(slider);
            hierarchy.Add(highButton);
        }

        public SliderDirection direction { get; }

        public Slider slider { get; }

        public VisualElement lowButton { get; }

        public VisualElement highButton { get; }

        VisualElement MakeButton(string name, string className, float step, string edge)
        {
            var button = new VisualElement { name = name };
            button.AddToClassList(className);
            button.unityDefaults = new Dictionary<string, object>
            {
                ["min-width"] = new StyleLength(Thickness), ["min-height"] = new StyleLength(Thickness),
                ["position"] = new StyleEnum<Position>(Position.Absolute), [edge] = new StyleLength(0f),
            };
            button.AddManipulator(new Clickable(() => slider.value += step));
            return button;
        }
    }
}
