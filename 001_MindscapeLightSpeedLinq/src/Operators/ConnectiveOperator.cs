/*
 * Joins two translated operands with And or Or. A bare boolean attribute path is first turned into
 * attribute = true. A negation is unwrapped and rebuilt around its converted operand, so !x.A &&
 * x.B becomes NOT(A = true) AND (B = true).
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Operators
{
	/// <summary>
	/// AndAlso and OrElse; a bare boolean attribute operand becomes "attribute = true".
	/// </summary>
	internal sealed class ConnectiveOperator : BinaryOperatorBase
	{
		/// <summary>
		/// Equality is its own mirror, so both operators are EqualTo.
		/// </summary>
		private static readonly ComparisonOperator IsTrue = new ComparisonOperator(RelationalOperator.EqualTo, RelationalOperator.EqualTo);

		private readonly LogicalOperator _operator;

		public ConnectiveOperator(LogicalOperator op)
		{
			_operator = op;
		}

		public override QueryExpression Apply(QueryExpression lhs, QueryExpression rhs, DataProvider provider)
		{
			return new LogicalExpression(AsPredicate(lhs, provider), _operator, AsPredicate(rhs, provider));
		}

		private static QueryExpression AsPredicate(QueryExpression operand, DataProvider provider)
		{
			NegatedExpression negated = operand as NegatedExpression;
			if (negated != null)
			{
				return new NegatedExpression(AsPredicate(negated.QueryExpression, provider));
			}

			return operand is IAttributePathExpression ? IsTrue.Apply(operand, new LiteralExpression(true), provider) : operand;
		}
	}
}
