/*
 * Holds the help text shown for framework settings fields and theme buttons as string constants.
 * The texts use <b> tags for bold names and \n or \n\n for line and paragraph breaks, so they read
 * as intended only where rich text is rendered.
 */
namespace CALRERA.WindowFramework
{
    public static class TooltipStrings
    {
        /// <summary>
        /// Its three bold entries describe the ThemeApplyMethods members WindowsFramesOnly,
        /// ParentPanel and AllPanels, in that order.
        /// </summary>
        public const string ApplyMethodTooltip = "The method to use to apply the theme to the window framework.\n\n<b>Window Frames Only</b> - Applies theme only to items contained in or derived from the WindowFrame class\n\n<b>Parent panel</b> - Applies theme to the entire panel that the WindowFrameController is attached to. This action replaces all stylesheets on the panel with the theme stylesheets and effects ALL elements that are children of the panel.\n\n<b>All Panels</b> - The system will attempt to find all active panels in the scene and apply the theme stylesheets to them. ALso, When using multiple layers or panels make sure you the sort Order corect and that you set the primary visual element in the layer to <b>Position Ignore</b> or it will block mouse clicks.";
        public const string StyleSheetFieldTooltip = "The <b>TSS</b> StyleSheet to use for this theme.\n\nUsing a <b>TSS (Unity Theme)</b> allows for multiple stylesheets to be applied at once.\n\nThis has no effect on the Global StyleSheet since it is applied if it exists regardless theme.";
        /// <summary>
        /// Describes an optional field; when it is left empty, the framework locates the attached
        /// UI Document itself.
        /// </summary>
        public const string UIDocumentFieldTooltip = "<b>OPTIONAL</b> - The UI Document to use for the window framework.\n\nThis is optional as the Framework will find the attached document.\n\nIF however you are getting strange null ref errors then assigning this may help";
        public const string TooltipsEnabledFieldTooltip = "Enables/Disables tooltips for window elements.";
        public const string MemoryEnabledFieldTooltip = "Enables memory saving for window data.\nThis will save the window data to the device's persistent storage.";
        /// <summary>
        /// The matching default, WindowFrameworkConstants.TelemetryEnabledDefault, is false.
        /// </summary>
        public const string TelemetryEnabledFieldTooltip = "Enables high-density machine-readable debug telemetry logging.\nOutputs structured JSON logs for pointer events, window boundary tracking, resize calculations, tooltips, and context menus.";
        public const string DataFileNameFieldTooltip = "The name of the file to save and load window data to and from.\nIt is saved into the Persistant Storage Directory defined in the project";
        public const string DefaultStylesheetFieldTooltip = "Default <b>TSS</b> or <b>USS</b> Stylesheet to use if Themes are not enabled or no theme is set.\nThis will return the defined Theme default if Themes are enabled";
        /// <summary>
        /// Unlike the default stylesheet, which stands in only when no theme applies, the global
        /// one is added alongside every theme. GlobalLoadOrderFieldTooltip decides whether it goes
        /// before or after.
        /// </summary>
        public const string GlobalStylesheetFieldTooltip = "Global <b>TSS</b> or <b>USS</b> Stylesheet to apply for all themes.\nUsing a <b>TSS (Unity Theme)</b> allows for multiple stylesheets to be applied at once.\n\nUsing a <b>USS (StyleSheet)</b> allows for only the single stylesheet to be applied.\n\nThis will be added to all windows even when only unsing the default";
        /// <summary>
        /// Its First and Last entries match the GlobalsLoadOrder members of the same names.
        /// </summary>
        public const string GlobalLoadOrderFieldTooltip = "The load Order of the <b>Global StyleSheet</b>.\nThis will be used to determine the Order in which the global stylesheet is loaded.\n\n<b>First</b> - Loads the globals stylesheet (if defined) then the theme stylesheet\n\n<b>Last</b> - Loads the theme stylesheets then the global stylesheet (if defined)";
        public const string ThemeDataFieldTooltip = "The theme data to use for the window framework.\nThis will be used to set the current theme and stylesheets.";
        /// <summary>
        /// Short one-line tooltips for the theme action buttons, with no markup.
        /// </summary>
        public const string RemoveThemeButtonTooltip = "Remove Theme from the system";
        public const string DefaultButtonTooltip = "Set as the Default Theme";
        public const string SetActiveThemeButtonTooltip = "Set as the Active Theme";
        public const string SaveThemeButtonTooltip = "Save Theme to the system";
    }
}
