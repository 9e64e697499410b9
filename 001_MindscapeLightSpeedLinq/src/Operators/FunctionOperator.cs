using System;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Operators
{
	/// <summary>
	/// Arithmetic and coalescing: the named function wraps whichever operand can carry it, with the
	/// other operand as its argument, so that the function sees (lhs, rhs) in order.
	/// </summary>
	internal class FunctionOperator : BinaryOperatorBase
	{
		private readonly string _functionName;

		public FunctionOperator(string functionName)
		{
			_functionName = functionName;
		}

		public override QueryExpression Apply(QueryExpression lhs, QueryExpression rhs, DataProvider provider)
		{
			IFunctionWrappableExpression target = lhs as IFunctionWrappableExpression;
			if (target != null)
			{
				return (QueryExpression)target.AddFunction(_functionName, 0, rhs);
			}

			target = rhs as IFunctionWrappableExpression;
			if (target != null)
			{
				return (QueryExpression)target.AddFunction(_functionName, 1, lhs);
			}

			throw new NotSupportedException(StringUtils.FormatInvariant(Resources.FunctionBeingAppliedToNonFunctionWrappableExpressions, lhs, rhs));
		}
	}
}
