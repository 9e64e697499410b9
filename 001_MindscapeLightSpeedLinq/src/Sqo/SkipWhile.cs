/*
 * Rejects SkipWhile in these queries: evaluating it always throws ExceptionBuilder's not-supported
 * exception for the called method, so no plan is ever produced.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal class SkipWhile : SqoBase
    {
        public SkipWhile(IUnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            throw ExceptionBuilder.MethodNotSupported(expression.Method);
        }
    }
}
