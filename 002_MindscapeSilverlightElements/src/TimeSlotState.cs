/*
 * Declares four time slot states, combining work or non-work time with selection.
 */
namespace Mindscape.SilverlightElements
{
    public enum TimeSlotState
    {
        WorkTime,
        NotWorkTime,
        SelectedWorkTime,
        SelectedNotWorkTime
    }
}
