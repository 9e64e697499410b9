/*
 * Chooses the DataTemplate for a MultiCalendarViewMode, MonthTemplate for Month and YearTemplate
 * for Year, so a content presenter bound to the mode swaps its view when the mode changes.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Converts a MultiCalendarViewMode to a DataTemplate suitable for
    /// use with the view.
    /// </summary>
    public class MultiCalendarViewModeToTemplateConverter : IValueConverter
    {
        public DataTemplate MonthTemplate { get; set; }

        public DataTemplate YearTemplate { get; set; }

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed MultiCalendarViewMode; another type throws
            // InvalidCastException and null throws NullReferenceException.
            var inputMode = (MultiCalendarViewMode)value;

            switch (inputMode)
            {
                case MultiCalendarViewMode.Month:
                    return this.MonthTemplate;

                case MultiCalendarViewMode.Year:
                    return this.YearTemplate;

                // Any mode other than Month or Year yields no template, leaving the bound content
                // without one.
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
