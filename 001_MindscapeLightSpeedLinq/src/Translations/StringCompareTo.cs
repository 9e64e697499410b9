/*
 * Translates a.CompareTo(b) into a CompositeExpression with the receiver as its left side and the
 * first argument as its right, handled the same way for every provider.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Translations
{
	/// <summary>
	/// LINQ translation of <see cref="System.String.CompareTo(string)"/>
	/// </summary>
	class StringCompareTo : TranslatableMethod
	{
		public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
		{
			var expr = new CompositeExpression();
			expr.Lhs = applyTo;
			expr.Rhs = arguments[0];
			return expr;
		}
	}
}
