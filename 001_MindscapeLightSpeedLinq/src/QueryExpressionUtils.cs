using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
	internal static class QueryExpressionUtils
	{
		/// <summary>
		/// Converts a keypath into a PathExpression instance.
		/// </summary>
		/// <param name="callChain">The estimated call chain</param>
		/// <returns>A QueryExpression instance representing the path.</returns>
		internal static QueryExpression BuildReferenceExpression(IEnumerable<MemberInfo> callChain) {
			// Invert the order of the supplied call chain
			string[] chain = callChain.Reverse().Select(mi => mi.Name).ToArray();
			string attributePath = string.Join(".", chain);
			return new PathExpression(attributePath);
		}

		/// <summary>
		/// Converts a LiteralExpression to a Literal; otherwise leaves the QueryExpression as it is.
		/// </summary>
		/// <returns>A Literal if the supplied expression was a LiteralExpression; otherwise the supplied QueryExpression instance</returns>
		internal static object FlattenIfLiteral(QueryExpression expr) {
			var literal = expr as LiteralExpression;
			if (literal != null)
				return literal.Value;
			return expr;
		}
	}
}
