/*
 * All reuses Any's translation and flips each of its hooks: it evaluates as CheckNone, negates the
 * predicate and inverts every logical and relational operator, so "every row matches p" becomes
 * "no row matches not p".
 */
using System;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	/// <summary>All(p): no row (or child) fails p, i.e. NOT EXISTS(... WHERE NOT p).</summary>
	internal class All : Any
	{
		public All(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		protected override LinqQueryExecutionAction EvaluationAction
		{
			get { return LinqQueryExecutionAction.CheckNone; }
		}

		/// <summary>
		/// LINQ's All always takes a predicate, so the zero-argument path is rejected.
		/// </summary>
		protected override QueryExpression ApplyZeroArguments(IAttributePathExpression pathExpression)
		{
			throw ExceptionBuilder.OverloadNotSupported(Member);
		}

		protected override QueryExpression NegateIfRequired(QueryExpression expression)
		{
			return !expression;
		}

		protected override LogicalOperator InvertIfRequired(LogicalOperator op)
		{
			// De Morgan: not (a and b) is (not a) or (not b).
			return op == LogicalOperator.And ? LogicalOperator.Or : LogicalOperator.And;
		}

		protected override RelationalOperator InvertIfRequired(RelationalOperator op)
		{
			switch (op)
			{
				case RelationalOperator.EqualTo: return RelationalOperator.NotEqualTo;
				case RelationalOperator.NotEqualTo: return RelationalOperator.EqualTo;
				// x < 5 fails exactly when x >= 5, so each comparison maps to its complement.
				case RelationalOperator.LessThan: return RelationalOperator.GreaterThanOrEqualTo;
				case RelationalOperator.GreaterThanOrEqualTo: return RelationalOperator.LessThan;
				case RelationalOperator.GreaterThan: return RelationalOperator.LessThanOrEqualTo;
				case RelationalOperator.LessThanOrEqualTo: return RelationalOperator.GreaterThan;
				// Any operator without a complement here throws.
				default: throw new NotSupportedException("All cannot invert the " + op + " operator");
			}
		}
	}
}
