// Stand-in for Unity: INotifyValueChanged<T>, BaseField<T> (label element + input element) and Toggle.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler)
                return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler)
                return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";

        TValueType m_Value;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            // Unity's BaseField gets its row layout from the default theme's stylesheet, but this
            // stub sets it as an inline style instead.
            style.flexDirection = FlexDirection.Row;
            labelElement = new Label();
            labelElement.AddToClassList(labelUssClassName);
            this.label = label;
            this.visualInput = visualInput ?? new VisualElement();
            this.visualInput.AddToClassList(inputUssClassName);
            this.visualInput.style.flexGrow = 1;
            hierarchy.Add(this.visualInput);
        }

        public Label labelElement { get; }

        protected VisualElement visualInput { get; }

        // The label element is in the hierarchy only while the label text is not empty.
        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value;
                if (string.IsNullOrEmpty(value))
                    labelElement.RemoveFromHierarchy();
                else if (labelElement.hierarchy.parent != this)
                    hierarchy.Insert(0, labelElement);
            }
        }

        public virtual TValueType value
        {
            get => m_Value;
            set => SetValueAndNotify(value);
        }

        protected void SetValueAndNotify(TValueType newValue)
        {
            if (EqualityComparer<TValueType>.Default.Equals(m_Value, newValue))
                return;
            if (panel == null)
            {
                SetValueWithoutNotify(newValue);
                return;
            }
            using (ChangeEvent<TValueType> evt = ChangeEvent<TValueType>.GetPooled(m_Value, newValue))
            {
                evt.target = this;
                SetValueWithoutNotify(newValue);
                SendEvent(evt);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            m_Value = newValue;
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null)
        {
        }

        public Toggle(string label) : base(label, null)
        {
            AddToClassList("unity-toggle");
            visualInput.AddToClassList("unity-toggle__input");
            var checkmark = new VisualElement();
            checkmark.AddToClassList("unity-toggle__checkmark");
            visualInput.Add(checkmark);
            RegisterCallback<ClickEvent>(evt => value = !value);
            RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                value = !value;
                evt.StopPropagation();
            });
        }
    }
}
