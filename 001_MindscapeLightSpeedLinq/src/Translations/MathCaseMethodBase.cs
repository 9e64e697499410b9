using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Logging;
using Mindscape.LightSpeed.Querying;
using LdmRelationshipOperator = Mindscape.LightSpeed.Querying.RelationalOperator;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Translations
{
	/// <summary>
	/// This is the base for various Math translations that generate case expressions
	/// </summary>
	/// <remarks>
	/// C# allows us to specify Math.Min and Math.Max, but VB doesn't, and the VB equivalent routines
	/// have unexpected behaviour on null. So, we reconstruct these two as case statements
	/// </remarks>
	abstract class MathCaseMethodBase : MathMethodBase
	{
		protected override string GetFunctionName(DataProvider dataProvider)
		{
			return "CASE";
		}

		protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, IList<QueryExpression> providedArguments)
		{
			QueryExpression arg0 = ConvertPathToIdentifierExpression(providedArguments[0]);
			QueryExpression arg1 = ConvertPathToIdentifierExpression(providedArguments[1]);

			PredicateExpression predicate;
			if (arg0 is IdentifierExpression)
			{
				predicate = new PredicateExpression((IdentifierExpression)arg0, this.RelationalOperator);
				predicate.RhsExpressions.Add(arg1);
			}
			else
			{
				predicate = new PredicateExpression((IdentifierExpression)arg1, this.ReverseRelationalOperator);
				predicate.RhsExpressions.Add(arg0);
			}

			yield return predicate;
			yield return arg0;
			yield return arg1;
		}

		protected abstract LdmRelationshipOperator RelationalOperator { get; }

		protected abstract LdmRelationshipOperator ReverseRelationalOperator { get; }

		protected override int GetPrimaryArgumentIndex(DataProvider dataProvider, int providedPrimaryArgumentIndex)
		{
			return providedPrimaryArgumentIndex + 1;
		}

		
		protected static QueryExpression ConvertPathToIdentifierExpression(QueryExpression expr)
		{
			var path = expr as IAttributePathExpression;
			if (path == null)
				return expr;
			return new IdentifierExpression(path.EntityType, path.AttributePath, path.Functions);
		}
    }
}
