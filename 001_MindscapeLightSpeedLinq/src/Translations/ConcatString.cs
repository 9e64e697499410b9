/*
 * Folds two to four string arguments left to right through AddStringsOperator; any other count is
 * rejected as an unsupported overload.
 */
using Mindscape.LightSpeed.Linq.Operators;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class ConcatString : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			if (arguments.Length < 2 || arguments.Length > 4)
			{
				throw ExceptionBuilder.OverloadNotSupported(Member);
			}

			QueryExpression qx = arguments[0];
			// For (a, b, c) this builds (a + b) + c, one operator application per extra argument.
			for (int i = 1; i < arguments.Length; i++)
			{
				qx = AddStringsOperator.Instance.Apply(qx, arguments[i], provider);
			}

			return qx;
		}
	}
}
