/*
 * Maps Math.Abs to ABS on every provider except DataProvider.Access, where the null name makes the
 * math base class reject the call.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Abs : MathMethodBase
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                // only works on single values in Access
                case DataProvider.Access:
                    return null;
                default:
                    return "ABS";
            }
        }
    }
}
