/*
 * Maps a binary expression node type to the operator object that builds its query expression:
 * comparisons, And/Or, arithmetic and coalescing. Checked and unchecked arithmetic share one
 * translation. Node types not listed, such as ExclusiveOr, give null.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Operators
{
	internal static class TranslatableOperators
	{
		/// <summary>
		/// The translation of a binary node type, or null when it has none.
		/// </summary>
		internal static BinaryOperatorBase TranslateBinaryOperator(ExpressionType nodeType, Type resultType)
		{
			switch (nodeType)
			{
				case ExpressionType.Equal:
					return new ComparisonOperator(RelationalOperator.EqualTo, RelationalOperator.EqualTo);
				case ExpressionType.NotEqual:
					return new ComparisonOperator(RelationalOperator.NotEqualTo, RelationalOperator.NotEqualTo);
				case ExpressionType.LessThan:
					// The second relation is used when only the right operand is an attribute, so
					// each less-than pairs with a greater-than.
					return new ComparisonOperator(RelationalOperator.LessThan, RelationalOperator.GreaterThan);
				case ExpressionType.LessThanOrEqual:
					return new ComparisonOperator(RelationalOperator.LessThanOrEqualTo, RelationalOperator.GreaterThanOrEqualTo);
				case ExpressionType.GreaterThan:
					return new ComparisonOperator(RelationalOperator.GreaterThan, RelationalOperator.LessThan);
				case ExpressionType.GreaterThanOrEqual:
					return new ComparisonOperator(RelationalOperator.GreaterThanOrEqualTo, RelationalOperator.LessThanOrEqualTo);
				case ExpressionType.AndAlso:
					return new ConnectiveOperator(LogicalOperator.And);
				case ExpressionType.OrElse:
					return new ConnectiveOperator(LogicalOperator.Or);
				case ExpressionType.Add:
				case ExpressionType.AddChecked:
					// A string-typed Add is concatenation and uses the shared CONCAT instance. Any
					// other result type gets ADD.
					return resultType == typeof(string) ? AddStringsOperator.Instance : new FunctionOperator("ADD");
				case ExpressionType.Subtract:
				case ExpressionType.SubtractChecked:
					return new FunctionOperator("SUBTRACT");
				case ExpressionType.Multiply:
				case ExpressionType.MultiplyChecked:
					return new FunctionOperator("MULTIPLY");
				case ExpressionType.Divide:
					// Divide has no checked node type, so it needs only one case.
					return new FunctionOperator("DIVIDE");
				case ExpressionType.Modulo:
					return new FunctionOperator("MODULO");
				case ExpressionType.Coalesce:
					return new FunctionOperator("COALESCE");
				default:
					return null;
			}
		}
	}
}
