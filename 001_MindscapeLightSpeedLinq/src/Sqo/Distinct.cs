/*
 * Distinct marks a single-query plan for removing repeats twice over: in the query itself and,
 * after it runs, on the client.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    /// <summary>Distinct(): repeated rows are dropped by the query, and repeated results on the client.</summary>
    internal class Distinct : SqoBase
    {
        public Distinct(IUnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            // Only the overload without an IEqualityComparer is accepted.
            if (expression.Arguments.Count > 1)
            {
                throw ExceptionBuilder.OverloadNotSupported(expression.Method);
            }

            LinqQueryPlanExpression plan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
            if (!(plan is SingleQueryPlan))
            {
                throw ExceptionBuilder.MethodNotSupportedInComplexQuery(expression.Method);
            }

            // Query.Distinct acts on rows; DistinctResults runs afterwards over the returned list
            // through SetHelper.Union with an empty second list.
            plan.Query.Distinct = true;
            plan.DistinctResults = new DistinctResults();
            return plan;
        }
    }
}
