using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Plan.Compilation
{
    /// <summary>
    /// Builds one projected result per row of a compiled projection.
    /// </summary>
    internal sealed class ProjectionBuildingCompiledQuery<T> : CompiledQuery<IList<T>>, ICompiledQuery
    {
        private readonly CompiledQuery<IDataReader> _readerQuery;
        private readonly IProjectionBuilder _builder;

        public ProjectionBuildingCompiledQuery(CompiledQuery<IDataReader> readerQuery, IProjectionBuilder builder)
        {
            _readerQuery = readerQuery;
            _builder = builder;
        }

        public override IList<T> Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
        {
            return Build(unitOfWork, parameters).Cast<T>().ToList();
        }

        // Run untyped as the inner query of a client projection, the rows are what the first projector
        // builds, not yet the T the last projector gives.
        object ICompiledQuery.Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
        {
            return Build(unitOfWork, parameters);
        }

        private IList Build(IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
        {
            var results = new ArrayList();
            using (IDataReader reader = _readerQuery.Execute(unitOfWork, parameters))
            {
                while (reader.Read())
                {
                    results.Add(_builder.Build(unitOfWork.Context, reader));
                }
            }

            QueryHelper.NotifyDataReaderClosed(unitOfWork);
            return results;
        }
    }
}
