/*
 * Handles an IncludeDeleted call by visiting its source, setting IncludeDeleted on that plan's
 * query and returning the same plan; Join rejects the flag on an inner source.
 */
namespace Mindscape.LightSpeed.Linq.Sqo
{
	using System.Linq.Expressions;
	using Mindscape.LightSpeed.Linq.Plan;
	using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

	internal class IncludeDeleted : SqoBase
	{
		public IncludeDeleted(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			var platform = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			platform.Query.IncludeDeleted = true;
			return platform;
		}
	}
}
