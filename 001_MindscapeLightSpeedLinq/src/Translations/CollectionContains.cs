/*
 * Handles the instance form of Contains: the receiver applyTo is the collection, and the single
 * argument, at index 0, is the attribute being tested.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class CollectionContains : CollectionContainsBase
	{
		protected override int ExpectedArgumentCount
		{
			get { return 1; }
		}

		protected override QueryExpression GetCollectionExpression(QueryExpression applyTo, QueryExpression[] arguments)
		{
			return applyTo;
		}

		protected override int QueryExpressionIndex
		{
			get { return 0; }
		}
	}
}
