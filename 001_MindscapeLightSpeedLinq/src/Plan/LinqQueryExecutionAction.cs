/*
 * Two enums: the kind of operation a translated query runs, from finds and projections to counts,
 * set operations and removal, and whether a projection is flat or hierarchical.
 */
namespace Mindscape.LightSpeed.Linq.Plan
{
    internal enum LinqQueryExecutionAction
    {
        FindOne,
        Find,
        ProjectOne,
        Project,
        Count,
        LongCount,
        Calculate,
        FindMany,
        ProjectMany,
        ProjectOneGrouping,
        ProjectGrouping,
        CheckAny,
        CheckNone,
        Concat,
        Union,
        Intersect,
        SequenceEqual,
        Remove
    }

    internal enum ProjectedShape
    {
        Set,
        Hierarchy
    }
}
