/*
 * Maps members of a type produced by a LINQ Select projection back to members of the queried
 * entity, so that paths, member names and lambdas written against the projection become query
 * expressions on the entity. A SelectTypeContext holds the projection lambda and, through
 * InnerTypeContext, the context of an earlier projection. Each lookup either finishes against the
 * entity type or hands the partly translated input to that inner context. The source of a
 * projected member is found by matching it to a MemberInit assignment or to a New constructor
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Properties;

namespace Mindscape.LightSpeed.Linq
{
    internal abstract class TypeContext
    {
        public abstract Type Type { get; }
        /// <summary>
        /// Context of the projection applied before this one; lookups delegate to it when a
        /// member's source is read from its type, and several paths treat null as no earlier
        /// projection.
        /// </summary>
        public TypeContext InnerTypeContext { get; set; }

        public abstract QueryExpression Resolve(IList<MemberInfo> path, Type resolvingType);
        public abstract String ResolveMember(MemberInfo mi, Type resolvingType);
        public abstract string ResolveName(String name, Type resolvingType);

        public abstract LambdaExpression ElideSubexpressions(LambdaExpression expression);
    }

    internal class SelectTypeContext : TypeContext
    {
        /// <summary>
        /// The Select lambda whose body defines the projected type; the body's node type decides
        /// which lookup strategy each method below uses.
        /// </summary>
        public LambdaExpression InitialisingLambda { get; set; }

        public override Type Type
        {
            get { return InitialisingLambda.Body.Type; }
        }

        public override QueryExpression Resolve(IList<MemberInfo> path, Type resolvingType)
        {
            // Only MemberInit and New bodies need translating; any other body builds a reference
            // from the path as given.
            var nodeType = InitialisingLambda.Body.NodeType;
            if (nodeType == ExpressionType.MemberInit || nodeType == ExpressionType.New)
                return ResolveInProjectionContext(path, resolvingType);
            return ResolveWithoutTranslation(path);
        }

        /// <summary>
        /// Path members must be properties, and the last one is the member read on the projected
        /// type. Example: with select new { Cust = o.Customer } and resolvingType Order, the path
        /// [Cust] maps to o.Customer, the walk collects Customer, and because Customer is declared
        /// on Order the result is a reference to Customer.
        /// </summary>
        private QueryExpression ResolveInProjectionContext(IList<MemberInfo> path, Type resolvingType)
        {
            // If a property in the path already has the entity type, only the members before it
            // form the reference.
            if (path.Any(mi => ((PropertyInfo) mi).PropertyType == resolvingType)) // ie: there's an entity type in the path already
                return QueryExpressionUtils.BuildReferenceExpression(path.TakeWhile(mi => ((PropertyInfo)mi).PropertyType != resolvingType));

            var initialisingExpression = GetInitialisingExpressionForTopOfChain(path);

            var memberExpression = initialisingExpression as MemberExpression;
            if (memberExpression != null)
            {
                var newPath = ExceptLast(path);
                // Appends each member of the source access chain, outermost first. The walk stops
                // at a member whose type is the resolving type, or where the chain reaches a
                // non-member node such as the lambda parameter.
                while (memberExpression != null && memberExpression.Type != resolvingType)
                {
                    newPath.Add(memberExpression.Member);
                    memberExpression = memberExpression.Expression as MemberExpression;
                }
                // If the first path member belongs to the entity type, the path is complete;
                // otherwise the inner context goes on translating with that member's declaring
                // type.
                if (newPath[0].DeclaringType == resolvingType)
                    return QueryExpressionUtils.BuildReferenceExpression(newPath);
                else
                    return InnerTypeContext.Resolve(newPath, newPath[0].DeclaringType);
            }

            // A projected member that holds the lambda parameter itself, as in new { Item = o },
            // is cancelled out against the projections.
            if ((initialisingExpression is ParameterExpression))
            {
                var newPath = CancelAgainstInitialisingLambdas(path);
                return QueryExpressionUtils.BuildReferenceExpression(newPath);
            }

            throw new InvalidOperationException(Resources.UnexpectedExpressionInSubexpression);
        }

        private static QueryExpression ResolveWithoutTranslation(IList<MemberInfo> path)
        {
            return QueryExpressionUtils.BuildReferenceExpression(path);
        }

        /// <summary>
        /// Strips projected members from the end of the chain. A member sourced from a member
        /// access becomes that single member. A member sourced from the parameter is dropped, and
        /// the rest of the chain is resolved against the inner projection, which must also be a
        /// SelectTypeContext.
        /// </summary>
        private IList<MemberInfo> CancelAgainstInitialisingLambdas(IList<MemberInfo> chain)
        {
            var memberExpression = GetInitialisingExpressionForTopOfChain(chain) as MemberExpression;
            if (memberExpression != null)
            {
                return new[] {memberExpression.Member};
            }

            if ((GetInitialisingExpressionForTopOfChain(chain) is ParameterExpression))
            {
                var selectParent = InnerTypeContext as SelectTypeContext;
                return selectParent.CancelAgainstInitialisingLambdas(ExceptLast(chain));
            }

            throw new InvalidOperationException(Resources.UnexpectedExpressionInSubexpression);
        }

        /// <summary>
        /// Returns the expression that initialises the chain's last member; bodies other than
        /// MemberInit or New throw InvalidOperationException.
        /// </summary>
        private Expression GetInitialisingExpressionForTopOfChain(IList<MemberInfo> chain)
        {
            switch (InitialisingLambda.Body.NodeType)
            {
                case ExpressionType.MemberInit:
                    return GetMemberInitInitialisingExpressionForTopOfChain(chain);
                case ExpressionType.New:
                    return GetNewInitialisingExpressionForTopOfChain(chain);
            }
            throw new InvalidOperationException();
        }

        private Expression GetNewInitialisingExpressionForTopOfChain(IList<MemberInfo> chain)
        {
            var mi = chain[chain.Count - 1];
            var newExpression = (NewExpression) InitialisingLambda.Body;
            // The property's getter is looked up in the constructor's Members, and the argument at
            // the same position is the value it was initialised from.
            var index = newExpression.Members.IndexOf(((PropertyInfo) mi).GetGetMethod());
            var relevantExpression = newExpression.Arguments[index];
            return relevantExpression;
        }

        private Expression GetMemberInitInitialisingExpressionForTopOfChain(IList<MemberInfo> chain)
        {
            var mi = chain[chain.Count - 1];
            var memberInitExpression = (MemberInitExpression) InitialisingLambda.Body;
            foreach (var mb in memberInitExpression.Bindings)
            {
                // Only plain assignment bindings are matched; a member that is not assigned in the
                // initialiser raises NotSupportedException.
                if (mb.BindingType == MemberBindingType.Assignment)
                {
                    var ma = (MemberAssignment) mb;
                    var maMember = ma.Member;
                    if (maMember == mi)
                    {
                        var relevantExpression = ma.Expression;
                        return relevantExpression;
                    }
                }
            }

            var message = StringUtils.FormatInvariant(Resources.CannotUseUninitialisedMembers, mi.DeclaringType, mi.Name);
            throw new NotSupportedException(message);
        }

        private static IList<MemberInfo> ExceptLast(IList<MemberInfo> source)
        {
            return new List<MemberInfo>(source.Take(source.Count - 1));
        }

        /// <summary>
        /// Gives the source member name that a projected member stands for; bodies that are neither
        /// MemberInit nor New defer to the inner context, or return the member's own name when
        /// there is none.
        /// </summary>
        public override string ResolveMember(MemberInfo mi, Type targetType)
        {
            var nodeType = InitialisingLambda.Body.NodeType;
            if (nodeType == ExpressionType.MemberInit)
                return ResolveMemberUsingMemberInit(mi, targetType);
            if (nodeType == ExpressionType.New)
                return ResolveMemberUsingNew(mi, targetType);
            return InnerTypeContext != null ? InnerTypeContext.ResolveMember(mi, targetType) : mi.Name;
        }

        private string ResolveMemberUsingNew(MemberInfo mi, Type targetType)
        {
            var getter = ((PropertyInfo) mi).GetGetMethod();
            return ResolveGetterUsingNew(getter, targetType);
        }

        /// <summary>
        /// A getter that is absent from the constructor's Members, or whose argument does not
        /// resolve to a name, ends in InvalidOperationException.
        /// </summary>
        private string ResolveGetterUsingNew(MethodInfo getter, Type targetType)
        {
            var newExpression = InitialisingLambda.Body as NewExpression;
            var pos = newExpression.Members.IndexOf(getter);
            if (pos >= 0)
            {
                var sourceExpression = newExpression.Arguments[pos];
                var result = ResolveMemberExpressionName(sourceExpression, targetType);
                if (result != null)
                {
                    return result;
                }
            }
            throw new InvalidOperationException(Resources.UnexpectedExpressionInSubexpression);
        }

        private string ResolveNameUsingNew(string name, Type resolvingType)
        {
            var property = InitialisingLambda.Body.Type.GetProperty(name);
            var getter = property.GetGetMethod();
            return ResolveGetterUsingNew(getter, resolvingType);
        }

        /// <summary>
        /// A matching binding whose source does not resolve to a name is passed over, so it also
        /// ends in the NotSupportedException below.
        /// </summary>
        private string ResolveMemberUsingMemberInit(MemberInfo mi, Type targetType)
        {
            var memberInitExpression = InitialisingLambda.Body as MemberInitExpression;
            foreach (var mb in memberInitExpression.Bindings)
            {
                if (mb.BindingType == MemberBindingType.Assignment)
                {
                    var ma = (MemberAssignment) mb;
                    var maMember = ma.Member;
                    if (maMember == mi)
                    {
                        var sourceExpression = ma.Expression;
                        string result = ResolveMemberExpressionName(sourceExpression, targetType);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
            }
            var message = StringUtils.FormatInvariant(Resources.CannotUseUninitialisedMembers, mi.DeclaringType, mi.Name);
            throw new NotSupportedException(message);
        }
        /// <summary>
        /// Example: for new { N = c.Name } with targetType set to the type of c, the argument
        /// c.Name yields "Name". A member read from the inner context's type is translated by that
        /// context; anything else yields null.
        /// </summary>
        private string ResolveMemberExpressionName(Expression sourceExpression, Type targetType)
        {
            var e = sourceExpression as MemberExpression;
            if (e != null)
            {
                if (e.Expression.Type == targetType)
                {
                    return e.Member.Name;
                }
                if (InnerTypeContext != null && e.Expression.Type == InnerTypeContext.Type)
                    return InnerTypeContext.ResolveMember(e.Member, targetType);
            }
            return null;
        }

        /// <summary>
        /// Only New bodies translate names here; a MemberInit body, like any other, passes the name
        /// to the inner context or returns it unchanged.
        /// </summary>
        public override String ResolveName(string name, Type resolvingType)
        {
            var nodeType = InitialisingLambda.Body.NodeType;
            if (nodeType == ExpressionType.New)
                return ResolveNameUsingNew(name, resolvingType);
            return InnerTypeContext != null ? InnerTypeContext.ResolveName(name, resolvingType) : name;
        }

        /// <summary>
        /// Rewrites a single-parameter lambda over a New projection so that it reads the source
        /// member directly; other lambdas, and bodies other than New, come back unchanged.
        /// </summary>
        public override LambdaExpression ElideSubexpressions(LambdaExpression expression)
        {
            if (expression == null || expression.Parameters.Count != 1 || InitialisingLambda.Body.NodeType != ExpressionType.New)
                return expression;
            
            // Read the lambda into an "elision chain" for check and processing
            var chain = new ElisionChain(expression);
            if (chain.CanContinue == false)
                return expression;

            // A single member on the chain: look up its initialising argument
            if (chain.MemberExpressions.Count == 1)
            {
                var memberInitExpression = InitialisingLambda.Body as NewExpression;
                var getMethod = ((PropertyInfo) chain.MemberExpressions[0].Member).GetGetMethod();
                int pos = memberInitExpression.Members.IndexOf(getMethod);
                if (pos >= 0)
                {
                    // ensure that the targeted argument is a member access
                    var targetMemberExpression = (memberInitExpression.Arguments[pos] as MemberExpression);
                    if (targetMemberExpression != null)
                    {
                        // Only when the projected member was initialised from a member access is a
                        // new lambda built from that access; otherwise the original is returned.
                        var result = Utils.ExpressionUtils.MakeSourceAccessExpression(targetMemberExpression);
                        return result;
                    }
                }
                return expression;
            }

            // If we get here, there are more than one members to elide
            // We should create a new expression which elides the first element and pass
            // it down the inner type context

            var elidedLambda = chain.CreateElidedLambda();
            // With no earlier projection, the lambda with its first hop removed is the result;
            // otherwise the inner context may elide it further.
            if (InnerTypeContext == null)
                return elidedLambda;

            return InnerTypeContext.ElideSubexpressions(elidedLambda);
        }
    }
}
