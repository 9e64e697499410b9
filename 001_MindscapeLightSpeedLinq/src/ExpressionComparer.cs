/*
 * Compares and hashes LINQ expression trees by structure rather than by reference, so two
 * separately built trees can count as equal. Equality flattens the second tree into a queue in
 * visit order, then walks the first tree in the same order. Each node is matched against the head
 * of that queue on node kind, result type and node-specific details such as member, method or
 * constant value. Hashing walks one tree and folds each visited node into a running value. Every
 * call builds a fresh visitor, so the comparer itself keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.Reflection;
using Mindscape.LightSpeed.Linq.Plan;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq
{
	internal class ExpressionComparer : IEqualityComparer<Expression>
    {
        /// <summary>
        /// One instance checks one pair of trees. All the work happens in the constructor, and
        /// IsEqual holds the outcome afterwards: it starts true, and any mismatch sets it to false
        /// for good.
        /// </summary>
        private class ExpressionEqualityCheckingVisitor : ExpressionVisitor
        {
            public ExpressionEqualityCheckingVisitor(Expression first, Expression second)
            {
                IsEqual = true;

                // Create a copy of the comparand
                _comparandExpressions = Lineariser.Linearise(second);

                // Start matching
                Visit(first);

                // The comparand should have been completely consumed at this point
                if (_comparandExpressions.Count != 0)
                {
                    MarkNotEqual();
                }
            }

            public bool IsEqual { get; private set; }

            /// <summary>
            /// Nodes of the second tree, parents before children, consumed from the front as the
            /// first tree is walked.
            /// </summary>
            private readonly Queue<Expression> _comparandExpressions;
            /// <summary>
            /// The second-tree node paired with the first-tree node now being visited. It is
            /// overwritten whenever a child is visited, so each VisitX override reads it before
            /// visiting children.
            /// </summary>
            private Expression _currentComparand;

            private void MarkNotEqual()
            {
                IsEqual = false;
            }

            /// <summary>
            /// Compares with the type's default equality and records any mismatch; the returned
            /// boolean lets callers stop early.
            /// </summary>
            private bool AreEqual<T>(T first, T second)
            {
                if (!EqualityComparer<T>.Default.Equals(first, second))
                {
                    MarkNotEqual();
                    return false;
                }

                return true;
            }

            private bool AreSameSize<T>(ReadOnlyCollection<T> first, ReadOnlyCollection<T> second)
            {
                return AreEqual(first.Count, second.Count);
            }

            private bool IsNonNull(object obj)
            {
                if (obj == null)
                {
                    MarkNotEqual();
                    return false;
                }

                return true;
            }

            private bool AreSameType(Expression first, Expression second)
            {
                if (!AreEqual(first.NodeType, second.NodeType))
                    return false;

                if (!AreEqual(first.Type, second.Type))
                    return false;

                return true;
            }

            private bool AreListEqual<T>(ReadOnlyCollection<T> first, ReadOnlyCollection<T> second)
            {
                if (first == null && second == null)
                    return true;
                if (first == null && second != null || first != null && second == null)
                    return false;

                if (!AreSameSize(first, second))
                    return false;

                EqualityComparer<T> comparer = EqualityComparer<T>.Default;
                for (int i = 0; i < first.Count; i++)
                {
                    if (!comparer.Equals(first[i], second[i]))
                    {
                        MarkNotEqual();
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Returns null once the queue is empty, which Visit treats as a mismatch because the
            /// first tree still has nodes left.
            /// </summary>
            private Expression PeekComparand()
            {
                if (_comparandExpressions.Count == 0)
                    return null;

                return _comparandExpressions.Peek();
            }

            private Expression PopComparand()
            {
                return _comparandExpressions.Dequeue();
            }

            /// <summary>
            /// The cast relies on Visit having already matched NodeType, so the comparand has the
            /// same node kind as the node being visited.
            /// </summary>
            private T CurrentComparandAs<T>() where T : Expression
            {
                return (T)_currentComparand;
            }

            /// <summary>
            /// For each non-null node of the first tree, this stops if a mismatch is already
            /// recorded and fails if the second tree has run out. It then checks node kind and
            /// result type, and only then consumes the comparand and lets the base visitor dispatch
            /// to the kind-specific override and on to the children.
            /// </summary>
            internal override Expression Visit(Expression exp)
            {
                if (exp == null)
                    return exp;

                if (!IsEqual)
                    return exp;

                _currentComparand = PeekComparand();
                if (!IsNonNull(_currentComparand))
                    return exp;

                if (!AreSameType(_currentComparand, exp))
                    return exp;

                // Popping after the type check but before base.Visit keeps the queue head aligned
                // with the first child that base.Visit visits next.
                PopComparand();

                return base.Visit(exp);
            }

            protected override Expression VisitBinary(BinaryExpression binary)
            {
                // Read before base.VisitBinary visits the operands, because those visits replace
                // the current comparand.
                BinaryExpression compBinary = CurrentComparandAs<BinaryExpression>();

                if (!AreEqual(binary.IsLifted, compBinary.IsLifted))
                    return binary;
                if (!AreEqual(binary.IsLiftedToNull, compBinary.IsLiftedToNull))
                    return binary;
                if (!AreEqual(binary.Method, compBinary.Method))
                    return binary;

                return base.VisitBinary(binary);
            }

            protected override Expression VisitConstant(ConstantExpression constant)
            {
                ConstantExpression compConstant = CurrentComparandAs<ConstantExpression>();

                // Values are compared with their own Equals, so two boxed integers 5 match, while
                // two distinct objects without value equality do not.
                if (!AreEqual(constant.Value, compConstant.Value))
                    return constant;

                return base.VisitConstant(constant);
            }

            protected override Expression VisitMemberAccess(MemberExpression member)
            {
                MemberExpression compMember = CurrentComparandAs<MemberExpression>();

                if (!AreEqual(member.Member, compMember.Member))
                    return member;

                return base.VisitMemberAccess(member);
            }

            protected override Expression VisitMethodCall(MethodCallExpression methodCall)
            {
                MethodCallExpression compMethodCall = CurrentComparandAs<MethodCallExpression>();

                if (!AreEqual(methodCall.Method, compMethodCall.Method))
                    return methodCall;

                return base.VisitMethodCall(methodCall);
            }

            protected override NewExpression VisitNew(NewExpression nex)
            {
                NewExpression compNewExpression = CurrentComparandAs<NewExpression>();

                if (!AreEqual(nex.Constructor, compNewExpression.Constructor))
                    return nex;

                // Members are compared position by position, so an anonymous type's members must
                // appear in the same order in both trees.
                if (!AreListEqual(nex.Members, compNewExpression.Members))
                    return nex;

                return base.VisitNew(nex);
            }

            protected override Expression VisitParameter(ParameterExpression parameter)
            {
                ParameterExpression compParameter = CurrentComparandAs<ParameterExpression>();

                // Parameters match by name, not by identity: x => x.Id built twice matches itself,
                // but y => y.Id does not match x => x.Id.
                if (!AreEqual(parameter.Name, compParameter.Name))
                    return parameter;

                return base.VisitParameter(parameter);
            }

            protected override Expression VisitTypeIs(TypeBinaryExpression binary)
            {
                TypeBinaryExpression compBinary = CurrentComparandAs<TypeBinaryExpression>();

                if (!AreEqual(binary.TypeOperand, compBinary.TypeOperand))
                    return binary;

                return base.VisitTypeIs(binary);
            }

            protected override Expression VisitUnary(UnaryExpression unary)
            {
                UnaryExpression compUnary = CurrentComparandAs<UnaryExpression>();

                if (!AreEqual(unary.IsLifted, compUnary.IsLifted))
                    return unary;
                if (!AreEqual(unary.IsLiftedToNull, compUnary.IsLiftedToNull))
                    return unary;
                if (!AreEqual(unary.Method, compUnary.Method))
                    return unary;

                return base.VisitUnary(unary);
            }

            /// <summary>
            /// Produces the queue of non-null nodes in the order the base visitor reaches them,
            /// parent before children, which is the order the equality walk visits the first tree.
            /// </summary>
            private class Lineariser : ExpressionVisitor
            {
                private Queue<Expression> _expressions = new Queue<Expression>();

                internal override Expression Visit(Expression exp)
                {
                    if (exp != null)
                        _expressions.Enqueue(exp);

                    return base.Visit(exp);
                }

                public static Queue<Expression> Linearise(Expression expr)
                {
                    Lineariser lineariser = new Lineariser();
                    lineariser.Visit(expr);

                    return lineariser._expressions;
                }
            }
        }

        /// <summary>
        /// Accumulates one hash over a whole tree. Each overridden VisitX folds in its node and
        /// then lets the base visitor go on to the children, so the order of nodes affects the
        /// result. Node kinds without an override here add nothing of their own.
        /// </summary>
        private class ExpressionHashingVisitor : ExpressionVisitor
        {
            public int HashCode { get; private set; }

            private void UpdateHashCodeWith(Expression node, int localContribution)
            {
                // Each step multiplies the previous total by 71 and adds the weighted type and
                // node-kind hashes plus the local part. For the first node the total is 0, so the
                // result is 37 × typeHash + 17 × kindHash + local.
                HashCode = (71 * HashCode) + (37 * node.Type.GetHashCode()) + (17 * node.NodeType.GetHashCode()) + localContribution;
            }

            protected override Expression VisitBinary(BinaryExpression binary)
            {
                // The flags add 1 when the operator is not lifted and 2 when it is not lifted to
                // null, so a plain operator with no method contributes 3.
                int subhash = (binary.IsLifted ? 0 : 1) + (binary.IsLiftedToNull ? 0 : 2) + (binary.Method == null ? 0 : binary.Method.GetHashCode());
                UpdateHashCodeWith(binary, subhash);
                return base.VisitBinary(binary);
            }

            protected override Expression VisitConditional(ConditionalExpression conditional)
            {
                UpdateHashCodeWith(conditional, 0);
                return base.VisitConditional(conditional);
            }

            protected override Expression VisitConstant(ConstantExpression constant)
            {
                int subhash;

                object value = constant.Value;

                if (value == null)
                    subhash = 0;
                else
                {
                    // A LinqQuery<T> constant contributes only its element type's hash, so
                    // constants for two queries over the same entity type add the same amount.
                    if (value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(LinqQuery<>))
                        subhash = value.GetType().GetGenericArguments()[0].GetHashCode();
                    else
                        subhash = value.GetHashCode();
                }

                UpdateHashCodeWith(constant, subhash);
                return base.VisitConstant(constant);
            }

            protected override Expression VisitInvocation(InvocationExpression iv)
            {
                UpdateHashCodeWith(iv, 0);
                return base.VisitInvocation(iv);
            }

            protected override Expression VisitLambda(LambdaExpression lambda)
            {
                UpdateHashCodeWith(lambda, 0);
                return base.VisitLambda(lambda);
            }

            protected override Expression VisitListInit(ListInitExpression init)
            {
                UpdateHashCodeWith(init, 0);
                return base.VisitListInit(init);
            }

            protected override Expression VisitMemberAccess(MemberExpression member)
            {
                UpdateHashCodeWith(member, member.Member.GetHashCode());
                return base.VisitMemberAccess(member);
            }

            protected override Expression VisitMemberInit(MemberInitExpression init)
            {
                UpdateHashCodeWith(init, 0);
                return base.VisitMemberInit(init);
            }

            protected override Expression VisitMethodCall(MethodCallExpression methodCall)
            {
                UpdateHashCodeWith(methodCall, methodCall.Method.GetHashCode());
                return base.VisitMethodCall(methodCall);
            }

            protected override NewExpression VisitNew(NewExpression nex)
            {
                int subhash = nex.Constructor == null ? 0 : nex.Constructor.GetHashCode();
                if (nex.Members != null)
                {
                    foreach (MemberInfo member in nex.Members)
                    {
                        // Members are folded in order with factor 19, so reordering the members
                        // generally changes the result.
                        subhash = 19 * subhash + member.GetHashCode();
                    }
                }

                UpdateHashCodeWith(nex, subhash);
                return base.VisitNew(nex);
            }

            protected override Expression VisitNewArray(NewArrayExpression na)
            {
                UpdateHashCodeWith(na, 0);
                return base.VisitNewArray(na);
            }

            protected override Expression VisitParameter(ParameterExpression parameter)
            {
                UpdateHashCodeWith(parameter, parameter.Name == null ? 0 : parameter.Name.GetHashCode());
                return base.VisitParameter(parameter);
            }

            protected override Expression VisitTypeIs(TypeBinaryExpression binary)
            {
                UpdateHashCodeWith(binary, binary.TypeOperand.GetHashCode());
                return base.VisitTypeIs(binary);
            }

            protected override Expression VisitUnary(UnaryExpression unary)
            {
                int subhash = (unary.IsLifted ? 0 : 1) + (unary.IsLiftedToNull ? 0 : 2) + (unary.Method == null ? 0 : unary.Method.GetHashCode());
                UpdateHashCodeWith(unary, subhash);

                return base.VisitUnary(unary);
            }
        }

		/// <summary>
		/// Shared instance; it can be reused because each Equals and GetHashCode call creates its
		/// own visitor.
		/// </summary>
		public static readonly ExpressionComparer Instance = new ExpressionComparer();

		/// <summary>
		/// The second argument is flattened and the first is walked against it; the result is read
		/// from IsEqual once the constructor returns.
		/// </summary>
		public bool Equals(Expression x, Expression y)
        {
            ExpressionEqualityCheckingVisitor visitor = new ExpressionEqualityCheckingVisitor(x, y);
            return visitor.IsEqual;
        }

        /// <summary>
        /// Starts from zero and returns the total after one walk of the tree.
        /// </summary>
        public int GetHashCode(Expression obj)
        {
            ExpressionHashingVisitor visitor = new ExpressionHashingVisitor();
            visitor.Visit(obj);

            return visitor.HashCode;
        }
	}
}
