/*
 * Names the SQL function for Math.Floor: FLOOR on most providers, and null on DataProvider.SqlCe
 * and Access so the call is rejected.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Floor : MathMethodBase
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                case DataProvider.SqlCe:
                case DataProvider.Access:
                    return null;
                default:
                    return "FLOOR";
            }
        }
    }
}
