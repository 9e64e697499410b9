using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Plan.Compilation
{
    internal static class CompiledLinqQuery
    {
        /// <summary>
        /// Compiles a find whose entities come back as a list of T.
        /// </summary>
        internal static Func<Query, IUnitOfWork, CompiledQuery<IList<T>>> GetFindQueryCompiler<T>()
        {
            return (query, unitOfWork) => query.CompileFind(unitOfWork).ValueConvert<IList<T>>(entities => entities.Cast<T>().ToList());
        }
    }
}
