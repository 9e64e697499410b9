/*
 * Supplies the names that DateTimePropertyBase picks per provider: HOUR as native function and as
 * the DATE_PART/DATEPART argument, HH24 as the Oracle TO_CHAR format.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Hour : DateTimePropertyBase
	{
		protected override string GetNativeFunctionName(DataProvider dataProvider)
		{
			return "HOUR";
		}

		protected override string PostgreSqlDatePartString
		{
			get { return "HOUR"; }
		}

		protected override string SqlServerDatePartString
		{
			get { return "hh"; }
		}

		protected override string OracleToCharFormatString
		{
			get { return "HH24"; }
		}
	}
}
