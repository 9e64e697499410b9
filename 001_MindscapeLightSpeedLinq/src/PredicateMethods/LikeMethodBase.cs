/*
 * Translates string methods into LIKE predicates. OnVisit visits the target string to get its path
 * and requires the argument to be a literal. It then escapes the literal for the current provider,
 * lets the subclass add wildcards, and pushes a path LIKE pattern predicate.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class LikeMethodBase : PredicateMethodBase<string>
    {
        protected const char WildcardChar = '%';

        protected abstract string MakeLikeText(string original);

        internal override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
        {
            visitor.Visit(expression.Object);
            DeferredPathExpression lastPathExpression = visitor.Plan.Pop() as DeferredPathExpression;
            visitor.Visit(expression.Arguments[0]);
            LiteralExpression literalExpression = visitor.Plan.Pop() as LiteralExpression;

            // Only literal search strings are accepted, because the pattern is built at
            // translation time; a column or computed argument throws.
            if (literalExpression == null)
            {
                string errorMessage = StringUtils.FormatInvariant(Resources.OperationSupportsOnlyLiterals, Name);
                throw new NotSupportedException(errorMessage);
            }

            string originalText = (string)literalExpression.Value;
            // Escaping runs before MakeLikeText, so the wildcards added afterwards stay active
            // while any % or _ in the text itself is escaped.
            string escapedText = Escape(originalText, visitor.Plan.UnitOfWork.Context.DataProvider);
            string likeText = MakeLikeText(escapedText);

            var le = new LiteralExpression(likeText);
            
            QueryExpression pred = new DeferredPredicateExpression(lastPathExpression, RelationalOperator.Like,le);
            visitor.Plan.Push(pred);
        }

        private static string Escape(string original, DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                case DataProvider.SqlServer2005:
                    return EscapeSqlServer2005(original);
                case DataProvider.VistaDB3:
                    return EscapeVistaDB3(original);
                default:
                    return Escape(original);
            }
        }

        private static string Escape(string original)
        {
            // The backslash is doubled first so the escapes added next are not doubled again:
            // 50%_a\b becomes 50\%\_a\\b.
            string s = original.Replace(@"\", @"\\");
            s = s.Replace("%", @"\%");
            s = s.Replace("_", @"\_");
            return s;
        }

        private static string EscapeSqlServer2005(string original)
        {
            string s = original.Replace(@"\", @"\\");
            s = s.Replace("%", @"\%");
            s = s.Replace("_", @"\_");
            s = s.Replace("[", @"\[");
            return s;
        }

        private static string EscapeVistaDB3(string original)
        {
            // Brackets are replaced before the backslash so that the [ inside [\] is not rewritten
            // again; a[b becomes a[[]b.
            string s = original.Replace("[", "[[]");
            s = s.Replace(@"\", @"[\]");
            s = s.Replace("%", @"\%");
            s = s.Replace("_", @"\_");
            return s;
        }
    }
}
