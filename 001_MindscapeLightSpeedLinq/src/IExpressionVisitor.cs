/*
 * Declares a generic visitor over expression trees, with one Visit overload per node type and each
 * returning a T. An implementation can then compute any kind of result by dispatching on the
 * node's type. Seven overloads take querying expression types, and three take the deferred
 * LINQ-specific ones.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// Defines an interface for processing an expression tree
    /// </summary>
    internal interface IExpressionVisitor<T>
    {
        T Visit(LiftedPathExpression liftedPathExpression);
        T Visit(LogicalExpression logicalExpression);
        T Visit(PredicateExpression predicateExpression);
        T Visit(PathExpression pathExpression);
        T Visit(IdentifierExpression identifierExpression);
        T Visit(LiteralExpression literalExpression);
        T Visit(NegatedExpression negatedExpression);

        // ============================
        // Linq specific expression types
        // ============================

        T Visit(DeferredPathExpression deferredPathExpression);

        T Visit(DeferredPredicateExpression deferredPredicateExpression);

        T Visit(DeferredIdentifierExpression deferredIdentifierExpression);
    }
}
