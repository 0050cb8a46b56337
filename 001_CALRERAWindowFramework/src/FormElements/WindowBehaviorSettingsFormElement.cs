/*
 * Builds a settings panel of five toggles and one slider for window snapping and docking, and ties
 * each control to a PlayerPrefs key. Each property reads its key with a default taken from the
 * controller's theme data, or from true or 5 when no theme data is reachable, and its setter
 * writes the key at once. CreateFormElement builds the controls, seeds them from those properties
 * and attaches change handlers that copy each new control value back into its property.
 * SyncUIFromPreferences runs on every attach to a panel and on the first geometry change. It
 * reloads the controls from the stored values while the handlers are detached.
 */
using CALRERA.Extensions;
using CALRERA.WindowFramework.Telemetry;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.FormElements
{
    [UxmlElement]
    public partial class WindowBehaviorSettingsFormElement : VisualElement
    {
        // UI Elements
        SlideToggleControl _snappingToggle;
        /// <summary>
        /// Its range is 1 to 10, the same bounds the SnapDistance setter clamps to.
        /// </summary>
        Slider _snapDistanceSlider;
        SlideToggleControl _snapScreenToggle;
        SlideToggleControl _snapWindowsToggle;
        SlideToggleControl _dockingToggle;
        SlideToggleControl _tabDockingToggle;
        
        // Properties bound to UXML and Player Preferences
        [UxmlAttribute]
        public bool SnappingEnabled
        {
            // The default is the theme's value, or true when the controller or its theme data is
            // null. The ?? binds tighter than ?:, so the fallback is picked before it is mapped to
            // 1 or 0. Only a stored 1 reads back as true.
            get => PlayerPrefs.GetInt("WFW_WINDOW_SNAPPING_ENABLED", WindowFrameController.Instance?.themeData?.defaultSnappingEnabled ?? true ? 1 : 0) == 1;
            // Every assignment, UXML attributes included, writes the key at once. All instances of
            // this form therefore share one stored value.
            set => PlayerPrefs.SetInt("WFW_WINDOW_SNAPPING_ENABLED", value ? 1 : 0);
        }
        
        [UxmlAttribute]
        public float SnapDistance
        {
            // Falls back to the theme default, or to 5 with no theme; the value read here is not
            // clamped.
            get => PlayerPrefs.GetFloat("WFW_WINDOW_SNAP_DISTANCE", WindowFrameController.Instance?.themeData?.defaultSnapDistance ?? 5f);
            // The value is clamped to 1 to 10 before it is stored, so 0.5 is saved as 1 and 12 as
            // 10.
            set => PlayerPrefs.SetFloat("WFW_WINDOW_SNAP_DISTANCE", Mathf.Clamp(value, 1f, 10f));
        }
        
        [UxmlAttribute]
        public bool SnapToScreenEdges
        {
            // Follows the SnappingEnabled pattern with its own key, as do the two docking settings
            // below.
            get => PlayerPrefs.GetInt("WFW_WINDOW_SNAP_TO_SCREEN", WindowFrameController.Instance?.themeData?.defaultSnapToScreen ?? true ? 1 : 0) == 1;
            set => PlayerPrefs.SetInt("WFW_WINDOW_SNAP_TO_SCREEN", value ? 1 : 0);
        }
        
        [UxmlAttribute]
        public bool SnapToWindows
        {
            get => PlayerPrefs.GetInt("WFW_WINDOW_SNAP_TO_WINDOWS", WindowFrameController.Instance?.themeData?.defaultSnapToWindows ?? true ? 1 : 0) == 1;
            set => PlayerPrefs.SetInt("WFW_WINDOW_SNAP_TO_WINDOWS", value ? 1 : 0);
        }
        
        [UxmlAttribute]
        public bool DockingEnabled
        {
            get => PlayerPrefs.GetInt("WFW_WINDOW_DOCKING_ENABLED", WindowFrameController.Instance?.themeData?.defaultDockingEnabled ?? true ? 1 : 0) == 1;
            set => PlayerPrefs.SetInt("WFW_WINDOW_DOCKING_ENABLED", value ? 1 : 0);
        }
        
        [UxmlAttribute]
        public bool TabDockingEnabled
        {
            get => PlayerPrefs.GetInt("WFW_WINDOW_TAB_DOCKING_ENABLED", WindowFrameController.Instance?.themeData?.defaultTabDockingEnabled ?? true ? 1 : 0) == 1;
            set => PlayerPrefs.SetInt("WFW_WINDOW_TAB_DOCKING_ENABLED", value ? 1 : 0);
        }

        public WindowBehaviorSettingsFormElement()
        {
            // A flexShrink of 0 keeps a flex parent from squeezing the form below its content
            // size.
            style.flexShrink = 0f;
            style.unityTextAlign = TextAnchor.MiddleLeft;
            Add(CreateFormElement());
            // The setters only write PlayerPrefs and never touch the controls. These two syncs
            // bring the controls up to date with values stored after construction: one runs on
            // each attach, including a reattach, and one runs once after the first layout.
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallbackOnce<GeometryChangedEvent>(OnGeometryChanged);
        }

        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            SyncUIFromPreferences();
        }

        private void OnAttachToPanel(AttachToPanelEvent evt)
        {   
            SyncUIFromPreferences();
        }

        public void SyncUIFromPreferences()
        {
            // The handlers come off first so the values pushed in below are not sent back through
            // the setters. RegisterCallbacks then restores one handler per control.
            UnregisterCallbacks();
            if (_snappingToggle != null) _snappingToggle.value = SnappingEnabled;
            if (_snapDistanceSlider != null) _snapDistanceSlider.value = SnapDistance;
            if (_snapScreenToggle != null) _snapScreenToggle.value = SnapToScreenEdges;
            if (_snapWindowsToggle != null) _snapWindowsToggle.value = SnapToWindows;
            if (_dockingToggle != null) _dockingToggle.value = DockingEnabled;
            if (_tabDockingToggle != null) _tabDockingToggle.value = TabDockingEnabled;
            RegisterCallbacks();
        }

        VisualElement CreateFormElement()
        {
            var element = new VisualElement()
            {
                name = "WindowBehaviorSettingsForm",
                style =
                {
                    flexDirection = FlexDirection.Column,
                    flexShrink = 0f,
                    flexGrow = 1f
                }
            };

            // Stylesheet selectors match these class names, so renaming one drops the styles that
            // target it.
            element.AddToClassList("window-behavior-settings-form");
            element.AddToClassList("settings-form");

            var elementLabel = new Label("Window Snapping & Docking")
            {
                name = "WindowBehaviorSettingsFormTitle"
            };
            elementLabel.AddToClassList("window-behavior-settings-form__title-label");
            elementLabel.AddToClassList("settings-form__title-label");
            elementLabel.AddToClassList("form__label-element");
            element.Add(elementLabel);

            var elementsContainer = new VisualElement()
            {
                name = "WindowBehaviorSettingsFormElementsContainer",
            };
            elementsContainer.AddToClassList("window-behavior-settings-form__elements-container");
            elementsContainer.AddToClassList("window-behavior-settings-form__container");
            elementsContainer.AddToClassList("settings-form__elements-container");
            element.Add(elementsContainer);

            // --- Section 1: Magnetic Snapping ---
            var snappingSection = new VisualElement() { name = "SnappingSection" };
            snappingSection.AddToClassList("settings-form__section");
            
            var snappingHeader = new Label("Magnetic Snapping") { name = "SnappingSectionHeader" };
            snappingHeader.AddToClassList("settings-form__section-header");
            snappingSection.Add(snappingHeader);
            
            var snappingItems = new VisualElement() { name = "SnappingSectionItems" };
            snappingItems.AddToClassList("settings-form__section-items");
            snappingSection.Add(snappingItems);

            // Each control takes its starting value inside its initializer, before
            // RegisterCallbacks runs at the end of this method, so these initial values are not
            // written back to PlayerPrefs.
            _snappingToggle = new SlideToggleControl("Enable Snapping")
            {
                name = "SnappingEnabledToggle",
                tooltip = "Magnetically attracts window edges to screen boundaries and adjacent windows when dragging.",
                value = SnappingEnabled
            };
            snappingItems.Add(_snappingToggle);

            // A pageSize of 1 moves the value by one when the track is clicked, and showInputField
            // adds a numeric box for typed values.
            _snapDistanceSlider = new Slider("Snap Distance (px)", 1f, 10f, SliderDirection.Horizontal)
            {
                name = "SnapDistanceSlider",
                showInputField = true,
                value = SnapDistance,
                pageSize = 1f,
                tooltip = "Threshold distance in pixels before magnetic attraction engages."
            };
            _snapDistanceSlider.style.marginTop = 0f;
            _snapDistanceSlider.style.marginBottom = 0f;
            _snapDistanceSlider.AddToClassList("form__slider-element");
            _snapDistanceSlider.labelElement.AddToClassList("form__label-element");
            snappingItems.Add(_snapDistanceSlider);

            _snapScreenToggle = new SlideToggleControl("Snap to Screen Edges")
            {
                name = "SnapScreenToggle",
                tooltip = "Snaps window edges flush with the visible viewport boundaries.",
                value = SnapToScreenEdges
            };
            snappingItems.Add(_snapScreenToggle);

            _snapWindowsToggle = new SlideToggleControl("Snap to Neighbor Windows")
            {
                name = "SnapWindowsToggle",
                tooltip = "Snaps window edges and corners flush against neighboring active windows.",
                value = SnapToWindows
            };
            snappingItems.Add(_snapWindowsToggle);
            
            elementsContainer.Add(snappingSection);

            // --- Section 2: Docking ---
            var dockingSection = new VisualElement() { name = "DockingSection" };
            dockingSection.AddToClassList("settings-form__section");
            
            var dockingHeader = new Label("Docking & Tab Nesting") { name = "DockingSectionHeader" };
            dockingHeader.AddToClassList("settings-form__section-header");
            dockingSection.Add(dockingHeader);
            
            var dockingItems = new VisualElement() { name = "DockingSectionItems" };
            dockingItems.AddToClassList("settings-form__section-items");
            dockingSection.Add(dockingItems);

            _dockingToggle = new SlideToggleControl("Screen Edge Docking")
            {
                name = "DockingEnabledToggle",
                tooltip = "Drag windows to screen edges to dock into side-by-side or maximized split-screen zones.",
                value = DockingEnabled
            };
            dockingItems.Add(_dockingToggle);

            _tabDockingToggle = new SlideToggleControl("Tabbed Window Nesting")
            {
                name = "TabDockingEnabledToggle",
                tooltip = "Drag windows onto neighbor window headers to nest them as tabs in a sub-header tab bar.",
                value = TabDockingEnabled
            };
            dockingItems.Add(_tabDockingToggle);
            
            elementsContainer.Add(dockingSection);

            RegisterCallbacks();
            return element;
        }

        void RegisterCallbacks()
        {
            _snappingToggle?.RegisterValueChangedCallback(OnSnappingChanged);
            _snapDistanceSlider?.RegisterValueChangedCallback(OnSnapDistanceChanged);
            _snapScreenToggle?.RegisterValueChangedCallback(OnSnapScreenChanged);
            _snapWindowsToggle?.RegisterValueChangedCallback(OnSnapWindowsChanged);
            _dockingToggle?.RegisterValueChangedCallback(OnDockingChanged);
            _tabDockingToggle?.RegisterValueChangedCallback(OnTabDockingChanged);
        }

        /// <summary>
        /// Each method group makes a new delegate, but delegates with the same target and method
        /// compare equal. These calls therefore remove the handlers added by RegisterCallbacks.
        /// </summary>
        void UnregisterCallbacks()
        {
            _snappingToggle?.UnregisterValueChangedCallback(OnSnappingChanged);
            _snapDistanceSlider?.UnregisterValueChangedCallback(OnSnapDistanceChanged);
            _snapScreenToggle?.UnregisterValueChangedCallback(OnSnapScreenChanged);
            _snapWindowsToggle?.UnregisterValueChangedCallback(OnSnapWindowsChanged);
            _dockingToggle?.UnregisterValueChangedCallback(OnDockingChanged);
            _tabDockingToggle?.UnregisterValueChangedCallback(OnTabDockingChanged);
        }

        void OnSnappingChanged(ChangeEvent<bool> evt)
        {
            // Each handler stores the new control value under its key straight away, with no
            // batching.
            SnappingEnabled = evt.newValue;
        }

        void OnSnapDistanceChanged(ChangeEvent<float> evt)
        {
            // Goes through the clamping setter, so an out-of-range value reaches PlayerPrefs as 1
            // or 10.
            SnapDistance = evt.newValue;
        }

        void OnSnapScreenChanged(ChangeEvent<bool> evt)
        {
            SnapToScreenEdges = evt.newValue;
        }

        void OnSnapWindowsChanged(ChangeEvent<bool> evt)
        {
            SnapToWindows = evt.newValue;
        }

        void OnDockingChanged(ChangeEvent<bool> evt)
        {
            DockingEnabled = evt.newValue;
        }

        void OnTabDockingChanged(ChangeEvent<bool> evt)
        {
            TabDockingEnabled = evt.newValue;
        }

        ~WindowBehaviorSettingsFormElement()
        {
            // Detaches the six value-change handlers when the runtime finalizes the element.
            UnregisterCallbacks();
        }
    }
}
