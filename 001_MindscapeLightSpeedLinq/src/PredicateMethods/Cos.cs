/*
 * Names the SQL function for Math.Cos: COS on most providers, and null on DataProvider.SqlCe and
 * Access so the call is rejected as unsupported.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Cos : MathMethodBase
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                // not supported in sqlce, access
                case DataProvider.SqlCe:
                case DataProvider.Access:
                    return null;
                default:
                    return "COS";
            }
        }
    }
}
