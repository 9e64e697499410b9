/*
 * Translates a one-argument Equals call on an entity attribute into an equality predicate. The
 * attribute path becomes an identifier that keeps its entity type, alias and functions, and the
 * argument becomes the right-hand side.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	/// <summary>
	/// LINQ translation of <see cref="System.Object.Equals(object)"/>
	/// </summary>
	class EqualsMethod : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			// Only the single-argument overload is translated; with an empty array, arguments[0]
			// below throws IndexOutOfRangeException.
			if (arguments.Length > 1)
			{
				throw ExceptionBuilder.OverloadNotSupported(this.Member);
			}
			
			// The receiver must describe an attribute path, otherwise no identifier can be built
			// for the left side.
			IAttributePathExpression pathExpression = applyTo as IAttributePathExpression;
			if (pathExpression == null)
			{
				throw new NotSupportedException();
			}

			return new PredicateExpression(
				new IdentifierExpression(
					pathExpression.EntityType, pathExpression.EntityTypeAlias, 
					pathExpression.AttributePath, pathExpression.Functions),
				RelationalOperator.EqualTo)
			{
				RhsExpressions = { arguments[0] }
			};
		}
	}
}
