using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	/// <summary>
	/// LINQ translation of <see cref="System.String.Replace(string, string)"/>
	/// </summary>
	class Replace : FunctionBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			return "REPLACE";
		}
	}
}
