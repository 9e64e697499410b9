using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Logging;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Translations
{
	/// <summary>
	/// Base for LINQ translations of date/time properties of DateTime values to database functions
	/// </summary>
	abstract class DateTimePropertyBase : ArgumentlessMappableTranslatableProperty
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.Npgsql26:
				case DataProvider.Npgsql20:
					return "DATE_PART";
				case DataProvider.SqlServer2000:
				case DataProvider.SqlServer2005:
				case DataProvider.SqlServerCE35:
				case DataProvider.SqlServerCE40:
				case DataProvider.SqlAzure12:
					return "DATEPART";
				case DataProvider.Oracle9i:
				case DataProvider.OdpNet11:
					return "TO_CHAR";
				case DataProvider.MySql41:
				case DataProvider.VistaDB4:
					return GetNativeFunctionName(dataProvider);
				default:
					return null;
			}
			
		}

		/// <summary>
		/// Get the name of the native function used by this provider to extract the relevant value from
		/// the date/time property.
		/// </summary>
		/// <param name="dataProvider">The data provider that we're currently translating for</param>
		/// <returns>The name of the native database function</returns>
		/// <remarks>This is used for providers (such as MySql) that have a direct native function
		/// mapping the property in question</remarks>
		protected abstract string GetNativeFunctionName(DataProvider dataProvider);

		/// <summary>
		/// Gets the name of the string constant used when calling the DATE_PART function in PostgreSql.
		/// </summary>
		/// <remarks>This is also emitted inline as the date part argument of DATEPART for SqlServer.</remarks>
		/// <seealso cref="M:Mindscape.LightSpeed.Linq.Translations.DateTimePropertyBase.GetFunctionName"/>
		protected abstract string PostgreSqlDatePartString { get; }

		/// <summary>
		/// Gets the string value corresponding to the LINQ property, when using SqlServer via DatePart
		/// </summary>
		protected abstract string SqlServerDatePartString { get; }
		
		
		/// <summary>
		/// Gets the 'to_char' format string used by Oracle
		/// </summary>
		protected abstract string OracleToCharFormatString { get; }

		protected override int GetImplicitArgumentIndex(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.Npgsql26:
				case DataProvider.Npgsql20:
				case DataProvider.SqlServer2000:
				case DataProvider.SqlServer2005:
				case DataProvider.SqlServerCE35:
				case DataProvider.SqlServerCE40:
				case DataProvider.SqlAzure12:
					return 1;
				
				default:
					return 0;
			}
            
		}

		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.Npgsql26:
				case DataProvider.Npgsql20:
					yield return new LiteralExpression(PostgreSqlDatePartString);
					break;
				case DataProvider.SqlServer2000:
				case DataProvider.SqlServer2005:
				case DataProvider.SqlServerCE35:
				case DataProvider.SqlServerCE40:
				case DataProvider.SqlAzure12:
                    {
                        LiteralExpression literalExpression = new LiteralExpression(PostgreSqlDatePartString);
                        literalExpression.EmitInline = true;
                        yield return literalExpression;
                        break;
                    }
                case DataProvider.Oracle9i:
				case DataProvider.OdpNet11:
					// for Oracle use the format string
					yield return new LiteralExpression(OracleToCharFormatString);
					break;
			}
		}
	}
}
