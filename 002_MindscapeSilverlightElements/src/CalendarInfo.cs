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
    /// Counts the months that DateTime.AddMonths steps by, which are the months MultiCalendar pages
    /// by, whatever calendar the culture uses.
    /// </summary>
    public class CultureCalendarInfo : CalendarInfo
    {
        public CultureCalendarInfo(CultureInfo culture)
        {
        }

        public override int GetMonthDifference(DateTime from, DateTime to)
        {
            return (from.Year - to.Year) * 12 + from.Month - to.Month;
        }
    }
}
