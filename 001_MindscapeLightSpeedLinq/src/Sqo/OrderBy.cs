/*
 * Supplies OrderOverridingSqo with a fresh Order on the given criteria, without calling
 * Descending.
 */
namespace Mindscape.LightSpeed.Linq.Sqo
{
	using Mindscape.LightSpeed.Querying;

	internal class OrderBy : OrderOverridingSqo
	{
		public OrderBy(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		protected override Order CreateBaseOrder(QueryExpression criteria)
		{
			return Order.By(criteria);
		}
	}
}
