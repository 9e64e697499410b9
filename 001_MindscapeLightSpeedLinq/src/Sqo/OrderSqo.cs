/*
 * Translates an ordering call by visiting the source plan and sharing its alias map, so key
 * lambdas resolve to the same aliases. It then sets the query's Order to what the subclass builds
 * from the existing order and the new key.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Translation;
using QueryExpression = Mindscape.LightSpeed.Querying.QueryExpression;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal abstract class OrderSqo : CriteriaSqo
	{
		protected OrderSqo(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		protected abstract Order CreateOrder(Order existingOrder, QueryExpression criteria);

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			LinqQueryPlanExpression query = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;

			#region aliases

			Mappings = query.EntityTypeAliasMap;

			#endregion

			try
			{
				QueryExpression criteria = ExtractCriteria(query, expression.Arguments[1]);

				// Ordering a grouped query by g.Key, seen as an identifier Key with no entity
				// type, orders by each group column in turn instead.
				if (query.Query.Group != null)
				{
					IdentifierExpression identifier = criteria as IdentifierExpression;
					if (identifier != null && identifier.Name == "Key" && identifier.EntityType == null)
					{
						foreach (Group group in query.Query.Group.Columns)
						{
							query.Query.Order = CreateOrder(query.Query.Order, group.Expression as QueryExpression);
						}
						return query;
					}
				}
				query.Query.Order = CreateOrder(query.Query.Order, criteria);
			}
			catch (NullReferenceException)
			{
				// Any NullReferenceException while building the order is reported as this
				// unsupported ordering.
				throw new NotSupportedException("This type of ordering is not supported by LightSpeed, check that your ordering does not contain a value or aggregate function");
			}

			return query;
		}

		protected override bool TreatBooleansAsPredicates
		{
			get { return false; }
		}
	}
}
