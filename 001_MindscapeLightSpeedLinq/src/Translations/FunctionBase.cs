/*
 * Translates a method call into one or more SQL functions wrapped around a target expression.
 * MultiFunctionBase.Apply picks the target, checks the overload, asks GetFunctions for the
 * function list and wraps the target in each in turn. FunctionBase narrows that to one function
 * built from a provider-specific name, arguments and implicit argument index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal abstract class MultiFunctionBase : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			bool isExtensionMethod = applyTo == null && ((MethodBase)Member).IsStatic; // a registered plain static method applies to its first argument too
			var rest = new List<QueryExpression>();

			bool convertedFirst = false;
			// For a static method with no target, M(a, b) becomes target a with remaining
			// arguments [b]; otherwise all arguments stay as remaining arguments.
			foreach (QueryExpression expression in arguments)
			{
				if (isExtensionMethod && !convertedFirst)
				{
					applyTo = expression;
					convertedFirst = true;
				}
				else
				{
					rest.Add(expression);
				}
			}

			if (!IsSupportedOverload(rest))
			{
				throw ExceptionBuilder.OverloadNotSupported(Member);
			}

			IEnumerable<FunctionExpression> functions = GetFunctions(provider, rest);
			if (functions == null)
			{
				throw ExceptionBuilder.MethodNotSupported(Member);
			}

			var result = (IFunctionWrappableExpression)applyTo;
			// Each function wraps the previous result, so the first in the list ends up innermost.
			foreach (FunctionExpression function in functions)
			{
				result = result.AddFunction(function.Name, function.ImplicitArgumentIndex, function.Arguments.ToArray());
			}
			
			return (QueryExpression)result;
		}

		protected virtual bool IsSupportedOverload(IList<QueryExpression> arguments)
		{
			return true;
		}
		
		protected abstract IEnumerable<FunctionExpression> GetFunctions(DataProvider dataProvider, IList<QueryExpression> arguments);
	}

	internal abstract class FunctionBase : MultiFunctionBase
	{
		protected sealed override IEnumerable<FunctionExpression> GetFunctions(DataProvider dataProvider, IList<QueryExpression> arguments)
		{
			string name = GetFunctionName(dataProvider);
			// A null name from a subclass means there is no form on this provider; Apply turns the
			// null into a not-supported error.
			if (name == null)
			{
				return null;
			}

			IEnumerable<QueryExpression> args = GetArguments(dataProvider, arguments);
			return new FunctionExpression[] { new FunctionExpression(name, GetImplicitArgumentIndex(dataProvider), args) };
		}

		protected virtual IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> arguments)
		{
			return arguments;
		}

		protected virtual int GetImplicitArgumentIndex(DataProvider dataProvider)
		{
			return 0;
		}

		protected abstract string GetFunctionName(DataProvider dataProvider);
	}
}
