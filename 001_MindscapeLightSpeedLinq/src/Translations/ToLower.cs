/*
 * Maps ToLower to the SQL LOWER function, using the same name for every provider.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Logging;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class ToLower : FunctionBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			return "LOWER";
		}
	}
}
