using System;
using System.Globalization;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Counts in the months of a calendar.
    /// </summary>
    public abstract class CalendarInfo
    {
        /// <summary>
        /// Returns how many months from lies after to: positive when to is in an earlier month,
        /// negative when it is in a later one, 0 in the same month.
        /// </summary>
        public abstract int GetMonthDifference(DateTime from, DateTime to);
    }

    /// <summary>
    /// Counts months in the calendar a culture uses, whose years need not all have twelve months.
    /// </summary>
    public class CultureCalendarInfo : CalendarInfo
    {
        private readonly Calendar _calendar;

        public CultureCalendarInfo(CultureInfo culture)
        {
            _calendar = culture.DateTimeFormat.Calendar;
        }

        public override int GetMonthDifference(DateTime from, DateTime to)
        {
            if (from < to)
            {
                return -GetMonthDifference(to, from);
            }

            int months = _calendar.GetMonth(from) - _calendar.GetMonth(to);
            for (int year = _calendar.GetYear(to); year < _calendar.GetYear(from); year++)
            {
                months += _calendar.GetMonthsInYear(year);
            }
            return months;
        }
    }
}
