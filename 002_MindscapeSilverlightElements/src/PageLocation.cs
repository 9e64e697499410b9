/*
 * Declares six page corner and side locations, plus None.
 */
namespace Mindscape.SilverlightElements
{
    internal enum PageLocation
    {
        BottomRight,
        TopRight,
        BottomLeft,
        TopLeft,
        CenterRight,
        CenterLeft,
        None
    }
}
