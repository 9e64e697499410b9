/*
 * Formats a WeekModel's date range as text, always writing the end date in full and trimming from
 * the start date the parts it shares with the end.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Mindscape.SilverlightElements
{
    public class WeekToStringConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var input = (Internal.WeekModel)value;

            var startDate = input.StartDate;
            var endDate = input.EndDate;

            // The "%d" form prints just the day number, since a lone "d" would be read as the
            // culture's short date pattern.
            var dateTimeFormat = "%d";

            // If year parts are different, display both years in result
            if (startDate.Year != endDate.Year)
                dateTimeFormat = "d MMMM yyyy";
            else if (startDate.Month != endDate.Month)
                dateTimeFormat = "d MMMM";

            // Within one month only the start day number appears before the dash; across months
            // the start adds its month name, and across years its year as well, with month names
            // taken from the culture.
            var result = startDate.ToString(dateTimeFormat, culture);

            result += " - ";

            result += endDate.ToString("d MMMM yyyy", culture);


            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
