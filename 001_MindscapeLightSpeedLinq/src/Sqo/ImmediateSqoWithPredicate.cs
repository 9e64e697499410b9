/*
 * Base for operators that run at once, such as First and Single. It translates the source, ANDs an
 * optional predicate lambda into the plan, evaluates the plan and stores the value as a constant
 * Result.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal abstract class ImmediateSqoWithPredicate : SqoBase
    {
        internal sealed override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
        {
            visitor.Visit(expression.Arguments[0]);
            LinqQueryExecutionPlan plan = visitor.Plan;

            // With the predicate overload, First(x => p) acts like Where(x => p).First().
            if (expression.Arguments.Count > 1)
            {
                LambdaExpression lambda = ExpressionUtils.ArgumentAsLambda(expression, 1);
                visitor.Visit(lambda.Body);
                // The lambda's predicate is on top of the stack, so it is popped before the plan's
                // current predicate; the two are combined with & and pushed back.
                QueryExpression predicateExpression = plan.Pop();
                QueryExpression tailPredicate = plan.PopPredicate();
                plan.Push(predicateExpression & tailPredicate);
            }

            // The query runs now, during translation, and the value is stored as a constant
            // expression.
            object resultValue = Evaluate(plan);
            Result = Expression.Constant(resultValue);
        }

        protected abstract object Evaluate(LinqQueryExecutionPlan plan);
    }
}
