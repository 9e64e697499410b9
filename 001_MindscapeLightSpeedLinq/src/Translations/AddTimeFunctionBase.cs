/*
 * Translates date-add methods into DATEADD(unit, amount, target) on Access, SQL Server and SQL
 * Server CE, with the unit literal supplied by each subclass. Other providers get no name, so the
 * method is unsupported there.
 */
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal abstract class AddTimeFunctionBase : FunctionBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.Access:
				case DataProvider.SqlServer:
				case DataProvider.SqlCeServer:
					return "DATEADD";

				default:
					return null;
			}
		}

		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> arguments)
		{
			switch (dataProvider)
			{
				case DataProvider.Access:
				case DataProvider.SqlServer:
				case DataProvider.SqlCeServer:
					// The unit is marked to be emitted inline, then the first method argument
					// follows as the amount.
					var unit = new LiteralExpression(SqlServerUnitString);
					unit.EmitInline = true;
					yield return unit;
					yield return arguments[0];
					break;
			}
		}

		protected abstract string SqlServerUnitString { get; }

		protected override int GetImplicitArgumentIndex(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.Access:
				case DataProvider.SqlServer:
				case DataProvider.SqlCeServer:
					// Index 2 puts the wrapped date expression third, after unit and amount.
					return 2;

				default:
					return 0;
			}
		}
	}
}
