/*
 * Declares the two expansion directions, Down and Up.
 */
namespace Mindscape.SilverlightElements
{
    public enum ExpandDirection
    {
        Down,
        Up,
    }
}
