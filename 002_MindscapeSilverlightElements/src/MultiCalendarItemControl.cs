/*
 * Hosts one calendar view and exposes commands that locate the enclosing MultiCalendar in the
 * visual tree and ask it to switch view mode; with no such ancestor the commands do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Mindscape.SilverlightElements
{
	public class MultiCalendarItemControl : HeaderedContentControl
	{
		private ICommand _goToLargerViewModeCommand;
		private ICommand _goToSmallerViewModeCommand;

		public ICommand GoToLargerViewModeCommand
		{
			get
			{
				if (_goToLargerViewModeCommand == null)
				{
					_goToLargerViewModeCommand = new DelegateCommand(() => GoToLargerViewMode(), () => CanGoToLargerViewMode);
				}
				return _goToLargerViewModeCommand;
			}
		}

		private void GoToLargerViewMode()
		{
			MultiCalendar calendar = VisualTreeUtils.FindAncestor<MultiCalendar>(this);
			if (calendar != null)
			{
				// The control's own content is passed as the item to zoom out from; content that
				// is not a MultiCalendarItem is passed as null.
				calendar.IncrementViewMode(Content as MultiCalendarItem);
			}
		}

		/// <summary>
		/// Takes the month given as the command parameter, a month of the year view, back to the
		/// month view.
		/// </summary>
		public ICommand GoToSmallerViewModeCommand
		{
			get
			{
				if (_goToSmallerViewModeCommand == null)
				{
					_goToSmallerViewModeCommand = new DelegateCommand<MultiCalendarItem>(month => GoToSmallerViewMode(month));
				}
				return _goToSmallerViewModeCommand;
			}
		}

		private void GoToSmallerViewMode(MultiCalendarItem month)
		{
			MultiCalendar calendar = VisualTreeUtils.FindAncestor<MultiCalendar>(this);
			if (calendar != null)
			{
				calendar.DecreaseViewMode(month);
			}
		}

		private bool CanGoToLargerViewMode
		{
			get
			{
				MultiCalendar calendar = VisualTreeUtils.FindAncestor<MultiCalendar>(this);
				// Disabled once the calendar already shows the year view, and looked up afresh on
				// each query, so it follows the control's place in the tree.
				return (calendar != null) && (calendar.ViewMode != MultiCalendarViewMode.Year);
			}
		}
	}
}
