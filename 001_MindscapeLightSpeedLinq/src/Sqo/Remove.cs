/*
 * Makes the visited source query a remove action. An optional second argument becomes criteria
 * ANDed with any existing criteria, so earlier Where filters still narrow what is removed; with no
 * argument, only the existing criteria apply.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal class Remove : CriteriaSqo
	{
        public Remove(IUnitOfWork unitOfWork)
		    : base(unitOfWork)
		{
		}
		
		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			LinqQueryPlanExpression plan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;

			if (expression.Arguments.Count > 1)
			{
				QueryExpression criteria = ExtractCriteria(plan, expression.Arguments[1]);

				if (plan.Query.QueryExpression != null)
					plan.Query.QueryExpression = plan.Query.QueryExpression & criteria;
				else
					plan.Query.QueryExpression = criteria;
			}
			
            plan.Action = LinqQueryExecutionAction.Remove;

            return plan;
        }
    }
}
