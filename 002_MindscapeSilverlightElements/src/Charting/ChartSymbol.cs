namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// The symbol a point series draws for a data item.
    /// </summary>
    public class ChartSymbol : CartesianDataPoint
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChartSymbol"/> class.
        /// </summary>
        public ChartSymbol()
        {
            DefaultStyleKey = typeof (ChartSymbol);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChartSymbol"/> class for a data item, which
        /// becomes its DataContext.
        /// </summary>
        internal ChartSymbol(object data)
            : this()
        {
            DataContext = data;
        }
    }
}
