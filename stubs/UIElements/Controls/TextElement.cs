// Stand-in for Unity: TextElement, Label and Button.
using System;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        string m_Text = string.Empty;

        public TextElement()
        {
            AddToClassList("unity-text-element");
        }

        // The layout measures this text (fixed width per character).
        public virtual string text
        {
            get => m_Text;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        public bool enableRichText { get; set; } = true;

        string INotifyValueChanged<string>.value
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value)
                    return;
                if (panel == null)
                {
                    m_Text = value;
                    return;
                }
                using (ChangeEvent<string> evt = ChangeEvent<string>.GetPooled(m_Text, value))
                {
                    evt.target = this;
                    m_Text = value;
                    SendEvent(evt);
                }
            }
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue)
        {
            m_Text = newValue ?? string.Empty;
        }
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty)
        {
        }

        public Label(string text)
        {
            AddToClassList("unity-label");
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        Action m_Clicked;

        public Button() : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            m_Clicked = clickEvent;
            // Unlike Unity's Button, this Clickable is not exposed through a clickable property.
            // Handlers can be added only through the constructor or the clicked event.
            this.AddManipulator(new Clickable(() => m_Clicked?.Invoke()));
            RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                m_Clicked?.Invoke();
                evt.StopPropagation();
            });
        }

        public event Action clicked
        {
            add => m_Clicked += value;
            remove => m_Clicked -= value;
        }
    }
}
