/*
 * Translates a Visual Basic Like call into a SQL LIKE predicate. The left operand may be any
 * translated expression, but the pattern must reach the plan as a literal so it can be rewritten
 * into SQL wildcards when the query is built. SQL Server 2005 gets the bracket list, range and '#'
 * forms. Other providers get only single wildcards and one-character brackets, and any other
 * pattern throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
	// This PredicateMethod was added as a convenience; it mimics the behaviour of the Visual Basic "Like" operator
	// for LINQ queries.
	internal class LikeString : PredicateMethodBase
	{
		internal override IEnumerable<string> DeclaringTypeName
		{
			get { yield return "Microsoft.VisualBasic.CompilerServices.LikeOperator"; }
		}

		/// <summary>
		/// The operands are visited in order and each result is popped straight away, so the plan
		/// stack ends up holding only the pushed predicate.
		/// </summary>
		internal override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
		{
			visitor.Visit(expression.Arguments[0]);
			QueryExpression left = visitor.Plan.Pop();

			visitor.Visit(expression.Arguments[1]);
			LiteralExpression rightAsLiteral = visitor.Plan.Pop() as LiteralExpression;

			// Casting to object makes this a plain reference test, so no == overload on the
			// expression types runs.
			if ((object)rightAsLiteral == null)
			{
				string message = Resources.OperationSupportsOnlyLiterals.FormatInvariant(this.Name);
				throw new NotSupportedException(message);
			}

			var provider = visitor.Plan.UnitOfWork.Context.DataProvider;
			// Only SQL Server 2005 gets bracket lists, ranges and '#'; every other provider goes
			// through the restricted path below.
			var allowExtensions = (provider == DataProvider.SqlServer2005);
			var translatedPattern = MakeLikeText((string)rightAsLiteral.Value, allowExtensions);
			var translatedPatternExpression = new LiteralExpression(translatedPattern);

			var dpx = new DeferredPredicateExpression(left, RelationalOperator.Like, translatedPatternExpression);
			visitor.Plan.Push(dpx);
		}

		/// <summary>
		/// With extensions, "[!a-c]#" becomes "[^a-c][0-9]", and "a*b?" becomes "a%b_" on either
		/// path.
		/// </summary>
		private static string MakeLikeText(string vbPattern, bool allowExtensions)
		{
			string pattern = vbPattern;
			if (allowExtensions)
			{
				// This block supports character lists and ranges.
				bool inBrackets = false;
				// True only for the character right after an opening bracket, which is the one
				// place where '!' means negation.
				bool atStartOfRangeOrSet = false;

				var sb = new StringBuilder(pattern.Length);
				foreach (char c in pattern)
				{
					char outputChar = c;

					if (c == '!')	// Negation when first character in a list
					{
						if (atStartOfRangeOrSet)
							outputChar = '^';
					}
					// Cleared on every character, so a later '!' inside the list is copied
					// unchanged.
					atStartOfRangeOrSet = false;	// Not first character, now..

					if (c == '[')	// Start of list or range
					{
						// A '[' inside an open list does not restart it, so only the first '['
						// sets up negation.
						if (!inBrackets) atStartOfRangeOrSet = true;
						inBrackets = true;
					}
					if (c == ']')	// End of list or range
					{
						inBrackets = false;
					}

					// The closing ']' has already cleared inBrackets, so it goes through
					// GetSqlEquivalent and comes back unchanged.
					if (inBrackets)
					{
						// No conversion inside a list or range.
						sb.Append(outputChar);
						continue;
					}

					sb.Append(GetSqlEquivalent(outputChar, allowExtensions));
				}
				return sb.ToString();
			}

			// Characterwise translation of vb pattern characters to SQL new pattern characters
			var insideBrackets = false;
			// Counts the characters between brackets, because this path can only turn a
			// one-character bracket into a literal.
			var countCharsInBrackets = 0;

			var output = new StringBuilder(pattern.Length);
			foreach (char c in pattern)
			{
				// The brackets themselves are dropped, so "[*]" emits a literal "*" and does not
				// become "%".
				if (c == '[')
				{
					insideBrackets = true;
					countCharsInBrackets = 0;
					continue;
				}
				if (c == ']')
				{
					insideBrackets = false;
					// "[ab]" or "[a-c]" fails here; "[]" and "[a]" are accepted.
					if (countCharsInBrackets > 1) throw new LightSpeedException("This database provider does not support the full Visual Basic Like pattern syntax");
					continue;
				}
				if (insideBrackets)
				{
					output.Append(c);
					countCharsInBrackets++;
					continue;
				}
				// Outside brackets '#' goes through GetSqlEquivalent, so on this path it throws.
				output.Append(GetSqlEquivalent(c, allowExtensions));
			}
			return output.ToString();
		}

		/// <summary>
		/// Maps one VB pattern character to SQL LIKE text. Characters with no case here are copied
		/// unchanged.
		/// </summary>
		private static string GetSqlEquivalent(char vbPatternChar, bool allowExtensions)
		{
			switch (vbPatternChar)
			{
				case '*':
					return "%";
				// In a VB pattern % and _ are ordinary characters, but in LIKE they are wildcards,
				// so they get a backslash prefix.
				case '%':
					return "\\%";
				case '?':
					return "_";
				case '_':
					return "\\_";
				// '#' matches one digit in VB; only the extended path can spell that as a range.
				case '#':
					if (allowExtensions) return "[0-9]";
					throw new LightSpeedException("This database provider does not support the full Visual Basic Like pattern syntax");
				default:
					return vbPatternChar.ToString();
			}
		}
	}
}
