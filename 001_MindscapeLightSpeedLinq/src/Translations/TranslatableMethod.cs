/*
 * Base for method translations: Member is the reflected member being translated, Apply builds its
 * query expression for a provider, and Name defaults to the class name.
 */
using System.Reflection;
using Mindscape.LightSpeed.Querying;
using QueryExpression = Mindscape.LightSpeed.Querying.QueryExpression;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal abstract class TranslatableMethod
	{
		protected static readonly QueryExpression[] NoArguments = new QueryExpression[0];

		public MemberInfo Member { get; set; }
		public abstract QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments);
		protected virtual string Name { get { return GetType().Name; } }
	}
}
