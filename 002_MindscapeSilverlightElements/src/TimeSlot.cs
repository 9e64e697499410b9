/*
 * Represents one bookable moment whose display state combines two facts: whether it falls in
 * working time and whether it is selected. The constructor fixes the working-time half from the
 * date. The internal IsSelected setter then moves between the plain and selected variants of that
 * half, raising change notifications. Slots order by their DateTime, so CompareTo and IsLaterThan
 * follow chronological order.
 */
namespace Mindscape.SilverlightElements
{
	using System;

	public class TimeSlot : ViewModelBase, IComparable<TimeSlot>
	{
		private DateTime _dateTime;
		private bool _isSelected;
		private TimeSlotState _timeSlotState;

		internal TimeSlot(DateTime dateTime)
		{
			this._dateTime = dateTime;
			this._timeSlotState = TimeSlotState.WorkTime;

			// Weekend days are non-working at every hour. On weekdays, hours above 16 mean 17:00
			// onward, so a 16:30 slot stays working time and a 17:00 slot does not.
			if (this._dateTime.DayOfWeek == DayOfWeek.Saturday || this._dateTime.DayOfWeek == DayOfWeek.Sunday)
			{
				this._timeSlotState = TimeSlotState.NotWorkTime;
			}
			else if (this._dateTime.Hour < 9 || this._dateTime.Hour > 16)
			{
				this._timeSlotState = TimeSlotState.NotWorkTime;
			}
		}

		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}

			internal set
			{
				if (this._isSelected != value)
				{
					this._isSelected = value;

					if (this._isSelected)
					{
						if (this._timeSlotState == TimeSlotState.WorkTime)
						{
							this.TimeSlotState = TimeSlotState.SelectedWorkTime;
						}
						else
						{
							this.TimeSlotState = TimeSlotState.SelectedNotWorkTime;
						}
					}
					else
					{
						// Unselecting keeps the work or non-work half: SelectedWorkTime returns to
						// WorkTime, and anything else becomes NotWorkTime.
						if (this._timeSlotState == TimeSlotState.SelectedWorkTime)
						{
							this.TimeSlotState = TimeSlotState.WorkTime;
						}
						else
						{
							this.TimeSlotState = TimeSlotState.NotWorkTime;
						}
					}

					this.OnPropertyChanged("IsSelected");
				}
			}
		}

		public DateTime DateTime
		{
			get
			{
				return this._dateTime;
			}
		}

		public int Hour
		{
			get
			{
				return this._dateTime.Hour;
			}
		}

		public int Minute
		{
			get
			{
				return this._dateTime.Minute;
			}
		}

		public TimeSlotState TimeSlotState
		{
			get
			{
				return this._timeSlotState;
			}

			private set
			{
				this.Set(ref _timeSlotState, value, "TimeSlotState");
			}
		}

		internal bool IsLaterThan(TimeSlot other)
		{
			return this.CompareTo(other) > 0;
		}
		#region IComparable<TimeSlot> Members

		public int CompareTo(TimeSlot other)
		{
			// The result is the gap in whole seconds, so a positive value means this slot is
			// later; for example, 10:00 minus 09:30 gives 1800.
			return (int)(this.DateTime - other.DateTime).TotalSeconds;
		}

		#endregion
	}
} 
