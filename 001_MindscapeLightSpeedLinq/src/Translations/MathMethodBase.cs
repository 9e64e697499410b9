/*
 * Translates static math calls by wrapping a function around one argument. Apply ignores applyTo
 * and takes the first argument that can carry a function as the target. It removes that argument
 * from the list and passes the rest with the target's position as the implicit argument index, so
 * it is reinserted where it was.
 */
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal abstract class MathMethodBase : TranslatableMethod
	{
		public sealed override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			IFunctionWrappableExpression functionTarget = null;
			int index = 0;
			// For [a, b] where only b can carry a function, b is removed and [a] is passed with
			// implicit index 1.
			for (int i = 0; i < arguments.Length; ++i)
			{
				functionTarget = arguments[i] as IFunctionWrappableExpression;
				if (functionTarget != null)
				{
					index = i;
					break;
				}
			}

			if (functionTarget == null || !IsSupportedOverload(arguments))
			{
				throw ExceptionBuilder.OverloadNotSupported(Member);
			}

			string name = GetFunctionName(provider);
			if (name == null)
			{
				throw ExceptionBuilder.MethodNotSupported(Member);
			}

			IEnumerable<QueryExpression> newArguments = GetArguments(provider, arguments);
			// Subclasses that reshape the arguments in GetArguments map the target's index into
			// the new list here.
			int actualIndex = GetPrimaryArgumentIndex(provider, index);
			var convertedArguments = new List<QueryExpression>(newArguments);
			convertedArguments.RemoveAt(actualIndex);
			QueryExpression result = (QueryExpression)functionTarget.AddFunction(name, actualIndex, convertedArguments.ToArray());
			return result;
		}

		protected virtual bool IsSupportedOverload(IList<QueryExpression> arguments)
		{
			return true;
		}

		protected virtual IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> providedArguments)
		{
			return providedArguments;
		}

		protected virtual int GetPrimaryArgumentIndex(DataProvider dataProvider, int providedPrimaryArgumentIndex)
		{
			return providedPrimaryArgumentIndex;
		}

		protected abstract string GetFunctionName(DataProvider dataProvider);
	}
}
