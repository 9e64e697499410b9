using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal abstract class AggregatingSqoWithSelector : SqoBase
    {
		protected abstract string SqlFunctionName { get; }

        internal override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
        {
            visitor.Visit(expression.Arguments[0]);
			
            string resolvedName = null;

        	if (expression.Arguments.Count > 1)
            {
                var selectorArgument = ExpressionUtils.ArgumentAsLambda(expression, 1);
                visitor.Visit(selectorArgument.Body);
                visitor.Plan.Pop();

				// If the lambda body is a simple member expression, we can resolve it here
        		var simpleMember = selectorArgument.Body as MemberExpression;
				if (simpleMember != null && ProjectionBuilder.IsSupportedMemberExtractor(simpleMember))
				resolvedName = visitor.Plan.ResolveMember(simpleMember.Member);
			}
            else
            {
				// We didn't get a lambda to pull apart; however if we're inside the body of a Select(), we can work out the member name.
                var nearestSelect = ExpressionUtils.FindNearestSelect(expression);
				resolvedName = visitor.Plan.ResolveSelectorPropertyName(nearestSelect, null);
            }

            if (resolvedName == null)
            {
                var errorMessage = Resources.UnsupportedProjectionInAggregationOperator.FormatInvariant(Name);
                throw new NotSupportedException(errorMessage);
            }

            visitor.Plan.Strategy = new CalculationStrategy(SqlFunctionName, resolvedName);
            object result = visitor.Plan.Execute();
            if (result == DBNull.Value || result == null) throw new InvalidOperationException();

            // Open rdr doesn't always set the type, correctly, e.g. sum of int coomes back as long
            result = TypeUtils.NullableSafeConvert(result, expression.Type);

            Result = Expression.Constant(result);
        }
    }
}
