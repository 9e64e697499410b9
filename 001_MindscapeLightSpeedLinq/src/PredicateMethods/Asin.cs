/*
 * Names the SQL function for Math.Asin: ASIN on most providers, and null on DataProvider.SqlCe and
 * Access so the call is reported as unsupported.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Asin : MathMethodBase
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            // not supported in access, sqlce
            switch (dataProvider)
            {
                case DataProvider.SqlCe:
                case DataProvider.Access:
                    return null;
                default:
                    return "ASIN";
            }
        }
    }
}
