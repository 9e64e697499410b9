/*
 * Base for method-call translators of predicate methods; it adds no members to QueryMethodBase.
 */
namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class PredicateMethodBase : QueryMethodBase
    {
    }
}
