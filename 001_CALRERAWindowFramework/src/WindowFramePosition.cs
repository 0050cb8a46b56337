/*
 * Nine anchor cells of a three-by-three grid, listed row by row from the top left.
 */
namespace CALRERA.WindowFramework
{
    public enum WindowFramePosition
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight
    }
}
