/*
 * Maps tangent to TAN on all providers except SQLite and SimpleDB.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Tan : MathMethodBase
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                // These providers return null, so no TAN function is built for them.
                case DataProvider.SQLite3:
                case DataProvider.AmazonSimpleDB:
                    return null;
                default:
                    return "TAN";
            }
        }
    }
}
