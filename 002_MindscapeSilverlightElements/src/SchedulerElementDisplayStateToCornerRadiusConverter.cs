/*
 * Builds a CornerRadius for drawing a scheduler element as a rounded rectangle, rounding only the
 * corners at whichever ends of the item are visible. Orientation decides which corners mark each
 * end: for Horizontal the top pair marks the start and the bottom pair the end, otherwise the left
 * pair marks the start and the right pair the end. Every rounded corner uses the same
 * ScheduleElementEndRadius, and a hidden end gets square corners.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Converts a SchedulerElementDisplayState to a CornerRadius suitable for
    /// rendering a SchedulerElement as a rounded rectangle.
    /// </summary>
    public class SchedulerElementDisplayStateToCornerRadiusConverter : IValueConverter
    {
        /// <summary>
        /// Radius given to each corner on a visible end; left at zero, every corner stays square.
        /// </summary>
        public double ScheduleElementEndRadius { get; set; }

        public Orientation Orientation { get; set; }

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var inputState = (SchedulerElementDisplayState)value;
            double topLeft, topRight, bottomRight, bottomLeft;

            // With radius 4 and only the start visible, Horizontal gives (4, 4, 0, 0) and Vertical
            // gives (4, 0, 0, 4), in topLeft, topRight, bottomRight, bottomLeft order.
            if (this.Orientation == Orientation.Horizontal)
            {
                topLeft = inputState.IsScheduleItemStartVisible ? this.ScheduleElementEndRadius : 0.0;
                topRight = inputState.IsScheduleItemStartVisible ? this.ScheduleElementEndRadius : 0.0;
                bottomRight = inputState.IsScheduleItemEndVisible ? this.ScheduleElementEndRadius : 0.0;
                bottomLeft = inputState.IsScheduleItemEndVisible ? this.ScheduleElementEndRadius : 0.0;
            }
            else
            {
                topLeft = inputState.IsScheduleItemStartVisible ? this.ScheduleElementEndRadius : 0.0;
                topRight = inputState.IsScheduleItemEndVisible ? this.ScheduleElementEndRadius : 0.0;
                bottomRight = inputState.IsScheduleItemEndVisible ? this.ScheduleElementEndRadius : 0.0;
                bottomLeft = inputState.IsScheduleItemStartVisible ? this.ScheduleElementEndRadius : 0.0;
            }

            return new CornerRadius(topLeft, topRight, bottomRight, bottomLeft);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
