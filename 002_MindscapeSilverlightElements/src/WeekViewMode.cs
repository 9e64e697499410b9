/*
 * Declares whether a week view shows the work week or the full week.
 */
namespace Mindscape.SilverlightElements
{
    public enum WeekViewMode
    {
        WorkWeek,
        FullWeek
    }
}
