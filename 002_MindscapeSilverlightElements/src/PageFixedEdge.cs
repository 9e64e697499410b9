/*
 * Declares which page edge stays fixed, Left or Right.
 */
namespace Mindscape.SilverlightElements
{
    internal enum PageFixedEdge
    {
        Left,
        Right
    }
}
