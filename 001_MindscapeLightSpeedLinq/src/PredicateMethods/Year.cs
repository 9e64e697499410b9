/*
 * Gives the year component as a native function name, a date-part name and a four-digit
 * TO_CHAR-style format.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Year : DatePropertyBase
    {
		protected override string GetNativeFunctionName(DataProvider dataProvider)
	    {
		    return "YEAR";
	    }

	    protected override string SqlDatePartString
        {
            get { return "YEAR"; }
        }

        protected override string SqlToCharFormatString
        {
            // YYYY gives the full four-digit year, such as 2010 rather than 10.
            get { return "YYYY"; }
        }
    }
}
