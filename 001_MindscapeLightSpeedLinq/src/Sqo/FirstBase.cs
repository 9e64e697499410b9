/*
 * Runs a query for a First-style operator. It caps the page to one row, takes the first element of
 * the result and defers the empty case to a subclass.
 */
using System.Collections;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal abstract class FirstBase : ImmediateSqoWithPredicate
    {
		protected sealed override object Evaluate(LinqQueryExecutionPlan plan)
        {
            // Caps the page to one row, so only one row is fetched.
            plan.Query.Page = PageUtils.SafeLimitTo(plan.Query.Page, 1);
            object result = plan.Execute();
            IEnumerable enumerable = result as IEnumerable;
            // A result that is not enumerable is returned as it is.
            if (enumerable != null)
            {
                IEnumerator enumerator = enumerable.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    result = enumerator.Current;
                }
				else
				{
					// The empty sequence itself is handed over, so the subclass can find the
					// element type from it.
					return GetDefault(result);
				}
            }
            return result;
        }

    	protected abstract object GetDefault(object result);
    }
}
