/*
 * Sets provider options on the source query from a constant second argument and returns the same
 * plan.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Data;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Translations;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal class WithProviderOptions : SqoBase
	{
		public WithProviderOptions(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			LinqQueryPlanExpression query = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			// Assignment replaces any options set before, and the source is visited first, so with
			// repeated calls the last one in the chain wins.
			query.Query.ProviderOptions = (ProviderOptions)((ConstantExpression)expression.Arguments[1]).Value;

			return query;
		}
	}
}
