/*
 * Names the SQL COS function for every provider except AmazonSimpleDB, which is unsupported.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class Cos : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.AmazonSimpleDB:
					return null;
			}
			return "COS";
		}
	}
}
