/*
 * Gives the seconds component as a native function name, a date-part name and a TO_CHAR-style
 * format.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Second : TimePropertyBase
    {
		protected override string GetNativeFunctionName(DataProvider dataProvider)
	    {
		    return "SECOND";
	    }

	    protected override string SqlDatePartString
        {
            get { return "SECOND"; }
        }

        protected override string SqlToCharFormatString
        {
            // SS is the two-digit seconds code.
            get { return "SS"; }
        }
    }
}
