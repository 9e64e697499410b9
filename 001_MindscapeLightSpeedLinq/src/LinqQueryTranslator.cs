/*
 * Walks a LINQ expression tree and records its meaning in a LinqQueryExecutionPlan instead of
 * rewriting the tree. Each visit pushes one QueryExpression onto the plan's stack, and parent
 * nodes pop their operands right after visiting them. Method calls and special properties are
 * dispatched to translator objects that use the same stack. Member accesses are gathered into a
 * chain until the lambda parameter is reached. Translate then either returns a constant result or
 * executes the plan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Reflection;

namespace Mindscape.LightSpeed.Linq
{
	// Extends an ExpressionVisitor to create a LinqQueryExecutionPlan (that is then used by a QueryStrategy)
    internal sealed class LinqQueryTranslator: ExpressionVisitor
    {
        /// <summary>
        /// Members seen on the way in from the outermost access, so u.Store.Name is recorded as
        /// [Name, Store]. The list is cleared each time a path is pushed.
        /// </summary>
        private List<MemberInfo> _memberChain = new List<MemberInfo>();
        private LinqQueryExecutionPlan _plan;

        internal LinqQueryExecutionPlan Plan
        {
            [DebuggerStepThrough]
            get { return _plan; }
        }

        internal object Translate(Expression expression, IUnitOfWork unitOfWork, string viewName)
        {
            LinqExpressionTracer.Trace(expression);
            _plan = new LinqQueryExecutionPlan(unitOfWork, viewName);
            
            // result of last visit is the result of a query, or a constant expression
            Expression last = Visit(expression);

            // When the whole tree reduces to a constant, its value is returned and the plan is
            // never executed.
            if (last.NodeType == ExpressionType.Constant)
            {
                return ((ConstantExpression)last).Value;
            }

            return _plan.Execute();
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            QueryMethodBase translator = TranslatableExpressions.TranslateMethod(m.Method);
            return translator.PerformVisit(this, m);
        }

        /// <summary>
        /// A parameter literal is encountered, i.e. u in u => u.LastName
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        protected override Expression VisitParameter(ParameterExpression p)
        {
            // A parameter reached with pending members closes a path; a bare parameter stands for
            // the projected value.
            if (_memberChain.Count > 0)
            {
                _plan.PushMemberChain(_memberChain);
                _memberChain.Clear();
            }
            else
            {
                _plan.PushPredicateParameterReference();
            }
            return p;
        }

        protected override Expression VisitBinary(BinaryExpression b)
        {
            Visit(b.Left);
            QueryExpression l = _plan.Pop();
            
            Visit(b.Right);
            QueryExpression r = _plan.Pop();

            PredicateMethodExpression pme = l as PredicateMethodExpression;
            // Visual Basic compiles string comparisons into a CompareString call that is compared
            // with a value. The call's operands replace both sides, so the operator then compares
            // the strings directly.
            if (pme != null && pme.Method == PredicateMethod.VisualBasicStringCompare)
            {
                l = pme.Lhs;
                r = pme.Rhs;
            }

            Operators.BinaryOperatorBase op = TranslatableExpressions.TranslateBinaryOperator(b.NodeType);
            op.PerformVisit(l, r, _plan);

            return b;
        }

        protected override Expression VisitUnary(UnaryExpression u)
        {
            switch (u.NodeType)
            {
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.TypeAs:
                    Visit(u.Operand);
                    break;
                case ExpressionType.Not:
                    Visit(u.Operand);
                    // PopPredicate runs first, so !u.IsActive negates IsActive = true rather than
                    // a bare path.
                    QueryExpression e = _plan.PopPredicate();
                    _plan.Push(!e);
                    break;
                default:
                    throw new NotSupportedException(
                        StringUtils.FormatInvariant("The unary operator '{0}' is not supported", u.NodeType));
            }

            return u;
        }
        
        protected override Expression VisitConstant(ConstantExpression c)
        {
            // The IQueryable constant is the query root and fixes the entity type; every other
            // constant becomes a literal operand.
            IQueryable q = c.Value as IQueryable;
            if (q != null)
            {
                _plan.Query.EntityType = q.ElementType;
            }
            else
            {
                _plan.Push(new LiteralExpression(c.Value));
            }

            return c;
        }

        protected override Expression VisitMemberAccess(MemberExpression m)
        {
            // Registered properties, such as the DateTime parts, are handled by their translators
            // before the path logic runs.
            if (TranslatableExpressions.ShouldTranslateProperty(m.Member))
            {
                PredicateMethods.PredicatePropertyBase translator = TranslatableExpressions.TranslateProperty(m.Member);
                return translator.PerformVisit(this, m);
            }

            // Static members have no owner expression and end in the NotSupportedException below.
            if (m.Expression != null)
            {
                _memberChain.Add(m.Member);

                switch (m.Expression.NodeType)
                {
                    // Recurses outward to the parameter, adding each member on the way; casts are
                    // skipped by visiting their operand.
                    case ExpressionType.MemberAccess:
                        Visit(m.Expression);
                        break;
                    case ExpressionType.Parameter:
                        _plan.PushMemberChain(_memberChain);
                        _memberChain.Clear();
                        break;
                    case ExpressionType.Convert:
                    case ExpressionType.ConvertChecked:
                    case ExpressionType.TypeAs:
                        Visit(((UnaryExpression)m.Expression).Operand);
                        break;
                }
                
                return m;
            }

            throw new NotSupportedException(StringUtils.FormatInvariant("The member '{0}' is not supported", m.Member.Name));
        }

        protected override NewExpression VisitNew(NewExpression nex)
        {
            foreach (var arg in nex.Arguments)
            {
                // A queryable constructor argument would be a nested select, which is rejected.
                if (typeof(IQueryable).IsAssignableFrom(arg.Type))
                {
                    throw ExceptionBuilder.NestedSelectsNotSupported();
                }
            }

            return base.VisitNew(nex);
        }
    }
}
