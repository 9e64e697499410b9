/*
 * Supplies the names that DateTimePropertyBase picks per provider: SECOND as native function and
 * as the DATE_PART/DATEPART argument, SS as the Oracle TO_CHAR format.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Second : DateTimePropertyBase
	{
		protected override string GetNativeFunctionName(DataProvider dataProvider)
		{
			return "SECOND";
		}

		protected override string PostgreSqlDatePartString
		{
			get { return "SECOND"; }
		}

		protected override string SqlServerDatePartString
		{
			get { return "ss"; }
		}

		protected override string OracleToCharFormatString
		{
			get { return "SS"; }
		}
	}
}
