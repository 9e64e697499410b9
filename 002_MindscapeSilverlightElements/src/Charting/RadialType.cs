/*
 * Declares the two radial drawing styles, Curved and Straight.
 */
namespace Mindscape.SilverlightElements.Charting
{
    public enum RadialType
    {
        Curved,
        Straight
    }
}
