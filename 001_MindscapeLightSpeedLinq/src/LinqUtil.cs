/*
 * Small shared definitions: an invariant-culture string formatter, a two-value local or global
 * scope enum, and an interface that builds one object from a data record using a LightSpeed
 * context.
 */
using System.Data;
using System.Globalization;
using System.Linq.Expressions;

using Mindscape.LightSpeed.Logging;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Utils;


namespace Mindscape.LightSpeed.Linq
{
    internal static class StringUtils
    {
        internal static string FormatInvariant(string format, params object[] args)
        {
            // Invariant culture keeps numbers and dates formatted the same whatever the thread
            // culture is.
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }

}

namespace Mindscape.LightSpeed.Linq
{
    internal enum RangeVariableScope
    {
        Local,
        Global
    }
}

namespace Mindscape.LightSpeed.Linq
{
    internal interface IProjectionBuilder
    { 
        object Build(LightSpeedContext context, IDataRecord record);
    }
}
