/*
 * Declares the two tick mark placements, Normal and Inside, which mirror the label layout choices.
 */
namespace Mindscape.SilverlightElements.Charting
{
    public enum AxisTickLayout
    {
        Normal,
        Inside
    }
}
