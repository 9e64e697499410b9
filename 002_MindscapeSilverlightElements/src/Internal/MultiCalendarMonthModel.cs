/*
 * Models one month as a fixed grid of 42 day cells, six weeks starting at the week that holds the
 * first of the month, so cells spill into both neighbouring months. The grid is built on first
 * read of Days, or at once when selections are given. The two display flags hide the leading and
 * trailing out-of-month cells, in place when the grid is full, and culture changes refresh the
 * names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;

namespace Mindscape.SilverlightElements.Internal
{
	public class MultiCalendarMonthModel : MultiCalendarItem
	{
		private IList<MultiCalendarDayModel> _days;
		private ReadOnlyCollection<string> _dayNames;
		private string _monthName;
		private string _abbreviatedMonthName;
		private DateTime _date;
		private CultureInfo _culture;
		private bool _displayPreviousMonthDays;
		private bool _displayNextMonthDays;

		internal MultiCalendarMonthModel(DateTime date)
			: this(date, null)
		{
		}

		internal MultiCalendarMonthModel(DateTime date, MultiCalendarDateCollection selections)
		{
			_culture = CultureInfo.CurrentCulture;
			_displayNextMonthDays = true;
			_displayPreviousMonthDays = true;
			// Normalised to the first of the month, so the day and time of the argument never
			// matter.
			_date = new DateTime(date.Year, date.Month, 1);
			// Without selections the grid waits for the Days getter, which builds it with nothing
			// selected.
			if (selections != null)
			{
				UpdateDayCollection(selections);
			}
			UpdateDayNames();
			UpdateMonthName();
		}
	
		private void UpdateDayNames()
		{
			// ShortestDayNames starts at Sunday, so copying indexes 1 to 6 and then 0 gives a
			// Monday-first header.
			string[] dayNames = Culture.DateTimeFormat.ShortestDayNames;
		    string[] monthDayNames = new string[7];
			int j = 0;
			for (int i = 1; i < 7; i++)
			{
			    monthDayNames[j] = dayNames[i];
				j++;
			}
			monthDayNames[6] = dayNames[0];
			DayNames = new ReadOnlyCollection<string>(monthDayNames);
		}

		private void UpdateMonthName()
		{
			// Month is 1-based and the name arrays are 0-based, so March reads index 2.
			MonthName = Culture.DateTimeFormat.MonthNames[Date.Month - 1];
			AbbreviatedMonthName = Culture.DateTimeFormat.AbbreviatedMonthNames[Date.Month - 1];
		}

		public ReadOnlyCollection<string> DayNames
		{
			get
			{
				return _dayNames;
			}
			private set
			{
				Set(ref _dayNames, value, "DayNames");
			}
		}

		public string MonthName
		{
			get
			{
				return _monthName;
			}
			private set
			{
				Set(ref _monthName, value, "MonthName");
			}
		}

		public string AbbreviatedMonthName
		{
			get
			{
				return _abbreviatedMonthName;
			}
			private set
			{
				Set(ref _abbreviatedMonthName, value, "AbbreviatedMonthName");
			}
		}

		public DateTime Date
		{
			get
			{
				return _date;
			}
			private set
			{
				_date = value;
				UpdateDayCollection();
			}
		}

		public CultureInfo Culture
		{
			get
			{
				return _culture;
			}
			set
			{
				if (_culture != value)
				{
					Set(ref _culture, value, "Culture");
					UpdateDayNames();
					UpdateMonthName();
				}
			}
		}

		public bool DisplayPreviousMonthDays
		{
			get
			{
				return _displayPreviousMonthDays;
			}
			set
			{
				if (_displayPreviousMonthDays != value)
				{
					Set(ref _displayPreviousMonthDays, value, "DisplayPreviousMonthDays");
					if (Days.Count != 42)
					{
						UpdateDayCollection();
					}
					else
					{
						int i = 0;
						MultiCalendarDayModel day = Days[i];
						// Walks forward over the previous-month cells and stops at the first cell
						// of this month; hiding also deselects, and showing again does not restore
						// the selection.
						while (day.Date.Month != Date.Month)
						{
							day.IsVisible = DisplayPreviousMonthDays;
							if (!day.IsVisible)
							{
								day.IsSelected = false;
							}
							i++;
							day = Days[i];
						} 
					}
				}
			}
		}

		public bool DisplayNextMonthDays
		{
			get
			{
				return _displayNextMonthDays;
			}
			set
			{
				if (_displayNextMonthDays != value)
				{
					Set(ref _displayNextMonthDays, value, "DisplayNextMonthDays");
					if (Days.Count != 42)
					{
						UpdateDayCollection();
					}
					else
					{
						int i = 41;
						MultiCalendarDayModel day = Days[i];
						// Same walk, backwards from the last cell over the next-month cells.
						while (day.Date.Month != Date.Month)
						{
							day.IsVisible = DisplayNextMonthDays;
							if (!day.IsVisible)
							{
								day.IsSelected = false;
							}
							i--;
							day = Days[i];
						}
					}
				}
			}
		}

		/// <summary>
		/// Re-reads selection for the out-of-month cells at both ends from the collection, matching
		/// on date only; this month's cells are untouched.
		/// </summary>
		internal void UpdateNextAndPreviousSelections(MultiCalendarDateCollection selections)
		{
			int i = 0;
			MultiCalendarDayModel day = Days[i];
			while (day.Date.Month != Date.Month)
			{
				day.IsSelected = selections.Contains(day.Date.Date);
				i++;
				day = Days[i];
			}
			i = 41;
			day = Days[i];
			while (day.Date.Month != Date.Month)
			{
				day.IsSelected = selections.Contains(day.Date.Date);
				i--;
				day = _days[i];
			}
		}

		internal MultiCalendarDayModel GetDay(DateTime date)
		{
			// Returns the first cell whose date equals the argument's date part, or null if it
			// lies outside the grid.
			foreach (var day in Days)
			{
				if (day.Date.Equals(date.Date))
				{
					return day;
				}
			}
			return null;
		}

		private void UpdateDayCollection()
		{
			UpdateDayCollection(null);
		}

		private void UpdateDayCollection(MultiCalendarDateCollection selections)
		{
			DateTime start = new DateTime(Date.Year, Date.Month, 1);
			DateTime current = DateTimeUtils.StartOfWeek(start);
			IList<MultiCalendarDayModel> days = new List<MultiCalendarDayModel>();
			bool foundCurrentMonth = false;
			bool foundLastVisible = false;
			for (int i = 0; i < 42; i++)
			{
				bool isCurrentMonth = current.Month == start.Month;
				foundCurrentMonth = foundCurrentMonth || isCurrentMonth;
				bool visible = true;
				// Before this month starts only the previous flag applies, and after it only the
				// next flag.
				if (!isCurrentMonth && !DisplayPreviousMonthDays && !foundCurrentMonth)
				{
					visible = false;
				}
				else if (!isCurrentMonth && !DisplayNextMonthDays)
				{
					if (foundCurrentMonth)
					{
						visible = false;
					}
				}
				bool selected = false;
				if (selections != null)
				{
					selected = selections.Contains(current);
				}
				// foundLastVisible is still set here only after DateTime.MaxValue was reached,
				// which hides the cell.
				days.Add(new MultiCalendarDayModel(current, isCurrentMonth, visible && !foundLastVisible) { IsSelected = selected });
				foundLastVisible = true;
				// On the last representable day AddDays would throw, so current stays put and the
				// remaining cells repeat that day, hidden.
				if (!current.Date.Equals(DateTime.MaxValue.Date))
				{
					foundLastVisible = false;
					current = current.AddDays(1);
				}
			}
			Days = days;

		}

		public IList<MultiCalendarDayModel> Days
		{
			get
			{
				if (_days == null)
				{
					UpdateDayCollection();
				}
				return _days;
			}
			private set
			{
				Set(ref _days, value, "Days");
			}
		}
	}
}
