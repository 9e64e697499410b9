/*
 * Maps string replacement to REPLACE for every provider except SimpleDB.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Replace : FunctionBase<string>
    {
		protected override string GetFunctionName(DataProvider dataProvider)
	    {
			switch (dataProvider)
			{
				// Null leaves SimpleDB with no function.
				case DataProvider.AmazonSimpleDB:
					return null;
				default:
					return "REPLACE";
			}
	    }
	}
}
