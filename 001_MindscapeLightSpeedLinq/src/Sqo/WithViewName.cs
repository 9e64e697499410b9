/*
 * Points the visited source query at a named view: the second argument must be a constant, and its
 * value's string form becomes the query's ViewName.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal class WithViewName : SqoBase
	{
        public WithViewName(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            LinqQueryPlanExpression plan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;

            // A non-constant argument fails this cast, and a null constant value fails the
            // ToString call.
            string viewName = ((ConstantExpression) expression.Arguments[1]).Value.ToString();

            plan.Query.ViewName = viewName;

            return plan;
        }
    }
}
