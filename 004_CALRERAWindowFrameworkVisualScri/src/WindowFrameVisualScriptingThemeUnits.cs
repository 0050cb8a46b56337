/*
 * Graph nodes that read and change the active theme held by the theme data of the
 * WindowFrameController singleton. The setter nodes run on Enter inside a telemetry measurement.
 * They write an index into the theme data's ActiveThemeIndex, or call SetToDefaultTheme, and
 * return Exit whether or not anything changed. Two of them also store the outcome in a field that
 * their Success output reads afterward. The getter node has no control ports: each output is
 * computed when a connected node asks for it, with fallbacks when the controller or theme data is
 * absent or the stored index is out of range.
 */
using CALRERA.WindowFramework.Telemetry;
using Unity.VisualScripting;

namespace CALRERA.WindowFramework.VisualScripting
{
    /// <summary>Sets the active theme by name.</summary>
    [UnitTitle("Set Theme by Name")]
    [UnitCategory("Window Framework/Theme")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrameThemeData))]
    public class SetThemeByNameUnit : Unit
    {
        /// <summary>
        /// Lives on the unit, not on the flow, so it holds the result of the most recent Execute
        /// for every flow running this node. It is false before the first run.
        /// </summary>
        private bool _cachedSuccess;

        [DoNotSerialize]
        public ControlInput enter { get; private set; }

        [DoNotSerialize]
        public ControlOutput exit { get; private set; }

        [DoNotSerialize]
        public ValueInput themeName { get; private set; }

        [DoNotSerialize]
        public ValueOutput success { get; private set; }

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");
            themeName = ValueInput<string>("Theme Name", string.Empty);
            // Reads the stored result instead of recomputing it, so Success is only meaningful
            // after Enter has run.
            success = ValueOutput<bool>("Success", flow => _cachedSuccess);
            // Tells the graph that Enter continues to Exit.
            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            // The measurement spans the whole body and ends when Execute returns, whichever branch
            // is taken.
            using var scope = WindowFrameTelemetry.Measure("GRAPH_THEME_COMMAND", TelemetryChannel.CoreApi, GetType().Name);
            var name = flow.GetValue<string>(themeName);
            // Reset first, so a failed call never reports an earlier success.
            _cachedSuccess = false;
            if (WindowFrameController.Instance != null && WindowFrameController.Instance.themeData != null)
            {
                var data = WindowFrameController.Instance.themeData;
                // Matches names case-insensitively and takes the first match. For example, "dark"
                // selects a theme named "Dark". FindIndex returns -1 when nothing matches.
                var index = data.Themes.FindIndex(t => string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    // Writes to the theme data's ActiveThemeIndex, the same member the getter node
                    // reads back.
                    data.ActiveThemeIndex = index;
                    _cachedSuccess = true;
                }
            }
            return exit;
        }
    }

    /// <summary>Sets the active theme by index.</summary>
    [UnitTitle("Set Theme by Index")]
    [UnitCategory("Window Framework/Theme")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrameThemeData))]
    public class SetThemeByIndexUnit : Unit
    {
        private bool _cachedSuccess;

        [DoNotSerialize]
        public ControlInput enter { get; private set; }

        [DoNotSerialize]
        public ControlOutput exit { get; private set; }

        [DoNotSerialize]
        public ValueInput themeIndex { get; private set; }

        [DoNotSerialize]
        public ValueOutput success { get; private set; }

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");
            themeIndex = ValueInput<int>("Theme Index", 0);
            success = ValueOutput<bool>("Success", flow => _cachedSuccess);
            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_THEME_COMMAND", TelemetryChannel.CoreApi, GetType().Name);
            // The index comes from the graph as an int. Theme Index defaults to 0 if the port is
            // left unconnected.
            var index = flow.GetValue<int>(themeIndex);
            _cachedSuccess = false;
            if (WindowFrameController.Instance != null && WindowFrameController.Instance.themeData != null)
            {
                var data = WindowFrameController.Instance.themeData;
                // Accepts only existing positions. With 3 themes, 0 to 2 are applied, while -1 or
                // 3 leave the theme unchanged and make Success false.
                if (index >= 0 && index < data.Themes.Count)
                {
                    data.ActiveThemeIndex = index;
                    _cachedSuccess = true;
                }
            }
            return exit;
        }
    }

    /// <summary>Sets the default theme.</summary>
    [UnitTitle("Set Default Theme")]
    [UnitCategory("Window Framework/Theme")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrameThemeData))]
    public class SetDefaultThemeUnit : Unit
    {
        [DoNotSerialize]
        public ControlInput enter { get; private set; }

        [DoNotSerialize]
        public ControlOutput exit { get; private set; }

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");
            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_THEME_COMMAND", TelemetryChannel.CoreApi, GetType().Name);
            if (WindowFrameController.Instance != null && WindowFrameController.Instance.themeData != null)
            {
                // Has no Success output, and does nothing when the controller or its theme data is
                // missing.
                WindowFrameController.Instance.themeData.SetToDefaultTheme();
            }
            return exit;
        }
    }

    /// <summary>Gets the active theme's name, index and default flag, and the total theme count.</summary>
    [UnitTitle("Get Active Theme Info")]
    [UnitCategory("Window Framework/Theme")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrameThemeData))]
    public class GetActiveThemeInfoUnit : Unit
    {
        [DoNotSerialize]
        public ValueOutput activeThemeName { get; private set; }

        [DoNotSerialize]
        public ValueOutput activeThemeIndex { get; private set; }

        [DoNotSerialize]
        public ValueOutput isDefaultTheme { get; private set; }

        [DoNotSerialize]
        public ValueOutput totalThemeCount { get; private set; }

        protected override void Definition()
        {
            // None of the outputs is cached. Each is evaluated from the controller's current state
            // whenever a connected node reads it.
            activeThemeName = ValueOutput<string>("Theme Name", GetThemeName);
            activeThemeIndex = ValueOutput<int>("Theme Index", GetThemeIndex);
            isDefaultTheme = ValueOutput<bool>("Is Default", GetIsDefault);
            totalThemeCount = ValueOutput<int>("Total Themes", GetTotalThemes);
        }

        /// <summary>
        /// Returns an empty string when there is no controller, no theme data, or the stored index
        /// falls outside Themes.
        /// </summary>
        private string GetThemeName(Flow flow)
        {
            if (WindowFrameController.Instance != null && WindowFrameController.Instance.themeData != null)
            {
                var data = WindowFrameController.Instance.themeData;
                var index = data.ActiveThemeIndex;
                if (index >= 0 && index < data.Themes.Count)
                {
                    return data.Themes[index].name;
                }
            }
            return string.Empty;
        }

        private int GetThemeIndex(Flow flow)
        {
            // Reads the index from the controller instead of from themeData, unlike the other
            // outputs. The fallback of 0 is also a valid index, so 0 alone does not show that a
            // controller exists.
            return WindowFrameController.Instance != null ? WindowFrameController.Instance.ActiveThemeIndex : 0;
        }

        /// <summary>
        /// Reports the active entry's isDefault flag. A missing controller or theme data, or an
        /// out-of-range index, gives false.
        /// </summary>
        private bool GetIsDefault(Flow flow)
        {
            if (WindowFrameController.Instance != null && WindowFrameController.Instance.themeData != null)
            {
                var data = WindowFrameController.Instance.themeData;
                var index = data.ActiveThemeIndex;
                if (index >= 0 && index < data.Themes.Count)
                {
                    return data.Themes[index].isDefault;
                }
            }
            return false;
        }

        private int GetTotalThemes(Flow flow)
        {
            // Reports 0 when the controller or theme data is missing. This is also the count for
            // an empty theme list.
            return WindowFrameController.Instance != null && WindowFrameController.Instance.themeData != null
                ? WindowFrameController.Instance.themeData.Themes.Count
                : 0;
        }
    }
}
