/*
 * Checks the date helpers and calendar models: week and month starts, month differences under the
 * Gregorian and Hebrew calendars, the six-week month grid with its visibility flags, and the
 * twelve months of a year model.
 */
using System;
using System.Globalization;
using System.Linq;
using Mindscape.SilverlightElements.Internal;
using Xunit;

namespace Mindscape.SilverlightElements.Tests
{
    public class CalendarTests
    {
        [Fact]
        public void WeeksStartOnMondayAndMonthsOnTheFirst()
        {
            // March 7, 2010 is a Sunday, so the week goes back to Monday, March 1, and the time of
            // day is dropped.
            Assert.Equal(new DateTime(2010, 3, 1), DateTimeUtils.StartOfWeek(new DateTime(2010, 3, 7, 15, 30, 0)));
            Assert.Equal(new DateTime(2010, 3, 1), DateTimeUtils.StartOfMonth(new DateTime(2010, 3, 31)));
        }

        [Fact]
        public void MonthDifferenceCountsTheMonthsTheCalendarPagesBy()
        {
            CalendarInfo gregorian = new CultureCalendarInfo(CultureInfo.InvariantCulture);
            // 2010 * 12 + 3 minus 2011 * 12 + 5 is -14; the days of the month play no part.
            Assert.Equal(-14, gregorian.GetMonthDifference(new DateTime(2010, 3, 31), new DateTime(2011, 5, 1)));

            var hebrew = new CultureInfo("he-IL");
            hebrew.DateTimeFormat.Calendar = new HebrewCalendar();
            // MultiCalendar pages by DateTime.AddMonths: from October 2024 back to October 2023 is 12
            // of its months, though the Hebrew year 5784 between them has 13.
            Assert.Equal(12, new CultureCalendarInfo(hebrew).GetMonthDifference(new DateTime(2024, 10, 3), new DateTime(2023, 10, 1)));
        }

        [Fact]
        public void MonthModelShowsSixWeeksFromMonday()
        {
            // April 1, 2010 is a Thursday, so the Monday-first grid opens on March 29, and its
            // 42nd cell is May 9.
            var april = new MultiCalendarMonthModel(new DateTime(2010, 4, 17)) { Culture = CultureInfo.InvariantCulture };
            Assert.Equal(new DateTime(2010, 4, 1), april.Date);
            Assert.Equal("April", april.MonthName);
            Assert.Equal(new[] { "Mo", "Tu", "We", "Th", "Fr", "Sa", "Su" }, april.DayNames);
            Assert.Equal(42, april.Days.Count);
            Assert.Equal(new DateTime(2010, 3, 29), april.Days[0].Date);
            Assert.Equal(new DateTime(2010, 5, 9), april.Days[41].Date);
            Assert.Equal(30, april.Days.Count(d => d.IsInSameMonth));
            Assert.True(april.Days.All(d => d.IsVisible));
            // Index 20 is March 29 plus 20 days, which is April 18; the lookup ignores the time of
            // day, and May 10 lies past the end of the grid.
            Assert.Same(april.Days[20], april.GetDay(new DateTime(2010, 4, 18, 12, 0, 0)));
            Assert.Null(april.GetDay(new DateTime(2010, 5, 10)));

            april.DisplayPreviousMonthDays = false;
            april.DisplayNextMonthDays = false;
            // Indexes 0 to 2 hold the March days and 33 onward hold May, so only April's 30 cells
            // stay visible.
            Assert.Equal(Enumerable.Range(0, 42).Select(i => i >= 3 && i < 33), april.Days.Select(d => d.IsVisible));
        }

        [Fact]
        public void YearModelHoldsItsTwelveMonths()
        {
            var year = new MultiCalendarYearModel(2012);
            Assert.Equal(Enumerable.Range(1, 12).Select(m => new DateTime(2012, m, 1)), year.Months.Select(m => m.Date));
        }
    }
}
