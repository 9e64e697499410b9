/*
 * Translates string.IsNullOrEmpty on an attribute into a null check, ORed with an empty-string
 * check where the provider stores empty strings. The tested string arrives as arguments[0], not as
 * the receiver, because the method is static.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	/// <summary>
	/// LINQ translation of <see cref="System.String.IsNullOrEmpty(string)"/>
	/// </summary>
	class IsNullOrEmpty : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			// The cast throws InvalidCastException when the argument is not an attribute path.
			IAttributePathExpression pathExpression = (IAttributePathExpression)arguments[0];
			IdentifierExpression ident = new IdentifierExpression(pathExpression.EntityType, pathExpression.AttributePath, pathExpression.Functions)
			{
				EntityTypeAlias = pathExpression.EntityTypeAlias
			};
			PredicateExpression isNull = new PredicateExpression(
					ident,
					RelationalOperator.EqualTo);
			isNull.AddLiteralExpression(null);

			// Oracle providers get only the null check; every other provider gets both
			// comparisons.
			if (ProviderSupportsEmptyStrings(provider))
			{
				PredicateExpression isEmpty = new PredicateExpression(
					ident,
					RelationalOperator.EqualTo);
				isEmpty.AddLiteralExpression(string.Empty);

				// Both predicates share the same identifier and are combined into one OR
				// expression.
				return isNull || isEmpty;
			}
			else
			{
				return isNull;
			}
			
		}

		private static bool ProviderSupportsEmptyStrings(DataProvider provider)
		{
			switch (provider)
			{
				case DataProvider.Oracle9i:
				case DataProvider.OdpNet11:
					// Oracle doesn't let you store empty strings.
					return false;
				default:
					return true;
			}
		}
	}
}
