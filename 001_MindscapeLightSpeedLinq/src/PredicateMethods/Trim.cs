/*
 * Expresses Trim as two functions, LTRIM and RTRIM, because the other functions here each map to
 * one name. SimpleDB gets null.
 */
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
	internal class Trim : MultiFunctionBase<string>
	{
		protected override IEnumerable<FunctionExpression> GetFunctions(DataProvider dataProvider, IList<QueryExpression> arguments)
		{
			switch (dataProvider)
			{
				case DataProvider.AmazonSimpleDB:
					return null;
				default:
					// Both functions are built with no arguments.
					var functions = new[] { new FunctionExpression("LTRIM"), new FunctionExpression("RTRIM") };
					return functions;
			}
		}

		/// <summary>
		/// Only the parameterless Trim() qualifies; overloads that take trim characters are
		/// rejected.
		/// </summary>
		protected override bool IsSupportedOverload(System.Collections.Generic.IList<QueryExpression> arguments)
		{
			return arguments.Count == 0;
		}
	}
}
