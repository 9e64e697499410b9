/*
 * Mutable query node that pairs a left and right expression with a PredicateMethod, all set
 * through properties.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
    internal class PredicateMethodExpression : QueryExpression<PredicateMethodExpression>
    {
        public QueryExpression Lhs { get; set; }
        public QueryExpression Rhs { get; set; }
        public PredicateMethod Method { get; set; }
    }
}
