/*
 * Supplies the comparison operators for the CASE predicate built by MathCaseMethodBase:
 * GreaterThan when the first argument is the identifier, LessThan when the operands are swapped.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Logging;
using Mindscape.LightSpeed.Querying;
using LdmRelationshipOperator = Mindscape.LightSpeed.Querying.RelationalOperator;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class Max : MathCaseMethodBase
	{
		protected override LdmRelationshipOperator RelationalOperator
		{
			get { return LdmRelationshipOperator.GreaterThan; }
		}

		protected override LdmRelationshipOperator ReverseRelationalOperator
		{
			get { return LdmRelationshipOperator.LessThan; }
		}
	}
}
