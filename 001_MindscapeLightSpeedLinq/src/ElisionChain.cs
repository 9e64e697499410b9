/*
 * Splits a lambda body made of chained member reads into its members and the expression the chain
 * starts from, and can rebuild the chain with the member read directly off the parameter removed.
 * For x => x.A.B.C the constructor records C, B, A, outermost first, with x as the terminating
 * expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Mindscape.LightSpeed.Linq
{
    internal class ElisionChain
    {
        // These are all available to be read to influence the decision as to whether to 
        // proceed with elision.
        private readonly List<MemberExpression> _memberExpressions = new List<MemberExpression>();

        private readonly Expression _terminatingExpression;

        public List<MemberExpression> MemberExpressions
        {
            get { return _memberExpressions; }
        }

        public Expression TerminatingExpression
        {
            get { return _terminatingExpression; }
        }

        public ElisionChain(LambdaExpression lambda)
        {
            // Read the MemberExpressions until the terminating expression is found
            var current = lambda.Body;
            while (current.NodeType == ExpressionType.MemberAccess)
            {
                var me = (MemberExpression)current;
                MemberExpressions.Add(me);
                current = me.Expression;
            }
            _terminatingExpression = current;
        }

        /// <summary>
        /// Needs a parameter at the root and at least two members. For x =&gt; x.A.B.C it drops A
        /// and returns x =&gt; x.B.C, where the new x has the type of x.A and keeps the old
        /// parameter's name.
        /// </summary>
        public LambdaExpression CreateElidedLambda()
        {
            if (TerminatingExpression.NodeType != ExpressionType.Parameter)
                throw new InvalidOperationException();

            var paramName = ((ParameterExpression) TerminatingExpression).Name;
            var subExpression = MakeMemberExpression(MemberExpressions.Take(MemberExpressions.Count - 1), paramName);
            Expression parameter = subExpression;
            // The new parameter is created inside MakeMemberExpression, so it is found again by
            // walking down to the root of the rebuilt chain.
            while (parameter.NodeType == ExpressionType.MemberAccess)
                parameter = ((MemberExpression)parameter).Expression;
            var elidedLambda = Expression.Lambda(subExpression, (ParameterExpression)parameter);
            return elidedLambda;
        }

        public bool CanContinue
        {
            get
            {
                return TerminatingExpression.NodeType == ExpressionType.Parameter && MemberExpressions.Count > 0;
            }
        }

        // Recursive method for building members from an expression. Ultimately the
        // parameter will also be reinjected
        private static MemberExpression MakeMemberExpression(IEnumerable<MemberExpression> members,
            string parameterName)
        {
            // The last member in the list is the innermost one, so the recursion ends there by
            // hanging it on a fresh parameter of its owner's type.
            if (members.Count() == 1)
            {
                var param = Expression.Parameter(members.First().Expression.Type, parameterName);
                return Expression.MakeMemberAccess(param, members.First().Member);
            }

            var subExpression = MakeMemberExpression(members.Skip(1), parameterName);
            return Expression.MakeMemberAccess(subExpression, members.First().Member);
        }
    }
}
