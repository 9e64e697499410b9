/*
 * Translates System.Math calls into SQL functions attached to a column path. All arguments are
 * visited and popped in order. The first DeferredPathExpression among them becomes the value the
 * function is attached to, and the other arguments stay as explicit function arguments. Subclasses
 * give the provider-specific name, where null means unsupported, and may reorder arguments or
 * reject overloads.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class MathMethodBase : PredicateMethodBase
    {
        protected abstract string GetFunctionName(DataProvider dataProvider);

        internal override IEnumerable<string> DeclaringTypeName
        {
            get { yield return typeof(System.Math).FullName; }
        }

        internal override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
        {
            var queryExpressions = new List<QueryExpression>();

            foreach (Expression argument in expression.Arguments)
            {
                visitor.Visit(argument);
                var queryExpression = visitor.Plan.Pop();
                queryExpressions.Add(queryExpression);
            }

            // Math.Abs(u.Balance) gives [path] with primary index 0; Math.Atan2(1.0, u.X) gives
            // [literal, path] with primary index 1.
            DeferredPathExpression deferredPathExpression = null;
            int primaryArgumentIndex = 0;
            for (int i = 0; i < queryExpressions.Count; i++)
            {
                deferredPathExpression = queryExpressions[i] as DeferredPathExpression;

                if (deferredPathExpression != null)
                {
                    primaryArgumentIndex = i;
                    break;
                }
            }

            // At least one argument must be a column path, so a call such as Math.Abs(5) throws
            // here.
            if (deferredPathExpression == null || !IsSupportedOverload(queryExpressions))
            {
                throw ExceptionBuilder.OverloadNotSupported(expression.Method);
            }

            DataProvider dataProvider = visitor.Plan.UnitOfWork.Context.DataProvider;
            string functionName = GetFunctionName(dataProvider);
            if (functionName == null)
            {
                throw ExceptionBuilder.MethodNotSupported(expression.Method);
            }

            IEnumerable<QueryExpression> arguments = GetArguments(dataProvider, queryExpressions);
            int actualPrimaryArgumentIndex = GetPrimaryArgumentIndex(dataProvider, primaryArgumentIndex);

            // The list is copied before removal so the visited list is untouched. For Atan2(1.0,
            // u.X) this leaves [literal] with index 1, recording where the path belongs. An
            // override of GetArguments that reorders arguments must keep GetPrimaryArgumentIndex
            // in step.
            var argumentList = new List<QueryExpression>(arguments);
            argumentList.RemoveAt(actualPrimaryArgumentIndex);
            var functionExpression = new FunctionExpression(functionName, actualPrimaryArgumentIndex, argumentList);
            
            // The function is appended to the path itself, and the path is pushed back as the
            // result.
            deferredPathExpression.Functions.Add(functionExpression);
            visitor.Plan.Push(deferredPathExpression);
        }

        protected virtual bool IsSupportedOverload(IList<QueryExpression> arguments)
        {
            return true;
        }

        protected virtual IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, List<QueryExpression> providedArguments)
        {
            return providedArguments;
        }

        protected virtual int GetPrimaryArgumentIndex(DataProvider dataProvider, int providedPrimaryArgumentIndex)
        {
            return providedPrimaryArgumentIndex;
        }
    }
}
