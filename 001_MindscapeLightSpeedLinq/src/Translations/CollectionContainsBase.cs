/*
 * Turns Contains over a collection of values into a SQL predicate on an attribute path. Subclasses
 * supply the expected argument count, where the collection comes from, and which argument holds
 * the attribute. A deferred value becomes IN over that value. Otherwise the sequence is
 * materialised and chosen by size: empty gives an id = NULL test, one item gives equality, and
 * more give IN.
 */
using System.Collections;
using System.Linq;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
#pragma warning disable 618
	internal abstract class CollectionContainsBase : TranslatableMethod
	{
		/// <summary>
		/// Sealed, so subclasses shape the behaviour only through the three abstract members.
		/// </summary>
		public sealed override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			if (arguments.Length != ExpectedArgumentCount)
			{
				throw ExceptionBuilder.OverloadNotSupported(Member);
			}

			// The collection must be a literal holding values, not a column or subquery
			// expression.
			LiteralExpression le = GetCollectionExpression(applyTo, arguments) as LiteralExpression;
			if (le == null)
			{
				throw new System.NotSupportedException("Contains can be used only with sequences of values");
			}

			// This cast throws if the chosen argument is not an attribute path.
			var entity = (IAttributePathExpression) arguments[QueryExpressionIndex];
			bool isDeferred = le.Value is DeferredValue;
			if (isDeferred)
			{
				return new PathExpression(entity.EntityType, entity.AttributePath, entity.Functions).In(le.Value);
			}

			var enumerable = le.Value as IEnumerable;
			if (enumerable == null && !isDeferred)
			{
				throw new System.NotSupportedException("Contains can be used only with sequences of values");
			}

			// Each element is boxed to object, so int[] { 3, 5 } becomes object[] { 3, 5 } and,
			// having two items, produces IN (3, 5).
			object[] values = enumerable.Cast<object>().ToArray();
			if (values.Length == 0)
			{
				// no values - will be always false
				IdentifierExpression id = new IdentifierExpression(entity.EntityType, TypeModel.GetTypeModel(entity.EntityType).IdFieldModel.FieldName);
				PredicateExpression falsePredicate = new PredicateExpression(id, RelationalOperator.EqualTo) { RhsExpressions = { new LiteralExpression(null) } };
				return falsePredicate;
			}
			if (values.Length == 1)
			{
				// turn this into an equality check
				return PathExpression.BuildExpression(new PathExpression(entity.EntityType, entity.AttributePath, entity.Functions), RelationalOperator.EqualTo, values);
			}
			return new PathExpression(entity.EntityType, entity.AttributePath, entity.Functions).In(values);
		}

		/// <summary>
		/// Apply accepts only this many arguments and throws for any other count.
		/// </summary>
		protected abstract int ExpectedArgumentCount { get; }
		protected abstract QueryExpression GetCollectionExpression(QueryExpression applyTo, QueryExpression[] arguments);
		/// <summary>
		/// Index into arguments of the attribute path tested for membership.
		/// </summary>
		protected abstract int QueryExpressionIndex { get; }
	}
#pragma warning restore 618
}
