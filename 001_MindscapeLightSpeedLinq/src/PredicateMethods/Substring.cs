/*
 * Maps two-argument Substring to SUBSTR on SQLite and Oracle and to SUBSTRING elsewhere. It shifts
 * the zero-based CLR start index to SQL's one-based position.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Operators;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
	internal class Substring : FunctionBase<string>
	{
		/// <summary>
		/// Only the (start, length) form qualifies; Substring(start) alone is rejected here.
		/// </summary>
		protected override bool IsSupportedOverload(IList<QueryExpression> arguments)
		{
			return arguments.Count == 2;
		}

		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.AmazonSimpleDB:
					return null;
				case DataProvider.SQLite3:
				case DataProvider.Oracle9:
				case DataProvider.Oracle9Odp:
					return "SUBSTR";
				case DataProvider.VistaDB3:
				// VistaDB shares the default branch.
				default:
					return "SUBSTRING";
			}
		}

		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> arguments)
		{
			LiteralExpression literal = arguments[0] as LiteralExpression;
			// A start that is not a literal gets a translated "+ 1" expression, so it is adjusted
			// inside the SQL.
			if (object.Equals(literal, null)) yield return TranslatableOperators.TranslateBinaryOperator(ExpressionType.Add, typeof(int)).Apply(arguments[0], new LiteralExpression(1), dataProvider);
			else
			{
				int clrStartIndex = (int)literal.Value;
				// A literal start is shifted now: Substring(2, 3) gives start 3, length 3.
				yield return new LiteralExpression(clrStartIndex + 1); // SQL uses 1-based index
			}
			
			// Length means the same in both index bases, so it passes through unchanged.
			yield return arguments[1];
		}
	}
}
