/*
 * Defines the contract for translating one method or property. Each translator has its declaring
 * type names, a name that defaults to the class name, and an OnVisit that works through the
 * translator's plan stack.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Mindscape.LightSpeed.Linq
{
    internal abstract class QueryMethodBase<T> where T : Expression
    {
        internal abstract IEnumerable<string> DeclaringTypeName { get; }

        internal abstract void OnVisit(LinqQueryTranslator visitor, T expression);

        internal virtual string Name
        {
            get { return GetType().Name; }
        }

        internal virtual Expression PerformVisit(LinqQueryTranslator visitor, T expression)
        {
            OnVisit(visitor, expression);
            // The original node is returned unchanged; the translation exists only on the plan's
            // stack.
            return expression;
        }

        /// <summary>
        /// Returns a sequence of lookup keys for methods based on DeclaringTypeName and Method
        /// </summary>
        internal IEnumerable<string> LookupKey
        {
            get
            {
                foreach (string declaringTypeName in DeclaringTypeName)
                {
                    // One key per declaring type, e.g. System.Math.Abs or System.String.Contains.
                    yield return StringUtils.FormatInvariant("{0}.{1}", declaringTypeName, Name);
                }
            }
        }
    }

    internal abstract class QueryMethodBase : QueryMethodBase<MethodCallExpression>
	{
	}
}
