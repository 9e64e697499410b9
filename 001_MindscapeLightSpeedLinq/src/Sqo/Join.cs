/*
 * Translates a Join call into an inner join on the outer source's query plan. The inner source may
 * not carry IncludeDeleted, conditions come from the two key selectors, and every join condition's
 * right side is then renamed to the alias chosen for the inner source. The plan projects each
 * matched pair through the result selector.
 */
namespace Mindscape.LightSpeed.Linq.Sqo
{
	using System.Collections.Generic;
	using System.Linq.Expressions;
	using Mindscape.LightSpeed.Linq.Plan;
	using Mindscape.LightSpeed.Linq.Utils;
	using Mindscape.LightSpeed.Querying;
	using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

	internal class Join : JoinBase
	{
		public Join(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			var platform = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			var subject = visitor.Visit(expression.Arguments[1]) as LinqQueryPlanExpression;

			if (subject.Query.IncludeDeleted)
				throw new LightSpeedException("You can only specify IncludeDeleted on the primary entity being used in this query");

			var aliasMappings = ExtractAliasMappings(expression, platform, subject);

			IList<JoinCondition> conditions;
			if (expression.Arguments[1].NodeType == ExpressionType.Constant)
				conditions = ExtractJoinConditions(platform, expression.Arguments[2], expression.Arguments[3], null);
			else
			{
				var querySelectable = Selectable.FromQuery(subject.Query) as Selectable.QuerySelectable;
				querySelectable.StripColumnAliases = true;
				conditions = ExtractJoinConditions(platform, expression.Arguments[2], expression.Arguments[3], querySelectable);
			}

			platform.AddJoin(Querying.Join.Inner(conditions));

			// Removal must come before renaming, since a subquery right side is mapped under its
			// old alias. Contains keeps a single mapping when several conditions share the alias,
			// as when a two-part key yields two conditions.
			foreach (var condition in platform.Query.Join.Conditions)
			{
				if (condition.Rhs.Selectable is Querying.Selectable.QuerySelectable)
				{
					platform.Query.Mappings.Remove(condition.Rhs.Alias);
				}
				condition.Rhs.Alias = aliasMappings.Rhs;

				if (!platform.Query.Mappings.Contains(aliasMappings.Rhs))
				{
					platform.Query.Mappings.Add(condition.Rhs.Selectable, aliasMappings.Rhs);
				}
			}

			platform.Action = LinqQueryExecutionAction.ProjectMany;
			platform.Projectors.Add(TypeHelper.ExtractLambda(expression.Arguments[4]));
			return platform;
		}
	}
}
