/*
 * Translates an ordering operator's key lambda and leaves it to subclasses to add the resulting
 * key to the query.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal abstract class OrderSqoBase : SqoBase
    {
        internal sealed override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
        {
            visitor.Visit(expression.Arguments[0]);
            LambdaExpression orderingExpression = ExpressionUtils.ArgumentAsLambda(expression, 1);
            visitor.Visit(orderingExpression);
            // The key lambda must translate to a DeferredPathExpression; any other result gives
            // null here.
            DeferredPathExpression pathExpression = visitor.Plan.Pop() as DeferredPathExpression;
            // The path is resolved against the query's entity type, so it must name a member
            // reachable from that entity.
            QueryExpression resolvedExpression = pathExpression.Resolve(visitor.Plan.Query.EntityType);
            ApplyOrdering(visitor.Plan.Query, resolvedExpression);
        }

        protected abstract void ApplyOrdering(Query query, QueryExpression expression);
    }
}
