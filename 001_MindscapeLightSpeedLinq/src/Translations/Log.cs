/*
 * Maps Log to LOG on Firebird and the SQL Server family and to LN on the other providers, while
 * SQLite gets a null function name.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Logging;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Log : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.SQLite:
					return null;

				case DataProvider.Firebird21:
				case DataProvider.SqlServer2000:
				case DataProvider.SqlServer2005:
				case DataProvider.SqlServerCE35:
				case DataProvider.SqlServerCE40:
                case DataProvider.SqlServerAzure:
				case DataProvider.SqlAzure12:
					return "LOG";
				
				default:
					return "LN";
			}
		}
	}
}
