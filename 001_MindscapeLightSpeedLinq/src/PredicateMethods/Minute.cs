/*
 * Gives the minute component as a native function name, a date-part name and a TO_CHAR-style
 * format.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Minute : TimePropertyBase
    {
		protected override string GetNativeFunctionName(DataProvider dataProvider)
	    {
		    return "MINUTE";
	    }

	    protected override string SqlDatePartString
        {
            get { return "MINUTE"; }
        }
        
        protected override string SqlToCharFormatString
        {
            // MI is the minute code; MM would mean month, as in Month.
            get { return "MI"; }
        }
    }
}
