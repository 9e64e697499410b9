using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Logging;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Log10 : MathMethodBase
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
                case DataProvider.MySql41:
				case DataProvider.SqlAzure12:
				case DataProvider.VistaDB4:
					return "LOG10";
				
				default:
					return "LOG";
			}
		}

		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> providedArguments)
		{
			switch (dataProvider)
			{
				case DataProvider.Oracle9i:
				case DataProvider.OdpNet11:
					// Oracle's log() takes a base argument, then the value to get the log of. So
					// we add a Literal=10 argument here always, so the base is 10 as required by LINQ
					yield return new LiteralExpression(10);
					break;
			}
			
			foreach (QueryExpression providedArgument in providedArguments)
				yield return providedArgument;
		}

		protected override int GetPrimaryArgumentIndex(DataProvider dataProvider, int providedPrimaryArgumentIndex)
		{
			switch (dataProvider)
			{
				case DataProvider.Oracle9i:
				case DataProvider.OdpNet11:
					// Oracle's log() takes a base argument, then the value to get the log of. So
					// we add a Literal=10 argument in GetArguments, so here we indicate that LINQ's
					// argument will go in the second position.
					return providedPrimaryArgumentIndex + 1;
				
				default:
					// other DP's don't take a base argument, so LINQ's argument will go in first position
					return providedPrimaryArgumentIndex;
			}
			
		}
	}
}
