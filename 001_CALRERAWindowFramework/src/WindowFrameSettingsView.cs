/*
 * Builds a single-instance settings window. Its body is a scroll view of four settings form
 * elements, and its footer holds two buttons that share the row's width. The reset button restores
 * the controller's settings, then pushes the new values into the tooltip, context menu and window
 * behaviour forms it finds under the controller's root element. It leaves the theme selector form
 * untouched. Clear Prefs only calls the controller and does not refresh any form.
 */
namespace CALRERA.WindowFramework
{
    using CALRERA.WindowFramework.FormElements;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// Settings window for configuring WindowFramework behavior.
    /// </summary>
    public class WindowFrameSettingsView : WindowFrame
    {
        /// <summary>
        /// Initializes a new instance with default settings.
        /// </summary>
        public WindowFrameSettingsView()
        {
            Title = "Window Framework Settings";
            AllowClose = true;
            AllowResize = true;
            AllowMove = true;
            AllowLock = true;
            StartPosition = WindowFramePosition.Center;
            MinWidth = 400;
            MinHeight = 400;
            DefaultWidth = 700;
            DefaultHeight = 790;
            ShowFooter = true;
            ShowHeader = true;
            Locked = false;
            WindowMemoryEnabled = false;
            AllowMultipleInstances = false;
            ParentObjectId = "WindowFrameSettings";

            // Both builders run once per instance, so each settings window owns its own set of
            // form elements.
            Content = CreateContent();
            FooterToolbar = CreateFooter();
        }

        private VisualElement CreateFooter()
        {
            VisualElement container = new();
            // The controller is looked up when clicked, not at construction. The forms shown are
            // then brought up to date with the reset values.
            Button resetButton = new(() =>
            {
                var root = WindowFrameController.Instance.RootElement;
                WindowFrameController.Instance.ResetSettings();
                // Q<T>() returns the first element of that type anywhere under the root, so these
                // calls expect the matching settings form to be in the tree when the button is
                // clicked.
                root.Q<TooltipSettingsFormElement>().ResetToDefaults();
                root.Q<ContextMenuSettingsFormElement>().ResetToDefaults();
                root.Q<WindowBehaviorSettingsFormElement>().SyncUIFromPreferences();
            })
            {
                text = "Reset Settings",
                style = { flexGrow = 1 },
                tooltip = "Reset all settings to default values.",
            };
            Button clearPrefButton = new(() => WindowFrameController.Instance.ClearPreferences(false))
            {
                text = "Clear Prefs",
                style = { flexGrow = 1 },
                tooltip = "Clear all saved preferences and reset to defaults.",
            };

            // Both buttons grow with a factor of 1, so they split the row's spare width evenly.
            container.style.flexDirection = FlexDirection.Row;
            container.style.justifyContent = Justify.SpaceBetween;
            container.style.alignItems = Align.Center;
            container.style.flexGrow = 1;
            container.Add(resetButton);
            container.Add(clearPrefButton);
            return container;
        }

        private VisualElement CreateContent()
        {
            ScrollView content = new()
            {
                name = "WindowFrameSettingsContent",
                style =
                {
                    flexGrow = 1,
                    flexDirection = FlexDirection.Column,
                    justifyContent = Justify.FlexStart,
                },
            };

            // Insertion order is the top-to-bottom order of the forms in the column.
            content.Add(new TooltipSettingsFormElement());
            content.Add(new ContextMenuSettingsFormElement());
            content.Add(new WindowBehaviorSettingsFormElement());
            content.Add(new ThemeSelectorFormElement());
            return content;
        }
    }
}
