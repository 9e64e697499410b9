/*
 * Combines two query plans for set-style operators. When both sides have the same entity type, one
 * composed query holds both inner queries, each aliased iq, joined by the provider's operator from
 * the subclass. When the types differ, a multiple-query plan runs both and concatenates the
 * results.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Translations;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal abstract class QueryCombiningSqo : SqoBase
	{
		protected QueryCombiningSqo(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		protected abstract string GetCombiningOperator(DataProvider provider);

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			LinqQueryPlanExpression lhs = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			LinqQueryPlanExpression rhs = visitor.Visit(expression.Arguments[1]) as LinqQueryPlanExpression;

			// Either side carrying a projection is rejected before any combining.
			if (lhs.Projectors.Count > 0 || rhs.Projectors.Count > 0)
			{
				throw new System.NotSupportedException(expression.Method.Name + " is not supported with projections in this version of LightSpeed");
			}

			if (lhs.EntityType == rhs.EntityType)
			{
				SingleQueryPlan plan = new SingleQueryPlan(new Querying.Query(lhs.EntityType));
				plan.Query.ComposedQueries.Add(lhs.Query);
				lhs.Query.Mappings.Add(lhs.EntityType, "iq");
				plan.Query.ComposedQueries.Add(rhs.Query);
				rhs.Query.Mappings.Add(rhs.EntityType, "iq");
				string combiningOperatorName = GetCombiningOperator(_unitOfWork.Context.DataProvider);
				// A null operator means the subclass has no operator for this provider, so the
				// method is unsupported.
				if (combiningOperatorName == null) throw ExceptionBuilder.MethodNotSupported(expression.Method);
				plan.Query.ComposeMethod = combiningOperatorName;
				plan.ReturnType = lhs.EntityType;
				return plan;
			}
			else
			{
				// The result type is the left side's entity type in both branches.
				return new MultipleQueryPlan(new Querying.Query(lhs.EntityType))
				{
					InnerPlans =
					{
						lhs,
						rhs
					},
					Action = LinqQueryExecutionAction.Concat,
					ReturnType = lhs.EntityType
				};
			}
		}
	}
}
