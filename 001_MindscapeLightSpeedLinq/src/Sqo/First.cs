/*
 * First reuses Single's plan, adds a one-row limit and turns off the error for many results. The
 * limit goes through UpdatePageWith, so Skip(3).First() reads offset 3, limit 1.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    /// <summary>First and FirstOrDefault: Single's plan, limited to one row, taking the first of many.</summary>
    internal class First : Single
    {
        public First(IUnitOfWork unitOfWork, bool allowDefaults) : base(unitOfWork, allowDefaults)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            LinqQueryPlanExpression plan = base.Evaluate(visitor, expression);
            plan.UpdatePageWith(Page.Limit(1));
            // LimitResults is used here without a check, so the base evaluation must set it.
            plan.LimitResults.ThrowOnMultipleResults = false;
            return plan;
        }
    }
}
