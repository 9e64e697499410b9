/*
 * Maps dates to a count of months since the first year DateTime supports, and back again, so an
 * axis can place values by month and turn a position into the first day of that month.
 */
using System;

namespace Mindscape.SilverlightElements.Charting
{
    public class MonthAxisValueConverter : IAxisValueConverter
    {
        public double GetAxisPlotPosition(object o)
        {
            if (o is DateTime)
            {
                DateTime dateTime = (DateTime)o;
                // Day and time are dropped; for example, March of year 2 gives (2 - 1) * 12 + 3 -
                // 1 = 14.
                return (dateTime.Year - DateTime.MinValue.Year) * 12 + dateTime.Month - 1;
            }

            // If we don't understand the object type, just 
            // return the minimum value.
            return 0;
        }

        public object GetDataObjectAt(double axisPosition)
        {
            // This reverses the mapping, so 14 gives year 2 and month 3, and the fractional part
            // is cut off.
            int year = (int)(axisPosition / 12) + DateTime.MinValue.Year;
            int month = (int)(axisPosition % 12) + 1;

            // A position such as -1 gives month 0 and falls back to DateTime.MinValue.
            if (year <= 0 || month <= 0 || month > 12)
                return DateTime.MinValue;

            return new DateTime(year, month, 1);
        }
    }
}
