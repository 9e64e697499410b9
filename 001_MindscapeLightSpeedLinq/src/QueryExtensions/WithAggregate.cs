/*
 * Copies the aggregate name passed to WithAggregate onto the query built from the source.
 */
using System.Linq.Expressions;

namespace Mindscape.LightSpeed.Linq.QueryExtensions
{
	internal class WithAggregate : QueryExtensionBase
	{
		internal override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
		{
			visitor.Visit(expression.Arguments[0]);

			// Only a constant string is used; a null or non-constant argument leaves AggregateName
			// unchanged.
			var conAggregateName = expression.Arguments[1] as ConstantExpression;
			if (conAggregateName != null)
			{
				var aggregateName = conAggregateName.Value as string;
				if (aggregateName != null)
				{
					visitor.Plan.Query.AggregateName = aggregateName;
				}
			}
		}
	}
}
