/*
 * Sets the scope a theme is applied to; ApplyMethodTooltip describes each member.
 */
namespace CALRERA.WindowFramework
{
    public enum ThemeApplyMethods
    {
        WindowsFramesOnly,
        ParentPanel,
        AllPanels
    }
}
