using System;
using System.Linq;
using System.Windows.Data;
using System.Windows;

namespace Mindscape.SilverlightElements
{
    public class TimeStringConverterBase
    {
        public TimeEnd TimeEnd { get; set; }

        /// <summary>
        /// Formats a DateTime to its equivilent time-of-day string, 12-hour clock style
        /// </summary>
        /// <param name="timeToConvert">The DateTime that the time of day is derived from</param>
        /// <param name="culture">The CultureInfo used to format the resulting string</param>
        protected static string FormatTimeOfDay(DateTime timeToConvert, System.Globalization.CultureInfo culture)
        {
            // Calculate the hourly part of the text first

            int hour = timeToConvert.Hour;

            // Midnight is shown as 12 on a 12-hour clock

            if (hour == 0)
            {
                hour = 12;
            }

            if (hour > 12)
            {
                hour = hour - 12;
            }

            string time_of_day = hour + ":" + timeToConvert.Minute.ToString("D2", culture);

            // Calculate whether the time is AM / PM

            if (timeToConvert.Hour < 12)
            {
                time_of_day += culture.DateTimeFormat.AMDesignator;
            }
            else
            {
                time_of_day += culture.DateTimeFormat.PMDesignator;
            }

            return time_of_day;
        }
    }

    /// <summary>
    /// Converts a SchedulerElementDisplayState to the time-of-day string of its start or end, 12-hour clock style.
    /// </summary>
    public class SchedulerElementDisplayStateToTimeStringConverter : TimeStringConverterBase, IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            SchedulerElementDisplayState valueToConvert = (SchedulerElementDisplayState)value;

            DateTime timeStart = valueToConvert.ScheduleItemStartTime;
            DateTime timeEnd = valueToConvert.ScheduleItemEndTime;

            // If the event has no start time, return an "empty" string
            if (!valueToConvert.IsScheduleItemStartVisible && this.TimeEnd == TimeEnd.StartTime)
                return "";

            // If the event has no end time, return an "empty" string
            if (!valueToConvert.IsScheduleItemEndVisible && this.TimeEnd == TimeEnd.EndTime)
                return "";

            // Handle a 0:00-0:00 schedule item gracefully.
            if (timeStart.Hour == 0 && timeStart.Minute == 0 &&
                timeEnd.Hour == 0 && timeEnd.Minute == 0)
                return "";

            DateTime timeToConvert = this.TimeEnd == TimeEnd.StartTime ? timeStart : timeEnd;

            return FormatTimeOfDay(timeToConvert, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
