/*
 * DefaultIfEmpty attaches a SupplyDefaults to the source plan and returns that plan. The second
 * argument of the overload that takes one must be a constant; with one argument the default stays
 * null.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    /// <summary>DefaultIfEmpty() at the top of a query: an empty result becomes one default (or given) value.</summary>
    internal class DefaultIfEmpty : SqoBase
    {
        public DefaultIfEmpty(IUnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            LinqQueryPlanExpression plan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
            plan.SupplyDefaults = new SupplyDefaults
            {
                SpecifiedDefault = expression.Arguments.Count > 1 ? ((ConstantExpression)expression.Arguments[1]).Value : null
            };
            return plan;
        }
    }
}
