/*
 * Configures CollectionContainsBase for the static Enumerable.Contains(source, value) form. It
 * expects two arguments, takes the collection from the first argument rather than the receiver,
 * and points QueryExpressionIndex at the second argument.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
    /// <summary>
    /// LINQ translation of <see cref="System.Linq.Enumerable.Contains{TSource}(System.Collections.Generic.IEnumerable{TSource}, TSource)"/>
    /// </summary>
    class SequenceContains : CollectionContainsBase
    {
        protected override int ExpectedArgumentCount
        {
            get { return 2; }
        }

        protected override QueryExpression GetCollectionExpression(QueryExpression applyTo, QueryExpression[] arguments)
        {
            return arguments[0];
        }

        protected override int QueryExpressionIndex
        {
            get { return 1; }
        }
    }
}
