/*
 * Translates properties of T, such as DateTime parts, into a SQL function on the owning column
 * path. OnVisit visits the member's owner and pops it as a path. It then asks the subclass for the
 * provider's function name and adds a FunctionExpression holding the index where the column goes
 * and any extra literal arguments. Finally it pushes the path back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class PredicatePropertyBase : QueryMethodBase<MemberExpression>
    {
        
    }

    internal abstract class PredicatePropertyBase<T> : PredicatePropertyBase
    {
        protected abstract string GetFunctionName(DataProvider dataProvider);

        internal override IEnumerable<string> DeclaringTypeName
        {
            get { yield return typeof(T).FullName; }
        }

        internal override void OnVisit(LinqQueryTranslator visitor, MemberExpression expression)
        {
            visitor.Visit(expression.Expression);
            DeferredPathExpression path = visitor.Plan.Pop() as DeferredPathExpression;
            DataProvider dataProvider = visitor.Plan.UnitOfWork.Context.DataProvider;
            string functionName = GetFunctionName(dataProvider);
            // A null name is how subclasses report that the provider cannot express this property.
            if (functionName == null)
            {
                throw ExceptionBuilder.MethodNotSupported(expression.Member);
            }
            int implicitParameterIndex = GetImplicitArgumentIndex(dataProvider);
            IEnumerable<QueryExpression> arguments = GetArguments(dataProvider);
            var fe = new FunctionExpression(functionName, implicitParameterIndex, arguments);
            path.Functions.Add(fe);
            visitor.Plan.Push(path);
        }

        protected virtual int GetImplicitArgumentIndex(DataProvider dataProvider)
        {
            return 0;
        }

        /// <summary>
        /// By default the column is the only argument, at index 0.
        /// </summary>
        protected virtual IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider)
        {
            yield break;
        }
    }
}
