/*
 * Maps a data provider to the SQL type name used for string and 32-bit integer values on that
 * database. String throws for any provider it does not list, while Int32 falls back to a generic
 * name.
 */
using System;

namespace Mindscape.LightSpeed.Linq
{
	static class DataTypeNames
	{
		internal static string String(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.Sqlite:
                    return "VARCHAR";
				case DataProvider.MySQL:
                    return "CHAR";
                case DataProvider.Oracle:
                case DataProvider.OracleOdp:
                    return "VARCHAR2(1024)";
				case DataProvider.Postgres:
				case DataProvider.Postgres9:
					return "TEXT";
				case DataProvider.SqlServer2000:
				case DataProvider.SqlServer2005:
				case DataProvider.SqlServer2008:
				case DataProvider.SqlServerCE:
				case DataProvider.SqlServerCE4:
				case DataProvider.VistaDB3:
				case DataProvider.VistaDB4:
					return "NVARCHAR";
                default:
					// Providers with no listed string type are rejected rather than given a
					// guessed type.
					throw new NotSupportedException();
			}
		}

		internal static string Int32(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.MySQL:
                    return "SIGNED INTEGER";
                case DataProvider.Oracle:
                case DataProvider.OracleOdp:
                    return "NUMBER(38)";
				// Every provider not named above, including the SQL Server and Sqlite ones, gets
				// this name.
				default:
					return "INTEGER";
			}
		}
	}
}
