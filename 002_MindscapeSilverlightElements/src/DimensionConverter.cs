using System;
using System.Linq;
using System.Windows.Data;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Converts a dimension to a modified dimension, useful for calculating things
    /// like the height of a collection item based upon the current height of an item
    /// </summary>
    public class DimensionConverter : IValueConverter
    {
        /// <summary>
        /// Gets or sets the value to add to the dimension.
        /// </summary>
        public double Add { get; set; }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double dimensionToConvert = (double)value;
            dimensionToConvert += this.Add;

            dimensionToConvert = Math.Max(0.0, dimensionToConvert);

            return dimensionToConvert;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
