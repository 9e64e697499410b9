/*
 * Supplies the names that DateTimePropertyBase picks per provider: MONTH as native function and as
 * the DATE_PART/DATEPART argument, MM as the Oracle TO_CHAR format.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Month : DateTimePropertyBase
	{
		protected override string GetNativeFunctionName(DataProvider dataProvider)
		{
			return "MONTH";
		}

		protected override string PostgreSqlDatePartString
		{
			get { return "MONTH"; }
		}

		protected override string SqlServerDatePartString
		{
			get { return "mm"; }
		}

		protected override string OracleToCharFormatString
		{
			get { return "MM"; }
		}
	}
}
