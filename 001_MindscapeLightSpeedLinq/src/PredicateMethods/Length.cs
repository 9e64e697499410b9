/*
 * Maps string length to LEN on the SQL Server family and VistaDB, and to LENGTH on other
 * providers.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Length : PredicatePropertyBase<string>
    {
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				// Null means SimpleDB gets no length function.
				case DataProvider.AmazonSimpleDB:
					return null;
				case DataProvider.SqlServer2005:
				case DataProvider.VistaDB3:
				case DataProvider.SqlServerCE:
					return "LEN";
				default:
					return "LENGTH";
			}
		}
	}
}
