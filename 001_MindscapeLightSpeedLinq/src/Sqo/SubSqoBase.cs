/*
 * Query operator handlers that turn a LINQ method call into changes on a query plan. Take and
 * WithAggregate first visit the call's source argument to get the plan built so far, then adjust
 * its Query and return it, so operators chained in a query are applied innermost first. TakeWhile
 * is rejected, and Union only supplies its combining keyword to a shared base.
 */
using System;
using Mindscape.LightSpeed.Linq.Plan;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Sqo;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Linq.Utils;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    class Take : SqoBase
    {
        public Take(IUnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            LinqQueryPlanExpression source = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
            // The count must appear in the tree as a constant. A negative count, such as Take(-5),
            // becomes a limit of 0.
            int count = (int)((ConstantExpression)expression.Arguments[1]).Value;

            // When the plan already has a page, the new limit is passed to UpdatePageWith rather
            // than overwriting the page.
            if (source.Query.Page != null)
            {
                source.UpdatePageWith(Page.Limit(Math.Max(0, count)));
            }
            else
            {
                source.Query.Page = Page.Limit(Math.Max(0, count));
            }

            return source;
        }
    }
    
    class TakeWhile : SqoBase
    {
        public TakeWhile(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            throw ExceptionBuilder.MethodNotSupported(expression.Method);
        }
    }

    class Union : QueryCombiningSqo
    {
        public Union(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        protected override string GetCombiningOperator(DataProvider provider)
        {
            // The same keyword is returned whatever the provider.
            return "UNION";
        }
    }
    
    class WithAggregate : SqoBase
    {
        public WithAggregate(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            LinqQueryPlanExpression source = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;

            // The second argument must be a constant; its ToString text becomes the aggregate
            // name.
            source.Query.AggregateName = ((ConstantExpression)expression.Arguments[1]).Value.ToString();

            return source;
        }
    }
}
