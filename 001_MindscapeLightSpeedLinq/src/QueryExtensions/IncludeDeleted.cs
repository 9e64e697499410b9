/*
 * Marks the query built from the source sequence so that deleted entities are included.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Sqo;

namespace Mindscape.LightSpeed.Linq.QueryExtensions
{
	internal class IncludeDeleted : QueryExtensionBase
	{
		internal override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
	    {
			// The source is translated first, so the flag is set on the query that the earlier
			// operators built.
			visitor.Visit(expression.Arguments[0]);

			visitor.Plan.Query.IncludeDeleted = true;
	    }
	}
}
