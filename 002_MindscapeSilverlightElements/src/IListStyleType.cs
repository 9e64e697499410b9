/*
 * Declares a list style that identifies itself by Id and produces a string for each integer index.
 */
namespace Mindscape.SilverlightElements
{
    public interface IListStyleType
    {
        string GetString(int index);
        string Id { get; }
    }
}
