/*
 * Uses LessThan, so Min(a, b) tests a < b and picks between the operands.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Min: MathCaseMethodBase
    {
        protected override RelationalOperator RelationalOperator
        {
        	get { return RelationalOperator.LessThan; }
        }
    }
}
