/*
 * Whether the global stylesheet loads before or after the theme stylesheets.
 */
namespace CALRERA.WindowFramework
{
    public enum GlobalsLoadOrder
    {
        First,
        Last
    }
}
