/*
 * Names the SQL function for Math.Ceiling. It is CEIL on DataProvider.Oracle9i and Oracle10g, and
 * CEILING elsewhere. On SqlCe and Access it is null, so the call is rejected as unsupported.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Ceiling : MathMethodBase
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            // not supported in access, sqlce
            switch (dataProvider)
            {
                case DataProvider.SqlCe:
                case DataProvider.Access:
                    return null;
                case DataProvider.Oracle9i:
                case DataProvider.Oracle10g:
                    return "CEIL";
                default:
                    return "CEILING";
            }
        }
    }
}
