/*
 * Produces a Thickness that insets a scheduler element by ScheduleElementEndOffset on the left
 * when its start is visible and on the right when its end is visible, leaving top and bottom at
 * zero.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Converts a SchedulerElementDisplayState to a Thickness suitable for
    /// rendering a SchedulerElement as a stacked array of rectangles.
    /// </summary>
    public class SchedulerElementDisplayStateToThicknessConverter : IValueConverter
    {
        public double ScheduleElementEndOffset { get; set; }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            SchedulerElementDisplayState valueToConvert = (SchedulerElementDisplayState)value;

            double left, right;

            // For example, with an offset of 3, an item whose start is visible but whose end is
            // hidden gives Thickness(3, 0, 0, 0).
            left = valueToConvert.IsScheduleItemStartVisible ? this.ScheduleElementEndOffset : 0.0;
            right = valueToConvert.IsScheduleItemEndVisible ? this.ScheduleElementEndOffset : 0.0;

            return new Thickness(left, 0, right, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
