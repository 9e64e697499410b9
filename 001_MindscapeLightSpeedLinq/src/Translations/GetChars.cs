/*
 * Translates reading one character at an index into a one-character substring, reusing the
 * Substring translation with the index as start and a length of one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	/// <summary>
	/// LINQ translation of <see cref="System.String.GetChars(int)"/>
	/// </summary>
	class GetChars : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			List<QueryExpression> args = new List<QueryExpression>(2);
			args.Add(arguments[0]);
			args.Add(new LiteralExpression(1));
			// Substring shifts the start to one-based, so a literal index 0 becomes a start of 1
			// and a length of 1.
			QueryExpression exp = new Substring().Apply(applyTo, provider, args.ToArray());
			return exp;
		}
	}
}
