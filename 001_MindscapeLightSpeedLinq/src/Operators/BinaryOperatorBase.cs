using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Operators
{
	/// <summary>
	/// Translates a LINQ binary operator into a query expression over its translated operands.
	/// </summary>
	internal abstract class BinaryOperatorBase
	{
		public abstract QueryExpression Apply(QueryExpression lhs, QueryExpression rhs, DataProvider provider);
	}
}
