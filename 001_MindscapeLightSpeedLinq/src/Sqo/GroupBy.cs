/*
 * GroupBy keeps the key on the server and the groups on the client. The source must be a single
 * query with no projectors. Each part of the key becomes a group column of that query and the
 * query returns keys, while a GroupResultsPlan around it gathers each key's members and applies
 * any element or result selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    /// <summary>
    /// GroupBy(): the query is grouped by the key's columns to find the keys, and a GroupResultsPlan
    /// gathers the members (or selected elements) of each key and applies any result selector.
    /// </summary>
    internal class GroupBy : CriteriaSqo
    {
        public GroupBy(IUnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            LinqQueryPlanExpression inner = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
            // At most four arguments: source, key selector and two selectors.
            if (!(inner is SingleQueryPlan) || inner.Projectors.Count > 0 || expression.Arguments.Count > 4)
            {
                throw ExceptionBuilder.MethodNotSupportedInComplexQuery(expression.Method);
            }

            LambdaExpression keySelector = TypeHelper.ExtractLambda(expression.Arguments[1]);
            var newKey = keySelector.Body as NewExpression;
            // x => new { x.A, x.B } groups by two columns, A and B; x => x.A groups by one.
            IEnumerable<Expression> keyParts = newKey == null ? new[] { keySelector.Body } : (IEnumerable<Expression>)newKey.Arguments;
            inner.Query.Group = Group.By(keyParts.Select(k => ConvertToKey(inner, k, expression)).ToArray());
            inner.ReturnType = keySelector.Body.Type;

            var plan = new GroupResultsPlan(inner)
            {
                Action = LinqQueryExecutionAction.ProjectGrouping,
                ReturnType = TypeHelper.GetElementType(expression.Type)
            };

            // LINQ puts the element selector before the result selector, so ElementSelector is
            // already set when the grouping type is built. GroupBy(x => x.CategoryId, x => x.Name,
            // (k, names) => ...) gives a grouping of string elements under an int key.
            for (int i = 2; i < expression.Arguments.Count; i++)
            {
                LambdaExpression selector = TypeHelper.ExtractLambda(expression.Arguments[i]);
                if (selector.Parameters.Count == 1)
                {
                    plan.ElementSelector = selector;
                    continue;
                }

                // (key, elements) => result becomes g => result(g.Key, g) over each grouping
                Type elementType = plan.ElementSelector == null ? inner.EntityType : plan.ElementSelector.Body.Type;
                ParameterExpression grouping = Expression.Parameter(typeof(IGrouping<,>).MakeGenericType(keySelector.Body.Type, elementType), "g");
                // g.Key feeds the key parameter, and g itself feeds the elements parameter because
                // a grouping is a sequence of its elements.
                plan.Projectors.Add(Expression.Lambda(Expression.Invoke(selector, Expression.Property(grouping, "Key"), grouping), grouping));
            }

            return plan;
        }

        private IAttributePathExpression ConvertToKey(LinqQueryPlanExpression plan, Expression keyPart, MethodCallExpression expression)
        {
            // A key part that does not convert to an attribute path, such as a computed value, is
            // rejected.
            var key = ConvertToQueryExpression(plan, keyPart) as IAttributePathExpression;
            if (key == null)
            {
                throw ExceptionBuilder.MethodNotSupportedInComplexQuery(expression.Method);
            }

            return key;
        }
    }
}
