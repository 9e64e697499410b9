/*
 * Translates a GroupJoin call into the outer source's query plan: the inner source becomes an
 * outer join and each outer row is projected through the result selector as a hierarchy of groups.
 * The outer plan is mutated and returned, while the inner plan only supplies join targets.
 */
namespace Mindscape.LightSpeed.Linq.Sqo
{
	using System.Linq.Expressions;
	using Mindscape.LightSpeed.Linq.Plan;
	using Mindscape.LightSpeed.Querying;
	using Mindscape.LightSpeed.Linq.Utils;
	using System.Collections.Generic;
	using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

	internal class GroupJoin : JoinBase
	{
		public GroupJoin(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			var platform = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			var subject = visitor.Visit(expression.Arguments[1]) as LinqQueryPlanExpression;

			ExtractAliasMappings(expression, platform, subject);

			IList<JoinCondition> conditions;
			// A constant inner argument is a plain queryable and passes no selectable; anything
			// else is a composed query, joined as a subquery with column aliases stripped.
			if (expression.Arguments[1].NodeType == ExpressionType.Constant)
				conditions = ExtractJoinConditions(platform, expression.Arguments[2], expression.Arguments[3], null);
			else
			{
				var querySelectable = Selectable.FromQuery(subject.Query) as Selectable.QuerySelectable;
				querySelectable.StripColumnAliases = true;
				conditions = ExtractJoinConditions(platform, expression.Arguments[2], expression.Arguments[3], querySelectable);
			}

			platform.AddJoin(Querying.Join.Outer(conditions));
			platform.Action = LinqQueryExecutionAction.ProjectGrouping;
			platform.Projectors.Add(TypeHelper.ExtractLambda(expression.Arguments[4]));
			platform.ProjectedShape = ProjectedShape.Hierarchy;

			return platform;
		}
	}
}
