using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Data;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Utils;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// The LightSpeed query operators: options for a LINQ query, and bulk removal by query.
    /// </summary>
    public static class LightSpeedQueryOperators
    {
        /// <summary>
        /// Includes soft-deleted entities in the results.
        /// </summary>
        public static IQueryable<T> IncludeDeleted<T>(this IQueryable<T> source)
        {
            return Apply(source, MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Includes entities that the context's filters would leave out.
        /// </summary>
        public static IQueryable<T> IncludeFiltered<T>(this IQueryable<T> source)
        {
            return Apply(source, MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Eager loads the named aggregate with the results.
        /// </summary>
        public static IQueryable<T> WithAggregate<T>(this IQueryable<T> source, string aggregateName)
        {
            return Apply(source, MethodBase.GetCurrentMethod(), aggregateName);
        }

        /// <summary>
        /// Loads the results from the named view (or sub-select) in place of the entity's table.
        /// </summary>
        public static IQueryable<T> WithViewName<T>(this IQueryable<T> source, string viewName)
        {
            return Apply(source, MethodBase.GetCurrentMethod(), viewName);
        }

        /// <summary>
        /// Adds hints to the query sent to the database.
        /// </summary>
        public static IQueryable<T> WithHints<T>(this IQueryable<T> source, Action<Hints> hints)
        {
            return Apply(source, MethodBase.GetCurrentMethod(), hints);
        }

        /// <summary>
        /// Passes options specific to the data provider with the query.
        /// </summary>
        public static IQueryable<T> WithProviderOptions<T>(this IQueryable<T> source, ProviderOptions options)
        {
            return Apply(source, MethodBase.GetCurrentMethod(), options);
        }

        /// <summary>
        /// Removes every entity the query selects, at once.
        /// </summary>
        public static void Remove<T>(this IQueryable<T> source)
        {
            Invariant.ArgumentNotNull(source, "source");
            source.Provider.Execute(Expression.Call(null, MakeMethod<T>(MethodBase.GetCurrentMethod()), source.Expression));
        }

        /// <summary>
        /// Removes every entity of the query that matches the predicate, at once.
        /// </summary>
        public static void Remove<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate)
        {
            Invariant.ArgumentNotNull(source, "source");
            source.Provider.Execute(Expression.Call(null, MakeMethod<T>(MethodBase.GetCurrentMethod()), source.Expression, Expression.Quote(predicate)));
        }

        private static IQueryable<T> Apply<T>(IQueryable<T> source, MethodBase method, params object[] arguments)
        {
            Invariant.ArgumentNotNull(source, "source");
            var callArguments = new Expression[arguments.Length + 1];
            callArguments[0] = source.Expression;
            for (int i = 0; i < arguments.Length; i++)
            {
                callArguments[i + 1] = Expression.Constant(arguments[i], ((MethodInfo)method).GetParameters()[i + 1].ParameterType);
            }
            return source.Provider.CreateQuery<T>(Expression.Call(null, MakeMethod<T>(method), callArguments));
        }

        private static MethodInfo MakeMethod<T>(MethodBase method)
        {
            return ((MethodInfo)method).MakeGenericMethod(typeof(T));
        }
    }
}
