/*
 * Truncates a date-time to its date. It uses TRUNC on Oracle9, DATE_TRUNC on PostgreSQL, and
 * CONVERT on SQL Server 2008 and 2012. Any other provider gets null, and Apply rejects the
 * property.
 */
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class Date : ArgumentlessMappableTranslatableProperty
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.Oracle9:
					return "TRUNC";
				case DataProvider.PostgreSql8:
				case DataProvider.PostgreSql9:
					return "DATE_TRUNC";
				case DataProvider.SqlServer2008:
				case DataProvider.SqlServer2012:
					return "CONVERT";
			}
			return null;
		}

		/// <summary>
		/// On PostgreSQL and SQL Server the value goes second, as in DATE_TRUNC('day', value) and
		/// CONVERT(DATE, value); Oracle's TRUNC takes it first.
		/// </summary>
		protected override int GetImplicitArgumentIndex(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.PostgreSql8:
				case DataProvider.PostgreSql9:
				case DataProvider.SqlServer2008:
				case DataProvider.SqlServer2012:
					return 1;
			}
			return 0;
		}

		/// <summary>
		/// Supplies the leading argument that pairs with an implicit index of 1; Oracle gets none.
		/// </summary>
		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.SqlServer2008:
				case DataProvider.SqlServer2012:
					// DATE is emitted inline, where a bound value would not serve as the type
					// operand of CONVERT.
					yield return new LiteralExpression("DATE") { EmitInline = true };
					break;
				case DataProvider.PostgreSql8:
				case DataProvider.PostgreSql9:
					// The truncation unit is passed as an ordinary literal.
					yield return new LiteralExpression("day");
					break;
			}
		}
	}
}
