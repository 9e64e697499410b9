/*
 * Serves as the IQueryProvider for queries over a unit of work, optionally reading a named view
 * instead of the entity's table. CreateQuery only wraps an expression in a LinqQuery, and nothing
 * runs until Execute. Build prepares a tree in three steps: the Nominator marks subtrees that use
 * no lambda parameter, the SubtreeEvaluator replaces the outermost marked ones with constants, and
 * LinqQueryBuilder turns the result into a plan. Execute runs that plan at once against the unit
 * of work, or returns the value when the tree reduced to a constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Utils;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// Runs LINQ queries over a unit of work, or over a view or sub-select in place of the entity's table.
    /// </summary>
    internal sealed class LinqQueryProvider : IQueryProvider
    {
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Null means no view. The builder reads this as the view name for roots of queries from
        /// this provider.
        /// </summary>
        private readonly string _viewName;

        public LinqQueryProvider(IUnitOfWork unitOfWork)
            : this(unitOfWork, null)
        {
        }

        public LinqQueryProvider(IUnitOfWork unitOfWork, string viewName)
        {
            Invariant.ArgumentNotNull(unitOfWork, "unitOfWork");

            _unitOfWork = unitOfWork;
            _viewName = viewName;
        }

        public IUnitOfWork UnitOfWork
        {
            get { return _unitOfWork; }
        }

        public string ViewName
        {
            get { return _viewName; }
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new LinqQuery<TElement>(this, expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            // For an expression of type IQueryable<Order> the element type is Order, which closes
            // LinqQuery<Order>.
            Type elementType = Utils.TypeHelper.GetElementType(expression.Type);
            try
            {
                return (IQueryable)Activator.CreateInstance(typeof(LinqQuery<>).MakeGenericType(elementType), this, expression);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps constructor exceptions, so rethrowing the inner one shows
                // callers the exception LinqQuery itself raised.
                throw ex.InnerException;
            }
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return (TResult)Execute(expression);
        }

        public object Execute(Expression expression)
        {
            Expression result = Build(expression);
            LinqQueryPlanExpression plan = result as LinqQueryPlanExpression;
            if (plan != null)
            {
                return plan.ExecuteImmediate(_unitOfWork, expression.Type);
            }

            return ((ConstantExpression)result).Value;
        }

        internal Expression Build(Expression expression)
        {
            // Nomination must see the tree before evaluation rewrites it, because the candidates
            // are the original node objects, looked up by reference.
            expression = new SubtreeEvaluator(new Nominator().Nominate(expression)).Visit(expression);
            return new LinqQueryBuilder(this).Visit(expression);
        }

        /// <summary>
        /// Finds the subtrees that depend on no lambda parameter and can be run on the client:
        /// captured variables, constants and members of captured entities. Sub-queries and compiled
        /// query parameters are left for the query.
        /// </summary>
        private sealed class Nominator : System.Linq.Expressions.ExpressionVisitor
        {
            private readonly HashSet<Expression> _candidates = new HashSet<Expression>();
            /// <summary>
            /// Set after visiting a subtree when anything inside it cannot run on the client, so
            /// every ancestor of that node is kept out too.
            /// </summary>
            private bool _blocked;

            public HashSet<Expression> Nominate(Expression expression)
            {
                Visit(expression);
                return _candidates;
            }

            public override Expression Visit(Expression node)
            {
                if (node == null)
                {
                    return null;
                }

                // Each node starts unblocked so it judges only its own children, and the earlier
                // siblings' state is merged back afterwards. In o => o.Total > min, the captured
                // min is nominated, while o.Total, which holds the parameter o, blocks the
                // comparison and the lambda.
                bool blockedBefore = _blocked;
                _blocked = false;
                base.Visit(node);
                if (!_blocked)
                {
                    if (CanBeEvaluated(node))
                    {
                        _candidates.Add(node);
                    }
                    else
                    {
                        _blocked = true;
                    }
                }
                _blocked |= blockedBefore;
                return node;
            }

            protected override Expression VisitMemberInit(MemberInitExpression node)
            {
                base.VisitMemberInit(node);
                // The visitor that rebuilds a member init needs a NewExpression there, so a
                // constant in its place would make that rebuild fail.
                _candidates.Remove(node.NewExpression); // it must stay a constructor call
                return node;
            }

            private static bool CanBeEvaluated(Expression node)
            {
                if (node.Type.IsByRefLike)
                {
                    return false; // a span cannot be boxed into a constant
                }

                switch (node.NodeType)
                {
                    // A lambda parameter, a lambda or anything quoted stays in the tree, so
                    // predicates reach the builder as expressions.
                    case ExpressionType.Parameter:
                    case ExpressionType.Lambda:
                    case ExpressionType.Quote:
                        return false;
                    case ExpressionType.Call:
                        MethodInfo method = ((MethodCallExpression)node).Method;
                        // Query operators stay as sub-queries. A compiled query Parameter call
                        // stays so that it becomes a placeholder rather than being evaluated at
                        // compile time.
                        return method.DeclaringType != typeof(Queryable) && method.DeclaringType != typeof(LightSpeedQueryOperators) &&
                            !(method.DeclaringType == typeof(CompiledQuery) && method.Name == "Parameter");
                    default:
                        return true;
                }
            }
        }

        private sealed class SubtreeEvaluator : System.Linq.Expressions.ExpressionVisitor
        {
            private readonly HashSet<Expression> _candidates;

            public SubtreeEvaluator(HashSet<Expression> candidates)
            {
                _candidates = candidates;
            }

            public override Expression Visit(Expression node)
            {
                // Non-candidates are walked into, while a candidate is replaced whole, so only the
                // outermost one of a nominated subtree is evaluated.
                if (node == null || !_candidates.Contains(node))
                {
                    return base.Visit(node);
                }

                if (node.NodeType == ExpressionType.Constant)
                {
                    return node;
                }

                Func<object> evaluate = Expression.Lambda<Func<object>>(Expression.Convert(node, typeof(object))).Compile();
                // Typing the constant as node.Type rather than object keeps the parent node valid.
                // A captured int min becomes an int constant.
                return Expression.Constant(evaluate(), node.Type);
            }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                // C# 14 binds array.Contains(x) to MemoryExtensions.Contains over a span, which cannot become a constant
                MethodCallExpression span = node.Method.DeclaringType == typeof(MemoryExtensions) && node.Method.Name == "Contains" && node.Arguments.Count == 2 ? node.Arguments[0] as MethodCallExpression : null;
                if (span != null && span.Method.Name == "op_Implicit")
                {
                    // The rewritten Enumerable.Contains call is visited anew, which reaches the
                    // array argument, so a captured array can still be turned into a constant.
                    return Visit(Expression.Call(typeof(Enumerable), "Contains", new[] { node.Arguments[1].Type }, span.Arguments[0], node.Arguments[1]));
                }

                return base.VisitMethodCall(node);
            }
        }
    }
}
