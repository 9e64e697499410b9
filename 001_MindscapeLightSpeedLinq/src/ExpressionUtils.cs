/*
 * Inspects and simplifies LINQ expression trees. It strips quotes, recognises identity and
 * single-member lambdas, and collapses a list of projection lambdas. ElideSubexpressions treats
 * the last lambda as current and the one before it as previous, folds them into one when the
 * previous body constructs a new object, and repeats on the shorter list. When the fold leaves a
 * single member access, MakeSourceAccessExpression builds a direct member-access lambda.
 * FindNearestSelect walks down the first arguments of chained calls to find a Select that has a
 * selector.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Mindscape.LightSpeed.Linq
{
	/// <summary>
	/// Utility methods for working with Linq expressions.
	/// </summary>
	internal static class ExpressionUtils
	{
		/// <summary>
		/// Removes any quoted expressions from an expression, 
		/// returning an expression that represents what the quote wrapped.
		/// </summary>
		/// <param name="e">The expression to strip quotes from.</param>
		/// <returns>The expression without the quotes.</returns>
		internal static Expression StripQuotes(this Expression e) {
			// Quotes can nest, so each Quote node's operand is unwrapped until a non-quote node
			// remains; an unquoted expression is returned unchanged.
			while (e.NodeType == ExpressionType.Quote) {
				e = ((UnaryExpression)e).Operand;
			}
			return e;
		}

		/// <summary>
		/// Gets an Expression from a quoted LambdaExpression argument
		/// </summary>
		/// <param name="e">The MethodCallExpression to extract the argument from.</param>
		/// <param name="index">The (zero-based) index of the argument.</param>
		/// <returns>The argument as an Expression not a UnaryExpresson:Quote</returns>
		internal static LambdaExpression ArgumentAsLambda(this MethodCallExpression e, int index) {
			// The cast throws if the stripped argument is not a lambda, so the index must point at
			// a lambda argument.
			return (LambdaExpression)e.Arguments[index].StripQuotes();
		}

		/// <summary>
		/// True only for a one-parameter lambda whose body is that parameter, compared by name,
		/// e.g. x =&gt; x.
		/// </summary>
		internal static bool IsIdentity(LambdaExpression lambda) {
			return lambda.Body.NodeType == ExpressionType.Parameter &&
				lambda.Parameters.Count == 1 &&
				((ParameterExpression)lambda.Body).Name == lambda.Parameters[0].Name;
		}

		/// <summary>
		/// True for a one-parameter lambda reading one member straight off a parameter, e.g. x
		/// =&gt; x.Name; x =&gt; x.A.B fails because its inner expression is a member access.
		/// </summary>
		internal static bool IsSimpleMemberAccess(LambdaExpression lambda) {
			return lambda.Body.NodeType == ExpressionType.MemberAccess &&
				lambda.Parameters.Count == 1 &&
				((MemberExpression)lambda.Body).Expression.NodeType == ExpressionType.Parameter;
		}

		internal static List<LambdaExpression> ElideSubexpressions(List<LambdaExpression> expressions) {
			// With fewer than two lambdas there is nothing to fold, so the list is returned as is.
			if (expressions.Count < 2)
				return expressions;

			var currentExpression = expressions[expressions.Count - 1];
			var previousExpression = expressions[expressions.Count - 2];
			// Folding needs a one-parameter current lambda and a previous lambda whose body is a
			// new-expression, such as x => new { x.A, x.B }.
			if (currentExpression == null ||
				currentExpression.Parameters.Count != 1 ||
				previousExpression.Body.NodeType != ExpressionType.New)
				return expressions;

			var elisionChain = new ElisionChain(currentExpression);
			if (!elisionChain.CanContinue)
				return expressions;

			// With one member access left, the constructor argument that fills that member is
			// looked up, e.g. previous x => new { N = x.Name } and current y => y.N give argument
			// x.Name; the result replaces the whole list.
			if (elisionChain.MemberExpressions.Count == 1) {
				var memberInfo = elisionChain.MemberExpressions[0].Member;

				var newEx = previousExpression.Body as NewExpression;
				if (newEx == null)
					return expressions;

				// The cast assumes a property, and its getter is searched for in the
				// new-expression's Members; a miss (index -1) leaves the list unchanged.
				var getMethod = ((PropertyInfo)memberInfo).GetGetMethod();
				var index = newEx.Members.IndexOf(getMethod);
				if (index >= 0) {
					var member = newEx.Arguments[index] as MemberExpression;
					if (member != null) {
						var source = MakeSourceAccessExpression(member);
						return new List<LambdaExpression> { source };
					}
				}

				return expressions;
			}
			else {
				// Otherwise the chain yields one lambda that replaces the last two entries, and
				// the shortened list is elided again.
				var newLambda = elisionChain.CreateElidedLambda();
				var newExpressions = new List<LambdaExpression>(expressions.Count - 1);
				newExpressions.AddRange(expressions.Take(expressions.Count - 2));
				newExpressions.Add(newLambda);

				return ElideSubexpressions(newExpressions);
			}
		}

		internal static LambdaExpression MakeSourceAccessExpression(MemberExpression source) {
			// A member read off another member becomes a fresh lambda over its declaring type, and
			// one read off a parameter reuses that parameter; any other source makes native
			// projection unsupported.
			switch (source.Expression.NodeType) {
				case ExpressionType.MemberAccess:
					return CreateMemberAccessLambda(source.Member);
				case ExpressionType.Parameter:
					return Expression.Lambda(source, (ParameterExpression)source.Expression);
				default:
					throw new UnsupportedNativeProjectionException();
			}
		}

		private static LambdaExpression CreateMemberAccessLambda(MemberInfo memberInfo) {
			var parameter = Expression.Parameter(memberInfo.DeclaringType, "obj");
			var memberAccess = Expression.MakeMemberAccess(parameter, memberInfo);
			return Expression.Lambda(memberAccess, parameter);
		}

		internal static MethodCallExpression FindNearestSelect(MethodCallExpression expression) {
			if (expression == null)
				return null;

			// Only Select calls with a selector argument qualify; otherwise the search descends
			// into the first argument and returns null once that is not a method call.
			if (expression.Method.Name == "Select" && expression.Arguments.Count > 1)
				return expression;

			var source = expression.Arguments[0] as MethodCallExpression;
			return FindNearestSelect(source);
		}
	}
}
