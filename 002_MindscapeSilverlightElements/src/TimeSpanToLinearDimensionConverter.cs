/*
 * Scales a TimeSpan into a length at PixelsPerHour, returned either as a plain double or as a
 * Thickness whose top margin is that length, depending on the binding's target type.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Mindscape.SilverlightElements
{
    public class TimeSpanToLinearDimensionConverter : IValueConverter
    {
        /// <summary>
        /// Defaults to 60, so one minute maps to one pixel unless another scale is set.
        /// </summary>
        private double _pixelsPerHour = 60.0;
        public double PixelsPerHour
        {
            get { return this._pixelsPerHour; }
            set { this._pixelsPerHour = value; }
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            TimeSpan valueToConvert = (TimeSpan)value;

            // TotalHours keeps fractions: 90 minutes at the default scale is 1.5 × 60 = 90 pixels,
            // and a negative span gives a negative length.
            double pixelSize = this.PixelsPerHour * valueToConvert.TotalHours;

            if (targetType == typeof(double))
            {
                return pixelSize;
            }
            else if (targetType == typeof(Thickness))
            {
                return new Thickness(0, pixelSize, 0, 0);
            }
            else
            {
                // Any other target type, including object, throws, so the binding must ask for
                // exactly double or Thickness.
                throw new ArgumentException("targetType");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
