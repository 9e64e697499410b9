using System.Collections.Generic;
using System.Data;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Plan.Compilation
{
    /// <summary>
    /// Builds one projected result per row of a compiled projection.
    /// </summary>
    internal sealed class ProjectionBuildingCompiledQuery<T> : CompiledQuery<IList<T>>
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
            var results = new List<T>();
            using (IDataReader reader = _readerQuery.Execute(unitOfWork, parameters))
            {
                while (reader.Read())
                {
                    results.Add((T)_builder.Build(unitOfWork.Context, reader));
                }
            }

            QueryHelper.NotifyDataReaderClosed(unitOfWork);
            return results;
        }
    }
}
