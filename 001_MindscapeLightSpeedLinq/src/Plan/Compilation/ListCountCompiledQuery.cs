/*
 * Runs the inner find, keeps the results that QueryHelper.Filter allows for the filter type, and
 * returns how many there are.
 */
using System;
using System.Collections;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Plan.Compilation
{
    /// <summary>
    /// Counts the results of a compiled find that are of the filter type.
    /// </summary>
    internal sealed class ListCountCompiledQuery : CompiledQuery<object>
    {
        private readonly ICompiledQuery _findQuery;
        private readonly Type _filterType;

        public ListCountCompiledQuery(ICompiledQuery findQuery, Type filterType)
        {
            _findQuery = findQuery;
            _filterType = filterType;
        }

        public override object Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
        {
            var filtered = (IList)QueryHelper.Filter(_filterType, _findQuery.Execute(unitOfWork, parameters));
            // The count is boxed as a long, not an int, so three kept results give 3L.
            return (long)filtered.Count;
        }
    }
}
