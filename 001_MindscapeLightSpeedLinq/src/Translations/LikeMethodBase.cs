/*
 * Translates string-matching methods into a LIKE predicate. Apply first normalises the static-call
 * form through the hook. The pattern argument must be a non-deferred literal. It is escaped by the
 * provider's rules before the subclass adds wildcards; in the reverse order, the added % would
 * itself be escaped.
 */
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal abstract class LikeMethodBase : TranslatableMethod
	{
		protected const char WildcardChar = '%';

		protected abstract string MakeLikeText(string original);

		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			TransformToMemberCallForm(ref applyTo, ref arguments);

			// The pattern text must be known now, so deferred values are rejected along with
			// non-literals.
			LiteralExpression le = arguments[0] as LiteralExpression;
			if (le == null || le.Value is DeferredValue)
			{
				string msg = StringUtils.FormatInvariant(Resources.OperationSupportsOnlyLiterals, Name);
				throw new System.NotSupportedException(msg);
			}

			string value = le.Value == null ? null : le.Value.ToString();

			string escaped = Escape(value, provider);
			string text = MakeLikeText(escaped);
			// LIKE needs a column to test, so the receiver must be an attribute path.
			IAttributePathExpression ape = applyTo as IAttributePathExpression;
			if (ape == null)
			{
				throw new System.NotSupportedException("Invalid query expression to apply a LIKE method to");
			}
			// Keeps the entity type, alias, path and functions, so LIKE tests the same column with
			// any function wrapping already applied.
			PredicateExpression pe = new PredicateExpression(new IdentifierExpression(ape.EntityType, ape.EntityTypeAlias, ape.AttributePath, ape.Functions), RelationalOperator.Like);
			pe.AddLiteralExpression(text);
			return pe;
		}

		/// <summary>
		/// By default the receiver is taken to be in applyTo already.
		/// </summary>
		protected virtual void TransformToMemberCallForm(ref QueryExpression applyTo, ref QueryExpression[] arguments) { }

		private static string Escape(string original, DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.SqlServer2000:
				case DataProvider.SqlServer2005:
				case DataProvider.SqlServer2008:
				case DataProvider.SqlServerCE:
				case DataProvider.SqlServer2012:
				case DataProvider.SqlServerCE35:
				case DataProvider.SqlServerCE40:
				case DataProvider.SqlServerAzure:
				case DataProvider.SqlAzure12:
					return EscapeSqlServer(original);
				case DataProvider.VistaDB3:
					return EscapeVistaDB3(original);
				default:
					return Escape(original);
			}
		}

		private static string Escape(string original)
		{
			// The backslash is doubled first; later, it would double the backslashes just added
			// before % and _. For example, "50%_a\b" becomes "50\%\_a\\b".
			string escaped = original.Replace("\\", @"\\");
			escaped = escaped.Replace(WildcardChar.ToString(), @"\" + WildcardChar);
			escaped = escaped.Replace("_", @"\_");
			return escaped;
		}

		private static string EscapeSqlServer(string original)
		{
			string escaped = original.Replace("\\", @"\\");
			escaped = escaped.Replace(WildcardChar.ToString(), @"\" + WildcardChar);
			escaped = escaped.Replace("_", @"\_");
			// The SQL Server family also escapes [, which otherwise opens a character class in its
			// LIKE syntax.
			escaped = escaped.Replace("[", @"\[");
			return escaped;
		}

		private static string EscapeVistaDB3(string original)
		{
			// VistaDB3 turns [ into the one-character class [[] instead of a backslash escape, so
			// "a[b" becomes "a[[]b".
			string escaped = original.Replace("[", "[[]");
			escaped = escaped.Replace("\\", @"\\");
			escaped = escaped.Replace(WildcardChar.ToString(), @"\" + WildcardChar);
			escaped = escaped.Replace("_", @"\_");
			return escaped;
		}
	}
}
