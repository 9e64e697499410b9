/*
 * Wraps an untyped compiled query. Its result is treated as a list, the stored projector lambdas
 * are applied to it on the client through ProjectOnClient, and the outcome is cast to T.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Plan.Compilation
{
    /// <summary>
    /// Runs a compiled query, then the projections it could not run itself.
    /// </summary>
    internal sealed class ClientProjectedCompiledQuery<T> : CompiledQuery<T>
    {
        private readonly ICompiledQuery _inner;
        private readonly IList<LambdaExpression> _projectors;

        public ClientProjectedCompiledQuery(ICompiledQuery inner, IList<LambdaExpression> projectors)
        {
            _inner = inner;
            _projectors = projectors;
        }

        public override T Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
        {
            // The inner result must be an IList, or the cast fails before any projector runs.
            return (T)LinqQueryPlanExpression.ProjectOnClient((IList)_inner.Execute(unitOfWork, parameters), _projectors);
        }
    }
}
