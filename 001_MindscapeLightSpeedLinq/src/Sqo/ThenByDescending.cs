/*
 * Appends the key after the existing order and marks it descending; with no existing order the
 * call fails and OrderSqo reports it unsupported.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;
using QueryExpression = Mindscape.LightSpeed.Querying.QueryExpression;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal class ThenByDescending : OrderSqo
	{
		public ThenByDescending(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		protected override Order CreateOrder(Order existingOrder, Querying.QueryExpression criteria)
		{
			return existingOrder.AndBy(criteria).Descending();
		}
	}
}
