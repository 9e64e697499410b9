using System;
using System.Linq;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Utils;
using System.Reflection;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Linq.Properties;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// Defines some extension methods to allow LightSpeed querying on collections.
    /// </summary>
    public static class UnitOfWorkExtensions
    {
        /// <summary>
        /// Queries the datastore that the unit of work represents, using LINQ.
        /// </summary>
        /// <typeparam name="T">The persisted type to query against.</typeparam>
        /// <param name="unitOfWork">The unit of work to extend.</param>
        /// <returns>An <see cref="IQueryable{T}"/> that represents the query.</returns>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public static IQueryable<T> Query<T>(this IUnitOfWork unitOfWork) where T : Entity
        {
            return new LinqQuery<T>(new LinqQueryProvider(unitOfWork));
        }

        /// <summary>
        /// Queries the datastore that the unit of work represents, using LINQ. A view must be supplied that will return the correct number of columns
        /// as required by type T. The view will be processed in place of a normal LightSpeed query. 
        /// </summary>
        /// <typeparam name="T">The persisted type to query against.</typeparam>
        /// <param name="unitOfWork"></param>
        /// <param name="viewName">The name of a database view or a subselect string.</param>
        /// <returns>An <see cref="IQueryable{T}"/> that represents the query.</returns>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public static IQueryable<T> Query<T>(this IUnitOfWork unitOfWork, string viewName) where T : Entity
        {
            return new LinqQuery<T>(new LinqQueryProvider(unitOfWork, viewName));
        }

        /// <summary>
        /// Queries an collection of child entities that are the children of the target entity.
        /// </summary>
        /// <typeparam name="TEntity">The <see cref="Type"/> of the entity.</typeparam>
        /// <typeparam name="TCollectionElement">The <see cref="Type"/> of the items in the collection.</typeparam>
        /// <param name="entity">The entity to traverse.</param>
        /// <param name="collection">The <see cref="Expression"/> denoting the collection on the
        /// target entity.</param>
        /// <returns>A collection of the entities that are children of the target entity.</returns>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public static IQueryable<TCollectionElement> Query<TEntity, TCollectionElement>(this TEntity entity, Expression<Func<TEntity, EntityCollection<TCollectionElement>>> collection)
            where TEntity : Entity
            where TCollectionElement : Entity
        {
            PropertyInfo foreignKeyProperty = GetForeignKeyProperty(collection);

            ParameterExpression parameter = Expression.Parameter(typeof(TCollectionElement), "<elt>");
            MemberExpression lhs = Expression.MakeMemberAccess(parameter, foreignKeyProperty);
            Expression rhs = Expression.MakeMemberAccess(Expression.Constant(entity), entity.GetType().GetProperty("Id"));

            if (TypeHelper.IsNullableType(lhs.Type))
                rhs = Expression.Convert(rhs, lhs.Type);

            Expression<Func<TCollectionElement, bool>> filter = Expression.Lambda<Func<TCollectionElement, bool>>(Expression.Equal(lhs, rhs), parameter);

            return Query<TCollectionElement>(entity.UnitOfWork).Where(filter);
        }

        private static PropertyInfo GetForeignKeyProperty<TEntity, TCollectionElement>(Expression<Func<TEntity, EntityCollection<TCollectionElement>>> collection)
            where TEntity : Entity
            where TCollectionElement : Entity
        {
            try
            {
                MemberExpression body = (MemberExpression)collection.Body;

                string associationName = body.Member.Name;

                TypeModel typeModel = TypeModel.GetTypeModel(typeof(TEntity));

                AssociationModel assocationModel = typeModel.AssociationModels.FirstOrDefault(am => am.FieldName.Equals(associationName, StringComparison.OrdinalIgnoreCase));

                if (assocationModel == null || !(assocationModel is ToManyModel))
                    throw ExceptionBuilder.ExpressionDoesNotRepresentChildCollection(collection, "collection");

                string foreignKeyName = assocationModel.ReverseAssociationModel.FKFieldModel.FieldName;
                PropertyInfo foreignKeyProperty = typeof(TCollectionElement).GetProperty(foreignKeyName);

                if (foreignKeyProperty == null)
                {
                    string error = StringUtils.FormatInvariant(Resources.NoForeignKeyProperty, associationName);
                    throw new ArgumentException(error, "collection");
                }

                return foreignKeyProperty;
            }
            catch (InvalidCastException)
            {
                throw ExceptionBuilder.ExpressionDoesNotRepresentChildCollection(collection, "collection");
            }
        }
    }
}
