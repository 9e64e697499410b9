/*
 * Runs a query for a Single-style operator: it takes the sole element, throws when there are two
 * or more, and defers the empty case to a subclass.
 */
using System;
using System.Collections;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal abstract class SingleBase : ImmediateSqoWithPredicate
    {
        protected override object Evaluate(LinqQueryExecutionPlan plan)
        {
            // Unlike FirstBase, the page is not capped, so a second row can still be seen.
            object result = plan.Execute();
            IEnumerable enumerable = result as IEnumerable;
            if (enumerable != null)
            {
                IEnumerator enumerator = enumerable.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    result = enumerator.Current;
                    // The second MoveNext is only a check; its element is never read.
                    if (enumerator.MoveNext()) throw new InvalidOperationException(Resources.SequenceContainsMoreThanOneElement);
                }
				else
				{
					// The empty sequence is handed over, so the subclass can find the element
					// type.
					return GetDefault(result);
				}
            }
            return result;
        }

    	protected abstract object GetDefault(object result);
    }
}
