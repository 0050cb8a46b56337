using Unity.VisualScripting;

namespace CALRERA.WindowFramework.VisualScripting
{
    /// <summary>
    /// Custom event data for theme change events.
    /// </summary>
    public struct ThemeChangeEventData
    {
        public int ThemeIndex;
        public string ThemeName;
    }

    /// <summary>
    /// Constants for event names used in Visual Scripting window events.
    /// </summary>
    public static class WindowEventNames
    {
        /// <summary>
        /// Senders and listeners match events on these exact strings, so changing a value cuts off
        /// anything still using the old one.
        /// </summary>
        public const string OnWindowAdded = "OnWindowFrameAdded";
        public const string OnWindowRemoved = "OnWindowFrameRemoved";
        public const string OnThemeChanged = "OnWindowFrameworkThemeChanged";
    }
}
