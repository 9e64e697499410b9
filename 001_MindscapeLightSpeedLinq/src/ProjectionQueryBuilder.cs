/*
 * Walks the select expression of a LINQ query, adds the needed columns to the plan's query
 * projection and picks a builder that turns each data record into the projected result. Member
 * accesses, method calls, binary, conditional and array-length expressions become one column read
 * by a ScalarBuilder. New expressions and member initialisers become one column per value, read by
 * an anonymous or named type builder. Members of the plan's entity type are read through that
 * field's database converter; other values pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Operators;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
    internal class ProjectionQueryBuilder : Plan.ExpressionVisitor
    {
        private readonly SingleQueryPlan _plan;
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Set by whichever visit method handles the expression, and read afterwards through
        /// Projection.
        /// </summary>
        private IProjectionBuilder _builder;

        private static readonly Func<Object, Object> IdentityFunc = o => o;

        public ProjectionQueryBuilder(SingleQueryPlan plan, IUnitOfWork unitOfWork)
        {
            _plan = plan;
            _unitOfWork = unitOfWork;
        }

        public IProjectionBuilder Projection { get { return _builder; } }

        /// <summary>
        /// A member access becomes one column, converted by the entity field's converter when the
        /// member belongs to the entity type.
        /// </summary>
        protected override Expression VisitMemberAccess(MemberExpression member)
        {
            _plan.Query.Projection.Add(CreateProjectionQueryExpression(member));

            _builder = new ScalarBuilder(member.Type, MakeFieldMapper(_plan.EntityType, member));

            return member;
        }

        protected override Expression VisitMethodCall(MethodCallExpression methodCall)
        {
		    var expression = CreateProjectionQueryExpression(methodCall);
			_plan.Query.Projection.Add(expression);

            // The method call is translated into one projected column, and its value is taken as
            // the reader returns it.
            _builder = new ScalarBuilder(methodCall.Type, IdentityFunc);

            return methodCall;
        }

        protected override NewExpression VisitNew(NewExpression nex)
        {
            List<QueryExpression> fields = new List<QueryExpression>();
            
            // Each constructor argument becomes a projected field in order, so argument i reads
            // value i; mapping functions come from the same argument list so the two stay aligned.
            foreach (var arg in nex.Arguments)
            {
                var projectedField = CreateProjectionQueryExpression(arg);
                fields.Add(projectedField);
            }

            var builder = new AnonymousTypeBuilder(nex, MakeFieldMapper(_plan.EntityType, nex));
            builder.LoadConstructorArguments(_plan.Query, fields);
            _builder = builder;

            return nex;
        }

        protected override Expression VisitMemberInit(MemberInitExpression init)
        {
            List<QueryExpression> fields = new List<QueryExpression>();

            foreach (var arg in init.NewExpression.Arguments)
            {
                var projectedField = CreateProjectionQueryExpression(arg);
                fields.Add(projectedField);
            }

            // Bindings are appended after the constructor arguments, matching the index offset
            // used by NamedTypeBuilder. Any binding other than a plain assignment throws.
            foreach (var memberBinding in init.Bindings)
            {
                switch (memberBinding.BindingType)
                {
                    case MemberBindingType.Assignment:
                        MemberAssignment assignment = (MemberAssignment)memberBinding;
                        var projectedField = CreateProjectionQueryExpression(assignment.Expression);
                        fields.Add(projectedField);
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }

            var builder = new NamedTypeBuilder(init, MakeFieldMapper(_plan.EntityType, init));
            builder.LoadConstructorArguments(_plan.Query, fields);
            _builder = builder;

			return init;
        }

        protected override Expression VisitBinary(BinaryExpression binary)
        {
            QueryExpression left = CreateProjectionQueryExpression(binary.Left);
            QueryExpression right = CreateProjectionQueryExpression(binary.Right);

            // Both sides have already been translated, and the operator combines them into one
            // provider-specific column; a node type with no translation throws.
            BinaryOperatorBase op = TranslatableOperators.TranslateBinaryOperator(binary.NodeType, binary.Type);
            if (op == null)
                throw ExceptionBuilder.BinaryOperatorNotSupported(binary.NodeType);

            var queryExpression = op.Apply(left, right, _unitOfWork.Context.DataProvider);
            _plan.Query.Projection.Add(queryExpression);
            
            _builder = new ScalarBuilder(binary.Type, IdentityFunc);

            return binary;
        }

        protected override Expression VisitConditional(ConditionalExpression conditional)
        {
            _plan.Query.Projection.Add(CreateProjectionQueryExpression(conditional));

            _builder = new ScalarBuilder(conditional.Type, IdentityFunc);

            return conditional;
        }

        protected override Expression VisitUnary(UnaryExpression unary)
        {
            if (unary.NodeType == ExpressionType.ArrayLength)
            {
                QueryExpression query = CreateProjectionQueryExpression(unary);
                _plan.Query.Projection.Add(query);

                _builder = new ScalarBuilder(typeof(Int32), IdentityFunc);
                return unary;
            }
            else
            {
                // Other unary nodes go through the base visitor, which can set _builder through
                // the methods here. A Convert over a scalar then rebuilds the builder for the cast
                // type, keeping the field converter when the operand is a member access.
                Expression visited = base.VisitUnary(unary);
                if (unary.NodeType == ExpressionType.Convert && _builder is ScalarBuilder)
                    _builder = new ScalarBuilder(unary.Type, unary.Operand is MemberExpression ? MakeFieldMapper(_plan.EntityType, (MemberExpression)unary.Operand) : IdentityFunc);
                return visited;
            }
        }

        private QueryExpression CreateProjectionQueryExpression(Expression expression)
        {
            var projectionBuilder = new ProjectionQueryExpressionBuilder(_plan, _unitOfWork);

            QueryExpression projectionQueryExpression = projectionBuilder.CreateProjectionQueryExpression(expression);

            return projectionQueryExpression;
        }

        private static Func<Object, Object> MakeFieldMapper(Type entityType, MemberExpression member)
        {
            // Only members declared on the entity type or one of its base types are looked up; a
            // member with no field model, or from another type, passes through unchanged.
            if (member.Member.DeclaringType.IsAssignableFrom(entityType))
            {
                TypeModel typeModel = TypeModel.GetTypeModel(entityType);
                FieldModel fieldModel = typeModel.FindFieldModel(member.Member.Name);

                if (fieldModel != null)
                {
                    IFieldConverter converter = fieldModel.GetConverter();
                    return converter.ConvertFromDatabase;
                }
            }

            return IdentityFunc;
        }

        private static IEnumerable<Func<Object, Object>> MakeFieldMapper(Type entityType, NewExpression nex)
        {
            foreach (var expr in nex.Arguments)
            {
                // Non-member arguments get the pass-through function, so every argument still has
                // exactly one mapping entry.
                if (expr.NodeType == ExpressionType.MemberAccess)
                    yield return MakeFieldMapper(entityType, (MemberExpression)expr);
                else yield return IdentityFunc;
            }
        }

        private static IEnumerable<Func<Object, Object>> MakeFieldMapper(Type entityType, MemberInitExpression init)
        {
            // Argument mappers come first and binding mappers after, matching the field order
            // built in VisitMemberInit.
            return MakeFieldMapper(entityType, init.NewExpression).Concat(MakeFieldMapper(entityType, init.Bindings));
        }

        private static IEnumerable<Func<Object, Object>> MakeFieldMapper(Type entityType, ReadOnlyCollection<MemberBinding> bindings)
        {
            // This iterator is lazy, so a non-assignment binding only throws when the sequence is
            // enumerated, which happens in ProjectedTypeBuilder's constructor.
            foreach (var binding in bindings)
            {
                switch (binding.BindingType)
                {
                    case MemberBindingType.Assignment:
                        Expression sourceExpr = ((MemberAssignment)binding).Expression;
                        if (sourceExpr.NodeType == ExpressionType.MemberAccess)
                            yield return MakeFieldMapper(entityType, (MemberExpression)sourceExpr);
                        else
                            yield return IdentityFunc;
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }
        }
    }
}
