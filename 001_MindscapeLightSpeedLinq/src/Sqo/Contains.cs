using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	/// <summary>Queryable.Contains(entity): the query has a row with the entity's Id.</summary>
	internal class Contains : ScalarCriteriaSqo
	{
		public Contains(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			LinqQueryPlanExpression plan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			if (!(plan is SingleQueryPlan) || plan.Projectors.Count > 0)
				throw ExceptionBuilder.MethodNotSupportedInComplexQuery(expression.Method);

			FieldModel idField = TypeModel.GetTypeModel(plan.EntityType).IdFieldModel;
			PredicateExpression criteria = new PredicateExpression(new IdentifierExpression(plan.EntityType, idField.FieldName), RelationalOperator.EqualTo);
			criteria.AddLiteralExpression(idField.GetValue(((ConstantExpression)expression.Arguments[1]).Value));

			plan.Query.QueryExpression = plan.Query.QueryExpression == null ? criteria : plan.Query.QueryExpression & criteria;
			plan.Action = LinqQueryExecutionAction.CheckAny;
			return plan;
		}

		internal override QueryExpression ApplyCriteria(LinqQueryPlanExpression plan, QueryExpression applyTo, params Expression[] arguments)
		{
			throw ExceptionBuilder.MethodNotSupportedInComplexQuery(Member);
		}
	}
}
