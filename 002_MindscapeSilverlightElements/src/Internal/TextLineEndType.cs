/*
 * Declares the three ways a laid-out text line can end.
 */
namespace Mindscape.SilverlightElements.Internal
{
    internal enum TextLineEndType
    {
        LineBreak,
        LongWordOverflow,
        WrappingAtWordBreak
    }
}
