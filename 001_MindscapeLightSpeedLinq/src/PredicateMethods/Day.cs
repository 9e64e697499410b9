/*
 * Supplies the pieces for DateTime.Day: the native DAY function, the DAY part name for FirebirdSql
 * and the DD format for Oracle's TO_CHAR.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Day : DatePropertyBase
    {
        protected override string GetNativeFunctionName(DataProvider dataProvider)
        {
            return "DAY";
        }

        protected override string SqlDatePartString
        {
            get { return "DAY"; }
        }

        protected override string SqlToCharFormatString
        {
            get { return "DD"; }
        }
    }
}
