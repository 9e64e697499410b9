/*
 * Chooses how a Select projection is materialised from the shape of its expression tree, and
 * returns the matching IProjectionBuilder. Single-value shapes add the projected fields straight
 * to the query and get a ScalarBuilder. A NewExpression goes to AnonymousTypeBuilder and a
 * MemberInitExpression to NamedTypeBuilder. Each of these loads the projected fields through
 * LoadConstructorArguments. Callers pass fields already translated, in projection order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
    internal static class ProjectionBuilder
    {
		internal static IProjectionBuilder PrepareQuery(Expression projection, Query query, IList<QueryExpression> projectedFields)
		{
			// These shapes all produce one value, such as x => x.Name, x => x.Trim() or x =>
			// x.Price * 2.
			if (projection.NodeType == ExpressionType.MemberAccess ||
				projection.NodeType == ExpressionType.Call ||
				projection as BinaryExpression != null ||
				projection as UnaryExpression != null)
			{
				return PrepareScalarProjection(query, projection, projectedFields);
			}

			// This is tested before MemberInit, which has its own node type and so never reaches
			// this check.
			if (projection is NewExpression)
			{
				return PrepareAnonymousTypeProjection(query, projection, projectedFields);
			}

			MemberInitExpression memberInit = projection as MemberInitExpression;
			if (memberInit != null)
			{
				return PrepareNamedTypeProjection(query, memberInit, projectedFields);
			}

			// A bare parameter, constant or conditional ends up here.
			throw new UnsupportedNativeProjectionException();
		}

		/// <summary>
		/// Accepts p.Name but not p.Address.City, whose target is a member rather than the
		/// parameter. It also rejects members typed as an Entity or an ICollection, such as
		/// p.Customer or p.Orders.
		/// </summary>
		internal static bool IsSupportedMemberExtractor(MemberExpression memberAccess)
		{
			return memberAccess != null &&
				   memberAccess.Expression.NodeType == ExpressionType.Parameter &&
				   !typeof(Entity).IsAssignableFrom(memberAccess.Type) &&
				   !typeof(ICollection).IsAssignableFrom(memberAccess.Type);
		}

		private static IProjectionBuilder PrepareScalarProjection(Query query, Expression expression, IList<QueryExpression> projectedFields)
		{
			// Every projected field is added in the given order; the scalar builder is told only
			// the result type.
			foreach (QueryExpression field in projectedFields) query.Projection.Add(field);
			return new ScalarBuilder(expression.Type);
		}

		private static IProjectionBuilder PrepareAnonymousTypeProjection(Query query, Expression expression, IList<QueryExpression> projectedFields)
		{
			NewExpression newExpression = (NewExpression)expression;
			AnonymousTypeBuilder builder = new AnonymousTypeBuilder(newExpression);
			// The builder receives the query and the fields to add to the projection.
			builder.LoadConstructorArguments(query, projectedFields);
			return builder;
		}

		private static IProjectionBuilder PrepareNamedTypeProjection(Query query, MemberInitExpression memberInit, IList<QueryExpression> projectedFields)
		{
			NamedTypeBuilder builder = new NamedTypeBuilder(memberInit);
			builder.LoadConstructorArguments(query, projectedFields);
			return builder;
		}
	}
}
