/*
 * Supplies the names that DateTimePropertyBase picks per provider: DAY as native function and as
 * the DATE_PART/DATEPART argument, DD as the Oracle TO_CHAR format.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Day : DateTimePropertyBase
	{
		protected override string GetNativeFunctionName(DataProvider dataProvider)
		{
			return "DAY";
		}

		protected override string PostgreSqlDatePartString
		{
			get { return "DAY"; }
		}

		protected override string SqlServerDatePartString
		{
			get { return "dd"; }
		}

		protected override string OracleToCharFormatString
		{
			get { return "DD"; }
		}
	}
}
