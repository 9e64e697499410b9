/*
 * Handles OfType by leaving the source query unchanged and recording the requested element type as
 * the plan's FilterType.
 */
namespace Mindscape.LightSpeed.Linq.Sqo
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using Mindscape.LightSpeed.Linq.Plan;
	using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

	internal class OfType : SqoBase
	{
		public OfType(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			var platform = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
			platform.FilterType = GetDesiredReturnType(expression.Type);
			return platform;
		}

		private static Type GetDesiredReturnType(Type type)
		{
			// IsAssignableFrom on open generic definitions matches only IQueryable<> or
			// IEnumerable<> themselves: IQueryable<Dog> and IEnumerable<Dog> give Dog, while any
			// other type, such as List<Dog>, is returned as is.
			if (type.IsGenericType && typeof(IQueryable<>).IsAssignableFrom(type.GetGenericTypeDefinition()))
				return type.GetGenericArguments()[0];

			if (type.IsGenericType && typeof(IEnumerable<>).IsAssignableFrom(type.GetGenericTypeDefinition()))
				return type.GetGenericArguments()[0];

			return type;
		}
	}
}
