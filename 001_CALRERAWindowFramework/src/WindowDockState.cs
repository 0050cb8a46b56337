/*
 * Docked layout of a window: free, one screen half, or maximized.
 */
namespace CALRERA.WindowFramework
{
    public enum WindowDockState
    {
        Floating,
        LeftHalf,
        RightHalf,
        TopHalf,
        BottomHalf,
        Maximized
    }
}
