/*
 * Turns Queryable.Contains into an existence check on its source plan: the value becomes a
 * criterion, the criterion is ANDed onto the query and the plan's action becomes CheckAny. Only a
 * single-query plan with at most one projector is accepted.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	/// <summary>Queryable.Contains(entity): the query has a row with the entity's Id (or, after a Select, with the value).</summary>
	internal class Contains : ScalarCriteriaSqo
	{
		public Contains(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			LinqQueryPlanExpression plan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			if (!(plan is SingleQueryPlan) || plan.Projectors.Count > 1)
				throw ExceptionBuilder.MethodNotSupportedInComplexQuery(expression.Method);

			// The item must reach here as a ConstantExpression; the cast fails for any other node.
			object value = ((ConstantExpression)expression.Arguments[1]).Value;
			QueryExpression criteria;
			if (plan.Projectors.Count == 1)
			{
				// Select(x => x.Member).Contains(value): some row's projected value equals it
				Expression projected = plan.Projectors[0].Body;
				// The constant is typed as the projected member, so Select(x =>
				// x.Age).Contains(30) with an int? Age compares two int? operands, as
				// Expression.Equal requires.
				criteria = ExtractCriteria(plan, Expression.Equal(projected, Expression.Constant(value, projected.Type)));
			}
			else
			{
				// Without a projector the item is an entity, and the criterion is Id equals the Id
				// read from that entity.
				FieldModel idField = TypeModel.GetTypeModel(plan.EntityType).IdFieldModel;
				PredicateExpression idCriteria = new PredicateExpression(new IdentifierExpression(plan.EntityType, idField.FieldName), RelationalOperator.EqualTo);
				idCriteria.AddLiteralExpression(idField.GetValue(value));
				criteria = idCriteria;
			}

			plan.AddCriteria(criteria);
			plan.Action = LinqQueryExecutionAction.CheckAny;
			return plan;
		}

		internal override QueryExpression ApplyCriteria(LinqQueryPlanExpression plan, QueryExpression applyTo, params Expression[] arguments)
		{
			// When reached through ApplyCriteria rather than Evaluate, Contains is reported as
			// unsupported.
			throw ExceptionBuilder.MethodNotSupportedInComplexQuery(Member);
		}
	}
}
