/*
 * Translates ToString into a CAST of the value to the provider's string type name. VistaDB gets a
 * null function name.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using System.Collections;

namespace Mindscape.LightSpeed.Linq.Translations
{
	/// <summary>
	/// LINQ translation of <see cref="System.Object.ToString()"/>
	/// </summary>
	class ToString : FunctionBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			if (dataProvider == DataProvider.VistaDB4)
				return null;
			
			return "CAST";
		}

		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> arguments)
		{
			foreach (QueryExpression argument in arguments)
			{
				yield return argument;
			}
			
			// The type name comes after the provided arguments and is marked EmitInline, because a
			// CAST target is a type name, not a value.
			yield return new LiteralExpression(DataTypeNames.String(dataProvider)) { EmitInline = true };
		}
	}
}
