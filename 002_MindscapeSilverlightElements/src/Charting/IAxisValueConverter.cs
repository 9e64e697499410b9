/*
 * Declares a two-way mapping between data objects and numeric plot positions along a chart axis.
 */
namespace Mindscape.SilverlightElements.Charting
{
    public interface IAxisValueConverter
    {
        double GetAxisPlotPosition(object o);

        object GetDataObjectAt(double axisPosition);
    }
}
