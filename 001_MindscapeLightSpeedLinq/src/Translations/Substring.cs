/*
 * Translates String.Substring into SUBSTR or SUBSTRING and converts the zero-based .NET start
 * index into the one-based position that SQL uses.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using System.Collections;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Linq.Operators;

namespace Mindscape.LightSpeed.Linq.Translations
{
	/// <summary>
	/// LINQ translation of <see cref="System.String.Substring(int)"/>
	/// and <see cref="System.String.Substring(int,int)"/>
	/// </summary>
	class Substring : FunctionBase
	{
		/// <summary>
		/// Only the two-argument form, start and length, passes this check.
		/// </summary>
		protected override bool IsSupportedOverload(IList<QueryExpression> arguments)
		{
			return arguments.Count == 2;
		}
		
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			switch (dataProvider)
			{
				case DataProvider.Oracle9i:
				case DataProvider.OdpNet11:
				case DataProvider.SQLite:
				case DataProvider.VistaDB4:
					return "SUBSTR";
				
				default:
					return "SUBSTRING";
			}
		}

		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> arguments)
		{
			LiteralExpression literal = arguments[0] as LiteralExpression;
			if (object.Equals(literal, null))
			{
				// A start index that is not a literal gets a +1 added through the translation for
				// integer addition.
				yield return TranslatableOperators.TranslateBinaryOperator(ExpressionType.Add, typeof(int)).Apply(arguments[0], new LiteralExpression(1), dataProvider);
			}
			else
			{
				// A literal start is shifted directly, so Substring(2, 3) is emitted with a start
				// of 3 and a length of 3.
				Int32 clrStartIndex = (Int32)literal.Value;
				yield return new LiteralExpression(clrStartIndex + 1);
			}
			
			yield return arguments[1];
		}
	}
}
