// Stand-in for Unity: Slider (drag container, tracker, dragger, optional input field) and SliderDirection.
using System.Globalization;

namespace UnityEngine.UIElements
{
    public enum SliderDirection
    {
        Horizontal,
        Vertical
    }

    public class Slider : BaseField<float>
    {
        const float DraggerSize = 10f;

        readonly VisualElement m_DragContainer;
        readonly VisualElement m_Dragger;
        TextField m_TextField;
        float m_LowValue;
        float m_HighValue;
        bool m_Dragging;
        float m_GrabOffset;

        public Slider() : this(null)
        {
        }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, null)
        {
            m_LowValue = start;
            m_HighValue = end;
            this.direction = direction;
            this.pageSize = pageSize;
            AddToClassList("unity-base-slider");
            AddToClassList("unity-slider");
            AddToClassList(direction == SliderDirection.Horizontal ? "unity-base-slider--horizontal" : "unity-base-slider--vertical");
            visualInput.AddToClassList("unity-base-slider__input");
            visualInput.AddToClassList("unity-slider__input");

            m_DragContainer = new VisualElement { name = "unity-drag-container" };
            m_DragContainer.AddToClassList("unity-base-slider__drag-container");
            m_DragContainer.style.flexGrow = 1;
            var tracker = new VisualElement { name = "unity-tracker", pickingMode = PickingMode.Ignore };
            tracker.AddToClassList("unity-base-slider__tracker");
            tracker.AddToClassList("unity-slider__tracker");
            tracker.style.position = Position.Absolute;
            m_Dragger = new VisualElement { name = "unity-dragger" };
            m_Dragger.AddToClassList("unity-base-slider__dragger");
            m_Dragger.AddToClassList("unity-slider__dragger");
            m_Dragger.style.position = Position.Absolute;
            if (direction == SliderDirection.Horizontal)
            {
                visualInput.style.flexDirection = FlexDirection.Row;
                m_DragContainer.style.minHeight = DraggerSize;
                tracker.style.left = 0;
                tracker.style.right = 0;
                tracker.style.top = DraggerSize / 2 - 1;
                tracker.style.height = 2;
                m_Dragger.style.minWidth = DraggerSize;
                m_Dragger.style.top = 0;
                m_Dragger.style.bottom = 0;
            }
            else
            {
                visualInput.style.flexDirection = FlexDirection.Column;
                m_DragContainer.style.minWidth = DraggerSize;
                tracker.style.top = 0;
                tracker.style.bottom = 0;
                tracker.style.left = DraggerSize / 2 - 1;
                tracker.style.width = 2;
                m_Dragger.style.minHeight = DraggerSize;
                m_Dragger.style.left = 0;
                m_Dragger.style.right = 0;
            }
            m_DragContainer.Add(tracker);
            m_DragContainer.Add(m_Dragger);
            visualInput.Add(m_DragContainer);

            // Only pointer callbacks are registered, so unlike Unity's Slider, navigation and
            // arrow keys do not change the value.
            m_DragContainer.RegisterCallback<PointerDownEvent>(OnPointerDown);
            m_DragContainer.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            m_DragContainer.RegisterCallback<PointerUpEvent>(OnPointerUp);
            m_DragContainer.RegisterCallback<GeometryChangedEvent>(evt => UpdateDragger());
            m_Dragger.RegisterCallback<GeometryChangedEvent>(evt => UpdateDragger());
            SetValueWithoutNotify(start);
        }

        public SliderDirection direction { get; }

        public float pageSize { get; set; }

        public float lowValue
        {
            get => m_LowValue;
            set
            {
                m_LowValue = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public float highValue
        {
            get => m_HighValue;
            set
            {
                m_HighValue = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public bool showInputField
        {
            get => m_TextField != null;
            set
            {
                if (value == showInputField)
                    return;
                if (value)
                {
                    m_TextField = new TextField { name = "unity-text-field" };
                    m_TextField.AddToClassList("unity-base-slider__text-field");
                    m_TextField.SetValueWithoutNotify(Format(this.value));
                    m_TextField.RegisterValueChangedCallback(OnTextChanged);
                    visualInput.Add(m_TextField);
                }
                else
                {
                    m_TextField.RemoveFromHierarchy();
                    m_TextField = null;
                }
            }
        }

        public override float value
        {
            get => base.value;
            set => SetValueAndNotify(Clamp(value));
        }

        public override void SetValueWithoutNotify(float newValue)
        {
            base.SetValueWithoutNotify(Clamp(newValue));
            m_TextField?.SetValueWithoutNotify(Format(base.value));
            UpdateDragger();
        }

        float Clamp(float v) => m_LowValue <= m_HighValue ? Mathf.Clamp(v, m_LowValue, m_HighValue) : Mathf.Clamp(v, m_HighValue, m_LowValue);

        static string Format(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// The stub TextField takes no typing, so this runs only when code sets the input field's
        /// value.
        /// </summary>
        void OnTextChanged(ChangeEvent<string> evt)
        {
            if (float.TryParse(evt.newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                value = parsed;
            m_TextField.SetValueWithoutNotify(Format(value));
        }

        // Length along the slider axis that the dragger can travel.
        float Travel(out float draggerLength)
        {
            bool horizontal = direction == SliderDirection.Horizontal;
            draggerLength = horizontal ? m_Dragger.layout.width : m_Dragger.layout.height;
            if (float.IsNaN(draggerLength))
                draggerLength = 0f;
            float length = horizontal ? m_DragContainer.layout.width : m_DragContainer.layout.height;
            return float.IsNaN(length) ? 0f : Mathf.Max(0f, length - draggerLength);
        }

        float Fraction => Mathf.Approximately(m_HighValue, m_LowValue) ? 0f : (value - m_LowValue) / (m_HighValue - m_LowValue);

        void UpdateDragger()
        {
            if (m_Dragger == null)
                return;
            float offset = Fraction * Travel(out _);
            if (direction == SliderDirection.Horizontal)
                m_Dragger.style.left = offset;
            else
                m_Dragger.style.top = offset;
        }

        float AxisPosition(Vector3 panelPosition)
        {
            Vector2 local = m_DragContainer.WorldToLocal(panelPosition);
            return direction == SliderDirection.Horizontal ? local.x : local.y;
        }

        void SetFromDraggerOffset(float offset)
        {
            float travel = Travel(out _);
            float fraction = travel <= 0f ? 0f : Mathf.Clamp01(offset / travel);
            value = m_LowValue + fraction * (m_HighValue - m_LowValue);
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.button != 0)
                return;
            float position = AxisPosition(evt.position);
            float travel = Travel(out float draggerLength);
            float draggerStart = Fraction * travel;
            bool onDragger = evt.target is VisualElement target && (target == m_Dragger || m_Dragger.Contains(target));
            if (!onDragger && pageSize > 0f)
            {
                // A press on the track beside the dragger moves the value by one page towards the pointer.
                float step = position < draggerStart ? -pageSize : pageSize;
                value += m_HighValue >= m_LowValue ? step : -step;
                evt.StopPropagation();
                return;
            }
            m_GrabOffset = onDragger ? position - draggerStart : draggerLength / 2f;
            if (!onDragger)
                SetFromDraggerOffset(position - m_GrabOffset);
            m_Dragging = true;
            m_DragContainer.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        void OnPointerMove(PointerMoveEvent evt)
        {
            if (!m_Dragging || !m_DragContainer.HasPointerCapture(evt.pointerId))
                return;
            SetFromDraggerOffset(AxisPosition(evt.position) - m_GrabOffset);
            evt.StopPropagation();
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!m_Dragging)
                return;
            m_Dragging = false;
            if (m_DragContainer.HasPointerCapture(evt.pointerId))
                m_DragContainer.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
        }
    }
}
