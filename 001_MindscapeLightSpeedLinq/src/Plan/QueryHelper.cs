/*
 * Static helpers for plan execution. One keeps only results assignable to a filter type. The other
 * tells a concrete UnitOfWork's connection strategy that a data reader has closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mindscape.LightSpeed.Logging;

namespace Mindscape.LightSpeed.Linq.Plan
{
    internal static class QueryHelper
    {
        internal static object Filter(Type filterType, object result)
        {
            if (filterType == null)
                return result;

            // A sequence is copied into a new List of the filter type holding only matching
            // entries. A single value is kept if it matches and becomes null otherwise.
            if (result is IEnumerable)
            {
                IList filteredResults = Activator.CreateInstance(typeof(List<>).MakeGenericType(filterType)) as IList;

                foreach (var entry in (IEnumerable)result)
                {
                    if (filterType.IsAssignableFrom(entry.GetType()))
                    {
                        filteredResults.Add(entry);
                    }
                }

                result = filteredResults;
            }
            else
            {
                result = result != null && filterType.IsAssignableFrom(result.GetType()) ? result : null;
            }

            return result;
        }

        internal static void NotifyDataReaderClosed(IUnitOfWork unitOfWork)
        {
            var concreteUoW = unitOfWork as UnitOfWork;
            if (concreteUoW != null) 
                concreteUoW.ConnectionStrategy.NotifyDatabaseOperationComplete(DatabaseOperationKind.DataReaderClosed, false);
        }
    }
}
