/*
 * Helpers for Select translation: setting up the Select type context on the plan, spotting lambdas
 * that carry their own parameter forward, and counting the fields a projection pushes.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal abstract class SelectBase : SqoBase
    {
		/// <summary>
		/// The lambda is wrapped in a SelectTypeContext that the plan keeps.
		/// </summary>
		protected static void SetExecutionPlanTypeContext(LinqQueryExecutionPlan plan, LambdaExpression initialisingLambda)
		{
			SelectTypeContext typeContext = new SelectTypeContext();
			typeContext.InitialisingLambda = initialisingLambda;
			plan.SetTypeContext(typeContext);
		}

		/// <summary>
		/// True for x =&gt; new { x, Total = x.A + x.B }, whose first constructor argument is the
		/// lambda's own parameter. False for x =&gt; new { x.Name } or a lambda with two
		/// parameters.
		/// </summary>
		protected static bool IsSubexpressionIntroduction(LambdaExpression expression)
		{
			if (expression.Body.NodeType != ExpressionType.New) return false;
			if (expression.Parameters.Count != 1) return false;

			NewExpression newExpression = (NewExpression)expression.Body;

			if (newExpression.Arguments.Count == 0) return false;
			Expression firstArg = newExpression.Arguments[0];

			if (firstArg.NodeType != ExpressionType.Parameter) return false;
			ParameterExpression fromBody = (ParameterExpression)firstArg;
			// Parameters are matched by name, not by reference.
			if (fromBody.Name == expression.Parameters[0].Name) return true;

			return false;
		}
    
		/// <summary>
		/// Gives how many field expressions the projection pushes. Member access and calls give 1,
		/// binary and unary expressions give 1, and new Foo(a) { B = b, C = c } gives 3. Any other
		/// shape gives 0.
		/// </summary>
		protected static int GetPushedFieldCount(Expression selectExpression)
		{
			switch(selectExpression.NodeType)
			{
				case ExpressionType.MemberAccess:
				case ExpressionType.Call:
					return 1;
				case ExpressionType.New:
					return ((NewExpression) selectExpression).Arguments.Count;
				case ExpressionType.MemberInit:
					MemberInitExpression mie = (MemberInitExpression) selectExpression;
					return mie.NewExpression.Arguments.Count + mie.Bindings.Count;
				default:
					if (selectExpression as BinaryExpression != null || selectExpression as UnaryExpression != null)
					{
						return 1;
					}

					return 0;
			}
		}
    }
}
