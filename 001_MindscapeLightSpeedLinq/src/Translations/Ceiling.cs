/*
 * Uses CEIL for the Oracle providers, CEILING for the rest, and null (unsupported) for
 * AmazonSimpleDB.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class Ceiling : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.AmazonSimpleDB:
					return null;
				case DataProvider.Oracle9:
				case DataProvider.Oracle9Odp:
					return "CEIL";
			}
			return "CEILING";
		}
	}
}
