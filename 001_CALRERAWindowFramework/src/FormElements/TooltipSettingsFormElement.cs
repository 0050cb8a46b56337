/*
 * Builds a UI Toolkit settings form that edits five tooltip preferences (enabled flag, show delay,
 * hide delay, fade duration, fade type) kept in PlayerPrefs. Each property reads its PlayerPrefs
 * key and falls back to the WindowFrameController theme default, or to a fixed value when no
 * controller or theme exists. The constructor builds the controls from those values, then
 * registers value handlers that write every edit straight back under the same key. The attach,
 * geometry and detach callbacks reload the stored values into the controls without writing them
 * back. ResetToDefaults pushes the defaults into both the controls and PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Scripting;
using CALRERA.Extensions;

namespace CALRERA.WindowFramework.FormElements
{
    [UxmlElement]
    public partial class TooltipSettingsFormElement : VisualElement
    {
        #region Fields

        private bool _tooltipsEnabled;
        [Range(0, 5)]
        private float _tooltipShowDelay;
        [Range(0, 5)]
        private float _tooltipFadeDelay;
        private TooltipFadeType _tooltipFadeType;

        SlideToggleControl _tooltipsEnabledToggle;
        /// <summary>
        /// Edits TooltipFadeTime (key WFW_TOOLTIP_FADETIME) over a 0 to 3 second range, unlike the
        /// two delay sliders, which span 0 to 5.
        /// </summary>
        Slider _toolTipFadeTimeSlider;
        Slider _tooltipShowDelaySlider;
        /// <summary>
        /// Labelled "Hide Delay" on screen but bound to TooltipFadeDelay and the
        /// WFW_TOOLTIP_FADEDELAY key.
        /// </summary>
        Slider _tooltipHideDelaySlider;
        DropdownField _tooltipFadeTypeField;

        [UxmlAttribute]
        public bool TooltipsEnabled
        {
            get
            {
                bool defaultValue = WindowFrameController.Instance?.themeData?.defaultTooltipsEnabled ?? true;
                // The flag is stored as the string from bool.ToString ("True"/"False"). bool.Parse
                // accepts that case-insensitively and throws FormatException for any other stored
                // text. The default applies only while the key is absent.
                return bool.Parse(PlayerPrefs.GetString("WFW_TOOLTIPS_ENABLED", defaultValue.ToString()));
            }
            set => PlayerPrefs.SetString("WFW_TOOLTIPS_ENABLED", value.ToString());
        }

        [UxmlAttribute]
        public float TooltipShowDelay
        {
            get
            {
                float defaultValue = WindowFrameController.Instance?.themeData?.defaultTooltipShowDelay ?? 2f;
                // Once a value is stored under the key, later changes to the theme default no
                // longer affect what this getter returns.
                return PlayerPrefs.GetFloat("WFW_TOOLTIP_SHOWDELAY", defaultValue);
            }
            set => PlayerPrefs.SetFloat("WFW_TOOLTIP_SHOWDELAY", value);
        }

        [UxmlAttribute]
        public float TooltipFadeDelay
        {
            get
            {
                float defaultValue = WindowFrameController.Instance?.themeData?.defaultTooltipFadeDelay ?? 0.75f;
                return PlayerPrefs.GetFloat("WFW_TOOLTIP_FADEDELAY", defaultValue);
            }
            set => PlayerPrefs.SetFloat("WFW_TOOLTIP_FADEDELAY", value);
        }

        [UxmlAttribute]
        public TooltipFadeType TooltipFadeType
        {
            get
            {
                int defaultValue = (int)(WindowFrameController.Instance?.themeData?.defaultTooltipFadeType ?? TooltipFadeType.FadeInAndOut);
                // The enum is stored as its underlying int. The default is cast to int for GetInt
                // and the result is cast back, so with no key and no theme this yields
                // FadeInAndOut.
                return (TooltipFadeType)PlayerPrefs.GetInt("WFW_TOOLTIP_FADETYPE", defaultValue);
            }
            set => PlayerPrefs.SetInt("WFW_TOOLTIP_FADETYPE", (int)value);
        }

        [UxmlAttribute]
        public float TooltipFadeTime
        {
            get
            {
                float defaultValue = WindowFrameController.Instance?.themeData?.defaultTooltipFadeTime ?? 0.5f;
                // The fade duration is the length of the fade animation, distinct from
                // TooltipFadeDelay, which is how long the tooltip lingers before hiding.
                return PlayerPrefs.GetFloat("WFW_TOOLTIP_FADETIME", defaultValue);
            }
            set => PlayerPrefs.SetFloat("WFW_TOOLTIP_FADETIME", value);
        }
    
        #endregion

        #region Constructor Code
        public TooltipSettingsFormElement()
        {
            // A flexShrink of 0 stops a flex-layout parent from squeezing the form below its
            // content size.
            style.flexShrink = 0;
            style.unityTextAlign = TextAnchor.MiddleLeft;
            // CreateFormElement runs first, so every control exists and its value handlers are
            // registered before any panel callback can fire.
            Add(CreateFormElement());
            // Register for both attach and geometry events to handle various scenarios
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            // Fires at most once. Because the attach sync calls UnregisterCallbacks, which also
            // removes this callback, it only runs if layout happens before an attach sync does.
            RegisterCallbackOnce<GeometryChangedEvent>(OnGeometryChanged);
        }

        /// <summary>
        /// Called when the element's geometry has been established. Sync values from instance.
        /// </summary>
        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            // Reloads the controls from PlayerPrefs so they match what is stored at first layout.
            ConfigToInstance();
        }

        /// <summary>
        /// Handles panel attachment to sync values from instance.
        /// </summary>
        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // Runs on the first attach and on every reattach after a detach, picking up preference
            // changes made while the form was off-panel.
            ConfigToInstance();
        }

        #endregion

        public void ConfigToInstance()
        {
            // Detaches the change handlers so that assigning values below does not write them back
            // to PlayerPrefs. This also removes the attach, geometry and detach callbacks.
            // RegisterCallbacks restores the value handlers and detach, and the detach handler
            // registers the attach callback again, so the next attach syncs once more.
            UnregisterCallbacks();

            // The controls are assigned in CreateFormElement. These guards keep the method
            // harmless if one of them was never created.
            if (_tooltipsEnabledToggle != null)
            {
                _tooltipsEnabledToggle.value = TooltipsEnabled;
            }
            if (_toolTipFadeTimeSlider != null)
            {
                _toolTipFadeTimeSlider.value = TooltipFadeTime;
            }
            if (_tooltipShowDelaySlider != null)
            {
                _tooltipShowDelaySlider.value = TooltipShowDelay;
            }
            if (_tooltipHideDelaySlider != null)
            {
                _tooltipHideDelaySlider.value = TooltipFadeDelay;
            }
            if (_tooltipFadeTypeField != null)
            {
                // The dropdown holds enum names, so the stored value is shown via ToString to
                // match the choice strings built in CreateFormElement.
                _tooltipFadeTypeField.value = TooltipFadeType.ToString();
            }

            RegisterCallbacks();
        }

        #region Create Form Elements
        private VisualElement CreateFormElement()
        {
            // Builds the tree: the root form holds a title label and a container, and the
            // container holds three sections, each made of a header label and an items element.
            var formElement = new VisualElement
            {
                name = "TooltipSettingsForm"
            };
            formElement.AddToClassList("tooltip__settings-form");
            formElement.AddToClassList("settings-form");
            var titleLabel = new Label("Tooltip Settings")
            {
                name = "TooltipSettingsFormTitle"
            };
            titleLabel.AddToClassList("tooltip__settings-form-title-label");
            titleLabel.AddToClassList("settings-form__title-label");
            titleLabel.AddToClassList("form__label-element");
            formElement.Add(titleLabel);

            var formElementsContainer = new VisualElement
            {
                name = "TooltipSettingsFormElementsContainer"
            };
            formElementsContainer.AddToClassList("tooltip__settings-form-elements-container");
            formElementsContainer.AddToClassList("settings-form__elements-container");
            formElement.Add(formElementsContainer);

            // === Activation Section ===
            var activationSection = new VisualElement { name = "TooltipActivationSection" };
            activationSection.AddToClassList("settings-form__section");

            var activationHeader = new Label("Activation") { name = "TooltipActivationHeader" };
            activationHeader.AddToClassList("settings-form__section-header");
            activationSection.Add(activationHeader);

            var activationItems = new VisualElement { name = "TooltipActivationItems" };
            activationItems.AddToClassList("settings-form__section-items");
            activationSection.Add(activationItems);

            // Seeded through the initializer before RegisterCallbacks runs, so this first
            // assignment reaches no handler and writes nothing back.
            _tooltipsEnabledToggle = new(label: "Tooltip Enabled")
            {
                name = "TooltipsEnabledToggle",
                tooltip = "Enable or disable tooltips across the entire framework.",
                value = TooltipsEnabled,
            };
            activationItems.Add(_tooltipsEnabledToggle);

            formElementsContainer.Add(activationSection);

            // === Display & Fade Timing Section ===
            var timingSection = new VisualElement { name = "TooltipTimingSection" };
            timingSection.AddToClassList("settings-form__section");

            var timingHeader = new Label("Display & Fade Timing") { name = "TooltipTimingHeader" };
            timingHeader.AddToClassList("settings-form__section-header");
            timingSection.Add(timingHeader);

            var timingItems = new VisualElement { name = "TooltipTimingItems" };
            timingItems.AddToClassList("settings-form__section-items");
            timingSection.Add(timingItems);

            // The constructor arguments are label, low value, high value, direction and a pageSize
            // of 0, which the initializer then overrides with 0.1. showInputField adds a numeric
            // box beside the slider.
            _tooltipShowDelaySlider = new("Show Delay (s)", 0, 5f, SliderDirection.Horizontal, 0)
            {
                name = "TooltipShowDelaySlider",
                value = TooltipShowDelay,
                showInputField = true,
                pageSize = .1f,
                tooltip = "Delay in seconds the mouse must hover before the tooltip appears.",
            };
            _tooltipShowDelaySlider.AddToClassList("form__slider-element");
            _tooltipShowDelaySlider.labelElement.AddToClassList("form__label-element");
            timingItems.Add(_tooltipShowDelaySlider);

            // Steps of 0.1 s like the show delay slider. The fade duration slider below uses 0.05
            // s steps.
            _tooltipHideDelaySlider = new("Hide Delay (s)", 0, 5f, SliderDirection.Horizontal, 0)
            {
                name = "TooltipHideDelaySlider",
                value = TooltipFadeDelay,
                showInputField = true,
                pageSize = .1f,
                tooltip = "Delay in seconds the tooltip remains visible after mouse leaves target.",
            };
            _tooltipHideDelaySlider.AddToClassList("form__slider-element");
            _tooltipHideDelaySlider.labelElement.AddToClassList("form__label-element");
            timingItems.Add(_tooltipHideDelaySlider);

            _toolTipFadeTimeSlider = new("Fade Duration (s)", 0, 3f, SliderDirection.Horizontal, 0)
            {
                name = "ToolTipFadeTimeSlider",
                value = TooltipFadeTime,
                showInputField = true,
                pageSize = .05f,
                tooltip = "Duration in seconds for fade-in and fade-out animations.",
            };
            _toolTipFadeTimeSlider.AddToClassList("form__slider-element");
            _toolTipFadeTimeSlider.labelElement.AddToClassList("form__label-element");
            timingItems.Add(_toolTipFadeTimeSlider);

            formElementsContainer.Add(timingSection);

            // === Animation Section ===
            var animationSection = new VisualElement { name = "TooltipAnimationSection" };
            animationSection.AddToClassList("settings-form__section");

            var animationHeader = new Label("Animation Style") { name = "TooltipAnimationHeader" };
            animationHeader.AddToClassList("settings-form__section-header");
            animationSection.Add(animationHeader);

            var animationItems = new VisualElement { name = "TooltipAnimationItems" };
            animationItems.AddToClassList("settings-form__section-items");
            animationSection.Add(animationItems);

            _tooltipFadeTypeField = new(label:"Fade Type")
            {
                name = "TooltipFadeType",
                tooltip = "Type of fade animation applied to tooltips.",
            };
            _tooltipFadeTypeField.AddToClassList("form__enum-element");
            _tooltipFadeTypeField.AddToClassList("form__dropdown-element");
            _tooltipFadeTypeField.labelElement.AddToClassList("form__label-element");
            // Choices follow Enum.GetValues order, which is ascending by underlying value. The
            // same name strings are parsed back in OnTooltipFadeTypeChanged, so display and
            // storage stay in step.
            foreach (TooltipFadeType type in System.Enum.GetValues(typeof(TooltipFadeType)))
            {
                _tooltipFadeTypeField.choices.Add(type.ToString());
            }
            // Set before the handlers are registered at the end of this method, so it does not
            // trigger a PlayerPrefs write.
            _tooltipFadeTypeField.value = TooltipFadeType.ToString();
            animationItems.Add(_tooltipFadeTypeField);

            formElementsContainer.Add(animationSection);

            // Registers the handlers only after every control has its initial value, so building
            // the form writes no preferences.
            RegisterCallbacks();

            return formElement;
        }
        #endregion

        #region Event Callbacks
        private void RegisterCallbacks()
        {
            // ConfigToInstance calls this after unregistering, so the value handlers are attached
            // again once the synced values are in place.
            _tooltipsEnabledToggle?.RegisterValueChangedCallback(OnTooltipsEnabledChanged);
            _toolTipFadeTimeSlider?.RegisterValueChangedCallback(OnTooltipFadeDurationChanged);
            _tooltipShowDelaySlider?.RegisterValueChangedCallback(OnTooltipShowDelayChanged);
            _tooltipHideDelaySlider?.RegisterValueChangedCallback(OnTooltipFadeDelayChanged);
            _tooltipFadeTypeField?.RegisterValueChangedCallback(OnTooltipFadeTypeChanged);
            // The detach handler is what later re-registers the attach callback, so removing it
            // here would stop reattach syncing.
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnTooltipsEnabledChanged(ChangeEvent<bool> evt)
        {
            // Written as the bool.ToString string so the TooltipsEnabled getter's bool.Parse can
            // read it back.
            PlayerPrefs.SetString("WFW_TOOLTIPS_ENABLED", evt.newValue.ToString());
            // Elements shown while tooltips were off get their tooltips now.
            if (evt.newValue) WindowFrameController.ApplyTooltips();
        }

        private void OnTooltipFadeDurationChanged(ChangeEvent<float> evt)
        {
            // Writes go to PlayerPrefs immediately. Only ResetToDefaults calls PlayerPrefs.Save in
            // this class.
            PlayerPrefs.SetFloat("WFW_TOOLTIP_FADETIME", evt.newValue);
        }

        private void OnTooltipShowDelayChanged(ChangeEvent<float> evt)
        {
            PlayerPrefs.SetFloat("WFW_TOOLTIP_SHOWDELAY", evt.newValue);
        }

        private void OnTooltipFadeDelayChanged(ChangeEvent<float> evt)
        {
            PlayerPrefs.SetFloat("WFW_TOOLTIP_FADEDELAY", evt.newValue);
        }

        private void OnTooltipFadeTypeChanged(ChangeEvent<string> evt)
        {
            // A string that names no member leaves the stored value unchanged. A match goes
            // through the property setter, which stores the member's int.
            if (System.Enum.TryParse(typeof(TooltipFadeType), evt.newValue, out var type))
            {
                TooltipFadeType = (TooltipFadeType)type;
            }
        }

        /// <summary>
        /// Public, so outside code can stop this form from writing preferences. It also removes the
        /// attach callback, after which only the detach handler restores it.
        /// </summary>
        public void UnregisterCallbacks()
        {
            _tooltipsEnabledToggle?.UnregisterValueChangedCallback(OnTooltipsEnabledChanged);
            _toolTipFadeTimeSlider?.UnregisterValueChangedCallback(OnTooltipFadeDurationChanged);
            _tooltipShowDelaySlider?.UnregisterValueChangedCallback(OnTooltipShowDelayChanged);
            _tooltipHideDelaySlider?.UnregisterValueChangedCallback(OnTooltipFadeDelayChanged);
            _tooltipFadeTypeField?.UnregisterValueChangedCallback(OnTooltipFadeTypeChanged);
            UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            UnregisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        public void ResetToDefaults()
        {
            // Get defaults from theme data if available, otherwise use hardcoded defaults
            var themeData = WindowFrameController.Instance?.themeData;
            // Each default is chosen separately: theme value if a theme exists, else the same
            // fallback the property getters use.
            bool defaultEnabled = themeData != null ? themeData.defaultTooltipsEnabled : true;
            float defaultShowDelay = themeData != null ? themeData.defaultTooltipShowDelay : 2f;
            float defaultFadeDelay = themeData != null ? themeData.defaultTooltipFadeDelay : 0.75f;
            float defaultFadeTime = themeData != null ? themeData.defaultTooltipFadeTime : 0.5f;
            var defaultFadeType = themeData != null ? themeData.defaultTooltipFadeType : TooltipFadeType.FadeInAndOut;

            // Update UI controls
            if (_tooltipsEnabledToggle != null)
                _tooltipsEnabledToggle.value = defaultEnabled;
            // With handlers registered, an assignment that actually changes a control fires its
            // change event. The preference is then written here as well as below, and turning the
            // toggle on also calls ApplyTooltips.
            if (_tooltipShowDelaySlider != null)
                _tooltipShowDelaySlider.value = defaultShowDelay;
            if (_tooltipHideDelaySlider != null)
                _tooltipHideDelaySlider.value = defaultFadeDelay;
            if (_toolTipFadeTimeSlider != null)
                _toolTipFadeTimeSlider.value = defaultFadeTime;
            if (_tooltipFadeTypeField != null)
                _tooltipFadeTypeField.value = defaultFadeType.ToString();

            // Save to PlayerPrefs with defaults
            PlayerPrefs.SetString("WFW_TOOLTIPS_ENABLED", defaultEnabled.ToString());
            // These explicit writes cover controls whose value was already the default, since an
            // unchanged value raises no change event.
            PlayerPrefs.SetFloat("WFW_TOOLTIP_SHOWDELAY", defaultShowDelay);
            PlayerPrefs.SetFloat("WFW_TOOLTIP_FADEDELAY", defaultFadeDelay);
            PlayerPrefs.SetFloat("WFW_TOOLTIP_FADETIME", defaultFadeTime);
            PlayerPrefs.SetInt("WFW_TOOLTIP_FADETYPE", (int)defaultFadeType);
            // Flushes all five keys to persistent storage at once, unlike the per-edit handlers.
            PlayerPrefs.Save();
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            // Removes every callback, value handlers included, but keeps the attach callback, so
            // reattaching (reopening, docking as a tab) syncs the controls and restores them.
            UnregisterCallbacks();
            // This re-registers only the attach callback. The value handlers come back when the
            // attach handler's ConfigToInstance runs RegisterCallbacks.
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
        }
        #endregion
    }
}
