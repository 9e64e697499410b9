/*
 * Turns a single SQL function name into the one-element function list that MultiFunctionBase works
 * with. Subclasses choose the name for each provider and may override GetArguments to reshape the
 * arguments. A null name makes GetFunctions return null instead of building a function.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class FunctionBase<T> : MultiFunctionBase<T>
    {        
		protected abstract string GetFunctionName(DataProvider dataProvider);

	    /// <summary>
	    /// Sealed, so subclasses can vary only the name and the arguments; GetFunctionName is
	    /// called before the arguments are built.
	    /// </summary>
	    protected sealed override IEnumerable<FunctionExpression> GetFunctions(DataProvider dataProvider, IList<QueryExpression> arguments)
	    {
		    string functionName = GetFunctionName(dataProvider);
			if (functionName == null) return null;

		    IEnumerable<QueryExpression> actualArguments = GetArguments(dataProvider, arguments);
		    return new[] {new FunctionExpression(functionName, actualArguments)};
	    }

		/// <summary>
		/// By default the translated arguments pass through unchanged and in the same order.
		/// </summary>
		protected virtual IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> arguments)
		{
			return arguments;
		}
    }
}
