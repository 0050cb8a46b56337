/*
 * String and bool constants shared across the framework: two theme asset paths, the directive
 * names for Addressables and telemetry, the Addressables package id with its minimum version, the
 * Addressables label and group names, and the telemetry default, which is off.
 */
namespace CALRERA.WindowFramework
{
    public static class WindowFrameworkConstants
    {
        public const string DefaultThemePath = "WindowFramework/Themes/v1.0/DefaultTheme-Template/WFW-DefaultTheme";
        public const string EditorThemePath = "WindowFramework/Themes/WFW-EditorTheme/WFW-EditorTheme";
        public const string AddressablesDirectiveString = "WFW_ADDRESSABLES";
        public const string TelemetryDirectiveString = "WFW_TELEMETRY_ENABLED";
        public const string AddressablesPackageName = "com.unity.addressables";
        public const string AddressablesPackageMinVersion = "2.9.1";
        public const string AddressablesActiveThemeLabel = "ACTIVE_THEME_DATA";
        public const string AddressablesGroupString = "WindowFrameworkData";
        public const string AddressablesMasterLabelString = "WindowFramework";
        public const bool TelemetryEnabledDefault = false;
    }
}
