/*
 * Applies Skip by merging an offset into the source plan's page. The count must be an int
 * constant; a negative count becomes an offset of 0.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal class Skip : SqoBase
    {
        public Skip(IUnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            var lhs = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
            // The cast throws unless the count arrives as a ConstantExpression holding an int.
            var skipSize = (int)((ConstantExpression) expression.Arguments[1]).Value;

            lhs.UpdatePageWith(Page.Offset(Math.Max(0, skipSize)));
            
            return lhs;
        }
    }
}
