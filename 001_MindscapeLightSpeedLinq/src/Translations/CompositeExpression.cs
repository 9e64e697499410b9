/*
 * Holds two query expressions, a left and a right side, as one node; neither side is checked for
 * null.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
    class CompositeExpression : QueryExpression<CompositeExpression>
    {
        public QueryExpression Lhs { get; set; }
        public QueryExpression Rhs { get; set; }
    }
}
