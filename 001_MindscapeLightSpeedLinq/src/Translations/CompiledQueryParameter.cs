/*
 * Turns a compiled-query parameter reference into a CompiledQuery.Parameter placeholder keyed by
 * the first argument. That argument must be a literal, because the key is read at translation
 * time.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class CompiledQueryParameter : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			LiteralExpression lit = arguments[0] as LiteralExpression;
			if (lit == null)
			{
				throw new System.NotSupportedException("Can't evaluate compiled query parameter key - it must be a constant");
			}

			return CompiledQuery.Parameter(lit.Value);
		}
	}
}
