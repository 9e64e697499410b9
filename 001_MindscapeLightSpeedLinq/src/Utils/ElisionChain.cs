/*
 * Splits a lambda's body into its chain of member accesses and the node they start from, and can
 * rebuild the lambda without its first link. For p => p.A.B.C the chain holds .C, .B, .A in that
 * order and the terminating node is p. CreateElidedLambda then yields a lambda over a new
 * parameter named p of A's type, whose body is p.B.C.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Mindscape.LightSpeed.Linq.Utils
{
	internal class ElisionChain
	{
		public List<MemberExpression> MemberExpressions { get { return _memberExpressions; } }
		public Expression TerminatingExpression { get { return _terminatingExpression; } }

		private readonly List<MemberExpression> _memberExpressions = new List<MemberExpression>();
		private readonly Expression _terminatingExpression;

		public ElisionChain(LambdaExpression lambda)
		{
			Expression last = lambda.Body;
			// Walks inward from the outermost access; the first node that is not a member access
			// ends the chain.
			while (last.NodeType == ExpressionType.MemberAccess)
			{
				MemberExpression me = (MemberExpression)last;

				MemberExpressions.Add(me);
				last = me.Expression;
			}

			_terminatingExpression = last;
		}

		public LambdaExpression CreateElidedLambda()
		{
			// Now we can use this, to create another lambda that performs the same
			// work as the original lambda, but starts at the first nontrivial link
			// in the chain of MemberExpressions.
			if (TerminatingExpression.NodeType != ExpressionType.Parameter)
				throw new InvalidOperationException();
			string parameterName = ((ParameterExpression)TerminatingExpression).Name;

			// Take drops the last entry, the link nearest the parameter. At least two links are
			// needed so that one remains to rebuild.
			MemberExpression memberExpression = MakeMemberExpression(MemberExpressions.Take(MemberExpressions.Count - 1), parameterName);
			Expression innermost = memberExpression;
			// The new parameter is created inside the recursion, so it is recovered by descending
			// to the innermost node of the built expression.
			while (innermost.NodeType == ExpressionType.MemberAccess)
				innermost = ((MemberExpression)innermost).Expression;
			ParameterExpression parameterExpression = (ParameterExpression)innermost;
			LambdaExpression elidedLambda = Expression.Lambda(memberExpression, parameterExpression);

			return elidedLambda;
		}

		public bool CanContinue
		{
			get
			{
				return TerminatingExpression.NodeType == ExpressionType.Parameter && MemberExpressions.Count > 0;
			}
		}

		private static MemberExpression MakeMemberExpression(IEnumerable<MemberExpression> members, string parameterName)
		{
			ParameterExpression newParameter;

			if (members.Count() == 1)
			{
				newParameter = Expression.Parameter(members.First().Expression.Type, parameterName);
				return Expression.MakeMemberAccess(newParameter, members.First().Member);
			}

			Expression subExpression = MakeMemberExpression(members.Skip(1), parameterName);

			return Expression.MakeMemberAccess(subExpression, members.First().Member);
		}

	}
}
