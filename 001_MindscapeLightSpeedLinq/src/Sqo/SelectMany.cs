/*
 * Translates a LINQ SelectMany call into a query plan, choosing a path by argument count and by
 * whether the collection selector ends in DefaultIfEmpty. The two-argument form builds a new plan
 * over the child entity; its criteria are the source's criteria rebased along a back-reference
 * path read from the association model. The three-argument forms extend the visited source plan:
 * they add a join or cross join to the right-hand set, merge criteria, add projectors and register
 * range variables. Every path first visits the source argument through the supplied visitor. The
 * helpers recurse through quote, lambda, call and member nodes to find the part they need.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections.Generic;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal class SelectMany : CombiningSqo
    {
        public SelectMany(IUnitOfWork unitOfWork) : base(unitOfWork)
        {
        }

        /// <summary>
        /// The arguments are the source, the collection selector and, in the three-argument
        /// overload, the result selector. A DefaultIfEmpty selector whose call chain ends on a
        /// LinqQuery constant goes through the general join path with the not-null identity
        /// criterion left out. Any other DefaultIfEmpty selector only adds a projection to the
        /// source plan. IsDefaultIfEmpty can throw for the two-argument DefaultIfEmpty overload
        /// before any path is chosen.
        /// </summary>
        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            // With two arguments there is no result selector, so the result is the child sequence
            // itself.
            if (expression.Arguments.Count == 2)
            {
                // If 2 args, then pick the method on how to handle the single argument [selector]
                return EvaluateSingleArgument(visitor, expression);
            }

            // Else if 3 args, then pick the method on how to handle multiple arguments [left join and selector]
            if (IsDefaultIfEmpty(expression.Arguments[1]))
            {
                if (IsRootedOnQuery(expression.Arguments[1]))
                {
                    return EvaluateMultipleArguments(visitor, expression, true);
                }
                else
                {
                    return EvaluateDefaultIfEmpty(visitor, expression);   
                }
            }
            return EvaluateMultipleArguments(visitor, expression, false);
        }

        /// <summary>
        /// Unwraps quotes and lambdas and follows the first argument of each method call, which is
        /// the source of an extension-method call, down to the root. It is true only when that root
        /// is a constant whose value's generic type definition passes
        /// typeof(LinqQuery&lt;&gt;).IsAssignableFrom. For example, DefaultIfEmpty over Where over
        /// a constant holding a LinqQuery&lt;Order&gt; goes DefaultIfEmpty, then Where, then the
        /// constant, and gives true. A member or parameter root gives false.
        /// </summary>
        private bool IsRootedOnQuery(Expression expression)
        {
            var unary = expression as UnaryExpression;
            var lambda = expression as LambdaExpression;
            var call = expression as MethodCallExpression;
            var constant = expression as ConstantExpression;
            
            if (unary != null)
            {
                return IsRootedOnQuery(unary.Operand);
            }

            if (lambda != null)
            {
                return IsRootedOnQuery(lambda.Body);    
            }

            if (call != null)
            {
                return IsRootedOnQuery(call.Arguments[0]);
            }

            if (constant != null)
            {
                if (constant.Value.GetType().IsGenericType &&
                    typeof(LinqQuery<>).IsAssignableFrom(constant.Value.GetType().GetGenericTypeDefinition()))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Only the outermost call of the selector body is inspected, so a DefaultIfEmpty nested
        /// deeper, for example inside a Where, gives false. The overload taking a default value has
        /// a second argument and is rejected with NotSupportedException instead of falling through
        /// to another path.
        /// </summary>
        private bool IsDefaultIfEmpty(Expression expression)
        {
            var unary = expression as UnaryExpression;
            var lambda = expression as LambdaExpression;
            var call = expression as MethodCallExpression;

            if (unary != null)
            {
                return IsDefaultIfEmpty(unary.Operand);
            }

            if (lambda != null)
            {
                return IsDefaultIfEmpty(lambda.Body);
            }

            if (call != null)
            {
                if (call.Method.Name == "DefaultIfEmpty")
                {
                    if (call.Arguments.Count > 1)
                    {
                        throw new NotSupportedException("Unsupported overload used for query operator DefaultIfEmpty");
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The collection selector is never visited here, so no join and no criteria are added. The
        /// source plan is switched to projection and the result selector is appended to its
        /// projectors. A source already projecting groupings switches to ProjectMany; any other
        /// action becomes Project.
        /// </summary>
        private static LinqQueryPlanExpression EvaluateDefaultIfEmpty(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            var lhs = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;

            if (lhs.Action == LinqQueryExecutionAction.ProjectGrouping)
                lhs.Action = LinqQueryExecutionAction.ProjectMany;
            else
                lhs.Action = LinqQueryExecutionAction.Project;

            lhs.Projectors.Add(TypeHelper.ExtractLambda(expression.Arguments[2]));
            lhs.ProjectedShape = ProjectedShape.Set;

            return lhs;
        }

        /// <summary>
        /// Handles the three-argument overload in one of three ways. If the collection selector
        /// reads a member off a non-entity range variable, the plan is only filtered and projected.
        /// If the selector body is a Select call, the visited subquery is cross-joined and a
        /// sub-select projection mapping is recorded. Otherwise the right-hand plan is merged in as
        /// a join, whose kind depends on an existing inner join or on whether the selector is a
        /// navigation member. isDefaultIfEmpty matters only in the first case.
        /// </summary>
        private LinqQueryPlanExpression EvaluateMultipleArguments(ExpressionVisitor visitor, MethodCallExpression expression, bool isDefaultIfEmpty)
        {
            var lhs = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;

            // Double argument with RHS being a RangeVariable - [need to do cross join with filter on right hand side table]

            if (RightHandSideIsRangeVariable(expression.Arguments[1]))
            {
                // Without DefaultIfEmpty a right-hand entity is required, so a not-null test on
                // its identity field is ANDed into the criteria. With DefaultIfEmpty that
                // requirement is not added.
                if (!isDefaultIfEmpty)
                {
                    var j2 = TypeHelper.ExtractEntityType(expression.Arguments[1]);

                    var typeModel2 = TypeModel.GetTypeModel(j2);
                    // The != here uses PathExpression operator overloading to build a query
                    // criterion; it is not a C# null test. For an entity whose id field is Id, it
                    // yields a criterion that Id is not null.
                    var criteria = new PathExpression(j2,
                                         typeModel2.IdFieldModel.FieldName) !=
                                 null;
                    // The first criterion is assigned directly, so &= is only applied when a left
                    // operand exists.
                    if (lhs.Query.QueryExpression == null)
                    {
                        lhs.Query.QueryExpression = criteria;
                    }
                    else
                    {
                        lhs.Query.QueryExpression &= criteria;
                    }
                }
                // A source projecting groupings switches to ProjectMany; any other action becomes
                // Project, the same rule EvaluateDefaultIfEmpty uses.
                if (lhs.Action == LinqQueryExecutionAction.ProjectGrouping)
                    lhs.Action = LinqQueryExecutionAction.ProjectMany;
                else
                    lhs.Action = LinqQueryExecutionAction.Project;

                lhs.Projectors.Add(TypeHelper.ExtractLambda(expression.Arguments[2]));
                lhs.ProjectedShape = ProjectedShape.Set;

                // This branch returns before the result selector's range variables are registered
                // at the end of the method.
                return lhs;
            }

            // Treat as normal outer join between 2 sets

            var rhs = visitor.Visit(TypeHelper.ExtractLambda(expression.Arguments[1]).Body) as LinqQueryPlanExpression;

            // A collection selector whose body is a Select call is treated as a subquery. The
            // visited right-hand query is cross-joined to the left entity, and the Select's own
            // element selector is recorded, so its projected values can be mapped under the result
            // selector's second parameter name.
            if (ContainsSubquery(expression.Arguments[1]))
            {
                // Treat as cross join with on and projection mappings
                lhs.AddJoin(Querying.Join.CrossJoin(lhs.EntityType, rhs.Query));

                // Unwraps the collection selector down to its Select call and takes that call's
                // second argument, the element selector, for example p => p.Name.
                var subExpression = TypeHelper.ExtractLambda(ExtractSelectCallArguments(TypeHelper.ExtractLambda(expression.Arguments[1])));
                var expr = TypeHelper.ExtractLambda(expression.Arguments[2]);

                foreach (var v in ExtractRangeVariablesFromSubexpression(subExpression, expr))
                {
                    lhs.RangeVariables.Add(v);
                }

                // Name is the result selector's second parameter, which is the name the projected
                // value has inside the result selector. EntityType and ProjectedType are the
                // element selector's input type and output type.
                lhs.SubSelectProjectionMappings.Add(new SubSelectProjectionMapping
                                                        {
                                                            EntityType = subExpression.Parameters[0].Type,
                                                            Name = expr.Parameters[1].Name,
                                                            ProjectedType = subExpression.Body.Type,
                                                            Projector = subExpression
                                                        });
            }
            else
            {
                // Resolve conflicts between LHS and RHS for RHS Qs
                var result = Merge(lhs, rhs);

                // Merge returns the alias each side's entity gets. Equal aliases mean both sides
                // would share one table alias. In that case the right-hand criteria are rewritten
                // to the next free alias of the left-hand mappings, and that alias becomes the
                // right-hand alias.
                if (result.Lhs == result.Rhs)
                {
                    // Conflict exists between sets - rename on RHS expression

                    RemapExpressionAlias(rhs.Query.QueryExpression, result.Rhs, lhs.Query.Mappings.NextAlias);
                    result.Rhs = lhs.Query.Mappings.NextAlias;
                }

                // Parameter 0 of the result selector names the left element and parameter 1 names
                // the right element. Mapping both names to their aliases lets member accesses on
                // either parameter resolve to the correct table.
                lhs.EntityTypeAliasMap.Add(
                    CriteriaSqo.ExtractParameterName(TypeHelper.ExtractLambda(expression.Arguments[2]), 0),
                    result.Lhs);
                lhs.EntityTypeAliasMap.Add(
                    CriteriaSqo.ExtractParameterName(TypeHelper.ExtractLambda(expression.Arguments[2]), 1),
                    result.Rhs);

                // Rewrites the right-hand plan's expressions through the alias map; it must run
                // after both names are added.
                ResolveExpressions(rhs, lhs.EntityTypeAliasMap);

                // An existing inner join whose first condition links exactly the left entity to
                // the right entity is reused and turned into a left outer join, so no second join
                // is added.
                if (lhs.Query.Join != null && lhs.Query.Join.JoinType == JoinType.Inner && lhs.Query.Join.Conditions[0].Lhs.SelectionType == lhs.EntityType && lhs.Query.Join.Conditions[0].Rhs.SelectionType == rhs.EntityType)
                {
                    lhs.Query.Join.JoinType = JoinType.LeftOuter;
                }
                else
                {
                    // A member-access selector such as c => c.Orders is a navigation. It is
                    // converted to an attribute path and matched, ignoring case, against the left
                    // entity's association field names. The join is then left Id equal to the
                    // reverse association's foreign-key field on the right entity. Any other body
                    // gives a plain cross join of the two entity types.
                    var callLambda = ExpressionUtils.GetLambda(expression.Arguments[1]);
                    if (callLambda.Body.NodeType == ExpressionType.MemberAccess)
                    {
                        // Need to extract any FK relationship to RHS

                        var savedRangeVariables = lhs.RangeVariables;
                        // Range variables are emptied during the conversion, so the member is read
                        // as a path on the left entity itself and not through a range variable.
                        // They are restored afterwards because the loop at the end of the method
                        // adds to them.
                        lhs.RangeVariables = new RangeVariable[0];
                        var attrPath = ConvertToQueryExpression(lhs, callLambda.Body) as IAttributePathExpression;
                        lhs.RangeVariables = savedRangeVariables;

                        var association = TypeModel.GetTypeModel(lhs.EntityType).AssociationModels.FirstOrDefault(am => am.FieldName.Equals(attrPath.AttributePath, StringComparison.OrdinalIgnoreCase));
                        if (association == null)
                        {
                            throw new NotSupportedException("SelectMany over " + attrPath.AttributePath + " is not supported: it is not a direct association");
                        }

                        var otherSide = association.ReverseAssociationModel;

                        // The left side of the join condition is always the field named Id.
                        lhs.AddJoin(Querying.Join.Inner(lhs.EntityType, rhs.EntityType, "Id", otherSide.FKFieldModel.FieldName));
                    }
                    else
                    {
                        lhs.AddJoin(Querying.Join.CrossJoin(lhs.EntityType, rhs.EntityType));
                    }
                }

                // Move any QueryExpression from RHS over
                if (rhs.Query.QueryExpression != null)
                {
                    // The right-hand filter becomes part of the combined query and is ANDed with
                    // any left filter.
                    if (lhs.Query.QueryExpression == null)
                    {
                        lhs.Query.QueryExpression = rhs.Query.QueryExpression;
                    }
                    else
                    {
                        lhs.Query.QueryExpression &= rhs.Query.QueryExpression;
                    }
                }
                // This branch sets ProjectMany regardless of the source's previous action, unlike
                // the other branches.
                lhs.Action = LinqQueryExecutionAction.ProjectMany;

                lhs.Projectors.Add(TypeHelper.ExtractLambda(expression.Arguments[2]));
            }

            // Both the subquery branch and the join branch register each result selector parameter
            // of entity type as a range variable.
            foreach (var v in ExtractRangeVariablesFromProjection(TypeHelper.ExtractLambda(expression.Arguments[2])))
            {
                lhs.RangeVariables.Add(v);
            }

            return lhs;
        }

        /// <summary>
        /// The caller passes the Select's element selector as expression and the SelectMany result
        /// selector as subExpression. A single member body such as p =&gt; p.Name yields one range
        /// variable named after the result selector's second parameter, identifying Name on the
        /// member's owner type. A new-expression body yields one range variable per argument, each
        /// named after its member. Any other body throws NotSupportedException.
        /// </summary>
        private ICollection<RangeVariable> ExtractRangeVariablesFromSubexpression(Expression expression, LambdaExpression subExpression)
        {
            var lambda = expression as LambdaExpression;
            var unary = expression as UnaryExpression;
            var member = expression as MemberExpression;
            var newExpression = expression as NewExpression;

            if (unary != null)
            {
                return ExtractRangeVariablesFromSubexpression(unary.Operand, subExpression);
            }

            if (lambda != null)
            {
                return ExtractRangeVariablesFromSubexpression(lambda.Body, subExpression);
            }

            if (member != null)
            {
                return new List<RangeVariable>
                           {
                               new RangeVariable
                                   {
                                      // DeclaringType is the type of the result selector's body,
                                      // because this value is exposed through that selector.
                                      DeclaringType = subExpression.Body.Type,
                                      EntityType = member.Expression.Type,
                                      Name = subExpression.Parameters[1].Name,
                                      Identifier = new IdentifierExpression(member.Expression.Type, member.Member.Name, null)
                                   }
                           };
            }

            if (newExpression != null)
            {
                var result = new List<RangeVariable>();

                // The foreach casts each constructor argument to MemberExpression. An argument
                // that is not a plain member access, for example new { Full = p.First + p.Last },
                // therefore throws InvalidCastException.
                foreach (MemberExpression arg in newExpression.Arguments)
                {
                    result.Add(new RangeVariable
                                            {
                                                DeclaringType = newExpression.Type,
                                                EntityType = arg.Member.DeclaringType,
                                                Name = arg.Member.Name,
                                                Identifier = new IdentifierExpression(arg.Member.DeclaringType, arg.Member.Name, null)
                                            });
                }

                return result;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns Arguments[1] of the first method call found under any lambdas, without checking
        /// the method's name. It is only reached after ContainsSubquery has found a Select call.
        /// </summary>
        private Expression ExtractSelectCallArguments(Expression expression)
        {
            var lambda = expression as LambdaExpression;
            var call = expression as MethodCallExpression;

            if (lambda != null)
            {
                return ExtractSelectCallArguments(lambda.Body);
            }

            if (call != null)
            {
                return call.Arguments[1];
            }

            throw new NotSupportedException("Invalid expression found when extracting Select call arguments");
        }

        /// <summary>
        /// Keeps only parameters of entity type. For (c, o) =&gt; new { c, o } over two entities
        /// both are returned; a parameter holding an anonymous type or a scalar is skipped.
        /// </summary>
        private static ICollection<RangeVariable> ExtractRangeVariablesFromProjection(LambdaExpression lambdaExpression)
        {
            var result = new List<RangeVariable>();

            foreach (var parm in lambdaExpression.Parameters)
            {
                if (TypeHelper.IsEntityType(parm.Type))
                {
                    result.Add(new RangeVariable
                               {
                                   DeclaringType = lambdaExpression.Body.Type,
                                   Name = parm.Name,
                                   EntityType = parm.Type,
                                   Identifier = null
                               });
                }
            }

            return result;
        }

        /// <summary>
        /// True only when the outermost call under quotes and lambdas is named Select; a Where
        /// call, another call or a member body gives false.
        /// </summary>
        private bool ContainsSubquery(Expression expression)
        {
            var lambda = expression as LambdaExpression;
            var method = expression as MethodCallExpression;
            var unary = expression as UnaryExpression;

            if (unary != null)
            {
                return ContainsSubquery(unary.Operand);
            }
            
            if (lambda != null)
            {
                return ContainsSubquery(lambda.Body);
            }

            if (method != null)
            {
                return method.Method.Name == "Select";
            }

            return false;
        }

        /// <summary>
        /// True when the selector body is a member read off something that is not an entity. This
        /// covers a non-entity parameter, such as t =&gt; t.Items where t is an anonymous type, and
        /// a non-entity member, such as t =&gt; t.Inner.Items. An entity parameter, as in c =&gt;
        /// c.Orders, gives false.
        /// </summary>
        private bool RightHandSideIsRangeVariable(Expression expression)
        {
            var unary = expression as UnaryExpression;
            var lambda = expression as LambdaExpression;
            var member = expression as MemberExpression;

            if (unary != null)
            {
                return RightHandSideIsRangeVariable(unary.Operand);
            }
            
            if (lambda != null)
            {
                return RightHandSideIsRangeVariable(lambda.Body);
            }

            if (member != null)
            {
                if (member.Expression is ParameterExpression && !TypeHelper.IsEntityType(((ParameterExpression)member.Expression).Type))
                    return true;
                
                if (member.Expression is MemberExpression && !TypeHelper.IsEntityType(((MemberExpression)member.Expression).Type))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a fresh plan over the child entity instead of extending the source plan. The
        /// source is visited only so its criteria can be rebased onto the child through a
        /// back-reference path. If the source has no criteria, a lifted path over the back
        /// reference is used. An identity selector x =&gt; x is rejected first.
        /// </summary>
        private LinqQueryPlanExpression EvaluateSingleArgument(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            var lhs = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;

            if (IsIdentitySelection(expression.Arguments[1]))
            {
                throw new NotSupportedException("Cannot translate a SelectMany on this expression to SQL");
            }

            Type type = null;
            LambdaExpression firstLambda = null;
            var expr = expression.Arguments[1];
            var call = expression;

            if (TypeHelper.IsEntityType(call.Type))
            {
                type = TypeHelper.ExtractEntityType(call.Type);
            }

            // Walks down nested Select calls until it reaches an entity-typed call or a member or
            // new projection. For SelectMany(c => c.Orders.Select(o => o.Total)), the first pass
            // sees the Select body and moves to it. The second pass sees o => o.Total, a member
            // body, so firstLambda becomes that lambda and type becomes the entity of c.Orders. A
            // call already treated as an entity type skips the loop, with type set just above.
            while (call != null && !TypeHelper.IsEntityType(call.Type))
            {
                // Navigate to this type

                var source = call.Arguments[0];
                var lambda = TypeHelper.ExtractLambda(call.Arguments[1]);

                var bodyAsCall = lambda.Body as MethodCallExpression;
                var bodyAsMember = lambda.Body as MemberExpression;
                var bodyAsNew = lambda.Body as NewExpression;

                if (bodyAsCall != null)
                {
                    // Only Select is followed, compared without regard to case; any other nested
                    // call, such as Where, throws.
                    if (bodyAsCall.Method.Name.ToUpperInvariant() != "SELECT")
                    {
                        throw new NotSupportedException("Cannot execute SelectMany");
                    }
                    call = bodyAsCall;

                    if (TypeHelper.IsEntityType(call.Type))
                    {
                        type = TypeHelper.ExtractEntityType(call.Type);
                    }
                    continue;
                }

                if (bodyAsMember != null)
                {
                    firstLambda = lambda;
                    type = TypeHelper.ExtractEntityType(source.Type);

                    break;
                }

                if (bodyAsNew != null)
                {
                    firstLambda = lambda;
                    type = TypeHelper.ExtractEntityType(source.Type);

                    break;
                }

                throw new NotSupportedException("Cannot execute SelectMany");
            }

            var newLhs = lhs;
            // The new plan queries the resolved child entity and, when firstLambda exists,
            // projects each child through it.
            var rhs = new SingleQueryPlan(new Query(TypeHelper.ExtractEntityType(type)));

            if (firstLambda != null)
            {
                rhs.Projectors.Add(firstLambda);
                rhs.Action = LinqQueryExecutionAction.Project;
            }
            // Gives the path from the child back to the parent, for example the reverse field of
            // Customer.Orders for c => c.Orders. firstLambda is skipped so the projection adds no
            // segment to the path.
            var backReferencePath = DeriveBackReferencePath(newLhs.Query.EntityType, rhs.Query.EntityType, expr, firstLambda);

            if (lhs.Query.QueryExpression != null)
            {
                // The parent's filter is re-expressed relative to the child by walking the
                // back-reference path.
                rhs.Query.QueryExpression = Rebase(lhs.Query.QueryExpression, backReferencePath);
            }
            else
            {
                // With no parent filter, the criteria is the bare lifted path, built with one
                // traversal per dot-separated segment.
                LiftedPathExpression subquery = new LiftedPathExpression();

                foreach (var traversal in backReferencePath.Path.Split('.'))
                {
                    subquery.AddTraversal(new IdentifierExpression(traversal));
                }

                rhs.Query.QueryExpression = subquery;
            }
            // Only the source's criteria carry over; the returned plan is the new child plan, not
            // the source plan.
            return rhs;
        }

        private bool IsIdentitySelection(Expression expression)
        {
            var unary = expression as UnaryExpression;
            var lambda = expression as LambdaExpression;

            if (unary != null)
            {
                return IsIdentitySelection(unary.Operand);
            }

            if (lambda != null)
            {
                // Recognises x => x by comparing the body parameter's name with the name of the
                // single lambda parameter.
                if (lambda.Body is ParameterExpression && lambda.Parameters.Count == 1 && lambda.Parameters[0] != null && ((ParameterExpression)lambda.Body).Name == lambda.Parameters[0].Name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits the path on dots, so 'Orders.Customer' gives two IdentifierExpression traversals,
        /// and asks the query expression to rebase itself onto that lifted path.
        /// </summary>
        private static QueryExpression Rebase(QueryExpression queryExpression, PathExpression backReferencePath)
        {
            LiftedPathExpression subquery = new LiftedPathExpression();

            foreach (var traversal in backReferencePath.Path.Split('.'))
            {
                subquery.AddTraversal(new IdentifierExpression(traversal));
            }

            return queryExpression.Rebase(subquery);
        }

        /// <summary>
        /// Builds the dotted path from the child entity back to the parent. parentType is set while
        /// resolving the part of the selector rooted on the parent parameter, and childType while
        /// resolving the part that yields the child. A nested call splits into its source, on the
        /// parent side, and its selector, on the child side, and the child-side path is placed
        /// first. For c =&gt; c.Orders.Select(o =&gt; o.Product), the result is Product's
        /// association to Order, then the reverse field of Orders, for example 'Orders.Customer'.
        /// </summary>
        private PathExpression DeriveBackReferencePath(Type parentType, Type childType, Expression expression, Expression projectorToIgnore)
        {
            var lambda = expression as LambdaExpression;
            var unary = expression as UnaryExpression;
            var call = expression as MethodCallExpression;
            var member = expression as MemberExpression;
            
            if (unary != null)
            {
                return DeriveBackReferencePath(parentType, childType, unary.Operand, projectorToIgnore);
            }

            if (lambda != null)
            {
                return DeriveBackReferencePath(parentType, childType, lambda.Body, projectorToIgnore);
            }

            if (call != null)
            {
                var left = DeriveBackReferencePath(parentType, null, call.Arguments[0], projectorToIgnore);

                // This is a reference comparison: the selector already used as the plan's
                // projector adds no segment.
                if (call.Arguments[1] == projectorToIgnore)
                {
                    return left;
                }

                var right = DeriveBackReferencePath(null, childType, call.Arguments[1], projectorToIgnore);

                return new PathExpression(right.Path + "." + left.Path);
            }

            if (member != null)
            {
                // A member read directly off the parent parameter is a navigation from the parent.
                // Its path is the field name of that association's reverse side. For a through
                // association, the path is the property of the target model's through association
                // back to the parent. Field names are compared with case sensitivity here, unlike
                // the join lookup above.
                if (member.Expression is ParameterExpression && parentType != null)
                {
                    if (member.Expression.Type == parentType)
                    {
                        // Derive from model
                        var typeModel = TypeModel.GetTypeModel(parentType);

                        foreach (var associationModel in typeModel.AssociationModels)
                        {
                            if (associationModel.FieldName == member.Member.Name)
                            {
                                return new PathExpression(associationModel.ReverseAssociationModel.FieldName);
                            }
                        }

                        var thru = typeModel.FindThroughModel(member.Member.Name);

                        if (thru != null)
                        {
                            var otherThru = thru.TargetTypeModel.FindThroughModelTo(typeModel.Type);

                            if (otherThru != null)
                            {
                                return new PathExpression(otherThru.Property.Name);
                            }
                        }

                        throw new LightSpeedException("Could not locate reverse association model");
                    }
                    else
                    {
                        throw new LightSpeedException("Could not locate reverse association model");
                    }
                }

                // A member whose type is the child type is walked back through its owner chain.
                if (member.Type == childType)
                {
                    return WalkToEndOfChain(childType, member.Expression);
                }

                throw new NotSupportedException();
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Resolves each step of a member chain recursively, as the association on the current
        /// type's model whose target type is that step's type. The step nearest the child comes
        /// first. For a child type Product and a bare Order parameter, the result is Product's
        /// association targeting Order.
        /// </summary>
        private PathExpression WalkToEndOfChain(Type parentType, Expression expression)
        {
            var typeModel = TypeModel.GetTypeModel(parentType);

            PathExpression local = null;

            var member = expression as MemberExpression;
            if (member != null)
            {
                local = WalkToEndOfChain(member.Type, member.Expression);

                return new PathExpression(DeriveAssociationModelByType(typeModel.AssociationModels, member.Type).Path + "." + local.Path);
            }
            else
            {
                return DeriveAssociationModelByType(typeModel.AssociationModels, expression.Type);
            }
        }

        /// <summary>
        /// Returns the first matching association in model order. If none matches it throws
        /// LightSpeedException.
        /// </summary>
        private static PathExpression DeriveAssociationModelByType(IList<AssociationModel> associations, Type type)
        {
            foreach (var a in associations)
            {
                if (a.TargetType == type)
                {
                    return new PathExpression(a.FieldName);
                }
            }

            throw new LightSpeedException("Could not locate reverse association model");
        }
    }
}
