/*
 * Declares which end of a time range is meant, the start or the end.
 */
namespace Mindscape.SilverlightElements
{
    public enum TimeEnd
    {
        StartTime,
        EndTime
    }
}
