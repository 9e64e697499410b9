/*
 * Declares the four ways a schedule item can be created.
 */
namespace Mindscape.SilverlightElements
{
    public enum ScheduleItemCreationType
    {
        TextInput,
        DoubleClick,
        CreateHereButton,
        AddItemToolBarButton
    }
}
