/*
 * Translates a Visual Basic Like call into a SQL LIKE predicate. The pattern must be a literal and
 * is rewritten by MakeLikeText; the left side must be an identifier or a path.
 */
using System;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Linq.Properties;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class LikeString : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			QueryExpression lhs = arguments[0];
			LiteralExpression rhs = arguments[1] as LiteralExpression;
			// Only a literal pattern can be rewritten at translation time; any other pattern
			// expression is refused.
			if (rhs == null)
			{
				string error = StringUtils.FormatInvariant(Resources.OperationSupportsOnlyLiterals, Name);
				throw new NotSupportedException(error);
			}

			bool allowExtensions;
			// These providers keep bracket lists, ! negation and # digit matching; SqlServerCE40
			// is not listed and takes the restricted path.
			switch (provider)
			{
				case DataProvider.SqlServer2000:
				case DataProvider.SqlServer2005:
				case DataProvider.SqlServerCE35:
				case DataProvider.SqlAzure12:
					allowExtensions = true;
					break;
				default:
					allowExtensions = false;
					break;
			}

			string likeText = MakeLikeText((string)rhs.Value, allowExtensions);
			IdentifierExpression identExpr = lhs as IdentifierExpression;
			PathExpression pathExpr = lhs as PathExpression;
			if (!object.ReferenceEquals(identExpr, null))
			{
				PredicateExpression likeConstraint = new PredicateExpression((IdentifierExpression)lhs, RelationalOperator.Like);
				likeConstraint.AddLiteralExpression(likeText);
				return likeConstraint;
			}
			else if (!object.ReferenceEquals(pathExpr, null))
			{
				return PathExpression.BuildExpression(pathExpr, RelationalOperator.Like, new object[] { likeText });
			}
			else
			{
				throw new NotSupportedException("Unable to use " + lhs + " in a LIKE expression");
			}
		}

		private static string MakeLikeText(string vbPattern, bool allowExtensions)
		{
			string input = vbPattern;

			if (allowExtensions)
			{
				// Example: "[!a-c]*" becomes "[^a-c]%". The [ opening a list sets wasNotChar, so
				// the next ! becomes ^, list contents are copied verbatim, and the * after ] maps
				// to %.
				bool bracketOpen = false;
				bool wasNotChar = false;
				StringBuilder builder = new StringBuilder(input.Length);
				foreach (char c in input)
				{
					char cOut = c;

					if (c == '!')
					{
						if (wasNotChar)
						{
							cOut = '^';
						}
					}

					// wasNotChar lasts for one character only, so ! is translated just directly
					// after the opening [.
					wasNotChar = false;

					if (c == '[')
					{
						if (!bracketOpen)
						{
							wasNotChar = true;
						}

						bracketOpen = true;
					}

					if (c == ']')
					{
						bracketOpen = false;
					}

					if (bracketOpen)
					{
						builder.Append(cOut);
					}
					else
					{
						builder.Append(GetSqlEquivalent(cOut, allowExtensions));
					}
				}

				return builder.ToString();
			}
			else
			{
				// Here brackets only quote one character and are dropped: "a[*]b" becomes "a*b",
				// while "[ab]" throws because the list holds two characters.
				bool bracketOpen = false;
				int bracketCount = 0;
				StringBuilder builder = new StringBuilder(input.Length);
				foreach (char c in input)
				{
					if (c == '[')
					{
						bracketOpen = true;
						bracketCount = 0;
					}
					else if (c == ']')
					{
						bracketOpen = false;
						if (bracketCount > 1)
						{
							throw new LightSpeedException("This database provider does not support the full Visual Basic Like pattern syntax");
						}
					}
					else if (bracketOpen)
					{
						builder.Append(c);
						bracketCount++;
					}
					else
					{
						builder.Append(GetSqlEquivalent(c, allowExtensions));
					}
				}

				return builder.ToString();
			}
		}

		/// <summary>
		/// Maps one character outside brackets: * to %, ? to _, # to [0-9] or an exception, and a
		/// literal % or _ gets a backslash prefix.
		/// </summary>
		private static string GetSqlEquivalent(char vbPatternChar, bool allowExtensions)
		{
			switch (vbPatternChar)
			{
				case '*':
					return "%";
				case '?':
					return "_";
				case '#':
					if (allowExtensions)
					{
						return "[0-9]";
					}
					else
					{
						throw new LightSpeedException("This database provider does not support the full Visual Basic Like pattern syntax");
					}
				case '%':
					return @"\%";
				case '_':
					return @"\_";
				default:
					return vbPatternChar.ToString();
			}
		}
	}
}
