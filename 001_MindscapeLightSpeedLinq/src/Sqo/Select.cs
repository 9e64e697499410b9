using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
  /// <summary>The extension method implementation for IQueryable.Select(...)</summary>
  internal class Select : SqoBase
  {
    /// <summary>
    /// Create a new Select.
    /// </summary>
    /// <param name="unitOfWork">
    /// The unit of work that will handle the generated query.
    /// </param>
    public Select(IUnitOfWork unitOfWork) : base(unitOfWork) { }
    /// <summary>Evaluates a method call expression</summary>
    /// <param name="visitor">Visitor to evaluate expressions with</param>
    /// <param name="expression">The expression to evaluate</param>
    /// <returns>An evaluated <see cref="LinqQueryPlanExpression"/></returns>
    public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression) {
      LinqQueryPlanExpression queryPlan;
      if (expression.Arguments[0].Type.IsGenericType
        && typeof(LinqQuery<>).IsAssignableFrom(expression.Arguments[0].Type.GetGenericTypeDefinition())) {
        // special-case: first expression argument is already a LinqQuery<>, so create a new clean
        // query plan from that type instead of passing this down to it
        queryPlan = new SingleQueryPlan(new Querying.Query() { EntityType = expression.Arguments[0].Type.GetGenericArguments()[0] }) { ReturnType = TypeHelper.GetElementType(expression.Type) };
      } else {
        queryPlan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
        if (queryPlan.Action == LinqQueryExecutionAction.ProjectGrouping) {
          if (IsIdentityProjection(expression.Arguments[1])) {
            return queryPlan;
          }
        }
	queryPlan.ReturnType = TypeHelper.GetElementType(expression.Type);
      }
      queryPlan.ExtractRangeVariables(expression.Arguments[1], RangeVariableScope.Global, _unitOfWork);

      if (HasIndexSignature(expression.Arguments[1]))
        throw new NotSupportedException("The indexed Select overload is not supported in LightSpeed 4.0");

      LambdaExpression projection = TypeHelper.ExtractLambda(expression.Arguments[1]);
      queryPlan.Projectors.Add(projection);

      if (!ExpressionUtils.IsIdentityExpression(projection) && queryPlan.Action != LinqQueryExecutionAction.Project && queryPlan.Action != LinqQueryExecutionAction.ProjectMany && queryPlan.Action != LinqQueryExecutionAction.ProjectGrouping) {
        queryPlan.Action = LinqQueryExecutionAction.Project;
      }
      return queryPlan;
    }

    private bool HasIndexSignature(Expression expression) {
      UnaryExpression unary = expression as UnaryExpression;
      if (unary != null) return HasIndexSignature(unary.Operand);
      LambdaExpression lambda = expression as LambdaExpression;

      return lambda != null && lambda.Parameters.Count == 2;
    }
    private static bool IsIdentityProjection(Expression expression) {
      UnaryExpression unary = expression as UnaryExpression;
      LambdaExpression lambda = expression as LambdaExpression;
      if (unary != null) return IsIdentityProjection(unary.Operand);
      if (lambda != null) {
        if (lambda.Parameters.Count == 1 && lambda.Body == lambda.Parameters[0]) return true;
        return false;
      }
      return false;
    }
  }
}
