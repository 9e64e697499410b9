/*
 * Builds the order for operators that replace the leading sort key: the new key goes first and
 * each earlier key follows in its old sequence, keeping its direction.
 */
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal abstract class OrderOverridingSqo : OrderSqo
	{
		protected OrderOverridingSqo(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		protected override Order CreateOrder(Order existingOrder, Querying.QueryExpression criteria)
		{
			Order result = CreateBaseOrder(criteria);

			foreach (var suborder in ExtractSuborders(existingOrder))
			{
				if (suborder.IsDescending)
				{
					result = result.AndBy(suborder.Expression).Descending();
				}
				else
				{
					result = result.AndBy(suborder.Expression);
				}
			}

			return result;
		}

		/// <summary>
		/// Yields the far end of the Previous chain first and this order last; a null order yields
		/// nothing.
		/// </summary>
		private static IEnumerable<Order> ExtractSuborders(Order order)
		{
			if (order != null)
			{
				if (order.Previous != null)
				{
					foreach (var suborder in ExtractSuborders(order.Previous))
					{
						yield return suborder;
					}
				}
				
				yield return order;
			}
		}

		protected abstract Order CreateBaseOrder(QueryExpression criteria);
	}
}
