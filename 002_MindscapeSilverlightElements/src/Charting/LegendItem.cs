using System.Windows;
using System.Windows.Media;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// An entry of a chart legend: a label, an icon template whose data context is this item, the
    /// series brush and the series it stands for.
    /// </summary>
    public class LegendItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LegendItem"/> class.
        /// </summary>
        public LegendItem(string label, DataTemplate iconTemplate, Brush brush, DataSeries series)
        {
            LegendLabel = label;
            IconTemplate = iconTemplate;
            Brush = brush;
            DataSeries = series;
        }

        /// <summary>
        /// Gets the label
        /// </summary>
        public string LegendLabel { get; private set; }

        /// <summary>
        /// Gets the template of the icon
        /// </summary>
        public DataTemplate IconTemplate { get; private set; }

        /// <summary>
        /// Gets the series brush
        /// </summary>
        public Brush Brush { get; private set; }

        /// <summary>
        /// Gets the series
        /// </summary>
        public DataSeries DataSeries { get; private set; }
    }
}
