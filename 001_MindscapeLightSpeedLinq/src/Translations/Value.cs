/*
 * Translates a Value property by returning the target expression unchanged, so x.Value becomes x.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
    using Mindscape.LightSpeed.Querying;

    internal class Value : TranslatableProperty
    {
        public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider)
        {
            return applyTo;
        }
    }
}
