/*
 * Runs the inner compiled query and passes its result through the conversion delegate.
 */
using System;
using System.Globalization;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Plan.Compilation
{
    /// <summary>
    /// Converts the result of a compiled query, formatting with the invariant culture.
    /// </summary>
    internal sealed class TypeConvertedCompiledQuery<TIn, TOut> : CompiledQuery<TOut>
    {
        private readonly CompiledQuery<TIn> _inner;
        private readonly Func<TIn, IFormatProvider, TOut> _convert;

        public TypeConvertedCompiledQuery(CompiledQuery<TIn> inner, Func<TIn, IFormatProvider, TOut> convert)
        {
            _inner = inner;
            _convert = convert;
        }

        public override TOut Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
        {
            // The invariant culture is handed to the delegate, so a conversion that formats or
            // parses reads 1.5 as 1.5 whatever the thread's culture.
            return _convert(_inner.Execute(unitOfWork, parameters), CultureInfo.InvariantCulture);
        }
    }
}
