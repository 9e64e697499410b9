/*
 * Translates a string comparison into a CompositeExpression pairing the first two arguments;
 * applyTo, the provider and any further arguments are ignored.
 */
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class CompareString : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			return new CompositeExpression { Lhs = arguments[0], Rhs = arguments[1] };
		}
	}
}
