/*
 * Rewrites a query expression tree so that every deferred path, identifier and predicate node is
 * resolved against the one entity type given at construction. The internal Visit(QueryExpression)
 * sends each node by its runtime type to a typed overload. Logical, negated and predicate nodes
 * are rebuilt from visited children. Literals and plain identifiers pass through as the same
 * instances, and deferred nodes call their own Resolve with the stored type. A node of any other
 * kind stops the walk with InvalidOperationException.
 */
using System;
using System.Linq;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Properties;

namespace Mindscape.LightSpeed.Linq
{
    internal class DeferredPathResolver : IExpressionVisitor<QueryExpression>
    {
        private readonly Type _resolvingType;

        public DeferredPathResolver(Type resolvingType)
        {
            _resolvingType = resolvingType;
        }

        /// <summary>
        /// The type tests run in the order written and the first match wins, so a node that passes
        /// more than one test is handled by the earlier branch.
        /// </summary>
        internal QueryExpression Visit(QueryExpression expression)
        {
            // ReferenceEquals checks for null without using any overloaded equality on the query
            // types; a null subtree stays null in the rebuilt tree.
            if (ReferenceEquals(expression, null)) return null;

            if (Equals(expression as LogicalExpression, null) == false) return Visit((LogicalExpression)expression);
            if (Equals(expression as PredicateExpression, null) == false) return Visit((PredicateExpression)expression);
            if (Equals(expression as LiteralExpression, null) == false) return Visit((LiteralExpression)expression);
            if (Equals(expression as NegatedExpression, null) == false) return Visit((NegatedExpression)expression);
            if (Equals(expression as DeferredPathExpression, null) == false) return Visit((DeferredPathExpression)expression);
            if (Equals(expression as DeferredPredicateExpression, null) == false) return Visit((DeferredPredicateExpression)expression);
            if (Equals(expression as DeferredIdentifierExpression, null) == false) return Visit((DeferredIdentifierExpression)expression);
            if (Equals(expression as IdentifierExpression, null) == false) return Visit((IdentifierExpression)expression);
            throw new InvalidOperationException(Resources.UnexpectedExpressionInSubexpression);
        }

        public QueryExpression Visit(LogicalExpression logicalExpression)
        {
            var newLhs = Visit(logicalExpression.Lhs);
            var newRhs = Visit(logicalExpression.Rhs);
            return LogicalExpression.Create(newLhs, logicalExpression.Operator, newRhs);
        }

        public QueryExpression Visit(PredicateExpression predicateExpression)
        {
            // The visited identifier must still be an IdentifierExpression, or the cast throws
            // InvalidCastException.
            var newId = (IdentifierExpression)Visit(predicateExpression.IdentifierExpression);
            var newPred = new PredicateExpression(newId, predicateExpression.Operator);

            // Right-hand operands are visited in order and appended to the new predicate's list,
            // so their order is kept.
            foreach (var expr in predicateExpression.RhsExpressions)
                newPred.RhsExpressions.Add(Visit(expr));

            return newPred;
        }

        public QueryExpression Visit(IdentifierExpression identifierExpression)
        {
            return identifierExpression;
        }

        public QueryExpression Visit(LiteralExpression literalExpression)
        {
            return literalExpression;
        }

        public QueryExpression Visit(NegatedExpression negatedExpression)
        {
            var newExpr = Visit(negatedExpression.QueryExpression);
            return new NegatedExpression(newExpr);
        }

        public QueryExpression Visit(DeferredPathExpression deferredPathExpression)
        {
            return deferredPathExpression.Resolve(_resolvingType);
        }

        /// <summary>
        /// A deferred predicate becomes a path-based expression when its left side resolves to a
        /// PathExpression, or an ordinary PredicateExpression when it resolves to an identifier.
        /// </summary>
        public QueryExpression Visit(DeferredPredicateExpression deferredPredicateExpression)
        {
            var resolvedLhs = Visit(deferredPredicateExpression.Lhs);
            var resolvedRhs = deferredPredicateExpression.Rhs;
            var pathLhs = resolvedLhs as PathExpression;
            if (Equals(pathLhs, null) == false)
            {
                // Special handling for lifted predicate paths
                var rhs = resolvedRhs.Select(qx => (object)QueryExpressionUtils.FlattenIfLiteral(Visit(qx))).ToArray();
                // Right-hand values are resolved and, where literal, flattened before being passed
                // on as plain objects.
                return PathExpression.BuildExpression(pathLhs, deferredPredicateExpression.Operator, rhs);
            }
            var idLhs = resolvedLhs as IdentifierExpression;
            if (Equals(idLhs, null) == false)
            {
                var predicate = new PredicateExpression(idLhs, deferredPredicateExpression.Operator);
                foreach (var resolvedRhsClause in resolvedRhs.Select(qx => Visit(qx)))
                    predicate.RhsExpressions.Add(resolvedRhsClause);
                return predicate;
            }
            // Our lhs should always return a PathExpression or an IdentifierExpression, anything else is unexpected
            throw new InvalidOperationException(Resources.UnexpectedExpressionInSubexpression);
        }

        public QueryExpression Visit(DeferredIdentifierExpression deferredIdentifierExpression)
        {
            return deferredIdentifierExpression.Resolve(_resolvingType);
        }
    }
}
