using System;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Plan.Compilation
{
    /// <summary>
    /// Runs the plan's post-processing (filter, distinct, defaults, single result) over a compiled query's result.
    /// </summary>
    internal sealed class UnsafeValueConvertedCompiledQuery<TIn, TOut> : CompiledQuery<TOut>
    {
        private readonly CompiledQuery<TIn> _inner;
        private readonly Func<object, object> _convert;

        public UnsafeValueConvertedCompiledQuery(CompiledQuery<TIn> inner, Func<object, object> convert)
        {
            _inner = inner;
            _convert = convert;
        }

        public override TOut Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
        {
            return (TOut)_convert(_inner.Execute(unitOfWork, parameters));
        }
    }
}
