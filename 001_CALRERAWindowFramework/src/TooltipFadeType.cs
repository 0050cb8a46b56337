/*
 * Names which tooltip transitions fade: out, in, both, or neither.
 */
namespace CALRERA.WindowFramework
{
    public enum TooltipFadeType
    {
        FadeOut,
        FadeIn,
        FadeInAndOut,
        None
    }
}
