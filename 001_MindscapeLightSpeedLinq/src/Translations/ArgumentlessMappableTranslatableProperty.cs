/*
 * Translates a property that takes no call arguments into a SQL function wrapped around the
 * property's query expression. Subclasses choose the function name for each provider, the position
 * of the wrapped expression, and any extra arguments.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal abstract class ArgumentlessMappableTranslatableProperty : TranslatableProperty
	{
		protected abstract string GetFunctionName(DataProvider provider);

		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider)
		{
			string functionName = GetFunctionName(provider);
			// A null name means the provider has no equivalent, and the property is rejected.
			if (functionName == null)
			{
				throw ExceptionBuilder.MethodNotSupported(Member);
			}

			// Position of applyTo among the function's arguments.
			int implicitArgumentIndex = GetImplicitArgumentIndex(provider);
			IEnumerable<QueryExpression> args = GetArguments(provider);
			return (QueryExpression)((IFunctionWrappableExpression)applyTo).AddFunction(functionName, implicitArgumentIndex, args.ToArray());
		}

		/// <summary>
		/// By default the wrapped expression is the function's first argument.
		/// </summary>
		protected virtual int GetImplicitArgumentIndex(DataProvider dataProvider)
		{
			return 0;
		}

		/// <summary>
		/// By default the function gets no arguments beyond the wrapped expression.
		/// </summary>
		protected virtual IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider)
		{
			yield break;
		}
	}
}
