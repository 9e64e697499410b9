/*
 * Chooses ATN2 for the SQL Server and VistaDB providers, ATAN2 for the rest, and null
 * (unsupported) for AmazonSimpleDB. For SQLite3 the two arguments are passed in reverse order, and
 * the primary-argument index is mirrored to match.
 */
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class Atan2 : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.AmazonSimpleDB:
					return null;
				case DataProvider.SqlServer2000:
				case DataProvider.SqlServer2005:
				case DataProvider.SqlServer2008:
				case DataProvider.SqlServerCE:
				case DataProvider.VistaDB3:
				case DataProvider.VistaDB4:
				case DataProvider.SqlServer2012:
					return "ATN2";
				default:
					return "ATAN2";
			}
		}

		/// <summary>
		/// On SQLite3 the arguments (a, b) are passed as (b, a); other providers keep the given
		/// order.
		/// </summary>
		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> providedArguments)
		{
			switch (dataProvider)
			{
				case DataProvider.SQLite3:
					return new QueryExpression[] { providedArguments[1], providedArguments[0] };
				default:
					return providedArguments;
			}
		}

		/// <summary>
		/// Mirrors the index to follow the swap in GetArguments: 0 becomes 1 and 1 becomes 0, so
		/// both overrides must change together.
		/// </summary>
		protected override int GetPrimaryArgumentIndex(DataProvider dataProvider, int providedPrimaryArgumentIndex)
		{
			switch (dataProvider)
			{
				case DataProvider.SQLite3:
					return 1 - providedPrimaryArgumentIndex;
				default:
					return providedPrimaryArgumentIndex;
			}
		}
	}
}
