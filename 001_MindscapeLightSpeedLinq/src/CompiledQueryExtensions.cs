using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Utils;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// Compiles LINQ queries once, to be run later with values for their <see cref="CompiledQuery.Parameter{T}"/> placeholders.
    /// </summary>
    public static class CompiledQueryExtensions
    {
        /// <summary>
        /// Compiles a query that returns a list of results.
        /// </summary>
        /// <example><code>var byGoals = uow.Query&lt;Player&gt;().Where(p => p.Goals > CompiledQuery.Parameter&lt;int&gt;("min")).Compile();
        /// var scorers = byGoals.Execute(uow, new CompiledQueryParameters { { "min", 5 } });</code></example>
        public static CompiledQuery<IList<T>> Compile<T>(this IQueryable<T> query)
        {
            LinqQueryProvider provider;
            return BuildPlan(query, query.Expression, out provider).CompileFind<T>(provider.UnitOfWork);
        }

        /// <summary>
        /// Compiles a query that ends in a single value, such as Count, Sum or Single.
        /// </summary>
        /// <example><code>var count = uow.Query&lt;Player&gt;().Compile(q => q.Count(p => p.Age &lt; CompiledQuery.Parameter&lt;int&gt;("age")));</code></example>
        public static CompiledQuery<TResult> Compile<T, TResult>(this IQueryable<T> query, Expression<Func<IQueryable<T>, TResult>> scalar)
        {
            Invariant.ArgumentNotNull(scalar, "scalar");

            Expression body = CriteriaVisitor.Substitute(scalar, query.Expression);
            LinqQueryProvider provider;
            return BuildPlan(query, body, out provider).CompileScalar<TResult>(provider.UnitOfWork);
        }

        private static LinqQueryPlanExpression BuildPlan(IQueryable query, Expression expression, out LinqQueryProvider provider)
        {
            provider = query.Provider as LinqQueryProvider;
            if (provider == null)
            {
                throw new NotSupportedException("Only queries started from a unit of work can be compiled");
            }

            var plan = provider.Build(expression) as LinqQueryPlanExpression;
            if (plan == null)
            {
                throw new NotSupportedException("This query cannot be compiled: " + expression);
            }
            return plan;
        }
    }
}
