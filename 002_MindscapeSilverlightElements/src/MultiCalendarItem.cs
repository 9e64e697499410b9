/*
 * Common base for the calendar's year and month view models.
 */
using System.Windows.Controls;
using Mindscape.SilverlightElements.Internal;

namespace Mindscape.SilverlightElements
{
	public abstract class MultiCalendarItem : ViewModelBase
	{
		protected MultiCalendarItem()
		{
		}
	}
}
