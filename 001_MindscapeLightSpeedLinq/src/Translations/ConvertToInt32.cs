/*
 * Wraps the single argument in CAST, with the provider's Int32 type name as an inline literal; the
 * converted value is the first function argument (index 0).
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class ConvertToInt32 : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			var expression = arguments[0] as IFunctionWrappableExpression;
			// Requires exactly one argument that can be wrapped in a function.
			if (expression == null || arguments.Length != 1)
			{
				throw ExceptionBuilder.OverloadNotSupported(Member);
			}

			string dataTypeName = DataTypeNames.Int32(provider);
			var result = (IFunctionWrappableExpression) expression.AddFunction("CAST", 0, new LiteralExpression(dataTypeName) { EmitInline = true });
			return (QueryExpression) result;
		}
	}
}
