/*
 * Appends the key ascending after the existing order; with none set, OrderSqo reports the
 * resulting failure as unsupported.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal class ThenBy : OrderSqo
	{
		public ThenBy(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		protected override Order CreateOrder(Order existingOrder, Querying.QueryExpression criteria)
		{
			return existingOrder.AndBy(criteria);
		}
	}
}
