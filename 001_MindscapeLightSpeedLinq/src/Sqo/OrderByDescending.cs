/*
 * Starts a fresh descending sort on the new key; OrderOverridingSqo then re-appends the query's
 * earlier sort keys after it.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal class OrderByDescending : OrderOverridingSqo
	{
		public OrderByDescending(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		protected override Order CreateBaseOrder(Querying.QueryExpression criteria)
		{
			return Querying.Order.By(criteria).Descending();
		}
	}
}
