/*
 * Builds a settings panel with two sliders for the context menu's fade delay and fade duration,
 * and keeps them tied to PlayerPrefs. The two properties have no backing fields: each read goes to
 * PlayerPrefs and falls back to the theme defaults on the window frame controller, and each write
 * clamps the value and stores it at once. CreateFormElement builds the sliders and hooks their
 * change events to those properties. Attach, first-layout and detach handlers re-read the stored
 * values and add or remove the hooks. ResetToDefaults writes the theme defaults through the same
 * path and is the only code here that calls PlayerPrefs.Save.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.FormElements
{
    /// <summary>
    /// Settings form for context menu fade delay and fade time.
    /// </summary>
    [UxmlElement]
    public partial class ContextMenuSettingsFormElement : VisualElement
    {
        #region Input Fields

        /// <summary>
        /// Null until CreateFormElement runs, which is why the sync, hook and reset code
        /// null-checks both slider fields.
        /// </summary>
        private Slider _contextMenuFadeDelaySlider;
        private Slider _contextMenuFadeTimeSlider;

        #endregion

        #region Custom Properties

        [UxmlAttribute]
        public float ContextMenuFadeTime
        {
            // Falls back to the theme default, then to 0.5 when the controller or its theme data
            // is missing, so an unset key never reads as zero.
            get => PlayerPrefs.GetFloat(
                "WFW_CONTEXTMENU_FADETIME",
                WindowFrameController.Instance?.themeData?.defaultContextMenuFadeTime ?? 0.5f
            );
            set
            {
                // Uses the same 0–3 range as the duration slider, so a value of 4 written from
                // code is stored as 3.
                value = Mathf.Clamp(value, 0f, 3f);
                // The value is written but not flushed; it reaches disk only on PlayerPrefs.Save,
                // which ResetToDefaults calls.
                PlayerPrefs.SetFloat("WFW_CONTEXTMENU_FADETIME", value);
            }
        }

        [UxmlAttribute]
        public float ContextMenuDelay
        {
            get => PlayerPrefs.GetFloat(
                "WFW_CONTEXTMENU_FADEDELAY",
                WindowFrameController.Instance?.themeData?.defaultContextMenuFadeDelay ?? 0.75f
            );
            set
            {
                // Matches the 0–5 delay slider range, so a value of -1 is stored as 0.
                value = Mathf.Clamp(value, 0f, 5f);
                PlayerPrefs.SetFloat("WFW_CONTEXTMENU_FADEDELAY", value);
            }
        }

        #endregion

        #region Constructor

        public ContextMenuSettingsFormElement()
        {
            style.flexShrink = 0;
            style.unityTextAlign = TextAnchor.MiddleLeft;

            // The sliders exist from here on, before the element is attached to any panel.
            Add(CreateFormElement());

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            // Fires only on the first layout pass and re-reads preferences once the element has
            // geometry.
            RegisterCallbackOnce<GeometryChangedEvent>(OnGeometryChanged);
        }

        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            SyncUIFromPreferences();
        }

        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // Re-adds the slider hooks, because detaching removes them; without this a re-attached
            // form would stop storing changes.
            RegisterCallbacks();
            SyncUIFromPreferences();
        }

        public void SyncUIFromPreferences()
        {
            // Assigning a slider value can raise a change event, which routes the same value back
            // into the property setter.
            if (_contextMenuFadeDelaySlider != null)
                _contextMenuFadeDelaySlider.value = this.ContextMenuDelay;

            if (_contextMenuFadeTimeSlider != null)
                _contextMenuFadeTimeSlider.value = this.ContextMenuFadeTime;
        }

        #endregion

        #region CreateFormElement

        /// <summary>
        /// Builds a title, a container and one timing section. Each slider starts from the stored
        /// value read through its property, and its range and pageSize step match the setter's
        /// clamp.
        /// </summary>
        public VisualElement CreateFormElement()
        {
            var contextMenuSettingsForm = new VisualElement
            {
                name = "ContextMenuSettingsForm"
            };
            contextMenuSettingsForm.AddToClassList("context-menu-settings-form");
            contextMenuSettingsForm.AddToClassList("settings-form");

            var titleLabel = new Label("Context Menu Settings")
            {
                name = "ContextMenuSettingsFormTitle"
            };
            titleLabel.AddToClassList("context-menu-settings-form__title-label");
            titleLabel.AddToClassList("settings-form__title-label");
            titleLabel.AddToClassList("form__label-element");
            contextMenuSettingsForm.Add(titleLabel);

            var formElementsContainer = new VisualElement
            {
                name = "ContextMenuSettingsFormElementsContainer"
            };
            formElementsContainer.AddToClassList("context-menu-settings-form__elements-container");
            formElementsContainer.AddToClassList("settings-form__elements-container");
            contextMenuSettingsForm.Add(formElementsContainer);

            // --- Section: Fade & Timings ---
            var timingSection = new VisualElement { name = "ContextMenuTimingSection" };
            timingSection.AddToClassList("settings-form__section");
            var timingHeader = new Label("Fade & Timings") { name = "ContextMenuTimingHeader" };
            timingHeader.AddToClassList("settings-form__section-header");
            timingSection.Add(timingHeader);
            var timingItems = new VisualElement { name = "ContextMenuTimingItems" };
            timingItems.AddToClassList("settings-form__section-items");
            timingSection.Add(timingItems);

            // Fade Delay (s)
            _contextMenuFadeDelaySlider = new Slider("Fade Delay (s)", 0f, 5f)
            {
                name = "ContextMenuFadeDelaySlider",
                pageSize = 0.1f,
                value = this.ContextMenuDelay,
                showInputField = true,
                tooltip = "Delay in seconds before the context menu begins to fade out."
            };
            _contextMenuFadeDelaySlider.AddToClassList("form__slider-element");
            _contextMenuFadeDelaySlider.labelElement.AddToClassList("form__label-element");
            timingItems.Add(_contextMenuFadeDelaySlider);

            // Fade Duration (s)
            _contextMenuFadeTimeSlider = new Slider("Fade Duration (s)", 0f, 3f)
            {
                name = "ContextMenuFadeTimeSlider",
                pageSize = 0.05f,
                value = this.ContextMenuFadeTime,
                showInputField = true,
                tooltip = "Duration in seconds for the context menu fade animation."
            };
            _contextMenuFadeTimeSlider.AddToClassList("form__slider-element");
            _contextMenuFadeTimeSlider.labelElement.AddToClassList("form__label-element");
            timingItems.Add(_contextMenuFadeTimeSlider);

            formElementsContainer.Add(timingSection);

            // --- Register All Callbacks ---
            RegisterCallbacks();

            return contextMenuSettingsForm;
        }

        /// <summary>
        /// Shared by CreateFormElement and attach handling. It also hooks detach, so that leaving
        /// the panel undoes these registrations.
        /// </summary>
        private void RegisterCallbacks()
        {
            _contextMenuFadeDelaySlider?.RegisterValueChangedCallback(OnContextMenuDelayChanged);
            _contextMenuFadeTimeSlider?.RegisterValueChangedCallback(OnContextMenuFadeTimeChanged);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        /// <summary>
        /// Routes the value through the property so that it is clamped before being stored.
        /// </summary>
        private void OnContextMenuDelayChanged(ChangeEvent<float> evt) => this.ContextMenuDelay = evt.newValue;
        private void OnContextMenuFadeTimeChanged(ChangeEvent<float> evt) => this.ContextMenuFadeTime = evt.newValue;

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            _contextMenuFadeDelaySlider?.UnregisterValueChangedCallback(OnContextMenuDelayChanged);
            _contextMenuFadeTimeSlider?.UnregisterValueChangedCallback(OnContextMenuFadeTimeChanged);
            // Removes its own handler as well; OnAttachToPanel registers it again on the next
            // attach.
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        #endregion

        #region Reset

        public void ResetToDefaults()
        {
            // Follows the same fallback chain as the property getters: the theme values, or else a
            // 0.75 s delay and a 0.5 s duration.
            var themeData = WindowFrameController.Instance?.themeData;
            
            float defaultDelay = themeData != null ? themeData.defaultContextMenuFadeDelay : 0.75f;
            float defaultTime = themeData != null ? themeData.defaultContextMenuFadeTime : 0.5f;

            // 1. Update UI Sliders
            if (_contextMenuFadeDelaySlider != null) _contextMenuFadeDelaySlider.value = defaultDelay;
            // The slider updates come first so the form shows the defaults; while the hooks are
            // active they also store them.
            if (_contextMenuFadeTimeSlider != null) _contextMenuFadeTimeSlider.value = defaultTime;

            // 2. Update the stored preference values
            ContextMenuDelay = defaultDelay;
            // The explicit writes keep preferences correct even when the form is detached and the
            // slider hooks are gone.
            ContextMenuFadeTime = defaultTime;

            // 3. Finalize the persistence
            PlayerPrefs.Save();
        }

        #endregion
    }
}
