using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    class Where : CriteriaSqo
    {
        public Where(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            LinqQueryPlanExpression plan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;
            GroupResultsPlan groupPlan = plan as GroupResultsPlan;
            if (!(plan is SingleQueryPlan) && groupPlan == null)
            {
                throw ExceptionBuilder.MethodNotSupportedInComplexQuery(expression.Method);
            }

            if (IsSubQuery(expression.Arguments[1]))
            {
                plan = ExtractWhereCriteriaAndSubQuery(expression, plan);
            }
            else
            {
                // There are two ways to express a query based off a many relationship projection of the parent
                // Process takes an original query:
                //      q1 = context.Customers.Where(c => c.Orders.Any());
                //      q2 = q1.Where(c => c.Surname = "Example")
                // Traditionally this resolved to:
                //      SELECT * FROM Customer WHERE EXISTS (SELECT * FROM Order WHERE Order.CustomerId = Customer.Id)
                //  or for older source analyser entities
                //      SELECT * FROM Customer INNER JOIN Order on ...... WHERE EXISTS (SELECT...)
                // But the join was more explicit for old source analyser entities.

                // In this second case we have construct a LINQ statement that refers to the "previous" result of a query. Note
                // how the q2 statement does not use q1 at all, it just assumes that because the query operates on the related
                // Orders this is the only soure of the Customer object.
                //      q3 = q2.Where(c => c.Orders.Any(o => o.Id == 5))
                // Which traditionally resolved to:
                //      SELECT * FROM Customer WHERE EXISTS (SELECT * FROM Order WHERE Order.CustomerId = Customer.Id AND Order.Id = 5)
                // But with the use of a synthetic projection on the original q1 query the statement now resolves to:
                //      SELECT * FROM Customer INNER JOIN Order on Order.CustomerId = Customer.Id WHERE [...].Name = "Example" AND Order.Id = 5

                // So if there is a container range variable whose projector is the id of an entity we push down
                // the associated predicates
                if ((plan.Projectors.Count > 0)
                    && TypeHelper.IsEntityType(plan.Projectors[plan.Projectors.Count - 1].Parameters[0].Type))
                {
                    // if the where expression operates on a related association through the previous projection AND
                    // the range variable is no longer valid, we generate a join against the new predicate
                    // relationship
                    List<Type> typesInQuery = new List<Type>(plan.Query.Mappings.GetSelectables().Select(s => s.SelectionType).Union(new List<Type>{plan.EntityType}));
                    if (OperatesOnProjectedAssociation(typesInQuery, expression.Arguments[1]))
                    {
                        LambdaExpression projector = plan.Projectors[plan.Projectors.Count - 1];

                        // each id projector creates a new query based entirely on the parent, so when this occurs
                        // the newly added id projector must be applied through a join, and the new query (which
                        // is a subquery of the current one) provides the join criteria
                        if ((projector.Body as MemberExpression) != null)
                        {
                            AssociationModel association = TypeModel.GetTypeModel(plan.Query.EntityType).FindFieldModel((projector.Body as MemberExpression).Member.Name) as AssociationModel;
                            if (association != null)
                            {
                                // because a new query is created based entirely on the projection, and the
                                // range var is no longer valid, we substitute an id projection for the object
                                plan.Projectors.RemoveAt(plan.Projectors.Count - 1);

                                Querying.Join join = Querying.Join.Inner(association.ParentTypeModel.Type,
                                    association.ChildTypeModel.Type,
                                    association.ParentFieldName,
                                    association.ChildFieldName);

                                if (plan.Query.Join == null)
                                {
                                    plan.Query.Join = join;
                                }
                                else
                                {
                                    plan.Query.Join = join.And(plan.Query.Join);
                                }

                                // create a new query which is entirely defined by the previous projection
                                Query query = new Query {EntityType = projector.Body.Type};
                                query.InnerQuery = plan.Query;
                                plan = new SingleQueryPlan(query);
                            }
                        } 
                    }
                }
                ExtractWhereCriteria(expression, plan, groupPlan);
            }

            return plan;
        }

        private bool IsSubQuery(Expression expression)
        {
            var unary = expression as UnaryExpression;
            var lambda = expression as LambdaExpression;
            var methodCall = expression as MethodCallExpression;
            var binary = expression as BinaryExpression;
            var memberExpression = expression as MemberExpression;
            

            if (unary != null && unary.NodeType == ExpressionType.Quote)
            {
                return IsSubQuery(unary.Operand);
            }   
            
            if (lambda != null)
            {
                return IsSubQuery(lambda.Body);
            }

            if (binary != null)
            {
                return (binary.NodeType == ExpressionType.Equal && (IsSubQuery(binary.Left) || IsSubQuery(binary.Right)));
            }

            if (memberExpression != null)
            {
                return IsSubQuery(memberExpression.Expression);
            }

            if (methodCall != null)
            {
                // Any canonical element operator anywhere else
                if ((methodCall.Method.DeclaringType == typeof(Enumerable) ||
                     methodCall.Method.DeclaringType == typeof(Queryable)))
                {
                    if (methodCall.Method.Name == "Select"
                        || methodCall.Method.Name == "Where"
                        || methodCall.Method.Name == "First"
                        || methodCall.Method.Name == "Single"
                        || methodCall.Method.Name == "FirstOrDefault"
                        || methodCall.Method.Name == "SingleOrDefault")
                    {
                        return true;
                    }
                }

                if (methodCall.Arguments.Count == 0)
                {
                    return methodCall.Object != null && IsSubQuery(methodCall.Object);
                }
                return IsSubQuery(methodCall.Arguments[0]);
            }
            
            return false;
        }

        private bool OperatesOnProjectedAssociation(IList<Type> typesInQuery, Expression expression)
        {
            var unaryExpression = expression as UnaryExpression;
            var lambda = expression as LambdaExpression;

            if (unaryExpression != null)
            {
                return OperatesOnProjectedAssociation(typesInQuery, unaryExpression.Operand);
            }
            return lambda != null && (TypeHelper.IsEntityType(lambda.Parameters[0].Type) && !typesInQuery.Contains(lambda.Parameters[0].Type));
        }

        private LinqQueryPlanExpression ExtractWhereCriteriaAndSubQuery(MethodCallExpression expression, LinqQueryPlanExpression plan)
        {
            LinqQueryProvider provider = new LinqQueryProvider(_unitOfWork);

            // extract the components of the expression which may be either requiring a subquery or have the subquery as the criteria
            SubQueryComponents components = DetermineSubQueryComponents(expression.Arguments[1]) ??
                                            new SubQueryComponents
                                            {
                                                SubQuery = expression.Arguments[1]
                                            };

            // visits the subquery in isolation
            SingleQueryPlan subQueryPlan = new LinqQueryBuilder(provider).Visit(components.SubQuery) as SingleQueryPlan;
            if (subQueryPlan.Projectors.Count > 0)
            {
                // If the projector is a value type we can do a native query projection
                if (subQueryPlan.CanPerformNativeManyProjection())
                {
                    subQueryPlan.CreateProjectionOnQuery(
                        _unitOfWork,
                        subQueryPlan.Projectors[subQueryPlan.Projectors.Count - 1]);
                }
            }

            // if the expressions are exactly equivalent we dont need a sub query
            if (IsQueryRoot(expression.Arguments[0]) && components.JoiningCriteria == null)
            {
                return subQueryPlan;
            }

            Querying.Join join = null;
            TypeModel typeModel = TypeModel.GetTypeModel(plan.Query.EntityType);
            if (subQueryPlan.Action == LinqQueryExecutionAction.Calculate)
            {
                // For a calculation we need to include something to aggregate against, typically * or the primary ID
                if ((subQueryPlan.Query.Projection == null) || (subQueryPlan.Query.Projection.Count == 0))
                {
                    subQueryPlan.Query.Projection.Add(subQueryPlan.CalculationAttribute.AddFunction(subQueryPlan.Calculation, 0, new List<QueryExpression>()));
                }
            }

            if (components.JoiningCriteria != null)
            {
                // comparing an entity to a sub-entity
                TypeModel subQueryTypeModel = TypeModel.GetTypeModel(subQueryPlan.Query.EntityType);
                string projectionColumnName = subQueryTypeModel.IdFieldModel.FieldName;
                bool stripColumnAliases = true;
                if ((subQueryPlan.Query.Projection != null) && (subQueryPlan.Query.Projection.Count > 0))
                {
                    var attribute = subQueryPlan.Query.Projection[0] as IAttributePathExpression;
                    projectionColumnName = (attribute.HasFunctions
                                                ? attribute.EntityType == null ? 
                                                "[" + attribute.AttributePath + "_" + attribute.Functions.First().Name + "]" 
                                                : "[" + subQueryTypeModel.GetTableName(_unitOfWork.Context) + "." +attribute.AttributePath + "_" + attribute.Functions.First().Name + "]"
                                                : attribute.AttributePath);
                    if (attribute.HasFunctions)
                    {
                        stripColumnAliases = false;
                    }
                }

                var lhsAttribute = ExtractCriteria(plan, components.JoiningCriteria) as IAttributePathExpression;

                join = Querying.Join.Inner(lhsAttribute.EntityType ?? plan.Query.EntityType,
                    subQueryPlan.Query,
                    lhsAttribute.AttributePath,
                    projectionColumnName);
                ((Selectable.QuerySelectable)join.Conditions[0].Rhs.Selectable).StripColumnAliases = stripColumnAliases;
            }
            else if (plan.Query.EntityType != subQueryPlan.Query.EntityType)
            {
                // join the entities provided the subquery is not on the same table.
                AssociationModel autoModel = FindAssociationModelForTable(typeModel.AssociationModels, TypeModel.GetTypeModel(subQueryPlan.Query.EntityType));
                if (autoModel != null)
                {
                    join = Querying.Join.Inner(plan.Query.EntityType,
                        subQueryPlan.Query,
                        autoModel.ChildFieldName,
                        autoModel.ParentFieldName);
                }
            }

            if (join == null)
            {
                // Not sure this code would ever be valid or would ever be hit.
                join = Querying.Join.Inner(plan.Query.EntityType,
                    subQueryPlan.Query,
                    typeModel.IdFieldModel.FieldName,
                    typeModel.IdFieldModel.FieldName);
            }

            if (plan.Query.Join == null)
            {
                plan.Query.Join = join;
            }
            else
            {
                plan.Query.Join = plan.Query.Join.And(join);
            }

            return plan;
        }

        private SubQueryComponents DetermineSubQueryComponents(Expression expression)
        {
            var unaryExpression = expression as UnaryExpression;
            var lambdaExpression = expression as LambdaExpression;
            var binaryExpression = expression as BinaryExpression;

            if (unaryExpression != null && unaryExpression.NodeType == ExpressionType.Quote)
            {
                return DetermineSubQueryComponents(unaryExpression.Operand);
            }

            if (lambdaExpression != null)
            {
                return DetermineSubQueryComponents(lambdaExpression.Body);
            }

            if (binaryExpression != null && binaryExpression.NodeType == ExpressionType.Equal)
            {
                return new SubQueryComponents
                {
                    JoiningCriteria = binaryExpression.Left,
                    SubQuery = binaryExpression.Right,
                    Operator = RelationalOperator.EqualTo
                };
            }

            return null;
        }

        private AssociationModel FindAssociationModelForTable(IList<AssociationModel> associationModels, TypeModel targetTypeModel)
        {
            foreach (var model in associationModels)
            {
                if (model.TargetTypeModel == targetTypeModel)
                {
                    return model;
                }
            }

            return null;
        }
        
        private static bool IsQueryRoot(Expression expression)
        {
            return expression.NodeType == ExpressionType.Constant && expression.Type.IsGenericType &&
                   typeof (LinqQuery<>).IsAssignableFrom(expression.Type.GetGenericTypeDefinition());
        }

        private void ExtractWhereCriteria(MethodCallExpression expression, LinqQueryPlanExpression plan,
                                          GroupResultsPlan groupPlan)
        {
            this.Mappings = plan.EntityTypeAliasMap;

            var criteria = ExtractCriteria(plan, expression.Arguments[1]);

            var predicateExpression = criteria as PredicateExpression;
            if (plan is GroupResultsPlan && ContainsAggregateFunction(criteria))
            {
                plan.Query.Group.Having = criteria;
            }
            else if (plan is GroupResultsPlan && predicateExpression != null &&
                predicateExpression.IdentifierExpression.Name == "Key" &&
                predicateExpression.IdentifierExpression.EntityType == null)
            {
                PredicateExpression newExpression = new PredicateExpression(plan.Query.Group.Expression as IdentifierExpression, predicateExpression.Operator);
                CollectionUtils.AddRange(newExpression.RhsExpressions, predicateExpression.RhsExpressions);

                plan.Query.Group.Having = newExpression;
            }
            else
            {
                ExtractParameterName(ExpressionUtils.GetLambda(expression.Arguments[1]));
                plan.UnresolvedExpressions.AddRange(this.UnresolvedExpressions);
                this.UnresolvedExpressions.Clear();
                ProcessCriteriaForRequiredJoins(criteria, plan, expression);

                if (groupPlan != null)
                {
                    groupPlan.KeySelectionFilter = criteria;
                    groupPlan.Query.Group.Mode = ExtractGroupMode(expression.Arguments[1]);
                }
                else if (plan.Query.QueryExpression != null)
                {
                    plan.Query.QueryExpression = plan.Query.QueryExpression && criteria;
                }
                else
                {
                    plan.Query.QueryExpression = criteria;
                }
            }
        }

        private bool ContainsAggregateFunction(QueryExpression criteria)
        {
            var predicateExpression = criteria as PredicateExpression;
            var logicalExpression = criteria as LogicalExpression;
            if (predicateExpression != null)
            {
                foreach (var function in predicateExpression.IdentifierExpression.Functions)
                {
                    switch (function.Name)
                    {
                        case "COUNT":
                        case "SUM":
                        case "MIN":
                        case "MAX":
                        case "AVG":
                            return true;
                    }
                }
            }
            if (logicalExpression != null)
            {
                return ContainsAggregateFunction(logicalExpression.Lhs) || ContainsAggregateFunction(logicalExpression.Rhs);
            }
            return false;
        }

        private void ProcessCriteriaForRequiredJoins(QueryExpression criteria, LinqQueryPlanExpression plan, MethodCallExpression expression)
        {
            PredicateExpression predicate = criteria as PredicateExpression;
            LiftedPathExpression liftedPath = criteria as LiftedPathExpression;

            LogicalExpression logicalExpression = criteria as LogicalExpression;

            if (liftedPath != null)
            {
                ProcessCriteriaForRequiredJoins(liftedPath.TargetExpression, plan, expression);
                return;
            }

            if (logicalExpression != null)
            {
                ProcessCriteriaForRequiredJoins(logicalExpression.Lhs, plan, expression);
                ProcessCriteriaForRequiredJoins(logicalExpression.Rhs, plan, expression);
                return;
            }

            if (predicate != null)
            {
                if (predicate.IdentifierExpression.EntityType != null && predicate.IdentifierExpression.EntityType != plan.Query.EntityType &&
                    !plan.Query.EntityType.IsAssignableFrom(predicate.IdentifierExpression.EntityType))
                {
                    AssociationModel associationModel =
                        ExtractAssociation(plan.RangeVariables, expression.Arguments[1]);

                    if (associationModel != null)
                    {
                        WalkAndExtractAssociation(plan, expression.Arguments[1]);
                    }
                }

                CheckForPromotableCrossJoin(plan, predicate);
            }
        }

        private static void CheckForPromotableCrossJoin(LinqQueryPlanExpression plan, PredicateExpression predicate)
        {
            if (predicate.RhsExpressions.Count != 1 || !(predicate.RhsExpressions[0] is IdentifierExpression))
            {
                return;
            }

            var lhsExpression = predicate.IdentifierExpression;
            var rhsExpression = (IdentifierExpression) predicate.RhsExpressions[0];

            CheckForPromotableCrossJoin(plan.Query.Join, lhsExpression, rhsExpression);
            CheckForPromotableCrossJoin(plan.Query.Join, rhsExpression, lhsExpression);
        }

        private static void CheckForPromotableCrossJoin(Querying.Join join, IdentifierExpression lhsExpression, IdentifierExpression rhsExpression)
        {
            if (join == null)
            {
                return;
            }
            
            if (join.JoinType == JoinType.CrossJoin 
                && join.Conditions[0].Lhs.SelectionType == lhsExpression.EntityType
                && join.Conditions[0].Rhs.SelectionType == rhsExpression.EntityType)
            {
                var associationModels = TypeModel.GetTypeModel(join.Conditions[0].Lhs.SelectionType).AssociationModels.Union(
                    TypeModel.GetTypeModel(join.Conditions[0].Rhs.SelectionType).AssociationModels);

                foreach (var model in associationModels) 
                {
                    if ((model.ChildTypeModel.Type == join.Conditions[0].Lhs.SelectionType && model.ChildFieldName == lhsExpression.Name && model.ParentFieldName == rhsExpression.Name) 
                        || (model.ChildTypeModel.Type == join.Conditions[0].Rhs.SelectionType && model.ChildFieldName == rhsExpression.Name && model.ParentFieldName == lhsExpression.Name)) 
                    {
                        join.JoinType = JoinType.InnerJoin;
                        join.Conditions[0].Lhs.ColumnName = lhsExpression.Name;
                        join.Conditions[0].Rhs.ColumnName = rhsExpression.Name;
                        break;
                    }
                }
            }

            CheckForPromotableCrossJoin(join.Previous, lhsExpression, rhsExpression);
        }

        private void WalkAndExtractAssociation(LinqQueryPlanExpression plan, Expression expression)
        {
            AssociationModel associationModel = null;

            // we insert the new joins at the start of the join list because the where derived joins always appear before anything else
            // we also execute in this order to satisfy join dependencies
            List<Querying.Join> joins = new List<Querying.Join>();
            int index = 0;
            do
            {
                associationModel = ExtractAssociation(plan.RangeVariables, expression, index);

                if (associationModel != null)
                {
                    // unpack the association and insert a join
                    string childFieldName = associationModel.ChildFieldName;
                    string parentFieldName = associationModel.ParentFieldName;

                    FieldModel childFieldModel = associationModel is ToOneModel
                                                     ? associationModel.ChildTypeModel.FindFieldModel(childFieldName)
                                                     : associationModel.ParentTypeModel.FindFieldModel(childFieldName);
                    FieldModel parentFieldModel = associationModel is ToOneModel
                                                      ? associationModel.ParentTypeModel.FindFieldModel(parentFieldName)
                                                      : associationModel.ChildTypeModel.FindFieldModel(parentFieldName);

                    if (childFieldModel != null && parentFieldModel != null)
                    {
                        Querying.Join join = Querying.Join.Inner(childFieldModel.OwningTypeModel.Type,
                                               parentFieldModel.OwningTypeModel.Type,
                                               childFieldModel.GetColumnName(_unitOfWork.Context),
                                               parentFieldModel.GetColumnName(_unitOfWork.Context));

                        joins.Insert(0, join);

                    }
                }

                index++;
            }
            while (associationModel != null);
            
            foreach (var join in joins)
            {
                if (plan.Query.Join != null)
                {
                    plan.Query.Join = plan.Query.Join.And(join);
                }
                else
                {
                    plan.Query.Join = join;
                }
            }
        }
    }
}
