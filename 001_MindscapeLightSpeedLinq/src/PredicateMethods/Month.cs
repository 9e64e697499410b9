/*
 * Gives the month component as a native function name, a date-part name and a TO_CHAR-style
 * format.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Month : DatePropertyBase
    {
		protected override string GetNativeFunctionName(DataProvider dataProvider)
	    {
		    return "MONTH";
	    }

	    protected override string SqlDatePartString
        {
            get { return "MONTH"; }
        }

        protected override string SqlToCharFormatString
        {
            // MM is the month code, so March gives 03.
            get { return "MM"; }
        }
    }
}
