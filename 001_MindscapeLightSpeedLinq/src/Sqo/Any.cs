/*
 * Supplies Any's choices for the hooks of AnyAllBase: the CheckAny action, and a predicate and
 * operators left as they are. A call with no predicate becomes an Exists test on the attribute
 * path, and a simple predicate has the path prefix applied to it.
 */
using System;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	/// <summary>Any(): some row (or child) matches.</summary>
	internal class Any : AnyAllBase
	{
		public Any(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		protected override LinqQueryExecutionAction EvaluationAction
		{
			get { return LinqQueryExecutionAction.CheckAny; }
		}

		protected override QueryExpression ApplyZeroArguments(IAttributePathExpression pathExpression)
		{
			// Any() with no predicate on a child collection is an EXISTS on that association.
			return Entity.Attribute(pathExpression.AttributePath).Exists();
		}

		protected override IAttributePathExpression ProcessSimple(Type entityType, string prefix, QueryExpression qx)
		{
			return ApplyPrefixToPath(entityType, prefix, (IAttributePathExpression)qx);
		}

		protected override QueryExpression NegateIfRequired(QueryExpression expression)
		{
			return expression;
		}

		protected override LogicalOperator InvertIfRequired(LogicalOperator op)
		{
			return op;
		}

		protected override RelationalOperator InvertIfRequired(RelationalOperator op)
		{
			return op;
		}
	}
}
