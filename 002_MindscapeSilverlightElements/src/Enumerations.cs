/*
 * Holds option lists shared by the library's controls; each is a plain int-backed enum whose
 * members are numbered from zero in the order written.
 */
namespace Mindscape.SilverlightElements
{
    public enum BookSide
    {
        Left, Right
    }

    public enum ColorChannel
    {
        Alpha, Red, Green, Blue
    }

    public enum CoverFlowMouseSelectionMode
    {
        MouseEnter, MousePressed
    }

    public enum DateDisplayMode
    {
        Day, Month
    }

    public enum DayOfRecurrence
    {
        Day, Weekday, WeekendDay, Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday
    }

    public enum Dock
    {
        Top, Bottom, Left, Right
    }
}
