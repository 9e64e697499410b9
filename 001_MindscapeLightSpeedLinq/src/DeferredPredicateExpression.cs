/*
 * Holds the left expression, relational operator and right-hand expressions of a predicate until a
 * resolver turns them into a concrete query node; the right-hand array is stored as passed, so Rhs
 * returns that same array, which may be empty.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
    // Wrapper class for a PredicateExpression that will be resolved later
    internal class DeferredPredicateExpression : QueryExpression<DeferredPredicateExpression>
    {
        private readonly QueryExpression _lhs;
        private readonly RelationalOperator _operator;
        private readonly QueryExpression[] _rhs;
        
        public QueryExpression Lhs { get { return _lhs; } }
        public RelationalOperator Operator { get { return _operator; } }
        public QueryExpression[] Rhs { get { return _rhs; } }

        public DeferredPredicateExpression(QueryExpression lhs, RelationalOperator op, params QueryExpression[] rhs)
        {
            _lhs = lhs;
            _operator = op;
            _rhs = rhs;
        }
    }
}
