/*
 * Connects the window framework to Unity Visual Scripting in two directions. WindowScriptingBridge
 * listens to static window-added, window-removed and theme-changed events while it is enabled and
 * forwards each as a named custom event to a graph object. Its public methods let a graph or other
 * callers act on windows by name or switch themes. The graph nodes below do similar work as flow
 * or value units. Most of them resolve their target from a connected WindowFrame first and fall
 * back to a lookup by title or element name in the controller's active window list.
 */
using System;
using System.Collections.Generic;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UIElements;
using CALRERA.WindowFramework.Telemetry;

namespace CALRERA.WindowFramework.VisualScripting
{
    /// <summary>
    /// Bridge component that triggers custom events for Unity Visual Scripting/Bolt when window framework events occur.
    /// </summary>
    [AddComponentMenu("Window Framework/Visual Scripting/Window Scripting Bridge")]
    public class WindowScriptingBridge : MonoBehaviour
    {
        [Header("Target Graph Object")]
        [Tooltip("Optional GameObject hosting the ScriptMachine. Defaults to this GameObject if null.")]
        [SerializeField] private GameObject _targetGraphObject;

        /// <summary>
        /// Unity's overloaded != on GameObject also treats a destroyed object as null, so a
        /// destroyed target falls back to this GameObject rather than throwing.
        /// </summary>
        private GameObject TargetObject => _targetGraphObject != null ? _targetGraphObject : this.gameObject;

        [Header("Custom Event Names")]
        [Tooltip("Triggered when a window is opened/added to the hierarchy.")]
        [SerializeField] private string _onWindowOpenedEvent = "OnWindowOpened";

        [Tooltip("Triggered when a window is closed/removed from the hierarchy.")]
        [SerializeField] private string _onWindowClosedEvent = "OnWindowClosed";

        [Tooltip("Triggered when the runtime theme is changed.")]
        [SerializeField] private string _onThemeChangedEvent = "OnThemeChanged";

        /// <summary>
        /// The three events are reached through type names, so they are static and outlive this
        /// component; subscribing here and unsubscribing in OnDisable keeps the handler lists
        /// balanced across enable and disable cycles.
        /// </summary>
        private void OnEnable()
        {
            WindowFrame.OnWindowFrameAdded += HandleWindowAdded;
            WindowFrame.OnWindowFrameRemoved += HandleWindowRemoved;
            WindowFrameController.OnThemeChanged += HandleThemeChanged;
        }

        /// <summary>
        /// Without these removals, a disabled or destroyed bridge would stay referenced by the
        /// static events and keep receiving callbacks.
        /// </summary>
        private void OnDisable()
        {
            WindowFrame.OnWindowFrameAdded -= HandleWindowAdded;
            WindowFrame.OnWindowFrameRemoved -= HandleWindowRemoved;
            WindowFrameController.OnThemeChanged -= HandleThemeChanged;
        }

        /// <summary>
        /// Forwards a window addition to the graph as one string argument: the window's title, or
        /// an empty string when the event passes a null window.
        /// </summary>
        private void HandleWindowAdded(WindowFrame window)
        {
            if (string.IsNullOrEmpty(_onWindowOpenedEvent)) return;
            // The timestamp is taken before dispatch and handed to the closing log entry, so that
            // entry is tied to when dispatch began.
            double start = Time.realtimeSinceStartupAsDouble;
            WindowFrameTelemetry.LogOperation("GRAPH_WINDOW_OPEN_EVENT", TelemetryChannel.VisualScripting, nameof(WindowScriptingBridge), "Dispatching");
            // The finally block writes the "returned" entry even if a graph listener throws during
            // the trigger; the exception itself still propagates to whoever raised the event.
            try
            {
                CustomEvent.Trigger(TargetObject, _onWindowOpenedEvent, window != null ? window.Title : string.Empty);
            }
            finally
            {
                WindowFrameTelemetry.LogOperation("GRAPH_WINDOW_OPEN_EVENT_RETURNED", TelemetryChannel.VisualScripting, nameof(WindowScriptingBridge), "Returned", start);
            }
        }

        /// <summary>
        /// Mirrors HandleWindowAdded for removals, with its own event name and telemetry operation
        /// names.
        /// </summary>
        private void HandleWindowRemoved(WindowFrame window)
        {
            if (string.IsNullOrEmpty(_onWindowClosedEvent)) return;
            double start = Time.realtimeSinceStartupAsDouble;
            WindowFrameTelemetry.LogOperation("GRAPH_WINDOW_CLOSE_EVENT", TelemetryChannel.VisualScripting, nameof(WindowScriptingBridge), "Dispatching");
            try
            {
                CustomEvent.Trigger(TargetObject, _onWindowClosedEvent, window != null ? window.Title : string.Empty);
            }
            finally
            {
                WindowFrameTelemetry.LogOperation("GRAPH_WINDOW_CLOSE_EVENT_RETURNED", TelemetryChannel.VisualScripting, nameof(WindowScriptingBridge), "Returned", start);
            }
        }

        /// <summary>
        /// Both sheet lists are ignored; the graph receives only the name of the active theme.
        /// </summary>
        private void HandleThemeChanged(List<StyleSheet> newSheets, List<StyleSheet> oldSheets)
        {
            if (string.IsNullOrEmpty(_onThemeChangedEvent)) return;
            // Falls back to "Default" when there is no controller, no theme data, or an index
            // outside the list. For example, with three themes an index of 3 or -1 yields
            // "Default", while an index of 1 yields the second theme's name.
            string activeThemeName = WindowFrameController.Instance != null && WindowFrameController.Instance.themeData != null
                ? (WindowFrameController.Instance.ActiveThemeIndex >= 0 && WindowFrameController.Instance.ActiveThemeIndex < WindowFrameController.Instance.themeData.Themes.Count
                    ? WindowFrameController.Instance.themeData.Themes[WindowFrameController.Instance.ActiveThemeIndex].name
                    : "Default")
                : "Default";
            CustomEvent.Trigger(TargetObject, _onThemeChangedEvent, activeThemeName);
        }

        /// <summary>Show a window by its title or visual element name.</summary>
        public void ShowWindow(string windowName)
        {
            // A null or empty name, or a missing controller, makes this a silent no-op.
            if (string.IsNullOrEmpty(windowName) || WindowFrameController.Instance == null) return;
            // Find returns the first window whose title or element name equals the argument, using
            // case-sensitive matching; when two windows share a name, only the earlier one in the
            // list is affected.
            WindowFrame window = WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == windowName || w.name == windowName);
            window?.Show();
        }

        /// <summary>Hide a window by its title or visual element name.</summary>
        public void HideWindow(string windowName)
        {
            // Same lookup rules as ShowWindow; an unmatched name does nothing.
            if (string.IsNullOrEmpty(windowName) || WindowFrameController.Instance == null) return;
            WindowFrame window = WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == windowName || w.name == windowName);
            window?.Hide();
        }

        /// <summary>Toggle visibility of a window by its title or visual element name.</summary>
        public void ToggleWindow(string windowName)
        {
            if (string.IsNullOrEmpty(windowName) || WindowFrameController.Instance == null) return;
            WindowFrame window = WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == windowName || w.name == windowName);
            if (window != null)
            {
                // A window counts as shown only when it is visible and its resolved display is
                // Flex. For example, a visible window whose display resolves to None is shown
                // rather than hidden.
                if (window.visible && window.resolvedStyle.display == DisplayStyle.Flex) window.Hide();
                else window.Show();
            }
        }

        /// <summary>Close a window by its title or visual element name.</summary>
        public void CloseWindow(string windowName)
        {
            if (string.IsNullOrEmpty(windowName) || WindowFrameController.Instance == null) return;
            WindowFrame window = WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == windowName || w.name == windowName);
            // Always passes false for the argument that the Close Window node exposes as Force
            // All.
            window?.CloseWindow(false);
        }

        /// <summary>Set the active theme by its display name.</summary>
        public void SetActiveTheme(string themeName)
        {
            // Matching here ignores case, unlike the window lookups. For example, with themes
            // "Dark" and "Light", the argument "light" selects index 1.
            if (string.IsNullOrEmpty(themeName) || WindowFrameController.Instance == null || WindowFrameController.Instance.themeData == null) return;
            var themeData = WindowFrameController.Instance.themeData;
            int index = themeData.Themes.FindIndex(t => string.Equals(t.name, themeName, StringComparison.OrdinalIgnoreCase));
            // A name that matches no theme leaves the active index unchanged.
            if (index >= 0) themeData.ActiveThemeIndex = index;
        }

        /// <summary>Reset theme back to package defaults.</summary>
        public void SetDefaultTheme() => WindowFrameController.Instance?.themeData?.SetToDefaultTheme();
    }

    #region Nodes

    /// <summary>
    /// A flow node that shows a window and outputs the window it acted on. Its attributes set the
    /// node's title, its fuzzy-finder category, its surtitle and its icon.
    /// </summary>
    [UnitTitle("Show Window")]
    [UnitCategory("Window Framework/Windows")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class ShowWindowUnit : Unit
    {
        /// <summary>
        /// The ports are assigned in Definition and are not serialized, so they are rebuilt each
        /// time the unit is defined.
        /// </summary>
        [DoNotSerialize] public ControlInput enter { get; private set; }
        [DoNotSerialize] public ControlOutput exit { get; private set; }

        /// <summary>
        /// Target Window takes precedence; Window Name is read only when no window is connected or
        /// the connected value is null.
        /// </summary>
        [DoNotSerialize] public ValueInput targetWindow { get; private set; }
        [DoNotSerialize] public ValueInput windowName { get; private set; }

        [DoNotSerialize] public ValueOutput resultWindow { get; private set; }

        /// <summary>
        /// The result is held on the unit instance, so the Window output reports whatever the most
        /// recent Execute stored, and null before the first run.
        /// </summary>
        private WindowFrame _cachedResult;

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");

            targetWindow = ValueInput<WindowFrame>("Target Window", null);
            windowName = ValueInput("Window Name", string.Empty);

            // The getter only returns the cached field; reading this output does not repeat the
            // lookup.
            resultWindow = ValueOutput<WindowFrame>("Window", (flow) => _cachedResult);

            // Declares that entering the node always leads to Exit, which the graph uses for its
            // flow analysis.
            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            // The measurement scope is disposed when Execute returns, so it covers the lookup and
            // the Show call.
            using var scope = WindowFrameTelemetry.Measure("GRAPH_WINDOW_COMMAND", TelemetryChannel.VisualScripting, GetType().Name);
            WindowFrame window = flow.GetValue<WindowFrame>(targetWindow);
            if (window == null)
            {
                string nameStr = flow.GetValue<string>(windowName);
                if (!string.IsNullOrEmpty(nameStr) && WindowFrameController.Instance != null)
                {
                    // Uses the same first-match, case-sensitive title-or-name rule as the bridge's
                    // methods.
                    window = WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == nameStr || w.name == nameStr);
                }
            }

            if (window != null)
            {
                window.Show();
                _cachedResult = window;
            }
            else
            {
                // Clearing the cache here keeps a window from an earlier run from being reported
                // after a failed lookup.
                _cachedResult = null;
            }

            return exit;
        }
    }

    /// <summary>
    /// Same structure as Show Window, but it hides the resolved window instead.
    /// </summary>
    [UnitTitle("Hide Window")]
    [UnitCategory("Window Framework/Windows")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class HideWindowUnit : Unit
    {
        [DoNotSerialize] public ControlInput enter { get; private set; }
        [DoNotSerialize] public ControlOutput exit { get; private set; }

        [DoNotSerialize] public ValueInput targetWindow { get; private set; }
        [DoNotSerialize] public ValueInput windowName { get; private set; }

        [DoNotSerialize] public ValueOutput resultWindow { get; private set; }

        /// <summary>
        /// Holds the last hidden window, or null after a failed lookup, for the Window output.
        /// </summary>
        private WindowFrame _cachedResult;

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");

            targetWindow = ValueInput<WindowFrame>("Target Window", null);
            windowName = ValueInput("Window Name", string.Empty);

            resultWindow = ValueOutput<WindowFrame>("Window", (flow) => _cachedResult);

            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_WINDOW_COMMAND", TelemetryChannel.VisualScripting, GetType().Name);
            WindowFrame window = flow.GetValue<WindowFrame>(targetWindow);
            if (window == null)
            {
                string nameStr = flow.GetValue<string>(windowName);
                if (!string.IsNullOrEmpty(nameStr) && WindowFrameController.Instance != null)
                {
                    window = WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == nameStr || w.name == nameStr);
                }
            }

            if (window != null)
            {
                window.Hide();
                // The window is cached only after Hide returns, so if Hide throws, the output
                // keeps its previous value.
                _cachedResult = window;
            }
            else
            {
                _cachedResult = null;
            }

            return exit;
        }
    }

    /// <summary>
    /// Toggles a window and outputs its new visibility, using the same visible-and-Flex test as
    /// WindowScriptingBridge.ToggleWindow.
    /// </summary>
    [UnitTitle("Toggle Window")]
    [UnitCategory("Window Framework/Windows")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class ToggleWindowUnit : Unit
    {
        [DoNotSerialize] public ControlInput enter { get; private set; }
        [DoNotSerialize] public ControlOutput exit { get; private set; }

        [DoNotSerialize] public ValueInput targetWindow { get; private set; }
        [DoNotSerialize] public ValueInput windowName { get; private set; }

        [DoNotSerialize] public ValueOutput isNowVisible { get; private set; }

        /// <summary>
        /// Is Visible reads this field, so it reflects the last toggle performed by this unit
        /// instance.
        /// </summary>
        private bool _cachedVisible;

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");

            targetWindow = ValueInput<WindowFrame>("Target Window", null);
            windowName = ValueInput("Window Name", string.Empty);

            isNowVisible = ValueOutput<bool>("Is Visible", (flow) => _cachedVisible);

            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_WINDOW_COMMAND", TelemetryChannel.VisualScripting, GetType().Name);
            WindowFrame window = flow.GetValue<WindowFrame>(targetWindow);
            if (window == null)
            {
                string nameStr = flow.GetValue<string>(windowName);
                if (!string.IsNullOrEmpty(nameStr) && WindowFrameController.Instance != null)
                {
                    window = WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == nameStr || w.name == nameStr);
                }
            }

            if (window != null)
            {
                // A window that is visible but whose display resolves to something other than Flex
                // takes the Show branch and reports true.
                if (window.visible && window.resolvedStyle.display == DisplayStyle.Flex)
                {
                    window.Hide();
                    _cachedVisible = false;
                }
                else
                {
                    window.Show();
                    _cachedVisible = true;
                }
            }
            else
            {
                // An unresolved window reports false, which a graph cannot tell apart from a
                // window that was just hidden.
                _cachedVisible = false;
            }

            return exit;
        }
    }

    [UnitTitle("Close Window")]
    [UnitCategory("Window Framework/Windows")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class CloseWindowUnit : Unit
    {
        [DoNotSerialize] public ControlInput enter { get; private set; }
        [DoNotSerialize] public ControlOutput exit { get; private set; }

        [DoNotSerialize] public ValueInput targetWindow { get; private set; }
        [DoNotSerialize] public ValueInput windowName { get; private set; }
        /// <summary>
        /// Force All is the one extra input here; this node has no value outputs.
        /// </summary>
        [DoNotSerialize] public ValueInput forceAll { get; private set; }

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");

            targetWindow = ValueInput<WindowFrame>("Target Window", null);
            windowName = ValueInput("Window Name", string.Empty);
            forceAll = ValueInput("Force All", false);

            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_WINDOW_COMMAND", TelemetryChannel.VisualScripting, GetType().Name);
            WindowFrame window = flow.GetValue<WindowFrame>(targetWindow);
            if (window == null)
            {
                string nameStr = flow.GetValue<string>(windowName);
                if (!string.IsNullOrEmpty(nameStr) && WindowFrameController.Instance != null)
                {
                    window = WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == nameStr || w.name == nameStr);
                }
            }

            if (window != null)
            {
                // The Force All input is read only when a window was found, so an unresolved
                // target never evaluates that port.
                bool force = flow.GetValue<bool>(forceAll);
                window.CloseWindow(force);
            }

            return exit;
        }
    }

    /// <summary>
    /// Passes a connected window to the controller's SetActiveWindow; it has no name fallback.
    /// </summary>
    [UnitTitle("Focus Window")]
    [UnitCategory("Window Framework/Windows")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class FocusWindowUnit : Unit
    {
        [DoNotSerialize] public ControlInput enter { get; private set; }
        [DoNotSerialize] public ControlOutput exit { get; private set; }

        [DoNotSerialize] public ValueInput targetWindow { get; private set; }

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");
            targetWindow = ValueInput<WindowFrame>("Target Window", null);
            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_WINDOW_COMMAND", TelemetryChannel.VisualScripting, GetType().Name);
            WindowFrame window = flow.GetValue<WindowFrame>(targetWindow);
            // Needs both a window and a controller; otherwise the node simply continues to Exit.
            if (window != null && WindowFrameController.Instance != null)
            {
                WindowFrameController.Instance.SetActiveWindow(window);
            }
            return exit;
        }
    }

    /// <summary>
    /// A value-only node with no control ports, so its outputs are computed whenever a connected
    /// node reads them.
    /// </summary>
    [UnitTitle("Get Window State")]
    [UnitCategory("Window Framework/Windows")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class GetWindowStateUnit : Unit
    {
        [DoNotSerialize] public ValueInput targetWindow { get; private set; }
        [DoNotSerialize] public ValueInput windowName { get; private set; }

        [DoNotSerialize] public ValueOutput isVisible { get; private set; }
        [DoNotSerialize] public ValueOutput position { get; private set; }
        [DoNotSerialize] public ValueOutput size { get; private set; }
        [DoNotSerialize] public ValueOutput title { get; private set; }
        [DoNotSerialize] public ValueOutput found { get; private set; }

        protected override void Definition()
        {
            targetWindow = ValueInput<WindowFrame>("Target Window", null);
            windowName = ValueInput("Window Name", string.Empty);

            // Each of the five outputs calls Resolve on its own, so reading all of them runs the
            // lookup five times, and the results can differ if the window list changes in between.
            isVisible = ValueOutput<bool>("Is Visible", (flow) =>
            {
                WindowFrame window = Resolve(flow);
                // Tests only the visible flag, not the resolved display that the toggle logic also
                // checks.
                return window != null && window.visible;
            });

            position = ValueOutput<Vector2>("Position", (flow) =>
            {
                WindowFrame window = Resolve(flow);
                // Left and top come from the resolved style, so the position is the layout's
                // computed value; Vector2.zero is returned when the window is not found.
                return window != null ? new Vector2(window.resolvedStyle.left, window.resolvedStyle.top) : Vector2.zero;
            });

            size = ValueOutput<Vector2>("Size", (flow) =>
            {
                WindowFrame window = Resolve(flow);
                // Width and height are resolved-style values, with a zero vector when nothing is
                // found.
                return window != null ? new Vector2(window.resolvedStyle.width, window.resolvedStyle.height) : Vector2.zero;
            });

            title = ValueOutput<string>("Title", (flow) =>
            {
                WindowFrame window = Resolve(flow);
                return window != null ? window.Title : string.Empty;
            });

            found = ValueOutput<bool>("Found", (flow) => Resolve(flow) != null);
        }

        /// <summary>
        /// Applies the same target-then-name precedence as the flow nodes but caches nothing.
        /// </summary>
        private WindowFrame Resolve(Flow flow)
        {
            WindowFrame window = flow.GetValue<WindowFrame>(targetWindow);
            if (window == null)
            {
                string nameStr = flow.GetValue<string>(windowName);
                if (!string.IsNullOrEmpty(nameStr) && WindowFrameController.Instance != null)
                {
                    window = WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == nameStr || w.name == nameStr);
                }
            }
            return window;
        }
    }

    /// <summary>
    /// Looks up a window by title or element name only; it has no target input.
    /// </summary>
    [UnitTitle("Find Window")]
    [UnitCategory("Window Framework/Windows")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class FindWindowUnit : Unit
    {
        [DoNotSerialize] public ValueInput windowName { get; private set; }
        [DoNotSerialize] public ValueOutput window { get; private set; }
        [DoNotSerialize] public ValueOutput found { get; private set; }

        protected override void Definition()
        {
            windowName = ValueInput("Window Name", string.Empty);
            // The Resolve method group serves directly as the getter, so each read performs a
            // fresh lookup.
            window = ValueOutput<WindowFrame>("Window", Resolve);
            // Found repeats the lookup instead of reusing the Window output's result.
            found = ValueOutput<bool>("Found", (flow) => Resolve(flow) != null);
        }

        private WindowFrame Resolve(Flow flow)
        {
            string nameStr = flow.GetValue<string>(windowName);
            if (!string.IsNullOrEmpty(nameStr) && WindowFrameController.Instance != null)
            {
                // Returns the first match in the active list, or null from Find when nothing
                // matches.
                return WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Title == nameStr || w.name == nameStr);
            }
            return null;
        }
    }

    /// <summary>
    /// A flow node that asks the controller to open its settings window.
    /// </summary>
    [UnitTitle("Open Settings Window")]
    [UnitCategory("Window Framework/Windows")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class OpenSettingsWindowUnit : Unit
    {
        [DoNotSerialize] public ControlInput enter { get; private set; }
        [DoNotSerialize] public ControlOutput exit { get; private set; }

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");
            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_WINDOW_COMMAND", TelemetryChannel.VisualScripting, GetType().Name);
            // When no controller instance exists, the node does nothing and still continues to
            // Exit.
            if (WindowFrameController.Instance != null)
            {
                WindowFrameController.Instance.OpenSettingsWindow();
            }
            return exit;
        }
    }
    #endregion
}
