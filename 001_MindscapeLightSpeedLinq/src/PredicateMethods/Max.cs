/*
 * Uses GreaterThan, so Max(a, b) tests a > b and picks between the operands.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Max: MathCaseMethodBase
    {
        protected override RelationalOperator RelationalOperator
        {
			get { return RelationalOperator.GreaterThan; }
        }
    }
}
