/*
 * Maps to SQL ACOS; on Firebird the null name makes MathMethodBase report the method unsupported.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class Acos : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.Firebird:
					return null;

				default:
					return "ACOS";
			}
		}
	}
}
