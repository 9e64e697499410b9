/*
 * Declares whether the multi-calendar shows the Month or the Year view.
 */
namespace Mindscape.SilverlightElements
{
    public enum MultiCalendarViewMode
    {
        Month,
        Year
    }
}
