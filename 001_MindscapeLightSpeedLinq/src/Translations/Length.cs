/*
 * Maps string Length to LEN for Firebird and the SQL Server family, including Compact and Azure,
 * and to LENGTH for every other provider.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Properties;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Length : ArgumentlessMappableTranslatableProperty
	{
		protected override string GetFunctionName(DataProvider provider)
		{
			switch (provider)
			{
				case DataProvider.Firebird21:
				case DataProvider.SqlServer2000:
				case DataProvider.SqlServer2005:
				case DataProvider.SqlServerCE35:
				case DataProvider.SqlServerCE40:
				case DataProvider.SqlServerAzure:
				case DataProvider.SqlAzure12:
					return "LEN";

				default:
					return "LENGTH";
			}
		}
	}
}
