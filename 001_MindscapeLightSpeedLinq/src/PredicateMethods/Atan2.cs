/*
 * Names the SQL function for Math.Atan2. It is ATN2 on DataProvider.SqlServer2005, Sqlite and
 * VistaDB3, and ATAN2 elsewhere. On SqlCe and Access it is null, which MathMethodBase turns into a
 * MethodNotSupported exception.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Atan2 : MathMethodBase
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            // not supported in access, sqlce
            switch (dataProvider)
            {
                case DataProvider.SqlCe:
                case DataProvider.Access:
                    return null;
                case DataProvider.SqlServer2005:
                case DataProvider.Sqlite:
                case DataProvider.VistaDB3:
                    return "ATN2";
                default:
                    return "ATAN2";
            }
        }
    }
}
