/*
 * Declares a hook that turns creation arguments into a schedule item creation result.
 */
namespace Mindscape.SilverlightElements
{
    public interface IScheduleItemBuilder
    {
        CreateScheduleItemResult CreateScheduleItem(CreateScheduleItemArgs args);
    }
}
