/*
 * Walks a LINQ expression tree and rebuilds only the nodes whose children changed. Visit
 * dispatches on NodeType to one protected virtual method per node kind; each visits its children
 * first and returns the original node when every child comes back as the same reference, or builds
 * a new node through the Expression factory methods when one does not. Subclasses override single
 * Visit methods to rewrite nodes, and a changed reference is what makes each parent above it be
 * rebuilt. Argument, binding and initializer lists share VisitList, which keeps the original
 * collection unless an item changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace Mindscape.LightSpeed.Linq.Plan
{
    internal abstract class ExpressionVisitor
    {
        internal virtual Expression Visit(Expression exp)
        {
            // Null children, such as the Object of a static method call or a Conversion a binary
            // node lacks, come back as null, so the callers below need no checks of their own.
            if (exp == null)
                return exp;

            // Each case casts to the node class that the expression library uses for that node
            // type, so the casts cannot fail for nodes it built.
            switch (exp.NodeType)
            {
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                case ExpressionType.Not:
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.ArrayLength:
                case ExpressionType.Quote:
                case ExpressionType.TypeAs:
                case ExpressionType.UnaryPlus:
                    return VisitUnary((UnaryExpression)exp);
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                case ExpressionType.Divide:
                case ExpressionType.Modulo:
                case ExpressionType.Power:
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.Coalesce:
                // ArrayIndex with a single index is a BinaryExpression; the multi-index form has
                // node type Call and goes to VisitMethodCall.
                case ExpressionType.ArrayIndex:
                case ExpressionType.RightShift:
                case ExpressionType.LeftShift:
                case ExpressionType.ExclusiveOr:
                    return VisitBinary((BinaryExpression)exp);
                case ExpressionType.TypeIs:
                    return VisitTypeIs((TypeBinaryExpression)exp);
                case ExpressionType.Conditional:
                    return VisitConditional((ConditionalExpression)exp);
                case ExpressionType.Constant:
                    return VisitConstant((ConstantExpression)exp);
                case ExpressionType.Parameter:
                    return VisitParameter((ParameterExpression)exp);
                case ExpressionType.MemberAccess:
                    return VisitMemberAccess((MemberExpression)exp);
                case ExpressionType.Call:
                    return VisitMethodCall((MethodCallExpression)exp);
                case ExpressionType.Lambda:
                    return VisitLambda((LambdaExpression)exp);
                case ExpressionType.New:
                    return VisitNew((NewExpression)exp);
                case ExpressionType.NewArrayInit:
                case ExpressionType.NewArrayBounds:
                    return VisitNewArray((NewArrayExpression)exp);
                case ExpressionType.Invoke:
                    return VisitInvocation((InvocationExpression)exp);
                case ExpressionType.MemberInit:
                    return VisitMemberInit((MemberInitExpression)exp);
                case ExpressionType.ListInit:
                    return VisitListInit((ListInitExpression)exp);
                // Nodes of any other type are returned without visiting their children, so a
                // rewrite made by a subclass never reaches inside them.
                default:
                    // query plans and other node kinds pass through unchanged
                    return exp;
            }
        }

        protected virtual Expression VisitUnary(UnaryExpression u)
        {
            // Rebuilding keeps the node type, result type and method, so Convert(x, typeof(long))
            // with a rewritten x still yields long.
            Expression operand = Visit(u.Operand);
            if (operand != u.Operand)
                return Expression.MakeUnary(u.NodeType, operand, u.Type, u.Method);
            return u;
        }

        protected virtual Expression VisitBinary(BinaryExpression b)
        {
            Expression left = Visit(b.Left);
            Expression right = Visit(b.Right);
            // Conversion is the lambda that only some Coalesce nodes carry; for every other node
            // it is null and stays null.
            Expression conversion = Visit(b.Conversion);
            if (left != b.Left || right != b.Right || conversion != b.Conversion)
            {
                // The MakeBinary overload used below takes no conversion, so a coalesce that has
                // one is rebuilt through Expression.Coalesce to keep it.
                if (b.NodeType == ExpressionType.Coalesce && b.Conversion != null)
                    return Expression.Coalesce(left, right, conversion as LambdaExpression);
                // IsLiftedToNull and Method are passed through so lifted comparisons and
                // user-defined operators keep their meaning.
                return Expression.MakeBinary(b.NodeType, left, right, b.IsLiftedToNull, b.Method);
            }
            return b;
        }

        protected virtual Expression VisitTypeIs(TypeBinaryExpression b)
        {
            Expression expr = Visit(b.Expression);
            if (expr != b.Expression)
                return Expression.TypeIs(expr, b.TypeOperand);
            return b;
        }

        protected virtual Expression VisitConstant(ConstantExpression c)
        {
            // A constant has no children, so the base returns it as is.
            return c;
        }

        protected virtual Expression VisitConditional(ConditionalExpression c)
        {
            // All three branches are visited even when the test alone changed.
            Expression test = Visit(c.Test);
            Expression ifTrue = Visit(c.IfTrue);
            Expression ifFalse = Visit(c.IfFalse);
            if (test != c.Test || ifTrue != c.IfTrue || ifFalse != c.IfFalse)
                return Expression.Condition(test, ifTrue, ifFalse);
            return c;
        }

        protected virtual Expression VisitParameter(ParameterExpression p)
        {
            return p;
        }

        protected virtual Expression VisitMemberAccess(MemberExpression m)
        {
            // A static member has a null Expression, which Visit returns unchanged, so no new node
            // is built.
            Expression exp = Visit(m.Expression);
            if (exp != m.Expression)
                return Expression.MakeMemberAccess(exp, m.Member);
            return m;
        }

        protected virtual Expression VisitMethodCall(MethodCallExpression m)
        {
            Expression obj = Visit(m.Object);
            IEnumerable<Expression> args = VisitExpressionList(m.Arguments);
            // VisitExpressionList returns the very collection it was given when nothing changed,
            // so reference inequality here means some argument was rewritten.
            if (obj != m.Object || args != m.Arguments)
                return Expression.Call(obj, m.Method, args);
            return m;
        }

        private ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> original)
        {
            return VisitList(original, Visit);
        }

        // rebuilds the list only when a member changed
        private static ReadOnlyCollection<T> VisitList<T>(ReadOnlyCollection<T> original, Func<T, T> visit) where T : class
        {
            // The copy is made lazily. With three items where only the second changes: no list
            // after item 0; at item 1 the list starts as [item0] via Take(1) and gets the new
            // item; item 2 is appended, giving a new collection of three. With no change the
            // original comes back and callers see it as unchanged by reference.
            List<T> list = null;
            for (int i = 0; i < original.Count; i++)
            {
                T item = visit(original[i]);
                if (list == null && item != original[i])
                    list = new List<T>(original.Take(i));
                if (list != null)
                    list.Add(item);
            }
            return list != null ? list.AsReadOnly() : original;
        }

        private MemberBinding VisitBinding(MemberBinding binding)
        {
            switch (binding.BindingType)
            {
                // Assignment visits the assigned value, as in new A { B = x + 1 }.
                case MemberBindingType.Assignment:
                    var assignment = (MemberAssignment)binding;
                    Expression e = Visit(assignment.Expression);
                    return e != assignment.Expression ? Expression.Bind(assignment.Member, e) : assignment;
                // Nested bindings such as new A { B = { C = 1 } } recurse through
                // VisitBindingList.
                case MemberBindingType.MemberBinding:
                    var member = (MemberMemberBinding)binding;
                    IEnumerable<MemberBinding> bindings = VisitBindingList(member.Bindings);
                    return bindings != member.Bindings ? Expression.MemberBind(member.Member, bindings) : member;
                // The only remaining binding type is a list binding, such as new A { Items = { 1,
                // 2 } }, whose Add calls are visited as element initializers.
                default:
                    var list = (MemberListBinding)binding;
                    IEnumerable<ElementInit> initializers = VisitElementInitializerList(list.Initializers);
                    return initializers != list.Initializers ? Expression.ListBind(list.Member, initializers) : list;
            }
        }

        private ReadOnlyCollection<MemberBinding> VisitBindingList(ReadOnlyCollection<MemberBinding> original)
        {
            return VisitList(original, VisitBinding);
        }

        private ReadOnlyCollection<ElementInit> VisitElementInitializerList(ReadOnlyCollection<ElementInit> original)
        {
            // Each initializer is one Add call; only its arguments are visited, and the Add method
            // is kept.
            return VisitList(original, init =>
            {
                ReadOnlyCollection<Expression> args = VisitExpressionList(init.Arguments);
                return args != init.Arguments ? Expression.ElementInit(init.AddMethod, args) : init;
            });
        }

        protected virtual Expression VisitLambda(LambdaExpression lambda)
        {
            // Only the body is visited; the rebuilt lambda reuses the original parameter list and
            // delegate type.
            Expression body = Visit(lambda.Body);
            if (body != lambda.Body)
                return Expression.Lambda(lambda.Type, body, lambda.Parameters);
            return lambda;
        }

        /// <summary>
        /// Returns NewExpression rather than Expression because VisitMemberInit and VisitListInit
        /// need a constructor node to rebuild around.
        /// </summary>
        protected virtual NewExpression VisitNew(NewExpression nex)
        {
            IEnumerable<Expression> args = VisitExpressionList(nex.Arguments);
            if (args != nex.Arguments)
            {
                // Anonymous-type constructors carry Members; keeping them preserves the
                // member-to-argument pairing that LinqQueryPlanExpression.ExtractRangeVariables
                // reads.
                if (nex.Members != null)
                    return Expression.New(nex.Constructor, args, nex.Members);
                return Expression.New(nex.Constructor, args);
            }
            return nex;
        }

        protected virtual Expression VisitMemberInit(MemberInitExpression init)
        {
            NewExpression n = VisitNew(init.NewExpression);
            IEnumerable<MemberBinding> bindings = VisitBindingList(init.Bindings);
            if (n != init.NewExpression || bindings != init.Bindings)
                return Expression.MemberInit(n, bindings);
            return init;
        }

        protected virtual Expression VisitListInit(ListInitExpression init)
        {
            NewExpression n = VisitNew(init.NewExpression);
            IEnumerable<ElementInit> initializers = VisitElementInitializerList(init.Initializers);
            if (n != init.NewExpression || initializers != init.Initializers)
                return Expression.ListInit(n, initializers);
            return init;
        }

        protected virtual Expression VisitNewArray(NewArrayExpression na)
        {
            IEnumerable<Expression> exprs = VisitExpressionList(na.Expressions);
            if (exprs != na.Expressions)
            {
                // Both array forms take the element type from the array type; NewArrayInit's list
                // holds the elements, NewArrayBounds's holds the dimension sizes.
                if (na.NodeType == ExpressionType.NewArrayInit)
                    return Expression.NewArrayInit(na.Type.GetElementType(), exprs);
                return Expression.NewArrayBounds(na.Type.GetElementType(), exprs);
            }
            return na;
        }

        protected virtual Expression VisitInvocation(InvocationExpression iv)
        {
            // Arguments are visited before the invoked expression, which fixes the order in which
            // a subclass sees them.
            IEnumerable<Expression> args = VisitExpressionList(iv.Arguments);
            Expression expr = Visit(iv.Expression);
            if (args != iv.Arguments || expr != iv.Expression)
                return Expression.Invoke(expr, args);
            return iv;
        }
    }
}
