/*
 * Maps the natural logarithm to LOG on the SQL Server family and VistaDB and to LN elsewhere, with
 * no mapping for SQLite or SimpleDB.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
	internal class Log : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				// Null means neither provider gets a logarithm function.
				case DataProvider.SQLite3:
				case DataProvider.AmazonSimpleDB:
					return null;
				case DataProvider.SqlServer2005:
				case DataProvider.VistaDB3:
				case DataProvider.SqlServerCE:
					return "LOG";
				default: // ANSI
					return "LN";
			}
		}
	}
}
