using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Model;
using System.Linq;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
  internal class Count : CountBase
  {
    /// <summary>
    /// Create a new Count.
    /// </summary>
    /// <param name="unitOfWork">
    /// The unit of work that will handle the generated query.
    /// </param>
    public Count(IUnitOfWork unitOfWork) : base(unitOfWork) { }

    /// <summary>
    /// The action to perform once the query had been evaluated.
    /// </summary>
    protected override LinqQueryExecutionAction Action {
      get { return LinqQueryExecutionAction.Count; }
    }
  }

  internal abstract class CountBase : ScalarCriteriaSqo
  {
    /// <summary>
    /// Create a new CountBase.
    /// </summary>
    /// <param name="unitOfWork">
    /// The unit of work that will handle the generated query.
    /// </param>
    protected CountBase(IUnitOfWork unitOfWork) : base(unitOfWork) { }

    /// <summary>
    /// The action to perform once the query had been evaluated.
    /// </summary>
    protected abstract LinqQueryExecutionAction Action { get; }

    /// <summary>Evaluates a method call expression</summary>
    /// <param name="visitor">Visitor to evaluate expressions with</param>
    /// <param name="expression">The expression to evaluate</param>
    /// <returns>An evaluated <see cref="LinqQueryPlanExpression"/></returns>
    public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression) {
      LinqQueryPlanExpression plan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
      if (expression.Arguments.Count == 2) {
        QueryExpression argumentBased = ExtractArgumentBasedCriteria(plan, plan.Projectors, expression.Arguments[1]);
        if (plan.Query.QueryExpression != null)
          plan.Query.QueryExpression &= argumentBased;
        else
          plan.Query.QueryExpression = argumentBased;
      }

      if (plan is SingleQueryPlan) {
        // if the plan to count is a projection then just *count* it!
        if (plan.Action == LinqQueryExecutionAction.ProjectOne ||
            plan.Action == LinqQueryExecutionAction.ProjectOneGrouping ||
            plan.Action == LinqQueryExecutionAction.ProjectMany ||
            plan.Action == LinqQueryExecutionAction.ProjectGrouping) {
          if (((SingleQueryPlan)plan).CanBeProjectedNatively) {
            LinqQueryPlanExpression originalPlan = plan;

            // clone what is already done
            plan = new SingleQueryPlan(new Query() { EntityType = originalPlan.EntityType });
            // clone projections
            foreach (LambdaExpression projection in originalPlan.Projectors)
              plan.Projectors.Add(projection);
            // clone previous query as an inner query
            plan.Query.InnerQuery = originalPlan.Query;
          }
        }
      }

      if (plan.Query.Join != null && plan.Query.Join.JoinType == JoinType.Left && plan.ProjectedShape == ProjectedShape.Hierarchy)
        RemoveOuterJoin(plan, !ChainContainsSelectMany(expression));

      if (plan.DistinctResults != null) {
        plan.Query.Distinct = true;
        plan.DistinctResults = null;
      }

      plan.Action = Action;

      return plan;
    }

    private bool ChainContainsSelectMany(MethodCallExpression expression) {
      if (expression.Method.Name == "SelectMany") return true;
      if (expression.Arguments[0] is MethodCallExpression)
        return ChainContainsSelectMany(expression.Arguments[0] as MethodCallExpression);
      return false;
    }

    private void RemoveOuterJoin(LinqQueryPlanExpression plan, bool recurse) {
      if (plan.Query.Join == null) return;
      plan.Query.Mappings.Remove(
        plan.Query.Join.Conditions[0].Rhs.SelectionType == plan.Query.EntityType
          ? plan.Query.Join.Conditions[0].Lhs.Selectable
          : plan.Query.Join.Conditions[0].Rhs.Selectable);
      if (plan.Query.Join.Previous != null)
        plan.Query.Join = plan.Query.Join.Previous;
      else
        plan.Query.Join = null;
      if (recurse) RemoveOuterJoin(plan, true);
    }

    ///<summary>
    /// Create a query expression to add additional criteria to an existing query.
    ///</summary>
    ///<param name="plan">The query to add criteria to.</param>
    ///<param name="applyTo">The query expression to join the new query expression with.</param>
    ///<param name="arguments">Zero or more extra arguments that are added to the extended IQueryable method call.</param>
    ///<returns>A newly constructed query expression.</returns>
    internal override QueryExpression ApplyCriteria(
      LinqQueryPlanExpression plan,
      QueryExpression applyTo,
      params Expression[] arguments) {
      if (arguments.Length != 0)
        throw ExceptionBuilder.OverloadNotSupported(Member);

      var collectionBeingAggregatedOver = (IAttributePathExpression)applyTo;
      if (collectionBeingAggregatedOver == null)
        // called on something like "GroupBy(...).Count(...)" which is legal in some circumstances so we will
        // just ignore and iterate in-memory, or called with the optional criteria
        if (plan is GroupResultsPlan)
          return new IdentifierExpression(plan.Query.Group.Expression.EntityType, "Id").AddFunction("COUNT", 0, new List<QueryExpression>());
        else
          throw new NotSupportedException();

      // something.Path.To.Collection.Count()
      // translates to
      // SELECT ... WHERE something.Path.To.Collection.Id IN (SELECT FkCollection FROM Collection GROUP BY FkCollection)
      // this has the advantage that it's not hierarchical in the query and doesn't add any escalation to the
      // hydration of the query.  Any repeating values in Collection are just ignored
      var count = new PathExpression(collectionBeingAggregatedOver.AttributePath + ".Id");

      System.Type parentType = collectionBeingAggregatedOver.EntityType;
      var associationModel = TypeModel.GetTypeModel(parentType).AssociationModels.First(am => am.FieldName.Equals(collectionBeingAggregatedOver.AttributePath, StringComparison.OrdinalIgnoreCase)).ReverseAssociationModel;
      QuerySubexpression subexpression = plan.Query.Subexpressions.Add("Count" + collectionBeingAggregatedOver.AttributePath, count.Function("COUNT"), associationModel.FKFieldModel.GetColumnName(_unitOfWork.Context), true);

      return Entity.Attribute(subexpression.Name);
    }
  }
}
