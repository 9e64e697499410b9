using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Mindscape.SilverlightElements
{
	public class MultiCalendarItemControl : HeaderedContentControl
	{
		private ICommand _goToLargerViewModeCommand;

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
				calendar.IncrementViewMode(Content as MultiCalendarItem);
			}
		}

		private bool CanGoToLargerViewMode
		{
			get
			{
				MultiCalendar calendar = VisualTreeUtils.FindAncestor<MultiCalendar>(this);
				return (calendar != null) && (calendar.ViewMode != MultiCalendarViewMode.Year);
			}
		}
	}
}
