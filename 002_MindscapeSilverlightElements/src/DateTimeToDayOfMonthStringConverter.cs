using System;
using System.Windows.Data;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Converts a DateTime to a string suitable for display as the day of the month in a scheduler.
    /// </summary>
    public class DateTimeToDayOfMonthStringConverter : IValueConverter
    {
        public bool OnlyShowNumber { get; set; }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime valueToConvert = (DateTime)value;
            int dayOfMonth = valueToConvert.Day;
            int month = valueToConvert.Month;
            int year = valueToConvert.Year;

            if (OnlyShowNumber)
                return dayOfMonth;

            // If this is the first day of the month, show the month as well:
            if (dayOfMonth == 1)
            {
                string dayMonthString = dayOfMonth + " " + culture.DateTimeFormat.AbbreviatedMonthNames[month - 1];
                // If it's the first day of the year, show that as well:
                if (valueToConvert.AddDays(-1).Year != year)
                {
                    dayMonthString += (" " + year);
                }

                return dayMonthString;
            }

            // Otherwise if this is the first day of the week, show the day and month:
            if (valueToConvert.DayOfWeek == DayOfWeek.Monday)
            {
                var sunday = valueToConvert.AddDays(6);

                if (valueToConvert.Month != sunday.Month)
                {
                    return dayOfMonth + " " + culture.DateTimeFormat.AbbreviatedMonthNames[month - 1];
                }
            }

            return dayOfMonth;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
