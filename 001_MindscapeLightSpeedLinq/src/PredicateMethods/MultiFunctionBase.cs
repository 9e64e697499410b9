/*
 * Translates an instance method on T into one or more SQL functions attached to the target's
 * column path. OnVisit visits the target and then each argument in order, popping each result. The
 * subclass checks the overload and returns the functions for the current provider.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class MultiFunctionBase<T> : PredicateMethodBase<T>
    {
        protected abstract IEnumerable<FunctionExpression> GetFunctions(DataProvider dataProvider, IList<QueryExpression> arguments);

        internal override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
        {
            visitor.Visit(expression.Object);
            var lastPath = visitor.Plan.Pop() as DeferredPathExpression;

            List<QueryExpression> arguments = new List<QueryExpression>();
            foreach (Expression arg in expression.Arguments)
            {
                visitor.Visit(arg);
                QueryExpression qe = visitor.Plan.Pop();
                arguments.Add(qe);
            }

            if (!IsSupportedOverload(arguments))
            {
                string message = StringUtils.FormatInvariant(Resources.UnsupportedMethodOverload, Name);
                throw new System.NotSupportedException(message);
            }

            DataProvider dataProvider = visitor.Plan.UnitOfWork.Context.DataProvider;
            IEnumerable<FunctionExpression> functionExpressions = GetFunctions(dataProvider, arguments);
            // A null sequence means the provider lacks the method; an empty sequence adds nothing
            // and leaves the path as it was.
            if (functionExpressions == null)
            {
                throw ExceptionBuilder.MethodNotSupported(expression.Method);
            }
            // Functions are added in the order the subclass yields them, and the same path object
            // is pushed back.
            foreach (var fe in functionExpressions)
            {
                lastPath.Functions.Add(fe);
            }
            visitor.Plan.Push(lastPath);
        }

        protected virtual bool IsSupportedOverload(IList<QueryExpression> arguments)
        {
            return true;
        }
   }
}
