/*
 * Names the SQL function for Math.Acos: ACOS on most providers, and null on DataProvider.SqlCe and
 * Access so the call is reported as unsupported.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Acos : MathMethodBase
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            // not supported in sqlce, access
            switch (dataProvider)
            {
                case DataProvider.SqlCe:
                case DataProvider.Access:
                    return null;
                default:
                    return "ACOS";
            }
        }
    }
}
