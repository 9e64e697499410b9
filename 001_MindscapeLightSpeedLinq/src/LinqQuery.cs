/*
 * Represents a LINQ query as an expression tree plus the provider that runs it. A root query built
 * from only a provider uses a constant expression holding itself. Derived queries are built from a
 * LinqQueryProvider and a new expression, which must be typed as IQueryable<T>. Enumerating passes
 * the whole expression to the provider's Execute and casts the results to T.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Utils;

namespace Mindscape.LightSpeed.Linq
{
    sealed class LinqQuery<T> : IOrderedQueryable<T>
    {
        private IQueryProvider _provider;
        private Expression _expression;

        public LinqQuery(IQueryProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            _provider = provider;
            // The root expression wraps this instance, which ToString later detects so it can
            // print a short label instead of the tree.
            _expression = Expression.Constant(this);
        }

        public LinqQuery(LinqQueryProvider provider, Expression expression)
        {
            Invariant.ArgumentNotNull(provider, "provider");
            Invariant.ArgumentNotNull(expression, "expression");
            // For example, an expression typed IQueryable<string> is rejected for a
            // LinqQuery<int>.
            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }

            _provider = provider;
            _expression = expression;
        }

        public Expression Expression
        {
            get { return _expression; }
        }

        public Type ElementType
        {
            get { return typeof(T); }
        }

        public IQueryProvider Provider
        {
            get { return _provider; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable)_provider.Execute(_expression)).Cast<T>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_provider.Execute(_expression)).GetEnumerator();
        }

        public override string ToString()
        {
            if (_expression.NodeType == ExpressionType.Constant &&
                ((ConstantExpression)_expression).Value == this)
            {
                return "Query(" + typeof(T) + ")";
            }
            return _expression.ToString();
        }
    }
}
