/*
 * Holds one year as twelve month models, January to December, built once in the constructor; they
 * get no selections, so each month builds its day grid only when its Days is first read.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.SilverlightElements.Internal
{
	public class MultiCalendarYearModel : MultiCalendarItem
	{
		private int _year;
		private IList<MultiCalendarMonthModel> _months;

		public MultiCalendarYearModel(int year)
		{
			Year = year;
			UpdateMonths();
		}

		public int Year
		{
			get { return _year; }
			private set { _year = value; }
		}

		private void UpdateMonths()
		{
			_months = new List<MultiCalendarMonthModel>();
			for (int i = 1; i < 13; i++)
			{
				_months.Add(new MultiCalendarMonthModel(new DateTime(Year, i, 1)));
			}
		}

		public IList<MultiCalendarMonthModel> Months
		{
			get
			{
				return _months;
			}
			private set
			{
				Set(ref _months, value, "Months");
			}
		}
	}
}
