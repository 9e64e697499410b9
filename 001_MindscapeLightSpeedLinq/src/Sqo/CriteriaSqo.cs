/*
 * Translates LINQ expression trees into the query-object model of predicates, path and identifier
 * expressions, literals and function wrappers that derived query operators build on.
 * ExtractCriteria rewrites a tree with CriteriaVisitor, then dispatches on the node's kind to
 * member, binary, method, constant, type-test and conditional handlers. ConvertToQueryExpression
 * does a similar dispatch on NodeType for operands, and the two recurse into each other. Member
 * access resolves against the plan's range variables and projectors, which are swapped or popped
 * during nested extraction and restored afterwards. Identifiers built for named but unmapped
 * parameters are recorded so ResolveExpressions can later give them aliases, while
 * RemapExpressionAlias renames aliases across a finished predicate tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Linq.Operators;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Linq.Translations;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Querying.Group;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    /// <summary>
    /// Base for query operators that turn lambda arguments into criteria; derived classes supply
    /// Mappings and may override TreatBooleansAsPredicates.
    /// </summary>
    internal abstract class CriteriaSqo : SqoBase
    {
        /// <summary>
        /// Maps a parameter or range variable name to a string passed as an extra argument when
        /// building path and identifier expressions. It starts as null, and each lookup checks for
        /// null before use.
        /// </summary>
        protected Dictionary<string, string> Mappings { get; set; }

        /// <summary>
        /// Identifiers created for a named parameter or member that had no mapping, each paired
        /// with that name so an alias can be attached once it is known. The constructor creates the
        /// list, so it is not null after construction.
        /// </summary>
        protected List<UnresolvedExpressionWithParameter> UnresolvedExpressions { get; set; }

        public CriteriaSqo(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
            this.UnresolvedExpressions = new List<UnresolvedExpressionWithParameter>();
        }

        /// <summary>
        /// The translatable-method table is tried first. If it has no entry, the scalar criteria
        /// translators are tried, and they receive the raw argument expressions rather than
        /// converted ones. If neither knows the method, it throws.
        /// </summary>
        protected QueryExpression ExtractMethodCriteria(LinqQueryPlanExpression plan, MethodCallExpression expression)
        {
            TranslatableMethod method = TranslatableMethods.GetTranslator(expression.Method);
            if (method == null)
            {
                ScalarCriteriaSqo specialMethod = ScalarCriteriaSqo.GetTranslator(expression.Method, _unitOfWork);
                if (specialMethod == null)
                {
                    throw ExceptionBuilder.MethodNotSupported(expression.Method);
                }
                return specialMethod.GetCriteria(plan, expression.Arguments);
            }

            // For an instance call such as o.Name.StartsWith("A"), the target o.Name is converted
            // and passed as obj; for a static call obj is null.
            QueryExpression obj = (expression.Object == null) ? null : this.ConvertToQueryExpression(plan, expression.Object);
            // Each argument is converted in order through ConvertToQueryExpression, so nested
            // members, constants and calls are handled the same way as binary operands.
            QueryExpression[] args = expression.Arguments.Select(e => this.ConvertToQueryExpression(plan, e)).ToArray();
            return method.Apply(obj, _unitOfWork.Context.DataProvider, args);
        }

        protected QueryExpression ExtractArrayLengthCriteria(LinqQueryPlanExpression plan, UnaryExpression arrayLengthExpression)
        {
            // The operand goes through ExtractCriteria, so it passes through the visitor and the
            // boolean-predicate rule before the Length translator wraps it.
            QueryExpression operand = this.ExtractCriteria(plan, arrayLengthExpression.Operand);
            return new Length().Apply(operand, _unitOfWork.Context.DataProvider);
        }

        /// <summary>
        /// Converts both sides with ConvertToQueryExpression, which skips the boolean-predicate
        /// rule, so in o.IsActive == false the bare path is compared to a false literal.
        /// </summary>
        protected QueryExpression ExtractBinaryCriteria(LinqQueryPlanExpression plan, BinaryExpression expression)
        {
            QueryExpression lhs = this.ConvertToQueryExpression(plan, expression.Left);
            QueryExpression rhs = this.ConvertToQueryExpression(plan, expression.Right);
            // When the left side converts to a CompositeExpression, its own Lhs and Rhs replace
            // both operands, and the converted right-hand side is discarded.
            var composite = lhs as CompositeExpression;
            if (composite != null)
            {
                lhs = composite.Lhs;
                rhs = composite.Rhs;
            }

            ExpressionType expressionType = expression.NodeType;
            // Only when both sides are bool, or both are bool?, are & and | treated as && and ||,
            // so a & b gives the same query as a && b. Mixed bool and bool? operands keep the
            // bitwise node type.
            if (((expression.Left.Type == typeof(bool) && expression.Right.Type == typeof(bool)) ||
                (expression.Left.Type == typeof(bool?) && expression.Right.Type == typeof(bool?))) &&
                (expressionType == ExpressionType.And || expressionType == ExpressionType.Or))
            {
                if (expressionType == ExpressionType.And)
                {
                    expressionType = ExpressionType.AndAlso;
                }

                if (expressionType == ExpressionType.Or)
                {
                    expressionType = ExpressionType.OrElse;
                }
            }

            // The lookup uses the adjusted node type together with the expression's result type.
            // The error reports the original NodeType, so a failed & on bools names And, not
            // AndAlso.
            BinaryOperatorBase binaryOperator = TranslatableOperators.TranslateBinaryOperator(expressionType, expression.Type);
            if (binaryOperator == null)
            {
                throw ExceptionBuilder.BinaryOperatorNotSupported(expression.NodeType);
            }

            return binaryOperator.Apply(lhs, rhs, _unitOfWork.Context.DataProvider);
        }

        /// <summary>
        /// Main entry for criteria: the visitor rewrites the tree first, then the core dispatch
        /// runs.
        /// </summary>
        protected QueryExpression ExtractCriteria(LinqQueryPlanExpression plan, Expression expression)
        {
            expression = CriteriaVisitor.Instance.Visit(expression);
            var result = this.ExtractCriteriaCore(plan, expression);
            // A bool-typed result that is a bare attribute path, such as o.IsActive, becomes the
            // predicate IsActive = true. The new path keeps the entity type, alias, attribute path
            // and functions of the original. Results of any other kind, and all non-bool
            // expressions, are returned unchanged.
            if (expression.Type == typeof(bool) && this.TreatBooleansAsPredicates)
            {
                var pathExpression = result as IAttributePathExpression;
                if (pathExpression != null)
                {
                    var build = new PathExpression(pathExpression.EntityType, pathExpression.EntityTypeAlias, pathExpression.AttributePath, pathExpression.Functions);
                    var expr = PathExpression.BuildExpression(build, RelationalOperator.EqualTo, new object[] { true });
                    return expr;
                }
            }

            return result;
        }

        /// <summary>
        /// Derived classes may override this to return false, so bool-typed members come back as
        /// plain path expressions instead of comparisons with true.
        /// </summary>
        protected virtual bool TreatBooleansAsPredicates
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Tries each node kind in turn. A lambda unwraps to its body. A Not becomes a
        /// NegatedExpression. Quote, Convert and ConvertChecked unwrap to their operand. Any other
        /// unary kind, and any node kind not listed here, throws NotSupportedException.
        /// </summary>
        private QueryExpression ExtractCriteriaCore(LinqQueryPlanExpression plan, Expression expression)
        {
            LambdaExpression lambda = expression as LambdaExpression;
            BinaryExpression binary = expression as BinaryExpression;
            UnaryExpression unary = expression as UnaryExpression;
            MethodCallExpression method = expression as MethodCallExpression;
            MemberExpression member = expression as MemberExpression;
            TypeBinaryExpression typeIs = expression as TypeBinaryExpression;
            ConstantExpression constant = expression as ConstantExpression;
            ConditionalExpression condition = expression as ConditionalExpression;

            if (lambda != null)
            {
                return this.ExtractCriteria(plan, lambda.Body);
            }

            if (unary != null)
            {
                if (unary.NodeType == ExpressionType.Not)
                {
                    // The operand goes back through ExtractCriteria, so !o.IsActive becomes NOT
                    // (IsActive = true) and not a negated bare path.
                    return new NegatedExpression(this.ExtractCriteria(plan, unary.Operand));
                }

                if (unary.NodeType == ExpressionType.Quote || unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked)
                {
                    return this.ExtractCriteria(plan, unary.Operand);
                }

                throw new NotSupportedException();
            }

            if (binary != null)
            {
                return this.ExtractBinaryCriteria(plan, binary);
            }

            if (method != null)
            {
                return this.ExtractMethodCriteria(plan, method);
            }

            if (member != null)
            {
                return this.ExtractMemberCriteria(plan, member);
            }

            if (typeIs != null)
            {
                return this.ExtractDiscriminatorCriteria(plan, typeIs);
            }

            if (constant != null)
            {
                return ExtractConstantCriteria(plan, constant);
            }

            if (condition != null)
            {
                return this.ExtractConditionalCriteria(plan, condition);
            }

            throw new NotSupportedException();
        }

        private QueryExpression ExtractConditionalCriteria(LinqQueryPlanExpression plan, ConditionalExpression condition)
        {
            // Expression-tree rules require a conditional's Test to be of type bool, so the cast
            // of a constant test's value below holds.
            Expression testExpression = condition.Test;
            if (testExpression.NodeType == ExpressionType.Constant)
            {
                bool flag = (bool)((ConstantExpression)testExpression).Value;
                // A constant test picks one branch during translation, so true ? a : b yields only
                // the criteria for a and no CASE is emitted.
                return this.ExtractCriteria(plan, flag ? condition.IfTrue : condition.IfFalse);
            }

            if (testExpression.NodeType == ExpressionType.NotEqual)
            {
                var binary = ((BinaryExpression)testExpression);
                // A test of the form parameter != null is translated as the IfTrue branch alone,
                // with no CASE and no null check.
                if (binary.Left.NodeType == ExpressionType.Parameter &&
                    binary.Right.NodeType == ExpressionType.Constant &&
                    ((ConstantExpression)binary.Right).Value == null)
                {
                    return this.ExtractCriteria(plan, condition.IfTrue);
                }
            }

            // In every other case the test is extracted as a predicate, and both branches are
            // extracted to feed a CASE function.
            QueryExpression testQueryExpression = this.ExtractCriteria(plan, testExpression);

            // In SQL Server, boolean values can't be tested directly, so we need to convert
            // any constant boolean values into a comparison between them and the true literal
            QueryExpression ifTrueQueryExpression = this.ExtractCriteriaWithSqlServerSafeBooleansForCase(plan, condition.IfTrue);
            QueryExpression ifFalseQueryExpression = this.ExtractCriteriaWithSqlServerSafeBooleansForCase(plan, condition.IfFalse);

            // The CASE function is attached to a plain IdentifierExpression for Id. It receives
            // condition and result pairs: the test with the true branch, the test negated through
            // QueryExpression's ! operator with the false branch, then a null literal.
            IFunctionWrappableExpression wrapper = new IdentifierExpression("Id");
            return wrapper.AddFunction(
                "CASE",
                -1,
                testQueryExpression,
                ifTrueQueryExpression,
                !testQueryExpression,
                ifFalseQueryExpression,
                new LiteralExpression(null)) as QueryExpression;
        }

        /// <summary>
        /// A bool constant becomes a plain literal here instead of going through
        /// ExtractConstantCriteria, which would turn it into an Id comparison. Every other
        /// expression takes the normal ExtractCriteria path.
        /// </summary>
        private QueryExpression ExtractCriteriaWithSqlServerSafeBooleansForCase(LinqQueryPlanExpression plan, Expression expression)
        {
            if (expression.NodeType == ExpressionType.Constant && expression.Type == typeof(bool))
            {
                return new LiteralExpression(((ConstantExpression)expression).Value);
            }

            return this.ExtractCriteria(plan, expression);
        }

        private static QueryExpression ExtractConstantCriteria(LinqQueryPlanExpression plan, ConstantExpression constant)
        {
            // A null constant and any non-bool constant become literals directly.
            if (constant.Value == null)
            {
                return new LiteralExpression(null);
            }

            if (constant.Value.GetType() != typeof(bool))
            {
                return new LiteralExpression(constant.Value);
            }

            // A bool constant becomes a predicate comparing the root entity's Id with itself. true
            // gives Id = Id, which keeps every row with an Id, and false gives Id <> Id, which
            // keeps none. So Where(o => true) filters nothing.
            bool flag = (bool)constant.Value;
            TypeModel typeModel = TypeModel.GetTypeModel(plan.Query.EntityType);
            var predicate = new PredicateExpression(new IdentifierExpression(plan.Query.EntityType, typeModel.IdFieldModel.FieldName), flag ? RelationalOperator.EqualTo : RelationalOperator.NotEqualTo);
            predicate.AddPathExpression(new IdentifierExpression(plan.Query.EntityType, typeModel.IdFieldModel.FieldName));
            return predicate;
        }

        /// <summary>
        /// Builds the discriminator criteria of the tested type's model. For a test on a parameter,
        /// such as o is Special, that criteria is returned as is.
        /// </summary>
        private QueryExpression ExtractDiscriminatorCriteria(LinqQueryPlanExpression plan, TypeBinaryExpression typeIs)
        {
            Type type = typeIs.TypeOperand;
            TypeModel typeModel = TypeModel.GetTypeModel(type);
            QueryExpression expression = typeModel.BuildDiscriminatorCriteria();

            Expression innerExpression = typeIs.Expression;
            // For a member test such as o.Customer is VipCustomer, the member must resolve to a
            // single IdentifierExpression. The discriminator then becomes the target of a lifted
            // path traversing that identifier. Deeper member chains resolve to a PathExpression
            // instead, so they throw.
            if (innerExpression.NodeType == ExpressionType.MemberAccess)
            {
                IdentifierExpression identifier = this.ExtractMemberCriteria(plan, (MemberExpression)innerExpression) as IdentifierExpression;
                if (identifier != null)
                {
                    var liftedPath = new LiftedPathExpression();
                    liftedPath.AddTraversal(identifier);
                    liftedPath.TargetExpression = expression;
                    return liftedPath;
                }
                else
                {
                    throw new LightSpeedException("Multi-level traversals cannot be used in an 'is' expression");
                }
            }

            return expression;
        }

        /// <summary>
        /// Resolves a member access in three broad cases. Fields read from a constant object are
        /// evaluated into literals. Properties declared on non-entity, non-interface types are
        /// resolved through range variables, projectors or property translators. Properties
        /// declared on entities or interfaces become paths or identifiers, depending on what owns
        /// them.
        /// </summary>
        private QueryExpression ExtractMemberCriteria(LinqQueryPlanExpression plan, MemberExpression member)
        {
            if (member == null)
            {
                throw new NotSupportedException();
            }

            IAttributePathExpression expression;

            // Check to see if the expression being extracted is a typical single-level property (e.g. "Orders"). 
            var property = member.Member as PropertyInfo;
            if (property == null)
            {
                // A captured local variable shows up as a field read on a constant closure object.
                // Its value is read by reflection now, so the query uses the value held at
                // translation time.
                ConstantExpression constantExpression = member.Expression as ConstantExpression;
                if (member.Member != null && member.Member.MemberType == MemberTypes.Field && constantExpression != null)
                {
                    FieldInfo field = member.Member as FieldInfo;
                    object target = constantExpression.Value;
                    return new LiteralExpression(field.GetValue(target));
                }

                throw new NotSupportedException(string.Format(
                    CultureInfo.InvariantCulture,
                    "Member {0} declared on {1} of type {2} is not supported in criteria, expression is {3}",
                    member.Member.Name,
                    member.Member.DeclaringType.FullName,
                    member.Member.GetType().FullName,
                    member.Expression.NodeType.ToString()));
            }

            // This branch covers properties on types that are neither entities nor interfaces,
            // such as anonymous or intermediate types from joins and projections, or system types
            // like string whose properties may have translators.
            if (!TypeHelper.IsEntityType(property.DeclaringType) && !property.DeclaringType.IsInterface)
            {
                // First, check to see whether the expression is within a "range variable", and necessitates aliasing
                RangeVariable rangeVariable = FindMatchingRangeVariable(plan.RangeVariables, property.DeclaringType, property.Name);
                if (rangeVariable != null)
                {
                    // paths using group identifiers will not need the full table path so the identifier will have to be null.
                    if (rangeVariable.Identifier != null || rangeVariable.EntityType != null)
                    {
                        if (rangeVariable.Identifier == null)
                        {
                            // A variable with an entity type but no identifier stands for the
                            // whole entity, so it is represented by that entity's Id field.
                            return new IdentifierExpression(rangeVariable.EntityType, TypeModel.GetTypeModel(rangeVariable.EntityType).IdFieldModel.FieldName, (IEnumerable<FunctionExpression>)null);
                        }

                        // A clone is returned rather than the stored identifier. This is why
                        // UpdateAllClonedInstances matches copies by equality apart from alias
                        // when aliases are resolved.
                        return rangeVariable.Identifier.Clone();
                    }
                }

                // A parameter whose type is the result type of the most recent projector is
                // resolved through that projector's source expression. After Select(o => new {
                // Total = o.Amount }), the criteria x.Total > 5 is extracted as o.Amount > 5.
                if (member.Expression is ParameterExpression && plan.Projectors.Count > 0)
                {
                    // accessing a property on an anonymous type; find the projector for the type and 
                    // use the underlying criteria
                    var param = member.Expression as ParameterExpression;
                    var lastProjection = plan.Projectors.Last();
                    if (lastProjection.Body.Type == param.Type)
                    {
                        switch (lastProjection.Body.NodeType)
                        {
                            case ExpressionType.MemberInit:
                                QueryExpression subExpr;
                                var mi = lastProjection.Body as MemberInitExpression;
                                foreach (MemberAssignment assignment in mi.Bindings)
                                {
                                    if (assignment.Member.Name == member.Member.Name)
                                    {
                                        // The last projector is popped while the source expression
                                        // is extracted, so the source resolves against the earlier
                                        // projectors instead of matching itself again, and it is
                                        // pushed back before returning.
                                        plan.Projectors.RemoveAt(plan.Projectors.Count - 1);
                                        subExpr = this.ExtractCriteria(plan, assignment.Expression);
                                        plan.Projectors.Add(lastProjection);
                                        return subExpr;
                                    }
                                }

                                break;
                            case ExpressionType.New:
                                QueryExpression newExpr;
                                var ni = lastProjection.Body as NewExpression;
                                foreach (MemberInfo argMember in ni.Members)
                                {
                                    // Members of a NewExpression may be property getter methods
                                    // named get_X. Dropping the four-character prefix matches them
                                    // to property X, and the argument at the same index is taken
                                    // as the source.
                                    if (argMember.Name == member.Member.Name || (argMember.Name.StartsWith("get_") && argMember.Name.Substring(4) == member.Member.Name))
                                    {
                                        plan.Projectors.RemoveAt(plan.Projectors.Count - 1);
                                        newExpr = this.ExtractCriteria(plan, ni.Arguments[ni.Members.IndexOf(argMember)]);
                                        plan.Projectors.Add(lastProjection);
                                        return newExpr;
                                    }
                                }

                                break;
                        }
                    }

                    // A parameter member that matches no binding or argument of the last
                    // projector, or whose type differs from that projector's result, is not
                    // supported.
                    throw new NotSupportedException();
                }

                // Otherwise the owner is extracted first and must be an attribute path. For
                // o.Name.Length the owner gives the path Name, and then the Length translator
                // applies. A property with no translator is appended to the path, for example Name
                // plus Foo gives Name.Foo, and the owner's entity type is kept if it has one.
                expression = this.ExtractCriteria(plan, member.Expression) as IAttributePathExpression;
                if (expression == null)
                {
                    throw new NotSupportedException();
                }

                TranslatableProperty translator = TranslatableProperties.GetTranslator(property);
                if (translator == null)
                {
                    string path = expression.AttributePath + '.' + property.Name;
                    if (expression.EntityType != null)
                    {
                        return new PathExpression(expression.EntityType, path);
                    }

                    return new PathExpression(path);
                }

                return translator.Apply((QueryExpression)expression, _unitOfWork.Context.DataProvider);
            }

            // From here the property is declared on an entity or an interface.
            if (member.Expression.NodeType == ExpressionType.MemberAccess)
            {
                var source = (MemberExpression)member.Expression;
                // The owner is itself a navigation, as in o.Customer.Name. While the owner is
                // extracted, the latest range variable of the owner's declaring type has
                // TraverseAssociations set. This keeps the owner from collapsing into a
                // foreign-key column, so the result is the path Customer.Name.
                if (TypeHelper.IsEntityType(source.Member.DeclaringType) || source.Member.DeclaringType.IsInterface)
                {
                    // it could be problematic if there are multiple forwarding members of the same type
                    var targetRangeVariable = plan.RangeVariables.LastOrDefault(r => r.EntityType == source.Member.DeclaringType);
                    if (targetRangeVariable != null) { targetRangeVariable.TraverseAssociations = true; }
                    var expr = (IAttributePathExpression)this.ExtractCriteria(plan, member.Expression);
                    if (targetRangeVariable != null) { targetRangeVariable.TraverseAssociations = false; }

                    if (expr.EntityType != null)
                    {
                        expression = new PathExpression(expr.EntityType, expr.AttributePath + '.' + member.Member.Name);
                    }
                    else
                    {
                        expression = new PathExpression(expr.AttributePath + '.' + member.Member.Name);
                    }
                }
                else
                {
                    // The owner is a member of a non-entity type, such as a join's intermediate
                    // type, so it is matched to a range variable by the owner's declaring type and
                    // name.
                    RangeVariable rangeVariable = FindMatchingRangeVariable(plan.RangeVariables, ((MemberExpression)member.Expression).Member.DeclaringType, ((MemberExpression)member.Expression).Member.Name);
                    if (rangeVariable != null)
                    {
                        if (rangeVariable.IsForwarding)
                        {
                            // If FindFieldModel returns a field that is not an AssociationModel,
                            // association is null here and the code uses the general branches
                            // below.
                            var association = rangeVariable.EntityType == null ? null : TypeModel.GetTypeModel(rangeVariable.EntityType).FindFieldModel(member.Member.Name) as AssociationModel;

                            // if the right-hand side of the assignment is an entity type reference and we're not in the context of an association traversal,
                            // we can just use the fk field name instead of joining in the other table and using the identifier, however
                            // if we're using a view-based query plan the fk isn't so simple:
                            if (TypeHelper.IsEntityType(member.Type) && association != null && !rangeVariable.TraverseAssociations)
                            {
                                expression = new PathExpression(rangeVariable.EntityType, association.FKFieldModel.FieldName);
                            }
                            else if (rangeVariable.EntityType != null)
                            {
                                // When Mappings has an entry for the range variable's name, that
                                // string is passed between the entity type and the member name.
                                if (Mappings != null && Mappings.ContainsKey(rangeVariable.Name))
                                {
                                    expression = new PathExpression(rangeVariable.EntityType, Mappings[rangeVariable.Name], member.Member.Name);
                                }
                                else
                                {
                                    expression = new PathExpression(rangeVariable.EntityType, member.Member.Name);
                                }
                            }
                            else
                            {
                                expression = new PathExpression(member.Member.Name);
                            }
                        }
                        else
                        {
                            // A non-forwarding variable builds an untyped path from its
                            // identifier's attribute path, for example j.Name becomes
                            // Customer.Name.
                            expression = new PathExpression(rangeVariable.Identifier.AttributePath + '.' + member.Member.Name);
                        }
                    }
                    else
                    {
                        // No range variable matches, so a plain identifier on the owner's type is
                        // built.
                        expression = CreateIdentifierExpression(member);
                    }
                }
            }
            else
            {
                // The owner is not a member access, typically a lambda parameter as in o.Total, so
                // an identifier on the parameter's type is built.
                expression = CreateIdentifierExpression(member);
            }

            return (QueryExpression)expression;
        }

        /// <summary>
        /// Builds the identifier for a member on an entity, choosing the table type and recording
        /// the owner's name for later alias resolution.
        /// </summary>
        private IdentifierExpression CreateIdentifierExpression(MemberExpression member)
        {
            // If the member expression is a interface, just use member point.
            if (member.Expression.Type.IsInterface)
            {
                // With an interface owner there is no concrete entity type, so the identifier
                // carries only the member name.
                return new IdentifierExpression(member.Member.Name);
            }

            string unmappedParameter = ExtractMemberParameter(member.Expression);
            // A named owner found in Mappings gets the mapped string passed with the owner's type,
            // and it is not recorded as unresolved.
            if (!String.IsNullOrEmpty(unmappedParameter) && this.Mappings != null && this.Mappings.ContainsKey(unmappedParameter))
            {
                return new IdentifierExpression(member.Expression.Type, Mappings[unmappedParameter], member.Member.Name, (IEnumerable<FunctionExpression>)null);
            }

            Type entityType = member.Expression.Type;
            Type declaringType = member.Member.DeclaringType;
            // A member declared on a mapped intermediate type in an inheritance hierarchy, but
            // reached through a subtype, is mapped against its declaring type. Entity itself and
            // types deriving directly from Entity do not trigger this, so members declared there
            // keep the accessed type.
            if (declaringType != entityType && declaringType != typeof(Entity) &&
                declaringType.BaseType != typeof(Entity) &&
                declaringType.IsDefined(typeof(InheritanceMappingAttribute), true))
            {
                // The member's type isn't the same as the declaring type (i.e. the identifier 
                // is being created for an inherited member), and the declaring type is mapped
                // in some sort of inheritance hierarchy. 
                // Use the declaring type as the table from which to map the field. 
                entityType = declaringType;
            }

            IdentifierExpression expression = new IdentifierExpression(entityType, member.Member.Name);
            // Identifiers whose owner has a name but no mapping are queued so ResolveExpressions
            // can later attach an alias by that name.
            if (!String.IsNullOrEmpty(unmappedParameter))
            {
                this.UnresolvedExpressions.Add(new UnresolvedExpressionWithParameter { Parameter = unmappedParameter, Expression = expression });
            }

            return expression;
        }

        /// <summary>
        /// Returns the member name when the owner is a member access, or the parameter name when it
        /// is a parameter. For anything else, such as a call or a constant, it returns null, and
        /// the identifier is then neither mapped nor recorded.
        /// </summary>
        private static string ExtractMemberParameter(Expression expression)
        {
            MemberExpression member = expression as MemberExpression;
            ParameterExpression parameter = expression as ParameterExpression;
            if (member != null)
            {
                return member.Member.Name;
            }

            if (parameter != null)
            {
                return parameter.Name;
            }

            return null;
        }

        /// <summary>
        /// A linear scan where the first variable matching both declaring type and name wins. A
        /// null declaringType matches variables whose DeclaringType is null, such as the one
        /// created in ExtractArgumentBasedCriteria.
        /// </summary>
        private static RangeVariable FindMatchingRangeVariable(IList<RangeVariable> rangeVariables, Type declaringType, string name)
        {
            foreach (RangeVariable variable in rangeVariables)
            {
                if (variable.DeclaringType == declaringType && variable.Name == name)
                {
                    return variable;
                }
            }

            return null;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Simple switch statement")]
        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification = "Doing it in different case clauses")]
        protected QueryExpression ConvertToQueryExpression(LinqQueryPlanExpression plan, Expression expression)
        {
            switch (expression.NodeType)
            {
                case ExpressionType.MemberAccess:
                    // When the member's owner is an entity, the normal member resolution applies,
                    // for example o.Customer or o.Total.
                    if (TypeHelper.IsEntityType(((MemberExpression)expression).Expression.Type))
                    {
                        return this.ExtractMemberCriteria(plan, expression as MemberExpression);
                    }

                    // A non-entity owner exposing an entity-typed member resolves to the Id
                    // identifier of that target entity type.
                    if (TypeHelper.IsEntityType(expression.Type))
                    {
                        // Expression is one direction navitable (many-to-one).
                        // Query translator needs to convert it to FK name.
                        TypeModel typeModel = TypeModel.GetTypeModel(expression.Type);
                        return new IdentifierExpression(expression.Type, typeModel.IdFieldModel.FieldName);
                    }

                    return this.ExtractMemberCriteria(plan, expression as MemberExpression);

                case ExpressionType.Constant:
                    {
                        var constant = (ConstantExpression)expression;
                        // An entity constant is compared through its Id value, so o.Customer ==
                        // someCustomer becomes a comparison with that customer's Id literal.
                        if (TypeHelper.IsEntityType(constant.Type))
                        {
                            return new LiteralExpression(TypeModel.GetTypeModel(TypeHelper.ExtractEntityType(constant.Type)).IdFieldModel.GetValue(constant.Value));
                        }

                        return new LiteralExpression(constant.Value);
                    }

                // Only these binary kinds are converted. Others, such as ExclusiveOr, Power or the
                // shift operators, reach the final throw.
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Coalesce:
                case ExpressionType.Divide:
                case ExpressionType.Equal:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.Modulo:
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                case ExpressionType.NotEqual:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                    return this.ExtractBinaryCriteria(plan, expression as BinaryExpression);

                case ExpressionType.Call:
                    return this.ExtractMethodCriteria(plan, expression as MethodCallExpression);

                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Quote:
                    return this.ConvertToQueryExpression(plan, ((UnaryExpression)expression).Operand);

                case ExpressionType.Lambda:
                    return this.ConvertToQueryExpression(plan, ((LambdaExpression)expression).Body);

                case ExpressionType.Not:
                    return new NegatedExpression(this.ConvertToQueryExpression(plan, ((UnaryExpression)expression).Operand));

                case ExpressionType.Parameter:
                    // An entity-typed parameter stands for its Id column. Any other parameter is
                    // matched by name and by its type's DeclaringType, which is null for
                    // non-nested types. If nothing matches, null is returned as the operand.
                    ParameterExpression exprAsParameter = (ParameterExpression)expression;
                    Type paramType = exprAsParameter.Type;
                    if (TypeHelper.IsEntityType(paramType))
                    {
                        return new IdentifierExpression(paramType, TypeModel.GetTypeModel(paramType).IdFieldModel.FieldName);
                    }

                    RangeVariable rangeVariable = FindMatchingRangeVariable(plan.RangeVariables, expression.Type.DeclaringType, exprAsParameter.Name);
                    if (rangeVariable != null)
                    {
                        return (QueryExpression)rangeVariable.Identifier;
                    }

                    return null;

                case ExpressionType.TypeIs:
                    return this.ExtractDiscriminatorCriteria(plan, (TypeBinaryExpression)expression);

                case ExpressionType.ArrayLength:
                    return this.ExtractArrayLengthCriteria(plan, expression as UnaryExpression);

                case ExpressionType.Conditional:
                    return this.ExtractConditionalCriteria(plan, expression as ConditionalExpression);
            }

            // Every node type not handled above, such as New or Invoke, throws.
            throw new NotSupportedException("This expression type is not supported in LightSpeed 4.0");
        }

        /// <summary>
        /// Finds the association for the navigation at the root of an expression, without skipping
        /// any segments.
        /// </summary>
        protected AssociationModel ExtractAssociation(IList<RangeVariable> rangeVariables, Expression expression)
        {
            return ExtractAssociation(rangeVariables, expression, 0);
        }

        /// <summary>
        /// Walks through the lambda body, a unary operand, a binary's left side, or a call's target
        /// or first argument until it reaches a member access. For o =&gt; o.Customer.Name == "x"
        /// it returns Order's Customer association. A member whose owner is not a member access,
        /// such as o.Customer, gives null.
        /// </summary>
        protected AssociationModel ExtractAssociation(IList<RangeVariable> rangeVariables, Expression expression, int backSegments)
        {
            LambdaExpression lambda = expression as LambdaExpression;
            BinaryExpression binary = expression as BinaryExpression;
            UnaryExpression unary = expression as UnaryExpression;
            MemberExpression member = expression as MemberExpression;
            MethodCallExpression method = expression as MethodCallExpression;

            if (lambda != null)
            {
                return ExtractAssociation(rangeVariables, lambda.Body, backSegments);
            }

            if (unary != null)
            {
                return ExtractAssociation(rangeVariables, unary.Operand, backSegments);
            }

            if (binary != null)
            {
                return ExtractAssociation(rangeVariables, binary.Left, backSegments);
            }

            if (member != null)
            {
                TypeModel typeModel;
                string fieldName;
                Type fieldType;
                switch (member.Expression.NodeType)
                {
                    case ExpressionType.MemberAccess:
                        {
                            MemberExpression source = member.Expression as MemberExpression;
                            // Each back segment moves one member further toward the root. For
                            // o.Customer.Address.City, 0 selects the Address association on
                            // Customer and 1 selects the Customer association on the root.
                            for (int i = 0; i < backSegments; i++)
                            {
                                source = source.Expression as MemberExpression;
                            }

                            // Null is returned when there is no owner left after stepping back, or
                            // when the remaining owner is not an entity type.
                            if (source == null || !TypeHelper.IsEntityType(source.Expression.Type))
                            {
                                return null;
                            }

                            typeModel = TypeModel.GetTypeModel(source.Expression.Type);
                            fieldName = source.Member.Name;
                            fieldType = source.Type;
                            break;
                        }

                    default:
                        {
                            return null;
                        }
                }

                if (typeModel == null)
                {
                    throw new NotSupportedException(StringUtils.FormatInvariant(Resources.TypeIsNotEntityType, typeModel.Type.FullName));
                }

                // An association matches only when both its field name and its target type equal
                // the navigated member's name and type; the first match wins.
                foreach (AssociationModel associationModel in typeModel.AssociationModels)
                {
                    if (associationModel.FieldName == fieldName && associationModel.TargetType == fieldType)
                    {
                        return associationModel;
                    }
                }

                return null;
            }

            if (method != null)
            {
                if (method.Object != null)
                {
                    return this.ExtractAssociation(rangeVariables, method.Object, backSegments);
                }
                else
                {
                    // A static call, such as an extension method, is followed through its first
                    // argument.
                    return this.ExtractAssociation(rangeVariables, method.Arguments[0], backSegments);
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts criteria from a lambda argument. When the lambda's parameter is an entity, it
        /// extracts directly. Otherwise the parameter is resolved through the projector chain: the
        /// last projector, or an elided form of it, must convert to an identifier, and the
        /// parameter name is bound to that identifier while the criteria is extracted. Without
        /// projectors it throws.
        /// </summary>
        protected QueryExpression ExtractArgumentBasedCriteria(LinqQueryPlanExpression plan, IList<LambdaExpression> projectors, Expression expression)
        {
            if (this.ArgumentParameterIsEntityType(expression))
            {
                return this.ExtractCriteria(plan, expression);
            }

            if (projectors.Count > 0)
            {
                var lambda = ExpressionUtils.GetLambda(expression);
                // The lambda body must be a binary expression, since the cast throws otherwise;
                // its left side is treated as one more projection appended to the chain.
                BinaryExpression finalEquality = (BinaryExpression)lambda.Body;
                LambdaExpression equalityLambda = Expression.Lambda(finalEquality.Left, lambda.Parameters[0]);

                List<LambdaExpression> replacedLambdas = new List<LambdaExpression>(projectors.Count + 1);
                replacedLambdas.AddRange(projectors);
                replacedLambdas.Add(equalityLambda);
                var elidedLambdas = ExpressionUtils.ElideSubexpressions(replacedLambdas);
                var firstLambda = projectors[projectors.Count - 1];

                // When elision changes the chain, the last elided lambda becomes the source, and
                // the expression is rebuilt as a parameter of that lambda's result type, with the
                // same name, compared to the original right side.
                if (!replacedLambdas.SequenceEqual(elidedLambdas))
                {
                    firstLambda = elidedLambdas[elidedLambdas.Count - 1];
                    var param = Expression.Parameter(firstLambda.Body.Type, lambda.Parameters[0].Name);
                    var newExpression = Expression.MakeBinary(finalEquality.NodeType, param, finalEquality.Right);
                    expression = Expression.Lambda(newExpression, lambda.Parameters[0]);
                }

                var exprArg = this.ConvertToQueryExpression(plan, firstLambda) as IdentifierExpression;
                if (exprArg == null)
                {
                    throw new NotSupportedException();
                }

                // DeclaringType is null so the variable matches any parameter of a non-nested type
                // by name alone.
                RangeVariable rangeVariable = new RangeVariable { DeclaringType = null, Identifier = exprArg, Name = ExtractFirstParameterName(expression) };
                var oldVariables = plan.RangeVariables;
                // During extraction, only this variable is visible as a range variable. The plan's
                // previous list is put back afterwards.
                plan.RangeVariables = new List<RangeVariable> { rangeVariable };

                var outerExpr = this.ExtractCriteria(plan, expression);
                plan.RangeVariables = oldVariables;
                return outerExpr;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Unwraps unary wrappers such as Quote to reach a lambda and returns its first parameter's
        /// name; a non-lambda throws.
        /// </summary>
        private string ExtractFirstParameterName(Expression expression)
        {
            UnaryExpression unary = expression as UnaryExpression;
            LambdaExpression lambda = expression as LambdaExpression;
            if (unary != null)
            {
                return this.ExtractFirstParameterName(unary.Operand);
            }

            if (lambda != null)
            {
                return lambda.Parameters[0].Name;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Unwraps unary wrappers and reports whether the lambda's first parameter is an entity
        /// type; a non-lambda gives false.
        /// </summary>
        private bool ArgumentParameterIsEntityType(Expression expression)
        {
            UnaryExpression unary = expression as UnaryExpression;
            LambdaExpression lambda = expression as LambdaExpression;

            if (unary != null)
            {
                return this.ArgumentParameterIsEntityType(unary.Operand);
            }

            return lambda != null && TypeHelper.IsEntityType(lambda.Parameters[0].Type);
        }

        /// <summary>
        /// Any binary expression gives Normal, and a method call asks its scalar translator. Quote
        /// is unwrapped, but Convert and every other unary kind throw, unlike in ExtractCriteria.
        /// </summary>
        protected QueryMode ExtractGroupMode(Expression expression)
        {
            LambdaExpression lambda = expression as LambdaExpression;
            UnaryExpression unary = expression as UnaryExpression;
            MethodCallExpression method = expression as MethodCallExpression;
            BinaryExpression binary = expression as BinaryExpression;

            if (lambda != null)
            {
                return this.ExtractGroupMode(lambda.Body);
            }

            if (unary != null)
            {
                if (unary.NodeType == ExpressionType.Not)
                {
                    throw new NotSupportedException("can't handle negation around a where clause in a group by");
                }

                if (unary.NodeType == ExpressionType.Quote)
                {
                    return this.ExtractGroupMode(unary.Operand);
                }

                throw new NotSupportedException();
            }

            if (method != null)
            {
                return this.ExtractMethodGroupMode(method);
            }

            if (binary != null)
            {
                return QueryMode.Normal;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the scalar criteria translators are consulted, so a method that only the
        /// translatable-method table handles throws here.
        /// </summary>
        private QueryMode ExtractMethodGroupMode(MethodCallExpression expression)
        {
            ScalarCriteriaSqo translator = ScalarCriteriaSqo.GetTranslator(expression.Method, _unitOfWork);
            if (translator == null)
            {
                throw ExceptionBuilder.MethodNotSupported(expression.Method);
            }

            return translator.GroupMode;
        }

        protected static string ExtractParameterName(LambdaExpression lambdaExpression)
        {
            return ExtractParameterName(lambdaExpression, 0);
        }

        /// <summary>
        /// A null lambda gives null. An offset past the last parameter makes the Parameters indexer
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        protected static string ExtractParameterName(LambdaExpression lambdaExpression, int offset)
        {
            if (lambdaExpression == null)
            {
                return null;
            }

            return lambdaExpression.Parameters[offset].Name;
        }

        /// <summary>
        /// For each recorded expression whose parameter name is in the map, sets the alias and
        /// pushes it into equal alias-less copies in the query's criteria. Names missing from the
        /// map stay without an alias. The list is cleared either way, so a second call changes
        /// nothing.
        /// </summary>
        protected void ResolveExpressions(LinqQueryPlanExpression plan, Dictionary<string, string> entityTypeAliasMap)
        {
            foreach (UnresolvedExpressionWithParameter unresolvedExpression in plan.UnresolvedExpressions)
            {
                if (entityTypeAliasMap.ContainsKey(unresolvedExpression.Parameter))
                {
                    unresolvedExpression.Expression.EntityTypeAlias = entityTypeAliasMap[unresolvedExpression.Parameter];
                    this.UpdateAllClonedInstances(plan.Query.QueryExpression, unresolvedExpression.Expression);
                }
            }

            plan.UnresolvedExpressions.Clear();
        }

        /// <summary>
        /// Walks logical sides, and a predicate's identifier and right-hand expressions, checking
        /// every kind a node matches. Nodes of none of these three kinds are not descended into.
        /// </summary>
        private void UpdateAllClonedInstances(QueryExpression queryExpression, IAttributePathExpression updatedExpression)
        {
            var logical = queryExpression as LogicalExpression;
            var predicate = queryExpression as PredicateExpression;
            var pathExpr = queryExpression as IAttributePathExpression;
            if (logical != null)
            {
                this.UpdateAllClonedInstances(logical.Lhs, updatedExpression);
                this.UpdateAllClonedInstances(logical.Rhs, updatedExpression);
            }

            if (predicate != null)
            {
                UpdateAllClonedInstances(predicate.IdentifierExpression, updatedExpression);
                foreach (QueryExpression expr in predicate.RhsExpressions)
                {
                    this.UpdateAllClonedInstances(expr, updatedExpression);
                }
            }

            // Only path expressions with no alias yet, and equal to the updated one apart from
            // alias, receive it, so an alias already assigned is never overwritten.
            if (pathExpr != null && string.IsNullOrEmpty(pathExpr.EntityTypeAlias) && pathExpr.EqualExceptForAlias(updatedExpression))
            {
                pathExpr.EntityTypeAlias = updatedExpression.EntityTypeAlias;
            }
        }

        /// <summary>
        /// Uses the same walk as UpdateAllClonedInstances but renames instead of filling in. Only
        /// paths whose alias equals fromAlias change, and paths with a null or empty alias are
        /// never touched.
        /// </summary>
        protected void RemapExpressionAlias(QueryExpression queryExpression, string fromAlias, string toAlias)
        {
            var logical = queryExpression as LogicalExpression;
            var predicate = queryExpression as PredicateExpression;
            var pathExpr = queryExpression as IAttributePathExpression;
            if (logical != null)
            {
                this.RemapExpressionAlias(logical.Lhs, fromAlias, toAlias);
                this.RemapExpressionAlias(logical.Rhs, fromAlias, toAlias);
            }

            if (predicate != null)
            {
                RemapExpressionAlias(predicate.IdentifierExpression, fromAlias, toAlias);
                foreach (QueryExpression expr in predicate.RhsExpressions)
                {
                    this.RemapExpressionAlias(expr, fromAlias, toAlias);
                }
            }

            if (pathExpr != null && !string.IsNullOrEmpty(pathExpr.EntityTypeAlias) && pathExpr.EntityTypeAlias == fromAlias)
            {
                pathExpr.EntityTypeAlias = toAlias;
            }
        }
    }
}
