/*
 * Concat visits both source arguments into plans and wraps them in a MultipleQueryPlan with the
 * Concat action and the element type of the call's result.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    /// <summary>Concat(): runs both queries and appends the second's results to the first's, keeping repeats.</summary>
    internal class Concat : SqoBase
    {
        public Concat(IUnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            LinqQueryPlanExpression lhs = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
            LinqQueryPlanExpression rhs = visitor.Visit(expression.Arguments[1]) as LinqQueryPlanExpression;

            // The outer query is built only from lhs's entity type; the rows come from InnerPlans,
            // listed lhs first.
            return new MultipleQueryPlan(new Querying.Query(lhs.EntityType))
            {
                InnerPlans = { lhs, rhs },
                Action = LinqQueryExecutionAction.Concat,
                ReturnType = TypeHelper.GetElementType(expression.Type)
            };
        }
    }
}
