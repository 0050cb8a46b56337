// Stand-in for Unity: TextField (value set in code; no keyboard editing) and DropdownField with its choice menu.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextField : BaseField<string>
    {
        readonly TextElement m_TextElement;
        int m_MaxLength = -1;

        public TextField() : this(null)
        {
        }

        public TextField(string label) : base(label, null)
        {
            AddToClassList("unity-base-text-field");
            AddToClassList("unity-text-field");
            visualInput.name = "unity-text-input";
            visualInput.AddToClassList("unity-base-text-field__input");
            visualInput.AddToClassList("unity-text-field__input");
            m_TextElement = new TextElement { pickingMode = PickingMode.Ignore };
            m_TextElement.AddToClassList("unity-text-element--inner-input-field-component");
            visualInput.Add(m_TextElement);
            SetValueWithoutNotify(string.Empty);
        }

        // Negative means no limit; a longer value is cut.
        public int maxLength
        {
            get => m_MaxLength;
            set
            {
                m_MaxLength = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public override string value
        {
            get => base.value;
            set => SetValueAndNotify(Limit(value));
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(Limit(newValue));
            ((INotifyValueChanged<string>)m_TextElement)?.SetValueWithoutNotify(base.value);
        }

        string Limit(string v)
        {
            v ??= string.Empty;
            return m_MaxLength >= 0 && v.Length > m_MaxLength ? v.Substring(0, m_MaxLength) : v;
        }
    }

    public class DropdownField : BaseField<string>
    {
        readonly TextElement m_TextElement;
        VisualElement m_Menu;

        public DropdownField() : this(null)
        {
        }

        public DropdownField(string label) : base(label, null)
        {
            AddToClassList("unity-base-popup-field");
            AddToClassList("unity-popup-field");
            visualInput.AddToClassList("unity-base-popup-field__input");
            visualInput.AddToClassList("unity-popup-field__input");
            m_TextElement = new TextElement { pickingMode = PickingMode.Ignore };
            m_TextElement.AddToClassList("unity-base-popup-field__text");
            m_TextElement.style.flexGrow = 1;
            var arrow = new VisualElement { pickingMode = PickingMode.Ignore };
            arrow.AddToClassList("unity-base-popup-field__arrow");
            visualInput.style.flexDirection = FlexDirection.Row;
            visualInput.Add(m_TextElement);
            visualInput.Add(arrow);
            visualInput.RegisterCallback<ClickEvent>(evt => OpenMenu());
            RegisterCallback<NavigationSubmitEvent>(evt => OpenMenu());
            RegisterCallback<DetachFromPanelEvent>(evt => CloseMenu());
        }

        public List<string> choices { get; set; } = new List<string>();

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            ((INotifyValueChanged<string>)m_TextElement)?.SetValueWithoutNotify(newValue);
        }

        // The menu covers the panel; a press outside its items closes it, a click on an item picks that choice.
        void OpenMenu()
        {
            if (panel == null || m_Menu != null)
                return;
            m_Menu = new VisualElement();
            m_Menu.AddToClassList("unity-base-dropdown");
            m_Menu.style.position = Position.Absolute;
            m_Menu.style.left = 0;
            m_Menu.style.top = 0;
            m_Menu.style.right = 0;
            m_Menu.style.bottom = 0;
            // This stub's menu answers only pointer input and lays every item out with no
            // scrolling. Unity's dropdown menu also responds to navigation, such as cancel to
            // close it, and scrolls long lists.
            m_Menu.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.target == m_Menu)
                    CloseMenu();
            });
            Rect anchor = visualInput.worldBound;
            var list = new VisualElement();
            list.AddToClassList("unity-base-dropdown__container-inner");
            list.style.position = Position.Absolute;
            list.style.left = anchor.x;
            list.style.top = anchor.yMax;
            list.style.minWidth = anchor.width;
            foreach (string choice in choices)
            {
                var item = new Label(choice);
                item.AddToClassList("unity-base-dropdown__item");
                if (choice == value)
                    item.AddToClassList("unity-base-dropdown__item--checked");
                item.RegisterCallback<ClickEvent>(evt =>
                {
                    CloseMenu();
                    value = choice;
                });
                list.Add(item);
            }
            m_Menu.Add(list);
            panel.visualTree.Add(m_Menu);
        }

        void CloseMenu()
        {
            m_Menu?.RemoveFromHierarchy();
            m_Menu = null;
        }
    }
}
