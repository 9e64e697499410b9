/*
 * Gives the hour component in three spellings: a native function name, a date-part name and a
 * TO_CHAR-style format.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Hour : TimePropertyBase
    {
		protected override string GetNativeFunctionName(DataProvider dataProvider)
	    {
		    return "HOUR";
	    }

	    protected override string SqlDatePartString
        {
            get { return "HOUR"; }
        }

        protected override string SqlToCharFormatString
        {
            // HH24 is the 24-hour format code, so 15:00 gives 15 rather than 03.
            get { return "HH24"; }
        }
	}
}
