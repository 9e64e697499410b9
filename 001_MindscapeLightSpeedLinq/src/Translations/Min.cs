/*
 * Supplies the comparison operators for the CASE predicate built by MathCaseMethodBase: LessThan
 * when the first argument is the identifier, GreaterThan when the operands are swapped.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Logging;
using Mindscape.LightSpeed.Querying;
using LdmRelationshipOperator = Mindscape.LightSpeed.Querying.RelationalOperator;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Min : MathCaseMethodBase
	{
		protected override LdmRelationshipOperator RelationalOperator
		{
			get { return LdmRelationshipOperator.LessThan; }
		}

		protected override LdmRelationshipOperator ReverseRelationalOperator
		{
			get { return LdmRelationshipOperator.GreaterThan; }
		}
	}
}
