/*
 * Declares an internal view model contract that reports whether it holds any items.
 */
namespace Mindscape.SilverlightElements
{
    interface IScheduleViewModel
    {
        bool HasItems();
    }
}
