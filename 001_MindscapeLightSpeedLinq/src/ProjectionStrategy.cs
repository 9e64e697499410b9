using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Linq.Resolution;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
	internal class ProjectionStrategy : QueryStrategy
	{
		private class Projector
		{
			public Projector(Delegate func, Projector inner) {
				Func = func;
				InnerProjector = inner;
			}

			/// <summary>
			/// A delegate representing the projection; it takes the
			/// object to project as its argument.
			/// </summary>
			public Delegate Func { get; set; }

			/// <summary>
			/// The delegate from the inner projection set, if any
			/// </summary>
			public Projector InnerProjector { get; set; }

			internal object Apply(object obj) {
				if (InnerProjector == null)
					return Func.DynamicInvoke(obj);
				else {
					var o = InnerProjector.Apply(obj);
					return Func.DynamicInvoke(o);
				}
			}
		}

		private readonly List<QueryExpression> _projectionFields = new List<QueryExpression>();
		private List<LambdaExpression> _projectors = new List<LambdaExpression>();

		/// <summary>
		/// The MethodInfo for IUnitOfWork.Find(Query)
		/// </summary>
		private static MethodInfo UnitOfWorkFindMethod = TypeUtils.GetMethod(typeof(IUnitOfWork), "Find", 1, new Type[] { typeof(Query) });

		protected internal override object Execute(Query query, IUnitOfWork unitOfWork) {
			Type lastType = _projectors[_projectors.Count - 1].Body.Type;
			if (!typeof(Entity).IsAssignableFrom(lastType)) {
				try {
					return ExecuteNativeProjection(query, unitOfWork);
				}
				catch (UnsupportedNativeProjectionException) {
					query.Projection.Clear();
				}
			}

			return ExecuteEntityQuery(query, unitOfWork);
		}

		private object ExecuteEntityQuery(Query query, IUnitOfWork unitOfWork) {
			bool isEntityIdentityQuery = _projectors.Count == 1 && ExpressionUtils.IsIdentity(_projectors[0]);
			if (isEntityIdentityQuery) {
				Type queryType = _projectors[0].Body.Type;
				MethodInfo genericMethod = UnitOfWorkFindMethod.MakeGenericMethod(queryType);

				return genericMethod.Invoke(unitOfWork, new object[] {query});
			}
			else {
				Projector rootProjector = null;

				foreach (var projector in _projectors) {
					var @delegate = projector.Compile();
					rootProjector = new Projector(@delegate, rootProjector);
				}

				var projectionReturn = rootProjector.Func.Method.ReturnType;
				var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(projectionReturn));
				var entities = unitOfWork.Find(query);
				foreach (var entity in entities) {
					var projectedObject = rootProjector.Apply(entity);
					list.Add(projectedObject);
				}
				return list;
			}
		}

		private object ExecuteNativeProjection(Query query, IUnitOfWork unitOfWork) {
			var projectors = ExpressionUtils.ElideSubexpressions(_projectors);

			// Don't handle chained projections for now.
			if (!HasOnlyOneProjector(projectors))
				throw new UnsupportedNativeProjectionException();

			var projection = projectors[projectors.Count - 1].Body;

			var resolver = new DeferredPathResolver(query.EntityType);

			var mappedProjectionFields = new List<QueryExpression>(_projectionFields.Count);

			foreach (var projectionField in _projectionFields) {
				var mappedExpression = resolver.Visit(projectionField);
				if (mappedExpression != null) {
					// Both existing fields and new projected aggregates land here.
					IAttributePathExpression pathExpr = mappedExpression as IAttributePathExpression;
					if (pathExpr != null) {
						var attributePath = pathExpr.AttributePath;
						if (!string.IsNullOrEmpty(attributePath)) {
							// If there are any aggregate joins, the *LightSpeed* aggregates like Sum and Max
							// should never refer to anything other than a directly resolved name ("PropertyName",
							// but NOT "NavProperty.PropertyName"), OR a registered aggregate ("Count").
							// We can't compare each aggregate to the aggregates registered on the UoW, because 
							// SelectOnlyFields() has already been called and LightSpeed knows to join
							// to each aggregate's table when the query is accessed. So we're screened
							// from both loading the joined entities and projecting the joined entity fields.
							if (attributePath.IndexOf('.') >= 0)
								throw new UnsupportedNativeProjectionException();
							// Similarly, any projected field that *does* exist on the source entity will be
							// expanded by SelectOnlyFields() to include the full set of joined entities.
							if (TypeUtils.IsEntityProperty(query.EntityType, attributePath))
								throw new UnsupportedNativeProjectionException();

							mappedProjectionFields.Add(mappedExpression);
						}
					}
					else {
						var lit = mappedExpression as LiteralExpression;
						if (lit != null) {
							mappedProjectionFields.Add(mappedExpression);
						}
					}
				}
			}

			var builder = ProjectionBuilder.PrepareQuery(projection, query, mappedProjectionFields);

			var targetType = projection.Type;
			return CreateList(query, targetType, builder, unitOfWork);
		}

		internal static object CreateList(Query query, Type targetType, IProjectionBuilder builder, IUnitOfWork unitOfWork) {
			var list = TypeUtils.CreateListOfType(targetType);
			using (var reader = unitOfWork.Project(query)) {
				while (reader.Read()) {
					list.Add(builder.Build(reader));
				}
			}
			return list;
		}

		private static bool HasOnlyOneProjector(List<LambdaExpression> projectors) {
			return projectors.Count == 1 ||
				(projectors.Count == 2 && ExpressionUtils.IsIdentity(projectors[0]));
		}

		/// <summary>
		/// Get the projection of this query stack. 
		/// Internal only until we're ready to expose it as API.
		/// </summary>
		internal IList<QueryExpression> ProjectionFields {
			get { return _projectionFields; }
		}

		internal IList<LambdaExpression> Projectors { get { return _projectors; } }
	}
}
