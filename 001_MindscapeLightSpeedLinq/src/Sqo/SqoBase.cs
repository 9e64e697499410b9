/*
 * Base of the standard query operators: each subclass turns one Queryable method call into a
 * LinqQueryPlanExpression through Evaluate, using the unit of work given at construction.
 * ExtractJoinsForCalculation serves subclasses whose selector reaches a value through related
 * entities, adding an inner join to the plan for each to-one association on that path.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    /// <summary>
    /// A standard query operator: turns one call of a Queryable method into changes to the query plan.
    /// </summary>
    internal abstract class SqoBase
    {
        protected IUnitOfWork _unitOfWork;

        protected SqoBase(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public abstract LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression);

        /// <summary>
        /// Joins in the entities that the calculated attribute is reached through (e.g. x.Parent.Amount).
        /// </summary>
        protected void ExtractJoinsForCalculation(LinqQueryPlanExpression plan, Expression selector)
        {
            // Strips Quote and Convert wrappers so that a quoted or cast lambda is reached.
            while (selector.NodeType == ExpressionType.Quote || selector.NodeType == ExpressionType.Convert)
            {
                selector = ((UnaryExpression)selector).Operand;
            }

            var lambda = selector as LambdaExpression;
            var member = (lambda == null ? selector : lambda.Body) as MemberExpression;
            // Walks from the selected member's owner outward: for x.Parent.Amount only x.Parent is
            // visited, so the final member adds no join.
            for (var source = member == null ? null : member.Expression as MemberExpression; source != null; source = source.Expression as MemberExpression)
            {
                // A step whose owner is static or not an entity type adds no join.
                if (source.Expression == null || !TypeHelper.IsEntityType(source.Expression.Type))
                {
                    continue;
                }

                // Only to-one associations join; any other field gives null here.
                var association = TypeModel.GetTypeModel(source.Expression.Type).FindFieldModel(source.Member.Name) as ToOneModel;
                if (association != null)
                {
                    plan.AddJoin(Querying.Join.Inner(source.Expression.Type, association.TargetType, association.FKFieldModel.FieldName, association.ReverseAssociationModel.ChildFieldName));
                }
            }
        }
    }
}
