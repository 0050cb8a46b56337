/*
 * A boolean UI Toolkit field drawn as a sliding switch: the base field's input element gets a knob
 * child, and clicks, navigation submits and Return, KeypadEnter or Space key presses each flip the
 * value. Value changes pass through SetValueWithoutNotify, which updates the checked class and
 * refreshes the player theme binding.
 */
using UnityEngine;
using UnityEngine.UIElements;


namespace CALRERA.Extensions
{
    [UxmlElement]
    public partial class SlideToggleControl : BaseField<bool>
    {
        const string USSClassName = "slide-toggle";
        const string LabelUssClassName = USSClassName + "__label";
        const string InputUssClassName = USSClassName + "__input";
        const string InputKnobUssClassName = InputUssClassName + "-knob";
        const string InputCheckedUssClassName = InputUssClassName + "--checked";


        VisualElement m_Input;
        VisualElement m_Knob;
        VisualElement m_Label;


        public SlideToggleControl() : this(null)
        {
        }


        public SlideToggleControl(string label) : base(label, null)
        {
            AddToClassList(USSClassName);

            m_Label = labelElement;
            m_Label?.AddToClassList(LabelUssClassName);

            // The lowercase inputUssClassName is BaseField's own input class, so this finds the
            // input element the base created before the slide-toggle class is added to it.
            m_Input = this.Q(className: inputUssClassName);
            m_Input.AddToClassList(InputUssClassName);

            m_Knob = new VisualElement();
            m_Knob.AddToClassList(InputKnobUssClassName);
            m_Input.Add(m_Knob);

            RegisterCallback<ClickEvent>(evt => OnClick(evt));
            RegisterCallback<KeyDownEvent>(evt => OnKeydownEvent(evt));
            RegisterCallback<NavigationSubmitEvent>(evt => OnSubmit(evt));
        }

        static void OnClick(ClickEvent evt)
        {
            if (evt.currentTarget is SlideToggleControl toggle)
            {
                toggle.ToggleValue();
            }
            // Stopping propagation keeps the click from reaching ancestor elements' handlers.
            evt.StopPropagation();
        }


        static void OnSubmit(NavigationSubmitEvent evt)
        {
            if (evt.currentTarget is SlideToggleControl toggle)
            {
                toggle.ToggleValue();
            }
            evt.StopPropagation();
        }

        static void OnKeydownEvent(KeyDownEvent evt)
        {
            // In player panels key presses are ignored here and left to the NavigationSubmitEvent
            // path.
            if (evt.currentTarget is SlideToggleControl { panel: { contextType: ContextType.Player } })
            {
                return;
            }

            if (evt.keyCode is KeyCode.Return or KeyCode.KeypadEnter or KeyCode.Space)
            {
                if (evt.currentTarget is SlideToggleControl toggle)
                {
                    toggle.ToggleValue();
                }
                evt.StopPropagation();
            }
        }


        void ToggleValue()
        {
            value = !value;
        }

        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);

            // The checked class follows newValue: true adds slide-toggle__input--checked and false
            // removes it, so styles can move the knob.
            m_Input?.EnableInClassList(InputCheckedUssClassName, newValue);
            CALRERA.WindowFramework.Theming.PlayerThemeScopeBinding.RefreshControl(this);
        }
    }
}
