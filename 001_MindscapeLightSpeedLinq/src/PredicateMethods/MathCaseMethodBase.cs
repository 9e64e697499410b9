/*
 * Expresses a two-operand choice as a CASE function. Its arguments are a comparison between the
 * two operands, then the two operands themselves. The subclass supplies only the relational
 * operator, so Max(a, b) yields the arguments (a > b, a, b).
 */
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
	internal abstract class MathCaseMethodBase : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			return "CASE";
		}

		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, List<QueryExpression> providedArguments)
		{
			// Exactly two provided arguments are read; any more are ignored and fewer throw.
			QueryExpression arg0 = providedArguments[0];
			QueryExpression arg1 = providedArguments[1];
			// Path operands are cloned for the comparison, so the predicate and the returned
			// operands do not share the same path instance.
			QueryExpression copyOfArg0 = SafeCopy(arg0);
			QueryExpression copyOfArg1 = SafeCopy(arg1);

			DeferredPredicateExpression dpx = new DeferredPredicateExpression(copyOfArg0, this.RelationalOperator, copyOfArg1);
			yield return dpx;
			yield return arg0;
			yield return arg1;
		}

		/// <summary>
		/// The comparison sits at position 0, so the caller's operands are one place further on.
		/// </summary>
		protected override int GetPrimaryArgumentIndex(DataProvider dataProvider, int providedPrimaryArgumentIndex)
		{
			return providedPrimaryArgumentIndex + 1;
		}

		protected abstract RelationalOperator RelationalOperator { get; }

		/// <summary>
		/// Only DeferredPathExpression is cloned; any other expression comes back as the same
		/// instance.
		/// </summary>
		private static QueryExpression SafeCopy(QueryExpression original)
		{
			DeferredPathExpression originalAsDeferredPath = original as DeferredPathExpression;
			if ((object)originalAsDeferredPath == null) return original;

			return originalAsDeferredPath.Clone();
		}
	}
}
