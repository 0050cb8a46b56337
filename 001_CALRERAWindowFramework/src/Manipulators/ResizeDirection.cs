/*
 * Flag bits for the edges being resized; the corners combine two bits, for example TopLeft is 4 |
 * 1 = 5.
 */
using System;

namespace CALRERA.WindowFramework.Manipulators
{
    [Flags]
    public enum ResizeDirection
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8,
        TopLeft = Top | Left,
        TopRight = Top | Right,
        BottomLeft = Bottom | Left,
        BottomRight = Bottom | Right
    }
}
