/*
 * Translates a LINQ expression tree used in a select projection into a LightSpeed QueryExpression.
 * A node-type dispatch routes each node to a CreateQueryExpression overload, which recurses back
 * through CreateProjectionQueryExpression for operands. When predicate conversion is on, each
 * result that is a comparison or logical expression is wrapped in a CASE that yields a logical
 * literal, so a condition can be selected as a value. Comparing such a wrapped value with a bool
 * literal is then unwrapped back to the plain condition. The plan supplies entity aliases and
 * scalar translators, and the unit of work supplies the data provider for literals and
 * translators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Operators;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Sqo;
using Mindscape.LightSpeed.Linq.Translations;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Model;

namespace Mindscape.LightSpeed.Linq
{
    class ProjectionQueryExpressionBuilder
    {
        /// <summary>
        /// Supplies EntityTypeAliasMap for member attributes and is handed to scalar criteria
        /// translators.
        /// </summary>
        private readonly LinqQueryPlanExpression _plan;
        private readonly IUnitOfWork _unitOfWork;

        public ProjectionQueryExpressionBuilder(LinqQueryPlanExpression plan, IUnitOfWork unitOfWork)
        {
            _plan = plan;
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Makes a condition selectable. A non-predicate goes to the logical handler, a comparison
        /// with a bool literal is reduced to its identifier (negated for false), and any other
        /// predicate becomes a CASE. For example, Name = 'fred' turns into CASE(Name = 'fred',
        /// true, NOT(Name = 'fred'), false, null) attached to the Name identifier.
        /// </summary>
        private QueryExpression MakePredicateIntoProjection(QueryExpression queryExpression)
        {
            var predicate = queryExpression as PredicateExpression;
            if (predicate == null)
            {
                return MakeLogicalIntoProjection(queryExpression);
            }

            if (IsBooleanComparisonPredicate(predicate))
            {
                // e.g ComparativePredicate like LastName COMPARISON_EQUALTO <some bool>
                bool value = (bool)((LiteralExpression)predicate.RhsExpressions[0]).Value;
                // Active = false is rewritten as NOT Active, and Active = true as just Active,
                // with no CASE needed.
                if (!value)
                {
                    return new NegatedExpression((QueryExpression)predicate.IdentifierExpression);
                }
                return (QueryExpression)predicate.IdentifierExpression;
            }
            else
            {
                // The argument order is condition, value, negated condition, value, then a null
                // literal. MakeClauseForLogicalInProjection recognises exactly this five-argument
                // shape to undo the wrap.
                IFunctionWrappableExpression result = predicate
                        .IdentifierExpression
                        .AddFunction("CASE", -1, new QueryExpression[] {
                            predicate,
                            ExpressionUtils.GetLogicalLiteral(true, _unitOfWork.Context.DataProvider),
                            !predicate,
                            ExpressionUtils.GetLogicalLiteral(false, _unitOfWork.Context.DataProvider),
                            new LiteralExpression(null)
                        });
                return (QueryExpression)result;
            }
        }

        /// <summary>
        /// True only for a predicate with exactly one right-hand side that is a bool literal and an
        /// EqualTo operator. Active = true qualifies, while Age &gt; 3 or Active != true do not.
        /// </summary>
        private static bool IsBooleanComparisonPredicate(PredicateExpression predicate)
        {
            if (predicate.RhsExpressions.Count != 1)
            {
                return false;
            }
            LiteralExpression literal = predicate.RhsExpressions[0] as LiteralExpression;
            return literal != null && literal.Value is bool && predicate.Operator == RelationalOperator.EqualTo;
        }

        /// <summary>
        /// Any expression that is neither a predicate nor a LogicalExpression is returned
        /// unchanged. Otherwise both sides are normalised and the whole AND/OR is wrapped in a CASE
        /// so it yields a logical literal.
        /// </summary>
        private QueryExpression MakeLogicalIntoProjection(QueryExpression queryExpression)
        {
            LogicalExpression expression = queryExpression as LogicalExpression;
            if (expression == null)
            {
                return queryExpression;
            }

            QueryExpression lhs = MakeClauseForLogicalInProjection(expression.Lhs);
            QueryExpression rhs = MakeClauseForLogicalInProjection(expression.Rhs);

            // The left side, converted into a projection, serves only as the expression the CASE
            // function is attached to. Its own condition is replaced by the rebuilt logical
            // expression below.
            QueryExpression innerExpression = MakePredicateIntoProjection(expression.Lhs);

            // A false comparison comes back negated. The bare inner expression is used as the
            // carrier, because the truth of the whole expression comes from logicalExpression and
            // its negation in the CASE.
            NegatedExpression negatedExpression = innerExpression as NegatedExpression;
            if (negatedExpression != null)
            {
                // remove the negation - negation is handled below
                innerExpression = negatedExpression.QueryExpression;
            }

            // The carrier must implement IFunctionWrappableExpression; otherwise this cast throws
            // InvalidCastException.
            IFunctionWrappableExpression result = (IFunctionWrappableExpression)innerExpression;

            // The logical expression is rebuilt from the normalised sides, so any wrapped CASE
            // comparisons inside it are already reverted to plain conditions.
            LogicalExpression logicalExpression = new LogicalExpression(lhs, expression.Operator, rhs);

            result = result.AddFunction("CASE", -1, new QueryExpression[] {
                logicalExpression, 
                ExpressionUtils.GetLogicalLiteral(true, _unitOfWork.Context.DataProvider), 
                !logicalExpression, // negate the result, so the query is like SELECT CASE WHEN condition is true then true else false
                ExpressionUtils.GetLogicalLiteral(false, _unitOfWork.Context.DataProvider), 
                new LiteralExpression(null)
            });

            return (QueryExpression)result;
        }

        /// <summary>
        /// Prepares one side of an AND/OR. A bare identifier becomes identifier = true. A
        /// comparison of a CASE-wrapped condition with a bool literal is reverted to the condition
        /// or its negation. Everything else is returned as is.
        /// </summary>
        private static QueryExpression MakeClauseForLogicalInProjection(QueryExpression queryExpression)
        {
            PredicateExpression predicate = queryExpression as PredicateExpression;

            if (predicate == null)
            {
                var identifier = queryExpression as IdentifierExpression;
                if (identifier == null)
                {
                    return queryExpression; // non predicants, like nested parentheses, or contains in collection with several values e.g. 1 in (1, 2, 3, 4) without conjuction/disjuction
                }
                
                // A boolean column used alone, such as x.Active && ..., is made into the explicit
                // predicate Active = true so it is valid inside the logical expression.
                return new PredicateExpression(identifier, RelationalOperator.EqualTo) { RhsExpressions = { new LiteralExpression(true) } };
            }

            if (!IsBooleanComparisonPredicate(predicate))
            {
                return queryExpression;
            }

            var identifierExpression = predicate.IdentifierExpression;

            // most of this code can be shortend with LINQ, but this code can be hit very frequently
            if (identifierExpression != null && identifierExpression.HasFunctions)
            {
                // Unwrapping applies only when the identifier carries a single function named
                // CASE. Its five arguments must be cond, true literal, NOT cond, false literal and
                // null literal, which is the shape produced by MakePredicateIntoProjection.
                if (identifierExpression.Functions.Count() == 1)
                {
                    var function = identifierExpression.Functions.First();
                    if (function.Name == "CASE")
                    {
                        var identifiertToCheck = function.Arguments.First();
                        var notExpression = function.Arguments.ElementAt(2) as NegatedExpression;
                        var trueExpression = function.Arguments.ElementAt(1) as LiteralExpression;
                        var falseExpression = function.Arguments.ElementAt(3) as LiteralExpression;
                        var nullExpression = function.Arguments.ElementAt(4) as LiteralExpression;

                        if (notExpression != null
                            && object.Equals(notExpression.QueryExpression, identifiertToCheck)
                            && trueExpression != null
                            && falseExpression != null
                            && nullExpression != null)
                        {
                            if (((object)true).Equals(trueExpression.Value)) // use object casting here - if we let ==true imply (bool) - it'll throw an exception if Value is null - the sole purpose of this code is to guard against null values being attempted to be converted to bool
                            {
                                if (((object)false).Equals(falseExpression.Value)
                                    && nullExpression.Value == null)
                                {
                                    // With CASE(Name = 'fred', ...) = false, the value is false
                                    // and NOT(Name = 'fred') is returned. With = true, the bare
                                    // Name = 'fred' is returned.
                                    bool value = (bool)((LiteralExpression)predicate.RhsExpressions[0]).Value;

                                    if (!value)
                                    {
                                        return notExpression; // i.e. where LastName != 'fred' after the map - revert to LastName != 'fred'
                                    }

                                    return identifiertToCheck; // i.e. where LastName = 'fred' after the map - revert to LastName = 'fred'
                                }
                            }
                        }
                    }
                }
            }

            return queryExpression;
        }

        /// <summary>
        /// Creates a LightSpeed <see cref="QueryExpression"/> from a Linq <see cref="Expression"/>.
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        internal QueryExpression CreateProjectionQueryExpression(Expression expression)
        {
            // Nested operands are translated through this overload (unary operands, method-call
            // object and arguments, member containers). Predicate conversion is therefore always
            // on for them, whatever flag the caller used.
            return CreateProjectionQueryExpression(expression, true);
        }

        /// <summary>
        /// Creates a LightSpeed <see cref="QueryExpression"/> from a Linq <see cref="Expression"/>.
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="autoConvertPredicates"></param>
        /// <returns></returns>
        internal QueryExpression CreateProjectionQueryExpression(Expression expression, bool autoConvertPredicates)
        {
            // Translation comes first and CASE wrapping comes after, so only the outermost result
            // of this call is converted. Inner operands are converted by their own recursive
            // calls.
            var queryExpression = CreateProjectionQueryExpressionImpl(expression, autoConvertPredicates);
            if (autoConvertPredicates)
            {
                queryExpression = MakePredicateIntoProjection(queryExpression);
            }
            return queryExpression;
        }

        #region dispatch

        private QueryExpression CreateProjectionQueryExpressionImpl(Expression expression, bool autoConvertPredicates)
        {
            // convert the comparisons between nullable and nonnullable types because
            // it's the extra nullable conversions that prevents the criteria query stuff from working
            expression = CriteriaVisitor.Instance.Visit(expression);

            // Every BinaryExpression node type goes to the operator translator; whether the
            // operator is supported is decided there.
            BinaryExpression binexpr = expression as BinaryExpression;
            if (binexpr != null)
            {
                return CreateQueryExpression(binexpr, autoConvertPredicates);
            }

            switch (expression.NodeType)
            {
                case ExpressionType.MemberAccess:
                    MemberExpression member = (MemberExpression)expression;
                    return CreateQueryExpression(member);
                case ExpressionType.Constant:
                    ConstantExpression constant = (ConstantExpression)expression;
                    return CreateQueryExpression(constant);
                case ExpressionType.Call:
                    MethodCallExpression call = (MethodCallExpression)expression;
                    return CreateQueryExpression(call, autoConvertPredicates);
                case ExpressionType.ArrayLength:
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Not:
                case ExpressionType.TypeAs:
                    UnaryExpression unary = (UnaryExpression)expression;
                    return CreateQueryExpression(unary);
                case ExpressionType.Conditional:
                    ConditionalExpression condition = (ConditionalExpression)expression;
                    return CreateQueryExpression(condition, autoConvertPredicates);
                case ExpressionType.Parameter:
                    ParameterExpression parameter = (ParameterExpression)expression;
                    return CreateQueryExpression(parameter);
                default:
                    // Any node type not listed, such as New, Lambda or Invoke, is rejected here
                    // rather than translated.
                    throw new NotSupportedException("unexpected expression type " + expression.NodeType + " in projection expression");
            }
        }

        /// <summary>
        /// Convert, ConvertChecked and TypeAs pass the translated operand through unchanged. Not
        /// negates it, and ArrayLength applies the translator registered for Array.Length.
        /// </summary>
        private QueryExpression CreateQueryExpression(UnaryExpression unary)
        {
            QueryExpression innerQuery = CreateProjectionQueryExpression(unary.Operand);

            if (unary.NodeType == ExpressionType.Not)
            {
                innerQuery = !innerQuery;
            }
            else if (unary.NodeType == ExpressionType.ArrayLength)
            {
                var translatable = TranslatableProperties.GetTranslator(typeof(Array).GetProperty("Length"));
                innerQuery = translatable.Apply(innerQuery, _unitOfWork.Context.DataProvider);
            }

            return innerQuery;
        }

        /// <summary>
        /// The instance expression, if any, is translated first, then the method is looked up among
        /// translatable methods. That object is not used when the call falls back to the scalar
        /// criteria path.
        /// </summary>
        private QueryExpression CreateQueryExpression(MethodCallExpression call, bool autoConvertPredicates)
        {
            QueryExpression obj = null;
            Expression objExpression = call.Object;
            if (objExpression != null)
            {
                obj = CreateProjectionQueryExpression(objExpression);
            }

            TranslatableMethod translator = TranslatableMethods.GetTranslator(call.Method);

            // there's not always a translator for methods on primitives
            if (translator == null)
            {
                // The fallback for calls with no method translator. The first argument is
                // translated into a query expression, and the remaining arguments are passed as
                // raw LINQ expressions. A call with neither kind of translator throws.
                var scalarTranslator = ScalarCriteriaSqo.GetTranslator(call.Method, _unitOfWork);
                if (scalarTranslator != null)
                {
                    Expression firstArgument = call.Arguments[0];
                    QueryExpression firstArgumentQuery = CreateProjectionQueryExpression(firstArgument, autoConvertPredicates);
                    return scalarTranslator.ApplyCriteria(_plan, firstArgumentQuery, call.Arguments.Skip(1).ToArray());
                }
                
                throw ExceptionBuilder.MethodNotSupported(call.Method);
            }

            // All arguments are translated with predicate conversion on, so a boolean argument
            // arrives as a CASE-wrapped value rather than a condition.
            var args = (from e in call.Arguments select CreateProjectionQueryExpression(e)).ToArray();
            return translator.Apply(obj, _unitOfWork.Context.DataProvider, args);
        }

        private static QueryExpression CreateQueryExpression(ConstantExpression constant)
        {
            return new LiteralExpression(constant.Value);
        }

        /// <summary>
        /// A member is read as a column attribute when no property translator exists or when it is
        /// accessed directly on a lambda parameter. A translated property, such as string.Length on
        /// a nested member, is applied to its translated container instead.
        /// </summary>
        private QueryExpression CreateQueryExpression(MemberExpression member)
        {
            TranslatableProperty translator = TranslatableProperties.GetTranslator(member.Member as System.Reflection.PropertyInfo);
            if (translator == null || member.Expression.NodeType == ExpressionType.Parameter)
            {
                // No translator - just return an attribute expression
                Type entityType = GetEntityType(member);
                string path = GetPath(member);
                // The alias key is the name of the parameter or member directly containing this
                // member. For o.Customer.Name the key is "Customer", and for c.Name it is "c".
                // Without a match in the alias map the attribute is built without an alias.
                string parameterName = ExtractMemberParameter(member.Expression);

                if (!string.IsNullOrEmpty(parameterName) && _plan.EntityTypeAliasMap.ContainsKey(parameterName))
                {
                    return Entity.Attribute(entityType, _plan.EntityTypeAliasMap[parameterName], path);
                }
                
                return Entity.Attribute(entityType, path);
            }

            QueryExpression obj = CreateProjectionQueryExpression(member.Expression);
            return translator.Apply(obj, _unitOfWork.Context.DataProvider);
        }

        /// <summary>
        /// Only a member or a parameter as the container yields a name; any other container gives
        /// null, which makes the caller skip the alias lookup.
        /// </summary>
        private static string ExtractMemberParameter(Expression expression)
        {
            var memberExpression = expression as MemberExpression;
            var paramExpression = expression as ParameterExpression;

            if (memberExpression != null)
            {
                return memberExpression.Member.Name;
            }
            
            if (paramExpression != null)
            {
                return paramExpression.Name;
            }

            return null;
        }

        /// <summary>
        /// Member names are collected from the leaf upward while some container above is an entity,
        /// then reversed. For o.Customer.Address.City with o an entity, the walk reaches the
        /// parameter and the path is "Customer.Address.City". If no container is an entity, the
        /// path is empty.
        /// </summary>
        private static string GetPath(MemberExpression member)
        {
            var path = new List<string>();
            while (!AllContainersAreNonEntities(member))
            {
                path.Add(member.Member.Name);
                Expression containerExpression = member.Expression;
                member = containerExpression as MemberExpression;
                if (member == null)
                {
                    break;
                }
            }

            path.Reverse();
            return string.Join(".", path.ToArray());
        }

        /// <summary>
        /// Walks up the same way as GetPath and ends on the same node. For a chain rooted at an
        /// entity parameter it returns the root's type. If all containers are non-entities, it
        /// returns the member's own type.
        /// </summary>
        private static Type GetEntityType(MemberExpression member)
        {
            while (!AllContainersAreNonEntities(member))
            {
                Expression containerExpression = member.Expression;
                member = containerExpression as MemberExpression;
                if (member == null)
                {
                    // This shouldn't happen because the containers can't all be non-entities
                    return containerExpression.Type;
                }
            }
            return member.Type;
        }

        /// <summary>
        /// True when neither the direct container nor anything above it up to the first non-member
        /// expression has an entity type. The recursion stops at the first entity found.
        /// </summary>
        private static bool AllContainersAreNonEntities(MemberExpression member)
        {
            var nextMember = member.Expression as MemberExpression;
            if (nextMember == null)
            {
                return !TypeHelper.IsEntityType(member.Expression.Type);
            }
            
            return !TypeHelper.IsEntityType(nextMember.Type) && AllContainersAreNonEntities(nextMember);
        }

        /// <summary>
        /// Both operands are translated with the caller's flag. The operator translator is chosen
        /// by node type and result type, so the same node type can map differently for different
        /// result types. NotSupportedException is thrown when none exists.
        /// </summary>
        private QueryExpression CreateQueryExpression(BinaryExpression binexpr, bool autoConvertPredicates)
        {
            QueryExpression lhs = CreateProjectionQueryExpression(binexpr.Left, autoConvertPredicates);
            QueryExpression rhs = CreateProjectionQueryExpression(binexpr.Right, autoConvertPredicates);

            BinaryOperatorBase translator = TranslatableOperators.TranslateBinaryOperator(binexpr.NodeType, binexpr.Type);
            if (translator == null)
            {
                throw new NotSupportedException();
            }
            
            return translator.Apply(lhs, rhs, _unitOfWork.Context.DataProvider);
        }

        /// <summary>
        /// Projections support ternary expressions. A constant test selects the matching branch directly;
        /// otherwise a CASE WHEN test THEN ifTrue ELSE ifFalse is emitted.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="autoConvertPredicates"></param>
        /// <returns></returns>
        private QueryExpression CreateQueryExpression(ConditionalExpression condition, bool autoConvertPredicates)
        {
            Expression testExpression = condition.Test;

            // A constant test is resolved in .NET: only the chosen branch is translated, and no
            // CASE is emitted. The cast assumes the constant is a bool.
            if (testExpression.NodeType == ExpressionType.Constant)
            {
                // All other constant expressions will have been optimised away by LINQ
                var value = (bool) ((ConstantExpression) testExpression).Value;
                return CreateProjectionQueryExpressionImpl(value ? condition.IfTrue : condition.IfFalse, autoConvertPredicates);
            }

            // Test and branches go through the Impl method, so they are not wrapped in a CASE
            // themselves. Nested operands inside them still are.
            QueryExpression test = CreateProjectionQueryExpressionImpl(testExpression, autoConvertPredicates);
            QueryExpression ifTrue = CreateProjectionQueryExpressionImpl(condition.IfTrue, autoConvertPredicates);
            QueryExpression ifFalse = CreateProjectionQueryExpressionImpl(condition.IfFalse, autoConvertPredicates);

            // The CASE needs an expression to attach to, and this Id identifier serves only as
            // that carrier. The arguments follow the same test, value, negated test, value, null
            // layout as the predicate CASE.
            IFunctionWrappableExpression dummyExpression = new IdentifierExpression("Id");
            return dummyExpression.AddFunction("CASE", -1, new QueryExpression[] { test, ifTrue, !test, ifFalse, new LiteralExpression(null) }) as QueryExpression;
        }

        /// <summary>
        /// An entity parameter, as in select x =&gt; x, is projected as its identifier column. Any
        /// other parameter type throws NotSupportedException.
        /// </summary>
        private QueryExpression CreateQueryExpression(ParameterExpression parameter)
        {
            if (!TypeHelper.IsEntityType(parameter.Type))
            {
                throw new NotSupportedException("Parameters used in projections must be LightSpeed entities");
            }

            // A member access is built to the property named by the id field model's FieldName.
            // That access then goes through the member path and becomes an attribute on the
            // parameter's entity type.
            var idField = (FieldModel)TypeModel.GetTypeModel(parameter.Type).IdFieldModel;

            return CreateQueryExpression(Expression.MakeMemberAccess(
                parameter,
                parameter.Type.GetProperty(idField.FieldName)));
        }
        #endregion
    }
}
