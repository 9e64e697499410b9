/*
 * Holds the parts of a predicate split for subquery handling: joining side, subquery and
 * comparison operator.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    class SubQueryComponents
    {
        public Expression JoiningCriteria { get; set; }
        public Expression SubQuery { get; set; }
        public RelationalOperator Operator { get; set; }
    }
}
