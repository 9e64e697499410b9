/*
 * An enumeration of predicate methods, holding a single VisualBasicStringCompare member.
 */
namespace Mindscape.LightSpeed.Linq
{
    internal enum PredicateMethod
    {
        VisualBasicStringCompare
    }
}
