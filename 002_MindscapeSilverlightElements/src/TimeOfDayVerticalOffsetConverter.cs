using System;
using System.Windows.Data;
using System.Windows;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// A converter implementation for "HourLabel" datatemplates, allowing the labels for the X
    /// axies in the Day & Week views to align themselves correctly with their horizontal rulers.
    /// </summary>
    public class TimeOfDayVerticalOffsetConverter : IValueConverter
    {
        public double HourSlotHeight { get; set; }

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime time_to_convert = (DateTime)value;
            int hour = time_to_convert.Hour;
            int minutes = time_to_convert.Minute;

            return new Thickness(5, hour * this.HourSlotHeight + minutes * (this.HourSlotHeight / 60) - 14, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
