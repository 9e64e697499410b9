/*
 * Applies single-result semantics to the visited source plan. Any predicate is ANDed into the
 * criteria, and the execution action is chosen from the result type. Providers that support paging
 * get a two-row limit unless the criteria is an Id-equality query. The plan is then marked to
 * throw on several results and, when defaults are allowed, to supply a default.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal class Single : CriteriaSqo
    {
        /// <summary>
        /// When true, the plan is marked to supply a default value instead of requiring a result.
        /// </summary>
        private bool _allowDefaults;

        public Single(IUnitOfWork unitOfWork, bool allowDefaults) : base(unitOfWork)
        {
            _allowDefaults = allowDefaults;
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            var lhs = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;

            // Only a SingleQueryPlan is accepted; any other plan type, or a null plan, throws.
            if (lhs == null || !(lhs is SingleQueryPlan))
            {
                throw ExceptionBuilder.MethodNotSupportedInComplexQuery(expression.Method);
            }
            
            bool doesNotImposeLimit;

            if (expression.Arguments.Count == 2)
            {
                QueryExpression criteria = ExtractCriteria(lhs, expression.Arguments[1]);
                // An Id-equality criterion, as judged by IsIdEqualsQuery, skips the extra page
                // limit below.
                doesNotImposeLimit = !ExpressionUtils.IsIdEqualsQuery(criteria);

                if (lhs.Query.QueryExpression != null)
                {
                    lhs.Query.QueryExpression &= criteria;
                }
                else
                {
                    lhs.Query.QueryExpression = criteria;
                }
            }
            else
            {
                doesNotImposeLimit = !ExpressionUtils.IsIdEqualsQuery(lhs.Query.QueryExpression);
            }

            // Find is used when the result is the query's own entity type; a grouping result uses
            // ProjectOneGrouping, and anything else uses ProjectOne.
            if (TypeHelper.IsEntityType(expression.Type) && lhs.Query.EntityType == expression.Type)
            {
                lhs.Action = LinqQueryExecutionAction.Find;
            }
            else if (TypeHelper.IsGroupingType(expression.Type))
            {
                lhs.Action = LinqQueryExecutionAction.ProjectOneGrouping;
            }
            else
            {
                lhs.Action = LinqQueryExecutionAction.ProjectOne;
            }

            lhs.AllowDefaultValues = _allowDefaults;

            if (_unitOfWork.Context.DataProviderAdapter.SupportsPaging)
            {
                // Add a paging constraint to the underlying Query to reduce the number of rows returned - if possible
                if (doesNotImposeLimit && (lhs.Query.Page == null || (lhs.Query.Page.PageSize > 2 && lhs.Query.Page.PageSize != null)))
                {
                    lhs.UpdatePageWith(Page.Limit(2));
                }
            }
            
            lhs.LimitResults = new LimitToSingleResult
                                   {
                                       ThrowOnMultipleResults = true,
                                       SupplyDefault = _allowDefaults
                                   };
            return lhs;
        }
    }
}
