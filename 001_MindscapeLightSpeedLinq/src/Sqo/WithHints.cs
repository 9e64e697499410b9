/*
 * Applies a hints callback during translation. The second argument must be a constant
 * Action<Hints>, which runs at once against the source query's Hints before the same plan is
 * returned; anything else fails the casts.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Translations;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal class WithHints : SqoBase
	{
		public WithHints(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			LinqQueryPlanExpression query = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			Action<Hints> action = (Action<Hints>)((ConstantExpression)expression.Arguments[1]).Value;
			action(query.Query.Hints);

			return query;
		}
	}
}
