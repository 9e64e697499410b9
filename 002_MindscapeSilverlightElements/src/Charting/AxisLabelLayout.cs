/*
 * Declares the two axis label placements, Normal and Inside, as a public enum.
 */
namespace Mindscape.SilverlightElements.Charting
{
    public enum AxisLabelLayout
    {
        Normal,
        Inside
    }
}
