/*
 * Handles Reverse by flipping the direction of every key in the source query's order, or, when
 * there is no order, sorting descending on the entity's identity field name.
 */
namespace Mindscape.LightSpeed.Linq.Sqo
{
	using System.Linq.Expressions;
	using Mindscape.LightSpeed.Linq.Plan;
	using Mindscape.LightSpeed.Querying;
	using Mindscape.LightSpeed.Model;
	using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

	internal class Reverse : SqoBase
	{
		public Reverse(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			var platform = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			if (platform.Query.Order != null)
			{
				platform.Query.Order = Flip(platform.Query.Order);
			}
			else
			{
				var typeModel = TypeModel.GetTypeModel(platform.EntityType);
				platform.Query.Order = Order.By(typeModel.IdFieldModel.FieldName).Descending();
			}
			return platform;
		}

		// every key changes direction, not only the last
		private static Order Flip(Order order)
		{
			// Rebuilds the chain from its first key: for A ascending then B descending, the inner
			// call gives By(A) made descending, then AndBy(B) stays ascending, so the result is A
			// descending, B ascending.
			Order flipped = order.Previous == null ? Order.By(order.Expression) : Flip(order.Previous).AndBy(order.Expression);
			return order.IsDescending ? flipped : flipped.Descending();
		}
	}
}
