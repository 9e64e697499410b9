/*
 * Query expression holding a left and a right sub-expression, with no logic of its own.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Utils
{
    class CompositeExpression : QueryExpression<CompositeExpression>
    {
        public QueryExpression Lhs { get; set; }

        public QueryExpression Rhs { get; set; }
    }
}
