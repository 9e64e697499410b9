using System;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// Provides data for the SelectedDataPointChanged event of a <see cref="DataSeries"/>; the series
    /// itself holds the new SelectedDataPoint.
    /// </summary>
    public class SelectedDataPointChangedEventArgs : EventArgs
    {
    }
}
