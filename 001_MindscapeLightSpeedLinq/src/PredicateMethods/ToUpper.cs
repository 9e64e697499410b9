/*
 * Maps upper-casing to UPPER for every provider; no case returns null.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
	internal class ToUpper : FunctionBase<string>
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			return "UPPER";
		}
	}
}
