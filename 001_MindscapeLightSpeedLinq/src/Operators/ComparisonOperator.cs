using System;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Operators
{
	/// <summary>
	/// A comparison: a predicate on the attribute side, with the other side as its right hand side.
	/// </summary>
	internal sealed class ComparisonOperator : BinaryOperatorBase
	{
		private readonly RelationalOperator _operator;
		private readonly RelationalOperator _mirroredOperator;

		public ComparisonOperator(RelationalOperator op, RelationalOperator mirroredOperator)
		{
			_operator = op;
			_mirroredOperator = mirroredOperator;
		}

		public override QueryExpression Apply(QueryExpression lhs, QueryExpression rhs, DataProvider provider)
		{
			RelationalOperator op = _operator;
			if (!(lhs is IAttributePathExpression) && rhs is IAttributePathExpression)
			{
				// literal on the left: 3 < x.Age is x.Age > 3
				QueryExpression swap = lhs;
				lhs = rhs;
				rhs = swap;
				op = _mirroredOperator;
			}

			// PathExpression overloads ==, so test the reference
			PathExpression path = lhs as PathExpression;
			if (!object.ReferenceEquals(path, null))
			{
				return PathExpression.BuildExpression(path, op, new object[] { rhs });
			}

			IdentifierExpression identifier = lhs as IdentifierExpression;
			if (identifier == null)
			{
				throw new NotSupportedException("Comparisons need an attribute on one side, found " + lhs);
			}

			PredicateExpression predicate = new PredicateExpression(identifier, op);
			predicate.RhsExpressions.Add(rhs);
			return predicate;
		}
	}
}
