/*
 * Maps the method to SQL ABS on every provider, through MathMethodBase.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class Abs : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			return "ABS";
		}
	}
}
