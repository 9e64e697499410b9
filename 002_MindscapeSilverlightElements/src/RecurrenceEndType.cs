/*
 * Declares three recurrence endings: no end date, ending after a count, or ending by a date.
 */
namespace Mindscape.SilverlightElements
{
    public enum RecurrenceEndType
    {
        NoEndDate,
        EndAfter,
        EndBy
    }
}
