/*
 * Turns static C# events from WindowFrame and WindowFrameController into Visual Scripting EventBus
 * events, so graphs can react when windows are added or removed and when the theme changes. When a
 * graph starts listening, each unit attaches a static handler to the framework event. That handler
 * re-raises the event on the EventBus under a fixed hook name, and the base EventUnit then calls
 * AssignArguments to fill the output ports before the graph runs. A static counter per class
 * counts the listening unit instances, so the shared handler is detached only when the last one
 * stops. The string returned by GetHook must match the one passed to EventBus.Trigger.
 */
using System.Collections.Generic;
using Unity.VisualScripting;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.VisualScripting
{
    // -------------------------------------------------------------------------
    // Window Opened / Window Added Event
    // -------------------------------------------------------------------------

    /// <summary>Triggered when a window frame is added.</summary>
    [UnitTitle("On Window Opened")]
    [UnitCategory("Events/Window Framework")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class OnWindowAddedEventUnit : EventUnit<WindowFrame>
    {
        /// <summary>
        /// Filled per event with the frame the framework event passed. AssignArguments allows it to
        /// be null.
        /// </summary>
        [DoNotSerialize]
        public ValueOutput windowFrame { get; private set; }

        [DoNotSerialize]
        public ValueOutput windowTitle { get; private set; }

        /// <summary>
        /// Returning true makes the base EventUnit register this unit for the hook from GetHook, so
        /// EventBus.Trigger calls on that hook reach it.
        /// </summary>
        protected override bool register => true;

        /// <summary>Units listening now; the last one to stop removes the static handler.</summary>
        private static int _listening;

        /// <summary>
        /// The hook carries no target, so every listening graph receives every window-added
        /// trigger. The name must stay identical to the one in OnWindowAddedHandler, or this unit
        /// never fires.
        /// </summary>
        public override EventHook GetHook(GraphReference reference)
        {
            return new EventHook("OnWindowFrameAdded");
        }

        protected override void Definition()
        {
            base.Definition();
            windowFrame = ValueOutput<WindowFrame>("Window");
            windowTitle = ValueOutput<string>("Title");
        }

        protected override void AssignArguments(Flow flow, WindowFrame data)
        {
            flow.SetValue(windowFrame, data);
            // A null frame produces an empty title instead of a null dereference.
            flow.SetValue(windowTitle, data != null ? data.Title : string.Empty);
        }

        public override void StartListening(GraphStack stack)
        {
            base.StartListening(stack);
            // The counter, not the delegate list, records how many units listen. Removing before
            // adding keeps the static handler attached at most once, even though every instance
            // runs this. Example: two graphs start, so the count is 2 with one subscription; one
            // stops, the count is 1 and the handler stays; the other stops, the count is 0 and the
            // handler is removed.
            _listening++;
            WindowFrame.OnWindowFrameAdded -= OnWindowAddedHandler;
            WindowFrame.OnWindowFrameAdded += OnWindowAddedHandler;
        }

        public override void StopListening(GraphStack stack)
        {
            base.StopListening(stack);
            // The decrement happens before the comparison, so only the call that brings the count
            // to exactly zero detaches the handler.
            if (--_listening == 0) WindowFrame.OnWindowFrameAdded -= OnWindowAddedHandler;
        }

        /// <summary>
        /// Being static, this is the same method for every instance, so the -= in StartListening
        /// and StopListening matches the delegate that was added.
        /// </summary>
        private static void OnWindowAddedHandler(WindowFrame window)
        {
            // A new hook with the same name and no target reaches every unit registered under that
            // name.
            EventBus.Trigger(new EventHook("OnWindowFrameAdded"), window);
        }
    }

    // -------------------------------------------------------------------------
    // Window Closed / Window Removed Event
    // -------------------------------------------------------------------------

    /// <summary>Triggered when a window frame is removed.</summary>
    [UnitTitle("On Window Closed")]
    [UnitCategory("Events/Window Framework")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class OnWindowRemovedEventUnit : EventUnit<WindowFrame>
    {
        [DoNotSerialize]
        public ValueOutput windowFrame { get; private set; }

        [DoNotSerialize]
        public ValueOutput windowTitle { get; private set; }

        protected override bool register => true;

        /// <summary>Units listening now; the last one to stop removes the static handler.</summary>
        private static int _listening;

        /// <summary>
        /// Works like the added-window unit, with its own hook name and its own static counter. The
        /// two classes never share a subscription.
        /// </summary>
        public override EventHook GetHook(GraphReference reference)
        {
            return new EventHook("OnWindowFrameRemoved");
        }

        protected override void Definition()
        {
            base.Definition();
            windowFrame = ValueOutput<WindowFrame>("Window");
            windowTitle = ValueOutput<string>("Title");
        }

        protected override void AssignArguments(Flow flow, WindowFrame data)
        {
            flow.SetValue(windowFrame, data);
            // As with added windows, a null frame yields an empty Title.
            flow.SetValue(windowTitle, data != null ? data.Title : string.Empty);
        }

        public override void StartListening(GraphStack stack)
        {
            base.StartListening(stack);
            // Remove-then-add keeps one subscription while the counter tracks how many units are
            // listening.
            _listening++;
            WindowFrame.OnWindowFrameRemoved -= OnWindowRemovedHandler;
            WindowFrame.OnWindowFrameRemoved += OnWindowRemovedHandler;
        }

        public override void StopListening(GraphStack stack)
        {
            base.StopListening(stack);
            // Only the last unit to stop removes the handler from OnWindowFrameRemoved.
            if (--_listening == 0) WindowFrame.OnWindowFrameRemoved -= OnWindowRemovedHandler;
        }

        private static void OnWindowRemovedHandler(WindowFrame window)
        {
            EventBus.Trigger(new EventHook("OnWindowFrameRemoved"), window);
        }
    }

    // -------------------------------------------------------------------------
    // Theme Changed Event
    // -------------------------------------------------------------------------

    /// <summary>Triggered when the active theme changes.</summary>
    [UnitTitle("On Theme Changed")]
    [UnitCategory("Events/Window Framework")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrameThemeData))]
    public class OnThemeChangedEventUnit : EventUnit<ThemeChangeEventData>
    {
        [DoNotSerialize]
        public ValueOutput themeIndex { get; private set; }

        [DoNotSerialize]
        public ValueOutput themeName { get; private set; }

        protected override bool register => true;

        /// <summary>Units listening now; the last one to stop removes the static handler.</summary>
        private static int _listening;

        /// <summary>
        /// The hook name must match the one used in OnThemeChangedHandler.
        /// </summary>
        public override EventHook GetHook(GraphReference reference)
        {
            return new EventHook("OnWindowFrameworkThemeChanged");
        }

        protected override void Definition()
        {
            base.Definition();
            themeIndex = ValueOutput<int>("Theme Index");
            themeName = ValueOutput<string>("Theme Name");
        }

        protected override void AssignArguments(Flow flow, ThemeChangeEventData data)
        {
            // The values come from the data that OnThemeChangedHandler builds, not from the style
            // sheet lists the controller event carries.
            flow.SetValue(themeIndex, data.ThemeIndex);
            flow.SetValue(themeName, data.ThemeName);
        }

        public override void StartListening(GraphStack stack)
        {
            base.StartListening(stack);
            _listening++;
            // Subscribes to the controller's static OnThemeChanged, so the same counter scheme
            // applies here.
            WindowFrameController.OnThemeChanged -= OnThemeChangedHandler;
            WindowFrameController.OnThemeChanged += OnThemeChangedHandler;
        }

        public override void StopListening(GraphStack stack)
        {
            base.StopListening(stack);
            if (--_listening == 0) WindowFrameController.OnThemeChanged -= OnThemeChangedHandler;
        }

        /// <summary>
        /// Ignores both sheet lists and reads the controller's current state instead. The index
        /// falls back to 0 when there is no controller. The name falls back to "Default" when the
        /// controller or theme data is missing, or the index is outside Themes. Example: with 3
        /// themes and ActiveThemeIndex 5, the event reports index 5 and the name "Default".
        /// </summary>
        private static void OnThemeChangedHandler(List<StyleSheet> newSheets, List<StyleSheet> oldSheets)
        {
            var eventData = new ThemeChangeEventData
            {
                ThemeIndex = WindowFrameController.Instance != null ? WindowFrameController.Instance.ActiveThemeIndex : 0,
                ThemeName = WindowFrameController.Instance != null && WindowFrameController.Instance.themeData != null
                    ? (WindowFrameController.Instance.ActiveThemeIndex >= 0 && WindowFrameController.Instance.ActiveThemeIndex < WindowFrameController.Instance.themeData.Themes.Count
                        ? WindowFrameController.Instance.themeData.Themes[WindowFrameController.Instance.ActiveThemeIndex].name
                        : "Default")
                    : "Default"
            };
            EventBus.Trigger(new EventHook("OnWindowFrameworkThemeChanged"), eventData);
        }
    }
}
