using System;
using System.Data;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// An <see cref="IProjectionBuilder"/> for projecting a scalar result (i.e. int, string) as the result of a query.
    /// </summary>
    class ScalarBuilder : IProjectionBuilder
    {
        private readonly Type _dataType; // type of the projected value
        private readonly Func<object, object> _fieldMap; // to convert non standard results e.g. Boolean -> Int32

        public ScalarBuilder(Type dataType, Func<object, object> fieldMap)
        {
            _dataType = dataType;
            _fieldMap = fieldMap;
        }

        /// <summary>
        /// Reads a scalar result from a single row.
        /// </summary>
        /// <param name="context">The source <see cref="LightSpeedContext"/> - used to determine the data provider.</param>
        /// <param name="record">The <see cref="IDataRecord"/> containing the result.</param>
        public object Build(LightSpeedContext context, IDataRecord record)
        {
            object retVal = _fieldMap(record[0]);
            retVal = TypeHelper.NullableSafeConvert(context, retVal, _dataType);
            return retVal;
        }
    }
}
