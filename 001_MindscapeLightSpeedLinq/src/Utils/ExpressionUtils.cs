/*
 * Helpers over expression trees and LightSpeed query expressions. The lambda methods look through
 * Quote nodes. ElideSubexpressions works on a list of projection lambdas: when the second-to-last
 * one builds a new object and an ElisionChain over the last one can continue, the pair is replaced
 * and the shorter list is processed again, and MakeSourceAccessExpression builds the replacement
 * when a single member is read. The remaining methods turn attribute paths into PathExpressions,
 * recognise Id-equality predicates and build boolean literals for a provider. No state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;

using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Plan;


namespace Mindscape.LightSpeed.Linq.Utils
{
    internal static class ExpressionUtils
    {
        #region Lambda handling

        /// <summary>
        /// True for a lambda, or for a Quote wrapping one at any depth, since queryable operators
        /// receive their lambda arguments quoted.
        /// </summary>
        internal static bool IsLambda(this Expression expression)
        {
            return expression.NodeType == ExpressionType.Lambda ||
                (expression.NodeType == ExpressionType.Quote && IsLambda(((UnaryExpression)expression).Operand));
        }

        /// <summary>
        /// Unwraps any number of Quote nodes down to the lambda; anything else, including a Quote
        /// around a non-lambda, throws ArgumentException.
        /// </summary>
        internal static LambdaExpression GetLambda(this Expression expression)
        {
            if (expression.NodeType == ExpressionType.Lambda)
                return (LambdaExpression)expression;

            if (expression.NodeType == ExpressionType.Quote)
                return GetLambda(((UnaryExpression)expression).Operand);
            
            throw new ArgumentException("not a lambda expression");
        }

        /// <summary>
        /// Only bodies that construct an object, as new { ... } or new T { P = ... }, can have
        /// their member values read back and so be elided.
        /// </summary>
        internal static bool BodySupportsElision(LambdaExpression expression)
        {
            return
                expression.Body.NodeType == ExpressionType.New || expression.Body.NodeType == ExpressionType.MemberInit;
        }

        /// <summary>
        /// Matches by parameter name rather than by reference, so x =&gt; x counts even when the
        /// body holds a different parameter instance with the same name.
        /// </summary>
        internal static bool IsIdentityExpression(LambdaExpression expression)
        {
            ParameterExpression pe = expression.Body as ParameterExpression;
            return expression.Parameters.Count == 1 && pe != null && pe.Name == expression.Parameters[0].Name;
        }

        /// <summary>
        /// The last lambda in the list is applied to the result of the one before it. The input
        /// comes back unchanged when it has fewer than two lambdas, when the last is null or takes
        /// more than one parameter, or when the one before does not build an object.
        /// </summary>
        internal static IList<LambdaExpression> ElideSubexpressions(IList<LambdaExpression> expressions)
        {
            if (expressions.Count < 2)
            {
                return expressions;
            }

            // Despite the names, first is the last lambda in the list and second is the one before
            // it.
            LambdaExpression first = expressions[expressions.Count - 1];
            LambdaExpression second = expressions[expressions.Count - 2];

            if (first == null || first.Parameters.Count != 1 || !BodySupportsElision(second))
            {
                return expressions;
            }

            ElisionChain chain = new ElisionChain(first);

            if (!chain.CanContinue)
            {
                return expressions;
            }

            // With one member expression, the value the constructing lambda put into that member
            // is looked up; if the chain's member is N and the previous lambda is x => new { N =
            // x.Name }, the argument x.Name is found and the result is a list holding only x =>
            // x.Name, with any earlier lambdas dropped.
            if (chain.MemberExpressions.Count == 1)
            {
                MemberInfo member = chain.MemberExpressions[0].Member;
                var newExpression = second.Body as NewExpression;
                var memberInit = second.Body as MemberInitExpression;
                if (newExpression != null)
                {
                    MethodInfo getMethod = ((PropertyInfo)member).GetGetMethod();
                    // IndexOf gives -1 when absent, so Max picks whichever entry, getter method or
                    // property, the Members list actually holds.
                    int argIndex = Math.Max(newExpression.Members.IndexOf(getMethod), newExpression.Members.IndexOf(member)); // .NET 4 lists properties
                    if (argIndex >= 0)
                    {
                        MemberExpression source = newExpression.Arguments[argIndex] as MemberExpression;
                        if (source != null)
                        {
                            var newLambda = MakeSourceAccessExpression(source);
                            return new List<LambdaExpression> { newLambda };
                        }
                    }
                }
                else if (memberInit != null)
                {
                    MemberAssignment assignment =
                        memberInit.Bindings.OfType<MemberAssignment>().FirstOrDefault(a => a.Member == member);
                    if (assignment != null)
                    {
                        MemberExpression source = assignment.Expression as MemberExpression;
                        if (source != null)
                        {
                            var newLambda = MakeSourceAccessExpression(source);
                            return new List<LambdaExpression> { newLambda };
                        }
                    }
                }
                // The member was not found, or its value was not a plain member access, so nothing
                // is elided.
                return expressions;
            }

            // Otherwise the chain's lambda takes the place of the last two, so a list of three
            // becomes two, and recursion continues until one of the guards above stops it.
            LambdaExpression elidedLambda = chain.CreateElidedLambda();

            var remainingExpressions = new List<LambdaExpression>(expressions.Count - 1);
            remainingExpressions.AddRange(expressions.Take(expressions.Count - 2));
            remainingExpressions.Add(elidedLambda);

            return ElideSubexpressions(remainingExpressions);
        }

        /// <summary>
        /// Rebuilds a member access as a standalone lambda. For x.Name with x a parameter the
        /// result is x =&gt; x.Name; for x.Customer.Name only the final member is kept, giving obj
        /// =&gt; obj.Name over that member's declaring type. Any other receiver, such as a constant
        /// or method call, throws NotSupportedException.
        /// </summary>
        internal static LambdaExpression MakeSourceAccessExpression(MemberExpression source)
        {
            switch (source.Expression.NodeType)
            {
                case ExpressionType.MemberAccess:
                    return CreateMemberAccessLambda(source.Member);
                case ExpressionType.Parameter:
                    return Expression.Lambda(source, (ParameterExpression)source.Expression);
                default:
                    throw new NotSupportedException();
            }
        }

        static LambdaExpression CreateMemberAccessLambda(MemberInfo memberInfo)
        {
            ParameterExpression param = Expression.Parameter(memberInfo.DeclaringType, "obj");
            MemberExpression memberAccess = Expression.MakeMemberAccess(param, memberInfo);

            return Expression.Lambda(memberAccess, param);
        }
        #endregion

        /// <summary>
        /// The argument must implement IAttributePathExpression or the cast throws. Without an
        /// entity type the path is built from the attribute path alone; functions are then applied
        /// in listed order, each call taking the path built so far.
        /// </summary>
        internal static PathExpression ConvertToPathExpression(QueryExpression leftHandSide)
        {
            var attributeExpression = (IAttributePathExpression)leftHandSide;
            var path = attributeExpression.EntityType == null
                           ? new PathExpression(attributeExpression.AttributePath)
                           : new PathExpression(
                                 attributeExpression.EntityType,
                                 attributeExpression.EntityTypeAlias,
                                 attributeExpression.AttributePath);

            foreach (FunctionExpression functionExpression in attributeExpression.Functions)
            {
                path = path.Function(functionExpression.ImplicitArgumentIndex, functionExpression.Name,
                                     functionExpression.Arguments.ToArray());
            }

            return path;
        }

        /// <summary>
        /// True for a predicate whose identifier is named Id in any letter case and whose operator
        /// is equality; lifted paths are unwrapped recursively to their target, and any other
        /// expression gives false.
        /// </summary>
        internal static bool IsIdEqualsQuery(QueryExpression expression)
        {
            var pre = expression as PredicateExpression;

            if (pre != null)
            {
                return pre.IdentifierExpression.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)
                       && pre.Operator == RelationalOperator.EqualTo;
            }

            var lpe = expression as LiftedPathExpression;

            return lpe != null && IsIdEqualsQuery(lpe.TargetExpression);
        }

        /// <summary>
        /// For SQLite the literal is marked to be emitted inline; other providers get it unmarked.
        /// </summary>
        internal static LiteralExpression GetLogicalLiteral(bool logicalValue, DataProvider provider)
        {
            var literal = new LiteralExpression(logicalValue);

            if (provider == DataProvider.Sqlite)
            {
                literal.EmitInline = true;
            }

            return literal;
        }
    }
}
