using System.Windows.Controls;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// Shows the legend items of a chart.
    /// </summary>
    public class Legend : ItemsControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Legend"/> class.
        /// </summary>
        public Legend()
        {
            DefaultStyleKey = typeof (Legend);
        }
    }
}
