/*
 * Base for property translations: Member holds the reflected property, and Apply rewrites a query
 * expression for a given provider.
 */
using System.Reflection;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal abstract class TranslatableProperty
	{
		public MemberInfo Member { get; set; }

		public abstract QueryExpression Apply(QueryExpression applyTo, DataProvider provider);
	}
}
