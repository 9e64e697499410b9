/*
 * Supplies the names that DateTimePropertyBase picks per provider: MINUTE as native function and
 * as the DATE_PART/DATEPART argument, MI as the Oracle TO_CHAR format.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Minute : DateTimePropertyBase
	{
		protected override string GetNativeFunctionName(DataProvider dataProvider)
		{
			return "MINUTE";
		}

		protected override string PostgreSqlDatePartString
		{
			get { return "MINUTE"; }
		}

		protected override string SqlServerDatePartString
		{
			get { return "mi"; }
		}

		protected override string OracleToCharFormatString
		{
			get { return "MI"; }
		}
	}
}
