using System;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Provides utility methods for working with dates. Weeks start on Monday.
    /// </summary>
    internal static class DateTimeUtils
    {
        /// <summary>
        /// Returns the Monday on or before the date, with no time of day.
        /// </summary>
        internal static DateTime StartOfWeek(DateTime date)
        {
            return date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
        }

        internal static DateTime StartOfMonth(DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1);
        }
    }
}
