/*
 * Translates a nullable HasValue check into a predicate comparing the attribute not-equal to a
 * null literal. The receiver must be an attribute path, which is turned into an identifier before
 * the comparison.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class HasValue : TranslatableProperty
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider)
		{
			IAttributePathExpression attributePath = applyTo as IAttributePathExpression;
			if (attributePath == null)
				throw new NotSupportedException("Only criteria describable as an identifier or a path are supported for .HasValue");
			
			// A path with no entity type gets an identifier built from the attribute path and
			// functions alone.
			IdentifierExpression identifier = (attributePath.EntityType == null)
				? new IdentifierExpression(attributePath.AttributePath, attributePath.Functions)
				: new IdentifierExpression(attributePath.EntityType, attributePath.AttributePath, attributePath.Functions);
			PredicateExpression predicate = new PredicateExpression(identifier, RelationalOperator.NotEqualTo);
			predicate.AddLiteralExpression(null);
			return predicate;
		}
	}
}
