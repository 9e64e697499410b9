/*
 * Maps Floor to the SQL FLOOR function for every provider except SQLite, which gets a null
 * function name.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Logging;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Floor : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.SQLite:
					return null;
				
				default:
					return "FLOOR";
			}
		}
	}
}
