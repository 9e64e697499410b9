/*
 * Maps lower-casing to LOWER on all providers except SimpleDB, which gets null.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class ToLower : FunctionBase<string>
    {
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.AmazonSimpleDB:
					return null;
				default:
					return "LOWER";
			}
		}
	}
}
