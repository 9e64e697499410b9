/*
 * Declares five element view states, including two padding variants.
 */
namespace Mindscape.SilverlightElements
{
    public enum ElementViewStatus
    {
        Normal,
        Selected,
        MouseOver,
        Padding,
        MouseOverPadding
    }
}
